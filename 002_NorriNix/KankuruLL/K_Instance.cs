using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KankuruChart;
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

        #region profilers live
        // Chaque relevé rend des compteurs cumulés depuis le démarrage de l'instance : les écrans font la
        // différence avec le premier relevé ou le précédent.

        /// <summary>
        /// Procédures stockées du cache, par base et objet ; Cpu et ElapsedTime en ms, noms vides s'ils ne se résolvent pas
        /// </summary>
        public List<SPProfiler2> GetLiveSPProfiler2(out Exception ex)
        {
            ex = null;
            List<SPProfiler2> liste = new List<SPProfiler2>();
            try
            {
                DataTable dt = K_Sql.LireInstance(this, "master", "SELECT ps.database_id, ps.object_id, ISNULL(DB_NAME(ps.database_id), N'') AS dbname, "
                    + "ISNULL(OBJECT_NAME(ps.object_id, ps.database_id), N'') AS objectname, SUM(ps.execution_count) AS execution_count, "
                    + "SUM(ps.total_worker_time) / 1000 AS cpu, SUM(ps.total_elapsed_time) / 1000 AS elapsed, SUM(ps.total_logical_reads) AS logical_reads, "
                    + "SUM(ps.total_physical_reads) AS physical_reads, SUM(ps.total_logical_writes) AS logical_writes "
                    + "FROM sys.dm_exec_procedure_stats ps GROUP BY ps.database_id, ps.object_id");
                foreach (DataRow r in dt.Rows)
                {
                    liste.Add(new SPProfiler2
                    {
                        DatabaseId = Convert.ToInt32(r["database_id"]),
                        ObjectId = Convert.ToInt32(r["object_id"]),
                        DbName = r["dbname"].ToString(),
                        ObjectName = r["objectname"].ToString(),
                        ExecutionCount = Convert.ToInt64(r["execution_count"]),
                        Cpu = Convert.ToInt64(r["cpu"]),
                        ElapsedTime = Convert.ToInt64(r["elapsed"]),
                        LogicalRead = Convert.ToInt64(r["logical_reads"]),
                        PhysicalRead = Convert.ToInt64(r["physical_reads"]),
                        LogicalWrite = Convert.ToInt64(r["logical_writes"])
                    });
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        /// <summary>
        /// Requêtes du cache par texte de l'instruction et base (dbid du plan) ; Cpu et ElapsedTime en ms,
        /// UniqueExecutionCount = nombre de plans en cache pour ce texte
        /// </summary>
        public List<QueryProfiler> GetLiveQueryProfiler(out Exception ex)
        {
            ex = null;
            List<QueryProfiler> liste = new List<QueryProfiler>();
            try
            {
                DataTable dt = K_Sql.LireInstance(this, "master", "SELECT pa.dbid AS database_id, ISNULL(DB_NAME(pa.dbid), N'') AS dbname, q.query, "
                    + "SUM(qs.execution_count) AS execution_count, COUNT(DISTINCT qs.plan_handle) AS plans, SUM(qs.total_worker_time) / 1000 AS cpu, "
                    + "SUM(qs.total_elapsed_time) / 1000 AS elapsed, SUM(qs.total_logical_reads) AS logical_reads, "
                    + "SUM(qs.total_physical_reads) AS physical_reads, SUM(qs.total_logical_writes) AS logical_writes "
                    + "FROM sys.dm_exec_query_stats qs CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st "
                    + "CROSS APPLY (SELECT CONVERT(int, a.value) AS dbid FROM sys.dm_exec_plan_attributes(qs.plan_handle) a WHERE a.attribute = N'dbid') pa "
                    + "CROSS APPLY (SELECT SUBSTRING(st.text, qs.statement_start_offset / 2 + 1, (CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text) "
                    + "ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2 + 1) AS query) q "
                    + "GROUP BY pa.dbid, q.query");
                foreach (DataRow r in dt.Rows)
                {
                    liste.Add(new QueryProfiler
                    {
                        DatabaseId = Convert.ToInt32(r["database_id"]),
                        DbName = r["dbname"].ToString(),
                        Query = r["query"].ToString(),
                        ExecutionCount = Convert.ToInt64(r["execution_count"]),
                        UniqueExecutionCount = Convert.ToInt64(r["plans"]),
                        Cpu = Convert.ToInt64(r["cpu"]),
                        ElapsedTime = Convert.ToInt64(r["elapsed"]),
                        LogicalRead = Convert.ToInt64(r["logical_reads"]),
                        PhysicalRead = Convert.ToInt64(r["physical_reads"]),
                        LogicalWrite = Convert.ToInt64(r["logical_writes"])
                    });
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        /// <summary>
        /// Attentes de l'instance sauf celles de la liste (texte "'A', 'B', ''") ; Wait, Resource et Signal en secondes
        /// </summary>
        public List<WaitProfiler> GetLiveWaitProfiler(out Exception ex, StringBuilder listeIgnore)
        {
            ex = null;
            List<WaitProfiler> liste = new List<WaitProfiler>();
            try
            {
                List<SqlParameter> parametres = KMO.KServer.ListeNoms(listeIgnore.ToString()).Select((w, i) => K_Sql.Param("@w" + i, w)).ToList();
                DataTable dt = K_Sql.LireInstance(this, "master", "SELECT wait_type, waiting_tasks_count, wait_time_ms / 1000.0 AS wait_s, "
                    + "(wait_time_ms - signal_wait_time_ms) / 1000.0 AS resource_s, signal_wait_time_ms / 1000.0 AS signal_s FROM sys.dm_os_wait_stats"
                    + (parametres.Count > 0 ? " WHERE wait_type NOT IN (" + string.Join(", ", parametres.Select(p => p.ParameterName)) + ")" : ""),
                    parametres.ToArray());
                Dictionary<string, string> descriptions = KMO.Resources.WaitTypes.GetWaitsDictionary();
                foreach (DataRow r in dt.Rows)
                {
                    string description;
                    descriptions.TryGetValue(r["wait_type"].ToString(), out description);
                    liste.Add(new WaitProfiler
                    {
                        WaitType = r["wait_type"].ToString(),
                        Description = description ?? string.Empty,
                        Category = KMO.KServer.CategorieWait(r["wait_type"].ToString()),
                        Count = Convert.ToInt64(r["waiting_tasks_count"]),
                        Wait = Convert.ToDecimal(r["wait_s"]),
                        Resource = Convert.ToDecimal(r["resource_s"]),
                        Signal = Convert.ToDecimal(r["signal_s"])
                    });
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        /// <summary>
        /// Latches de l'instance ; Time et MaxTime en ms, Category = premier mot de la classe (BUFFER, ACCESS, LOG...)
        /// </summary>
        public List<LatchProfiler> GetLiveLatchProfiler(out Exception ex)
        {
            ex = null;
            List<LatchProfiler> liste = new List<LatchProfiler>();
            try
            {
                DataTable dt = K_Sql.LireInstance(this, "master", "SELECT latch_class, LEFT(latch_class, CHARINDEX(N'_', latch_class + N'_') - 1) AS category, "
                    + "waiting_requests_count, wait_time_ms, max_wait_time_ms FROM sys.dm_os_latch_stats");
                foreach (DataRow r in dt.Rows)
                {
                    liste.Add(new LatchProfiler
                    {
                        Latch = r["latch_class"].ToString(),
                        Category = r["category"].ToString(),
                        Count = Convert.ToInt64(r["waiting_requests_count"]),
                        Time = Convert.ToInt64(r["wait_time_ms"]),
                        MaxTime = Convert.ToInt64(r["max_wait_time_ms"])
                    });
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        /// <summary>
        /// Attentes d'entrées/sorties par fichier (nom logique) et base ; temps en ms
        /// </summary>
        public List<IOProfiler> GetLiveIOProfiler(out Exception ex)
        {
            ex = null;
            List<IOProfiler> liste = new List<IOProfiler>();
            try
            {
                DataTable dt = K_Sql.LireInstance(this, "master", "SELECT ISNULL(DB_NAME(vfs.database_id), N'') AS dbname, mf.name AS filename, "
                    + "vfs.io_stall_read_ms, vfs.num_of_reads, vfs.io_stall_write_ms, vfs.num_of_writes, vfs.io_stall, vfs.num_of_reads + vfs.num_of_writes AS io_count "
                    + "FROM sys.dm_io_virtual_file_stats(NULL, NULL) vfs "
                    + "INNER JOIN sys.master_files mf ON mf.database_id = vfs.database_id AND mf.file_id = vfs.file_id");
                foreach (DataRow r in dt.Rows)
                {
                    liste.Add(new IOProfiler
                    {
                        DbName = r["dbname"].ToString(),
                        FileName = r["filename"].ToString(),
                        IOStallReadMs = Convert.ToInt64(r["io_stall_read_ms"]),
                        ReadCount = Convert.ToInt64(r["num_of_reads"]),
                        IOStallWriteMs = Convert.ToInt64(r["io_stall_write_ms"]),
                        WriteCount = Convert.ToInt64(r["num_of_writes"]),
                        IOStallMs = Convert.ToInt64(r["io_stall"]),
                        IOCount = Convert.ToInt64(r["io_count"])
                    });
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        /// <summary>
        /// CPU (ms) des sessions par programme (à défaut, le login ; "(system)" pour les sessions système),
        /// requêtes en cours comprises
        /// </summary>
        public List<ProcessProfiler> GetLiveProcessProfiler(ref Exception ex)
        {
            ex = null;
            List<ProcessProfiler> liste = new List<ProcessProfiler>();
            try
            {
                DataTable dt = K_Sql.LireInstance(this, "master", "SELECT p.name, SUM(CONVERT(bigint, p.cpu)) AS cpu FROM (SELECT CASE WHEN s.is_user_process = 0 THEN N'(system)' "
                    + "ELSE ISNULL(NULLIF(s.program_name, N''), s.login_name) END AS name, s.cpu_time + ISNULL(r.cpu, 0) AS cpu "
                    + "FROM sys.dm_exec_sessions s OUTER APPLY (SELECT SUM(q.cpu_time) AS cpu FROM sys.dm_exec_requests q WHERE q.session_id = s.session_id) r) p "
                    + "GROUP BY p.name");
                foreach (DataRow r in dt.Rows)
                {
                    liste.Add(new ProcessProfiler { Name = r["name"].ToString(), CPU = Convert.ToDecimal(r["cpu"]) });
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        // Les deux côtés d'un blocage, colonnes préfixées blocked_ et blocking_ ; la session qui bloque peut ne
        // pas avoir de requête en cours (transaction ouverte) : sa dernière requête et le temps depuis son début.
        private const string RequeteLocks = "SELECT r.session_id AS blocked_session_id, r.blocking_session_id AS blocked_blocking_session_id, "
            + "DB_NAME(r.database_id) AS blocked_database, s.login_name AS blocked_login_name, s.host_name AS blocked_host_name, "
            + "s.program_name AS blocked_program_name, s.client_interface_name AS blocked_client_interface_name, s.login_time AS blocked_login_time, "
            + "r.total_elapsed_time / 1000.0 AS blocked_duration, r.command AS blocked_command, s.cpu_time AS blocked_cpu, s.reads AS blocked_reads, "
            + "s.writes AS blocked_writes, t.text AS blocked_query, "
            + "bs.session_id AS blocking_session_id, ISNULL(br.blocking_session_id, 0) AS blocking_blocking_session_id, "
            + "DB_NAME(ISNULL(br.database_id, bs.database_id)) AS blocking_database, bs.login_name AS blocking_login_name, bs.host_name AS blocking_host_name, "
            + "bs.program_name AS blocking_program_name, bs.client_interface_name AS blocking_client_interface_name, bs.login_time AS blocking_login_time, "
            + "ISNULL(br.total_elapsed_time / 1000.0, DATEDIFF(ss, bs.last_request_start_time, GETDATE())) AS blocking_duration, "
            + "ISNULL(br.command, N'AWAITING COMMAND') AS blocking_command, bs.cpu_time AS blocking_cpu, bs.reads AS blocking_reads, "
            + "bs.writes AS blocking_writes, bt.text AS blocking_query "
            + "FROM sys.dm_exec_requests r INNER JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id "
            + "INNER JOIN sys.dm_exec_sessions bs ON bs.session_id = r.blocking_session_id "
            + "LEFT JOIN sys.dm_exec_requests br ON br.session_id = r.blocking_session_id "
            + "OUTER APPLY (SELECT TOP (1) c.most_recent_sql_handle FROM sys.dm_exec_connections c WHERE c.session_id = r.blocking_session_id) bc "
            + "OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t "
            + "OUTER APPLY sys.dm_exec_sql_text(ISNULL(br.sql_handle, bc.most_recent_sql_handle)) bt "
            + "WHERE r.blocking_session_id > 0 AND r.blocking_session_id <> r.session_id";

        /// <summary>
        /// Un relevé des paires bloquée/bloquante, toutes datées de ce relevé
        /// </summary>
        public List<LockProfiler> GetLiveLockProfiler(out Exception ex)
        {
            ex = null;
            List<LockProfiler> liste = new List<LockProfiler>();
            try
            {
                liste = LireLocks(K_Sql.LireInstance(this, "master", RequeteLocks), DateTime.Now);
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        /// <summary>
        /// Paires du relevé, précédées d'une ligne sans session : l'historique compte les blocages d'un relevé
        /// (lignes de la date moins une), même quand il n'y en a aucun
        /// </summary>
        internal static List<LockProfiler> LireLocks(DataTable dt, DateTime date)
        {
            List<LockProfiler> liste = new List<LockProfiler> { new LockProfiler { profilerDate = date } };
            foreach (DataRow r in dt.Rows)
            {
                liste.Add(new LockProfiler { profilerDate = date, blockedSession = LireLock(r, "blocked_"), blockingSession = LireLock(r, "blocking_") });
            }
            return liste;
        }

        /// <summary>
        /// Une session d'un côté du blocage ; Duration en secondes, BlockingSessionId = 0 si rien ne la bloque
        /// </summary>
        private static Lock LireLock(DataRow r, string cote)
        {
            return new Lock
            {
                SessionId = Convert.ToInt32(r[cote + "session_id"]),
                BlockingSessionId = Convert.ToInt32(r[cote + "blocking_session_id"]),
                Database = r[cote + "database"].ToString(),
                LoginName = r[cote + "login_name"].ToString(),
                HostName = r[cote + "host_name"].ToString(),
                ProgramName = r[cote + "program_name"].ToString(),
                ClientInterfaceName = r[cote + "client_interface_name"].ToString(),
                StartTime = Convert.ToDateTime(r[cote + "login_time"]),
                Duration = Convert.ToDouble(r[cote + "duration"]),
                Command = r[cote + "command"].ToString(),
                Cpu = Convert.ToInt64(r[cote + "cpu"]),
                Reads = Convert.ToInt64(r[cote + "reads"]),
                Writes = Convert.ToInt64(r[cote + "writes"]),
                Query = r[cote + "query"].ToString()
            };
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
