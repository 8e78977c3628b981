using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace KankuruLL
{
    /// <summary>
    /// Instance SQL Server du repository, avec de quoi s'y connecter.
    /// </summary>
    public class K_Instance
    {
        /// <summary>
        /// Nom donné à l'instance par défaut du serveur (AddInstance le met quand le nom est vide)
        /// </summary>
        private const string NomDefaut = "Default";

        private const string Selection = "SELECT i.id, i.name, i.description, i.ipport, i.k_serveur_id, i.authmode, i.authuser, i.authpsw, s.ipname "
            + "FROM dbo.k_instances i INNER JOIN dbo.k_serveurs s ON s.id = i.k_serveur_id ";

        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Port TCP (vide = port par défaut ou SQL Browser)
        /// </summary>
        public string IpPort { get; set; } = string.Empty;
        /// <summary>
        /// Hôte, repris du serveur
        /// </summary>
        public string IpName { get; set; } = string.Empty;
        public int K_serveur_id { get; set; }
        /// <summary>
        /// 1 = authentification Windows, 2 = login SQL
        /// </summary>
        public int AuthMode { get; set; }
        public string AuthUser { get; set; } = string.Empty;
        public string AuthPsw { get; set; } = string.Empty;

        #region constructeurs
        public K_Instance()
        {
        }

        public K_Instance(int id)
        {
            Charger(id);
        }

        public K_Instance(string name, int serveurId)
        {
            Charger(K_Sql.LireRepository(Selection + "WHERE i.name = @name AND i.k_serveur_id = @serveur",
                K_Sql.Param("@name", name), K_Sql.Param("@serveur", serveurId)));
        }

        private void Charger(int id)
        {
            Charger(K_Sql.LireRepository(Selection + "WHERE i.id = @id", K_Sql.Param("@id", id)));
        }

        private void Charger(DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow r = dt.Rows[0];
                Id = (int)r["id"];
                Name = r["name"].ToString();
                Description = r["description"].ToString();
                IpPort = r["ipport"].ToString();
                K_serveur_id = (int)r["k_serveur_id"];
                AuthMode = (int)r["authmode"];
                AuthUser = r["authuser"].ToString();
                AuthPsw = r["authpsw"].ToString();
                IpName = r["ipname"].ToString();
            }
        }
        #endregion

        #region repository
        /// <summary>
        /// Vrai si une autre instance (id différent de idExclu) du serveur porte déjà ce nom
        /// </summary>
        public bool ExisteDeja(string name, int serveurId, int idExclu)
        {
            return (int)K_Sql.ScalaireRepository("SELECT COUNT(*) FROM dbo.k_instances WHERE name = @name AND k_serveur_id = @serveur AND id <> @id",
                K_Sql.Param("@name", name), K_Sql.Param("@serveur", serveurId), K_Sql.Param("@id", idExclu)) > 0;
        }

        public void Creer(string name, string description, string port, int authMode, string login, string psw, int serveurId)
        {
            int id = (int)K_Sql.ScalaireRepository("INSERT INTO dbo.k_instances (name, description, ipport, k_serveur_id, authmode, authuser, authpsw) OUTPUT INSERTED.id "
                + "VALUES (@name, @description, @ipport, @serveur, @authmode, @authuser, @authpsw)",
                Parametres(name, description, port, authMode, login, psw, serveurId));
            Charger(id);
        }

        public void MettreAJour(string name, string description, string port, int authMode, string login, string psw, int serveurId)
        {
            List<SqlParameter> parametres = new List<SqlParameter>(Parametres(name, description, port, authMode, login, psw, serveurId));
            parametres.Add(K_Sql.Param("@id", Id));
            K_Sql.ExecuterRepository("UPDATE dbo.k_instances SET name = @name, description = @description, ipport = @ipport, k_serveur_id = @serveur, "
                + "authmode = @authmode, authuser = @authuser, authpsw = @authpsw WHERE id = @id", parametres.ToArray());
            Charger(Id);
        }

        private static SqlParameter[] Parametres(string name, string description, string port, int authMode, string login, string psw, int serveurId)
        {
            return new SqlParameter[] { K_Sql.Param("@name", name), K_Sql.Param("@description", description), K_Sql.Param("@ipport", port),
                K_Sql.Param("@serveur", serveurId), K_Sql.Param("@authmode", authMode), K_Sql.Param("@authuser", login), K_Sql.Param("@authpsw", psw) };
        }

        /// <summary>
        /// Supprime l'instance et ses données (ON DELETE CASCADE)
        /// </summary>
        public void Supprimer()
        {
            K_Sql.ExecuterRepository("DELETE FROM dbo.k_instances WHERE id = @id", K_Sql.Param("@id", Id));
        }

        /// <summary>
        /// Noms des bases SSRS enregistrées pour l'instance
        /// </summary>
        public List<string> GetSSRSDatabase(out Exception ex)
        {
            ex = null;
            List<string> liste = new List<string>();
            try
            {
                foreach (DataRow r in K_Sql.LireRepository("SELECT dbname FROM dbo.k_ssrs_databases WHERE k_instance_id = @id ORDER BY dbname", K_Sql.Param("@id", Id)).Rows)
                {
                    liste.Add(r["dbname"].ToString());
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        public void SupprimerAllSSRSDb(out Exception ex)
        {
            ex = null;
            try
            {
                K_Sql.ExecuterRepository("DELETE FROM dbo.k_ssrs_databases WHERE k_instance_id = @id", K_Sql.Param("@id", Id));
            }
            catch (Exception e)
            {
                ex = e;
            }
        }
        #endregion

        #region connexion a l'instance
        /// <summary>
        /// Source de données : hôte pour l'instance par défaut, sinon hôte\instance, suivi de ",port" si un port est donné
        /// </summary>
        public string ServerInstance()
        {
            string source = Name == NomDefaut ? IpName : IpName + "\\" + Name;
            if (!string.IsNullOrEmpty(IpPort))
            {
                source += "," + IpPort;
            }
            return source;
        }

        public string ChaineConnexion()
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = ServerInstance();
            // SqlClient chiffre par défaut : le certificat auto-signé des serveurs internes est accepté
            csb.TrustServerCertificate = true;
            if (AuthMode == 1)
            {
                csb.IntegratedSecurity = true;
            }
            else
            {
                csb.UserID = AuthUser;
                csb.Password = AuthPsw;
            }
            return csb.ConnectionString;
        }

        /// <summary>
        /// Connexion SMO ouverte ; -1 garde le délai par défaut (connexion et requête, en secondes)
        /// </summary>
        internal ServerConnection ConnexionSMO(int delaiConnexion, int delaiRequete)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(ChaineConnexion());
            if (delaiConnexion != -1)
            {
                csb.ConnectTimeout = delaiConnexion;
            }
            ServerConnection conn = new ServerConnection(new SqlConnection(csb.ConnectionString));
            if (delaiRequete != -1)
            {
                conn.StatementTimeout = delaiRequete;
            }
            conn.Connect();
            return conn;
        }

        /// <summary>
        /// Serveur SMO connecté (l'appelant fait ConnectionContext.Disconnect())
        /// </summary>
        public Server GetServer()
        {
            return GetServer(-1, -1);
        }

        public Server GetServer(int delaiConnexion, int delaiRequete)
        {
            return new Server(ConnexionSMO(delaiConnexion, delaiRequete));
        }

        /// <summary>
        /// Vrai si l'instance accepte la connexion ; sinon message donne l'erreur
        /// </summary>
        public bool TesterConnexion(out string message)
        {
            message = string.Empty;
            try
            {
                // une requête, car une connexion reprise du pool ne contacte pas le serveur
                K_Sql.LireInstance(this, "master", "SELECT @@VERSION");
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Bases de l'instance ; InfoComplementaire donne l'état d'une base hors ligne ou l'accès s'il n'est pas MULTI_USER
        /// </summary>
        public List<K_DataBase> GetListeDatabase(out Exception ex)
        {
            ex = null;
            List<K_DataBase> liste = new List<K_DataBase>();
            try
            {
                string serveur = new K_Serveur(K_serveur_id).Name;
                DataTable dt = K_Sql.LireInstance(this, "master", "SELECT name, state_desc, user_access_desc FROM sys.databases ORDER BY name");
                foreach (DataRow r in dt.Rows)
                {
                    K_DataBase db = new K_DataBase(r["name"].ToString(), Name, serveur);
                    if (r["state_desc"].ToString() != "ONLINE")
                        db.InfoComplementaire = r["state_desc"].ToString();
                    else if (r["user_access_desc"].ToString() != "MULTI_USER")
                        db.InfoComplementaire = r["user_access_desc"].ToString();
                    liste.Add(db);
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }
        #endregion

        #region dashboards
        /// <summary>
        /// Compteurs du dashboard d'instance : colonne lue par l'écran, compteur, lecture
        /// (V = valeur du second relevé, R = variation par seconde entre les deux relevés, % = rapport à la base du compteur)
        /// </summary>
        private static readonly string[,] CompteursDashboard =
        {
            { "buffercachehitratio", "Buffer cache hit ratio", "%" },
            { "pagelifeexpectency", "Page life expectancy", "V" },
            { "batchrequestspersecond", "Batch Requests/sec", "R" },
            { "compilationspersecond", "SQL Compilations/sec", "R" },
            { "recompilationspersecond", "SQL Re-Compilations/sec", "R" },
            { "userconnections", "User Connections", "V" },
            { "lockwaitspersecond", "Lock Waits/sec", "R" },
            { "pagesplitspersecond", "Page Splits/sec", "R" },
            { "processesblocked", "Processes blocked", "V" },
            { "checkpointpagespersecond", "Checkpoint pages/sec", "R" },
            { "transactionpersecond", "Transactions/sec", "R" },
            { "lazywriterpersecond", "Lazy writes/sec", "R" },
            { "iostallreadpersecond", "io_stall_read_ms", "R" },
            { "iostallwritepersecond", "io_stall_write_ms", "R" }
        };

        /// <summary>
        /// Un relevé des compteurs (valeurs cumulées pour les compteurs /sec et les attentes disque en ms)
        /// </summary>
        private const string SqlCompteursDashboard = "SELECT RTRIM(counter_name) AS compteur, cntr_value AS valeur FROM sys.dm_os_performance_counters "
            + "WHERE (object_name LIKE N'%:Buffer Manager%' AND counter_name IN (N'Buffer cache hit ratio', N'Buffer cache hit ratio base', N'Page life expectancy', N'Checkpoint pages/sec', N'Lazy writes/sec')) "
            + "OR (object_name LIKE N'%:SQL Statistics%' AND counter_name IN (N'Batch Requests/sec', N'SQL Compilations/sec', N'SQL Re-Compilations/sec')) "
            + "OR (object_name LIKE N'%:General Statistics%' AND counter_name IN (N'User Connections', N'Processes blocked')) "
            + "OR (object_name LIKE N'%:Locks%' AND counter_name = N'Lock Waits/sec' AND instance_name = N'_Total') "
            + "OR (object_name LIKE N'%:Access Methods%' AND counter_name = N'Page Splits/sec') "
            + "OR (object_name LIKE N'%:Databases%' AND counter_name = N'Transactions/sec' AND instance_name = N'_Total') "
            + "UNION ALL SELECT N'io_stall_read_ms', SUM(io_stall_read_ms) FROM sys.dm_io_virtual_file_stats(NULL, NULL) "
            + "UNION ALL SELECT N'io_stall_write_ms', SUM(io_stall_write_ms) FROM sys.dm_io_virtual_file_stats(NULL, NULL)";

        /// <summary>
        /// Une ligne des 14 compteurs du dashboard d'instance (entiers), les débits calculés sur deux relevés à une seconde d'écart
        /// </summary>
        public DataTable GetDashboard(out Exception ex)
        {
            ex = null;
            try
            {
                K_Sql k = new K_Sql();
                k.OuvreConnection(this, "master");
                try
                {
                    Dictionary<string, long> avant = Releve(k.Lire(SqlCompteursDashboard));
                    System.Diagnostics.Stopwatch chrono = System.Diagnostics.Stopwatch.StartNew();
                    System.Threading.Thread.Sleep(1000);
                    Dictionary<string, long> apres = Releve(k.Lire(SqlCompteursDashboard));
                    return CalculerDashboard(avant, apres, chrono.Elapsed.TotalSeconds);
                }
                finally
                {
                    k.FermeConnection();
                }
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }

        private static Dictionary<string, long> Releve(DataTable dt)
        {
            Dictionary<string, long> releve = new Dictionary<string, long>();
            foreach (DataRow r in dt.Rows)
            {
                releve[r["compteur"].ToString()] = Convert.ToInt64(r["valeur"]);
            }
            return releve;
        }

        /// <summary>
        /// Ligne du dashboard à partir de deux relevés pris à secondes d'écart ; un rapport dont la base est nulle vaut 0
        /// </summary>
        internal static DataTable CalculerDashboard(Dictionary<string, long> avant, Dictionary<string, long> apres, double secondes)
        {
            DataTable dt = new DataTable();
            for (int i = 0; i < CompteursDashboard.GetLength(0); i++)
            {
                dt.Columns.Add(CompteursDashboard[i, 0], typeof(int));
            }
            DataRow ligne = dt.NewRow();
            for (int i = 0; i < CompteursDashboard.GetLength(0); i++)
            {
                string compteur = CompteursDashboard[i, 1];
                double valeur;
                switch (CompteursDashboard[i, 2])
                {
                    case "R":
                        valeur = (apres[compteur] - avant[compteur]) / secondes;
                        break;
                    case "%":
                        long baseCompteur = apres[compteur + " base"];
                        valeur = baseCompteur == 0 ? 0 : apres[compteur] * 100.0 / baseCompteur;
                        break;
                    default:
                        valeur = apres[compteur];
                        break;
                }
                ligne[i] = (int)Math.Round(valeur);
            }
            dt.Rows.Add(ligne);
            return dt;
        }

        /// <summary>
        /// Traces enregistrées du dashboard de l'instance : id, dateSauvegarde (la plus récente d'abord)
        /// </summary>
        public DataTable GetSauvegardeInstanceDashboard(out Exception ex)
        {
            ex = null;
            try
            {
                return K_Sql.LireRepository("SELECT id, dateSauvegarde FROM dbo.k_instance_dashboard WHERE k_instance_id = @id ORDER BY dateSauvegarde DESC",
                    K_Sql.Param("@id", Id));
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }

        /// <summary>
        /// Groupes de disponibilité AlwaysOn de l'instance : groupId, groupName (erreur avant SQL Server 2012)
        /// </summary>
        public DataTable GetAvalabilityGroup(out Exception ex)
        {
            ex = null;
            try
            {
                return K_Sql.LireInstance(this, "master", "SELECT CONVERT(nvarchar(36), group_id) AS groupId, name AS groupName FROM sys.availability_groups ORDER BY name");
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }

        /// <summary>
        /// Version de l'instance lue sur elle : version (numéro de build), niveau (RTM, SPn), niveauMaj (CUn, vide si aucune)
        /// </summary>
        public DataTable GetNiveauVersion(out Exception ex)
        {
            ex = null;
            try
            {
                return K_Sql.LireInstance(this, "master", "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')) AS version, "
                    + "CONVERT(nvarchar(128), SERVERPROPERTY('ProductLevel')) AS niveau, ISNULL(CONVERT(nvarchar(128), SERVERPROPERTY('ProductUpdateLevel')), N'') AS niveauMaj");
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }
        #endregion
    }
}
