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

        #region dashboard
        // Appelées par les threads des checks du dashboard : elles ne lèvent jamais d'exception,
        // l'erreur va dans message et le résultat est alors vide.

        /// <summary>
        /// Messages ignorés de l'instance et de toutes les instances (instanceid 0) ; vide si le repository ne répond pas
        /// </summary>
        public List<string> GetErrorDiscard()
        {
            List<string> liste = new List<string>();
            try
            {
                foreach (DataRow r in K_Sql.LireRepository("SELECT discardmessage FROM dbo.k_discard_messages WHERE instanceid IN (0, @id)", K_Sql.Param("@id", Id)).Rows)
                {
                    liste.Add(r["discardmessage"].ToString());
                }
            }
            catch (Exception)
            {
            }
            return liste;
        }

        /// <summary>
        /// Avance de l'horloge de l'instance sur celle du poste (GETDATE() du serveur - DateTime.Now)
        /// </summary>
        public TimeSpan GetDecallage(out string message)
        {
            DataTable dt = LireDashboard("SELECT GETDATE()", out message);
            DateTime maintenant = DateTime.Now;
            return dt.Rows.Count > 0 ? (DateTime)dt.Rows[0][0] - maintenant : TimeSpan.Zero;
        }

        /// <summary>
        /// Erreurs du journal SQL courant depuis GETDATE() - depuis (la ligne "Error: n, Severity: s" jointe à son message),
        /// avec si demandé celles de sévérité 10 et moins, de Database Mail et de la réplication ; colonnes LogDate, texte, les plus récentes d'abord
        /// </summary>
        public DataTable GetErrorLog(TimeSpan depuis, out string message, bool avecInformational, bool avecDatabaseMail, List<string> discard, bool avecReplication)
        {
            List<SqlParameter> parametres = new List<SqlParameter> { K_Sql.Param("@secondes", (int)depuis.TotalSeconds),
                K_Sql.Param("@info", avecInformational), K_Sql.Param("@dbmail", avecDatabaseMail), K_Sql.Param("@repl", avecReplication) };
            string filtre = FiltreDiscard("texte", discard, parametres);
            return LireDashboard("SET NOCOUNT ON; "
                + "DECLARE @fin datetime = GETDATE(); DECLARE @debut datetime = DATEADD(SECOND, -@secondes, @fin); "
                + "CREATE TABLE #log (LogDate datetime, ProcessInfo nvarchar(100), Text nvarchar(max)); "
                + "CREATE TABLE #erreurs (LogDate datetime, texte nvarchar(max)); "
                + "INSERT INTO #log EXEC master.dbo.xp_readerrorlog 0, 1, NULL, NULL, @debut, @fin, N'desc'; "
                + "INSERT INTO #erreurs (LogDate, texte) SELECT e.LogDate, ISNULL(m.Text + N' (' + e.Text + N')', e.Text) FROM #log e "
                + "OUTER APPLY (SELECT TOP (1) l.Text FROM #log l WHERE l.LogDate = e.LogDate AND l.ProcessInfo = e.ProcessInfo AND l.Text NOT LIKE N'Error: %') m "
                + "WHERE e.Text LIKE N'Error: %Severity: %' AND (@info = 1 OR (e.Text NOT LIKE N'%Severity: [0-9],%' AND e.Text NOT LIKE N'%Severity: 10,%')); "
                + "IF @dbmail = 1 INSERT INTO #erreurs (LogDate, texte) SELECT log_date, N'Database Mail : ' + description FROM msdb.dbo.sysmail_event_log "
                + "WHERE event_type = N'error' AND log_date >= @debut; "
                + "IF @repl = 1 AND DB_ID(N'distribution') IS NOT NULL INSERT INTO #erreurs (LogDate, texte) "
                + "EXEC sp_executesql N'SELECT time, N''Replication : '' + error_text FROM distribution.dbo.MSrepl_errors WHERE time >= @debut', N'@debut datetime', @debut; "
                + "SELECT LogDate, texte FROM #erreurs WHERE LogDate >= @debut" + filtre + " ORDER BY LogDate DESC;", out message, parametres.ToArray());
        }

        /// <summary>
        /// Exécutions de jobs en échec depuis la date donnée ; colonnes run_date (aaaammjj), run_time (hhmmss), name, message
        /// </summary>
        public DataTable GetErrorJobHistory(DateTime depuis, List<string> discard, out string message)
        {
            List<SqlParameter> parametres = new List<SqlParameter> { K_Sql.Param("@depuis", DateJob(depuis)) };
            string filtre = FiltreDiscard("h.message", discard, parametres);
            return LireDashboard("SELECT h.run_date, h.run_time, j.name, h.message FROM msdb.dbo.sysjobhistory h "
                + "INNER JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id "
                + "WHERE h.step_id = 0 AND h.run_status = 0 AND CAST(h.run_date AS bigint) * 1000000 + h.run_time >= @depuis" + filtre
                + " ORDER BY h.run_date DESC, h.run_time DESC", out message, parametres.ToArray());
        }

        /// <summary>
        /// Requêtes utilisateur en cours depuis au moins dureeMinutes (bloquées ou non) ; colonnes session_id, blocking_session_id, start_time, query
        /// </summary>
        public DataTable GetLock(int dureeMinutes, List<string> discard, out string message)
        {
            List<SqlParameter> parametres = new List<SqlParameter> { K_Sql.Param("@duree", dureeMinutes) };
            string filtre = FiltreDiscard("ISNULL(t.text, N'')", discard, parametres);
            return LireDashboard("SELECT r.session_id, r.blocking_session_id, r.start_time, ISNULL(t.text, N'') AS query "
                + "FROM sys.dm_exec_requests r INNER JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id "
                + "OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t "
                + "WHERE s.is_user_process = 1 AND r.start_time <= DATEADD(MINUTE, -@duree, GETDATE()) AND r.session_id <> @@SPID" + filtre
                + " ORDER BY r.start_time", out message, parametres.ToArray());
        }

        /// <summary>
        /// Une ligne : PLE (page life expectancy du Buffer Manager) et value_in_use (max server memory en Mo,
        /// bornée à la mémoire physique : la valeur par défaut 2147483647 ferait déborder le seuil calculé)
        /// </summary>
        public DataTable GetPle(out string message)
        {
            return LireDashboard("SELECT (SELECT TOP (1) cntr_value FROM sys.dm_os_performance_counters "
                + "WHERE object_name LIKE N'%Buffer Manager%' AND counter_name = N'Page life expectancy') AS PLE, "
                + "(SELECT CASE WHEN CAST(c.value_in_use AS bigint) < o.physical_memory_kb / 1024 THEN CAST(c.value_in_use AS bigint) ELSE o.physical_memory_kb / 1024 END "
                + "FROM sys.configurations c CROSS JOIN sys.dm_os_sys_info o WHERE c.name = N'max server memory (MB)') AS value_in_use", out message);
        }

        /// <summary>
        /// Toujours une ligne : cpu (% du processus SQL) et system_cpu (% total), dernière mesure du ring buffer (NULL si aucune)
        /// </summary>
        public DataTable GetCpu(out string message)
        {
            return LireDashboard("SELECT c.cpu, c.system_cpu FROM (SELECT 1 AS ligne) u LEFT JOIN ("
                + "SELECT TOP (1) x.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS cpu, "
                + "100 - x.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS system_cpu "
                + "FROM (SELECT [timestamp], CONVERT(xml, record) AS record FROM sys.dm_os_ring_buffers "
                + "WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%') x "
                + "ORDER BY x.[timestamp] DESC) c ON 1 = 1", out message);
        }

        /// <summary>
        /// Volumes qui portent des fichiers de bases : lecteur, taille totale et espace libre en Mo (entiers)
        /// </summary>
        public DataTable GetDisk(out string message)
        {
            return LireDashboard("SELECT DISTINCT v.volume_mount_point AS drive, CAST(v.total_bytes / 1048576 AS int) AS total_mb, "
                + "CAST(v.available_bytes / 1048576 AS int) AS free_mb FROM sys.master_files f "
                + "INNER JOIN sys.databases d ON d.database_id = f.database_id "
                + "CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.file_id) v WHERE d.state = 0 ORDER BY drive", out message);
        }

        /// <summary>
        /// Fichiers de données et de journal des bases en ligne : filetype (ROWS / LOG), logicalfile ("base - fichier"),
        /// filesize et spaceused en Mo
        /// </summary>
        public DataTable GetFile(out string message)
        {
            return LireDashboard("SET NOCOUNT ON; "
                + "CREATE TABLE #fichiers (filetype nvarchar(60), logicalfile nvarchar(300), filesize decimal(18,2), spaceused decimal(18,2)); "
                + "DECLARE @db sysname, @sql nvarchar(max); "
                + "DECLARE bases CURSOR LOCAL FAST_FORWARD FOR SELECT name FROM sys.databases WHERE state = 0 AND source_database_id IS NULL AND HAS_DBACCESS(name) = 1; "
                + "OPEN bases; FETCH NEXT FROM bases INTO @db; "
                + "WHILE @@FETCH_STATUS = 0 BEGIN "
                + "SET @sql = N'USE ' + QUOTENAME(@db) + N'; INSERT INTO #fichiers SELECT type_desc, DB_NAME() + N'' - '' + name, size / 128.0, "
                + "ISNULL(FILEPROPERTY(name, ''SpaceUsed''), 0) / 128.0 FROM sys.database_files WHERE type IN (0, 1) AND size > 0;'; "
                + "EXEC (@sql); FETCH NEXT FROM bases INTO @db; END; "
                + "CLOSE bases; DEALLOCATE bases; "
                + "SELECT filetype, logicalfile, filesize, spaceused FROM #fichiers ORDER BY logicalfile;", out message);
        }

        /// <summary>
        /// Bases sans sauvegarde complète ou différentielle depuis GETDATE() + jours, heures, minutes (donnés négatifs) ;
        /// colonnes name et tempsecoule depuis la dernière ("" = jamais)
        /// </summary>
        public DataTable GetBackup(out string message, int jours, int heures, int minutes, bool avecBasesSysteme)
        {
            return LireDashboard("DECLARE @limite datetime = DATEADD(MINUTE, @minutes, DATEADD(HOUR, @heures, DATEADD(DAY, @jours, GETDATE()))); "
                + "SELECT d.name, CASE WHEN b.derniere IS NULL THEN N'' ELSE CONVERT(nvarchar(10), DATEDIFF(MINUTE, b.derniere, GETDATE()) / 60) + N' h ' "
                + "+ CONVERT(nvarchar(2), DATEDIFF(MINUTE, b.derniere, GETDATE()) % 60) + N' min' END AS tempsecoule FROM sys.databases d "
                + "OUTER APPLY (SELECT MAX(bs.backup_finish_date) AS derniere FROM msdb.dbo.backupset bs WHERE bs.database_name = d.name AND bs.type IN ('D', 'I')) b "
                + "WHERE d.database_id <> 2 AND d.state = 0 AND d.source_database_id IS NULL AND (@systeme = 1 OR d.database_id > 4) "
                + "AND (b.derniere IS NULL OR b.derniere < @limite) ORDER BY d.name", out message,
                K_Sql.Param("@jours", jours), K_Sql.Param("@heures", heures), K_Sql.Param("@minutes", minutes), K_Sql.Param("@systeme", avecBasesSysteme));
        }

        /// <summary>
        /// Ferme le journal SQL courant et en ouvre un nouveau ; lève l'erreur
        /// </summary>
        public void CycleErrorLog()
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection(this, "master");
            try { k.Executer("EXEC dbo.sp_cycle_errorlog"); }
            finally { k.FermeConnection(); }
        }

        /// <summary>
        /// Enregistre la date jusqu'à laquelle un check est lu (colonne : 'statutErrorLog', 'statutJobError', 'statutSSRSError')
        /// </summary>
        public void Dashboard_SauvegarderDejaLu(string colonne, DateTime dateLu, out string erreur)
        {
            erreur = string.Empty;
            try
            {
                K_Sql.ExecuterRepository("UPDATE dbo.k_dashboard_dejalu SET datelu = @date WHERE k_instance_id = @id AND cle = @cle; "
                    + "IF @@ROWCOUNT = 0 INSERT INTO dbo.k_dashboard_dejalu (k_instance_id, cle, datelu) VALUES (@id, @cle, @date);",
                    K_Sql.Param("@id", Id), K_Sql.Param("@cle", colonne), K_Sql.ParamDate("@date", dateLu));
            }
            catch (Exception ex)
            {
                erreur = ex.Message;
            }
        }

        private DataTable LireDashboard(string sql, out string message, params SqlParameter[] parametres)
        {
            message = string.Empty;
            try
            {
                return K_Sql.LireInstance(this, "master", sql, parametres);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return new DataTable();
            }
        }

        /// <summary>
        /// Ajoute " AND colonne NOT LIKE '%motif%'" par message ignoré, chaque motif passé en paramètre (@discard0, @discard1…)
        /// </summary>
        internal static string FiltreDiscard(string colonne, List<string> discard, List<SqlParameter> parametres)
        {
            string filtre = string.Empty;
            for (int n = 0; n < discard.Count; n++)
            {
                filtre += " AND " + colonne + " NOT LIKE N'%' + @discard" + n + " + N'%'";
                parametres.Add(K_Sql.Param("@discard" + n, discard[n]));
            }
            return filtre;
        }

        /// <summary>
        /// Date au format des colonnes run_date et run_time de msdb réunies : aaaammjjhhmmss
        /// </summary>
        internal static long DateJob(DateTime d)
        {
            return d.Year * 10000000000L + d.Month * 100000000L + d.Day * 1000000L + d.Hour * 10000L + d.Minute * 100L + d.Second;
        }
        #endregion
    }
}
