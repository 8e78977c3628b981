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

        #region journaux de l'instance
        /// <summary>
        /// Requête sur une base de l'instance ; en cas d'erreur, table vide et erreur dans ex
        /// </summary>
        private DataTable LireOuErreur(string database, string sql, out Exception ex, params SqlParameter[] parametres)
        {
            ex = null;
            try
            {
                return K_Sql.LireInstance(this, database, sql, parametres);
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }

        /// <summary>
        /// Lignes d'un fichier du journal d'erreurs (0 = courant, 1..n = archives) entre deux dates : LogDate, ProcessInfo, Text.
        /// Sans informationnel, les messages "This is an informational message only" sont écartés
        /// </summary>
        public DataTable GetErrorLog2(out Exception ex, DateTime debut, DateTime fin, int fichier, bool informationnel)
        {
            return LireOuErreur("master", "SET NOCOUNT ON; "
                + "CREATE TABLE #log (LogDate datetime, ProcessInfo nvarchar(100), Text nvarchar(max)); "
                + "INSERT INTO #log EXEC master.dbo.xp_readerrorlog @fichier, 1, NULL, NULL, @debut, @fin; "
                + "SELECT LogDate, ProcessInfo, Text FROM #log WHERE @informationnel = 1 OR Text NOT LIKE N'%informational message%' ORDER BY LogDate DESC; "
                + "DROP TABLE #log;", out ex,
                K_Sql.Param("@fichier", fichier), K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin), K_Sql.Param("@informationnel", informationnel));
        }

        /// <summary>
        /// Journal de Database Mail (msdb) entre deux dates, avec le mail concerné s'il y en a un
        /// </summary>
        public DataTable GetDatabaseMailErrorLog(out Exception ex, DateTime debut, DateTime fin)
        {
            return LireOuErreur("msdb", "SELECT l.log_date AS [Log Date], l.event_type AS [Event Type], l.description AS [Description], "
                + "i.recipients AS [Recipients], i.subject AS [Subject], i.sent_status AS [Sent Status], l.process_id AS [Process Id], l.mailitem_id AS [Mail Item Id] "
                + "FROM dbo.sysmail_event_log l LEFT JOIN dbo.sysmail_allitems i ON i.mailitem_id = l.mailitem_id "
                + "WHERE l.log_date BETWEEN @debut AND @fin ORDER BY l.log_date DESC", out ex,
                K_Sql.ParamDate("@debut", debut), K_Sql.ParamDate("@fin", fin));
        }

        /// <summary>
        /// Événements de la trace par défaut entre deux dates (tous les fichiers log_n.trc du dossier de la trace)
        /// </summary>
        public DataTable GetDefaultTrace(out Exception ex, DateTime debut, DateTime fin)
        {
            return LireOuErreur("master", "DECLARE @path nvarchar(260); "
                + "SELECT @path = path FROM sys.traces WHERE is_default = 1; "
                // ...\log_123.trc devient ...\log.trc : la lecture commence au plus ancien fichier
                + "SET @path = REVERSE(SUBSTRING(REVERSE(@path), CHARINDEX(N'_', REVERSE(@path)) + 1, 260)) + N'.trc'; "
                + "SELECT t.StartTime AS [Start Time], e.name AS [Event], c.name AS [Category], t.DatabaseName AS [Database], t.ObjectName AS [Object], "
                + "t.LoginName AS [Login], t.HostName AS [Host], t.ApplicationName AS [Application], t.SPID, CAST(t.TextData AS nvarchar(max)) AS [Text] "
                + "FROM sys.fn_trace_gettable(@path, DEFAULT) t "
                + "INNER JOIN sys.trace_events e ON e.trace_event_id = t.EventClass "
                + "INNER JOIN sys.trace_categories c ON c.category_id = e.category_id "
                + "WHERE t.StartTime BETWEEN @debut AND @fin ORDER BY t.StartTime DESC", out ex,
                K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin));
        }
        #endregion

        #region jobs
        /// <summary>
        /// Exécutions des jobs (msdb) entre deux dates, une ligne par étape et une par job (Step Id 0) ;
        /// __DurationSec = durée en secondes. erreurs : seulement les exécutions en échec
        /// </summary>
        public DataTable GetJobHistory2(out Exception ex, DateTime debut, DateTime fin, bool erreurs)
        {
            return LireOuErreur("msdb", "SELECT dbo.agent_datetime(h.run_date, h.run_time) AS [Run Date], j.name AS [Job], h.step_id AS [Step Id], h.step_name AS [Step], "
                + "CASE h.run_status WHEN 0 THEN 'Failed' WHEN 1 THEN 'Succeeded' WHEN 2 THEN 'Retry' WHEN 3 THEN 'Canceled' WHEN 4 THEN 'In Progress' END AS [Status], "
                + "CAST(h.run_duration / 10000 AS varchar(10)) + ':' + RIGHT('0' + CAST(h.run_duration / 100 % 100 AS varchar(2)), 2) + ':' "
                + "+ RIGHT('0' + CAST(h.run_duration % 100 AS varchar(2)), 2) AS [Duration], "
                + "h.message AS [Message], h.retries_attempted AS [Retries], h.server AS [Server], "
                + "h.run_duration / 10000 * 3600 + h.run_duration / 100 % 100 * 60 + h.run_duration % 100 AS __DurationSec "
                + "FROM dbo.sysjobhistory h INNER JOIN dbo.sysjobs j ON j.job_id = h.job_id "
                + "WHERE dbo.agent_datetime(h.run_date, h.run_time) BETWEEN @debut AND @fin AND (@erreurs = 0 OR h.run_status = 0) "
                + "ORDER BY [Run Date] DESC, j.name, h.step_id", out ex,
                K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin), K_Sql.Param("@erreurs", erreurs));
        }

        /// <summary>
        /// Catégories de jobs (msdb) : category_id, name
        /// </summary>
        public DataTable GetJobCategory(out Exception ex)
        {
            return LireOuErreur("msdb", "SELECT category_id, name FROM dbo.syscategories WHERE category_class = 1 ORDER BY name", out ex);
        }

        /// <summary>
        /// Une exécution d'étape par K_Job, rangées par job puis étape, pour les catégories données ("1, 3, 7").
        /// sansHistorique : un job sans exécution dans la période donne une ligne sans RunDate par étape
        /// </summary>
        public List<K_Job> GetJobHistory(out Exception ex, DateTime debut, DateTime fin, bool sansHistorique, string categories)
        {
            DataTable dt = LireOuErreur("msdb", "SELECT CAST(j.job_id AS nvarchar(36)) AS job_id, j.name AS job_name, c.name AS category_name, j.enabled, "
                + "sc.frequence, sc.debut, st.step_id, st.step_name, h.run_date, h.run_time, h.run_duration, h.run_status, h.message "
                + "FROM dbo.sysjobs j "
                + "INNER JOIN dbo.syscategories c ON c.category_id = j.category_id "
                + "INNER JOIN dbo.sysjobsteps st ON st.job_id = j.job_id "
                + "OUTER APPLY (SELECT TOP (1) CASE s.freq_type WHEN 1 THEN 'Once' WHEN 4 THEN 'Daily' WHEN 8 THEN 'Weekly' WHEN 16 THEN 'Monthly' "
                + "WHEN 32 THEN 'Monthly relative' WHEN 64 THEN 'When SQL Server Agent starts' WHEN 128 THEN 'When the computer is idle' END AS frequence, "
                + "CONVERT(varchar(10), CONVERT(date, CONVERT(char(8), s.active_start_date)), 120) AS debut "
                + "FROM dbo.sysjobschedules js INNER JOIN dbo.sysschedules s ON s.schedule_id = js.schedule_id "
                + "WHERE js.job_id = j.job_id AND s.enabled = 1 ORDER BY s.schedule_id) sc "
                + "LEFT JOIN dbo.sysjobhistory h ON h.job_id = j.job_id AND h.step_id = st.step_id "
                + "AND dbo.agent_datetime(h.run_date, h.run_time) BETWEEN @debut AND @fin "
                + "WHERE CHARINDEX(N', ' + CAST(j.category_id AS nvarchar(10)) + N',', N', ' + @categories + N',') > 0 "
                + "AND (h.instance_id IS NOT NULL OR (@sansHistorique = 1 AND NOT EXISTS (SELECT 1 FROM dbo.sysjobhistory h2 "
                + "WHERE h2.job_id = j.job_id AND dbo.agent_datetime(h2.run_date, h2.run_time) BETWEEN @debut AND @fin))) "
                + "ORDER BY j.name, j.job_id, st.step_id, h.run_date, h.run_time", out ex,
                K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin), K_Sql.Param("@sansHistorique", sansHistorique), K_Sql.Param("@categories", categories));
            return Jobs(dt);
        }

        /// <summary>
        /// Lignes de GetJobHistory en K_Job (un run absent donne RunDate "")
        /// </summary>
        internal static List<K_Job> Jobs(DataTable dt)
        {
            List<K_Job> liste = new List<K_Job>();
            foreach (DataRow r in dt.Rows)
            {
                liste.Add(new K_Job
                {
                    JobId = r["job_id"].ToString(),
                    JobName = r["job_name"].ToString(),
                    CategoryName = r["category_name"].ToString(),
                    ProgFrequence = r["frequence"].ToString(),
                    ProgDebut = r["debut"].ToString(),
                    StepId = r["step_id"].ToString(),
                    StepName = r["step_name"].ToString(),
                    IsEnabled = r["enabled"].ToString(),
                    RunDate = r["run_date"].ToString(),
                    RunTime = r["run_time"].ToString(),
                    RunDuration = r["run_duration"].ToString(),
                    RunStatus = r["run_status"].ToString(),
                    Message = r["message"].ToString()
                });
            }
            return liste;
        }
        #endregion

        #region replication
        /// <summary>
        /// Bases de distribution de l'instance
        /// </summary>
        public List<string> GetDistributionDB(out Exception ex)
        {
            List<string> liste = new List<string>();
            foreach (DataRow r in LireOuErreur("master", "SELECT name FROM sys.databases WHERE is_distributor = 1 ORDER BY name", out ex).Rows)
            {
                liste.Add(r["name"].ToString());
            }
            return liste;
        }

        /// <summary>
        /// Serveur de distribution déclaré sur l'instance, "" s'il n'y en a pas
        /// </summary>
        public string GetDistributor(out Exception ex)
        {
            DataTable dt = LireOuErreur("master", "SELECT data_source FROM sys.servers WHERE is_distributor = 1", out ex);
            return dt.Rows.Count > 0 ? dt.Rows[0]["data_source"].ToString() : string.Empty;
        }

        /// <summary>
        /// Même requête sur chaque base de distribution, résultats mis bout à bout
        /// </summary>
        private DataTable LireDistributions(out Exception ex, Func<string, DataTable> lire)
        {
            DataTable dt = new DataTable();
            List<string> bases = GetDistributionDB(out ex);
            try
            {
                foreach (string db in bases)
                {
                    dt.Merge(lire(db));
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return dt;
        }

        /// <summary>
        /// Noms des abonnés : MSreplservers depuis SQL Server 2017, sinon les serveurs liés du distributeur
        /// </summary>
        private const string SqlAbonnes = "SET NOCOUNT ON; "
            + "DECLARE @srv TABLE (id int, name sysname); "
            + "IF OBJECT_ID(N'dbo.MSreplservers') IS NOT NULL INSERT INTO @srv EXEC (N'SELECT srvid, srvname FROM dbo.MSreplservers') "
            + "ELSE INSERT INTO @srv SELECT server_id, name FROM sys.servers; ";

        /// <summary>
        /// Abonnements de chaque base de distribution : commandes en attente (Undelivered) et livrées (Delivered)
        /// </summary>
        public DataTable GetReplication(out Exception ex)
        {
            return LireDistributions(out ex, db => K_Sql.LireInstance(this, db, SqlAbonnes
                + "SELECT DB_NAME() AS [Distribution Database], a.publisher_db AS [Publisher Database], a.publication AS [Publication], "
                + "ISNULL(s.name, CAST(a.subscriber_id AS nvarchar(10))) AS [Subscriber], a.subscriber_db AS [Database], "
                + "SUM(st.UndelivCmdsInDistDB) AS [Undelivered], SUM(st.DelivCmdsInDistDB) AS [Delivered] "
                + "FROM dbo.MSdistribution_status st "
                + "INNER JOIN dbo.MSdistribution_agents a ON a.id = st.agent_id "
                + "LEFT JOIN @srv s ON s.id = a.subscriber_id "
                + "GROUP BY a.publisher_db, a.publication, s.name, a.subscriber_id, a.subscriber_db"));
        }

        /// <summary>
        /// Articles d'un abonnement : commandes en attente (Commands Count) et livrées
        /// </summary>
        public DataTable GetReplicationArticles(string abonne, string database, out Exception ex)
        {
            return LireDistributions(out ex, db => K_Sql.LireInstance(this, db, SqlAbonnes
                + "SELECT a.publisher_db AS [Publisher Database], a.publication AS [Publication], ar.article AS [Article], "
                + "ar.source_owner + N'.' + ar.source_object AS [Source], st.UndelivCmdsInDistDB AS [Commands Count], st.DelivCmdsInDistDB AS [Delivered] "
                + "FROM dbo.MSdistribution_status st "
                + "INNER JOIN dbo.MSdistribution_agents a ON a.id = st.agent_id "
                + "LEFT JOIN @srv s ON s.id = a.subscriber_id "
                + "LEFT JOIN dbo.MSarticles ar ON ar.article_id = st.article_id AND ar.publisher_id = a.publisher_id AND ar.publisher_db = a.publisher_db "
                + "WHERE ISNULL(s.name, CAST(a.subscriber_id AS nvarchar(10))) = @abonne AND a.subscriber_db = @database",
                K_Sql.Param("@abonne", abonne), K_Sql.Param("@database", database)));
        }

        /// <summary>
        /// Transactions gardées par chaque base de distribution, par base publiée (Transactions Count)
        /// </summary>
        public DataTable GetReplicationTransactions(out Exception ex)
        {
            return LireDistributions(out ex, db => K_Sql.LireInstance(this, db,
                "SELECT DB_NAME() AS [Distribution Database], p.publisher_db AS [Publisher Database], COUNT(*) AS [Transactions Count], "
                + "MIN(t.entry_time) AS [Oldest Entry], MAX(t.entry_time) AS [Newest Entry] "
                + "FROM dbo.MSrepl_transactions t INNER JOIN dbo.MSpublisher_databases p ON p.id = t.publisher_database_id "
                + "GROUP BY p.publisher_db"));
        }

        /// <summary>
        /// Erreurs des agents des dernières 24 heures, les 1000 plus récentes par base de distribution
        /// </summary>
        public DataTable GetReplicationError(out Exception ex)
        {
            return LireDistributions(out ex, db => K_Sql.LireInstance(this, db,
                "SELECT TOP (1000) e.time, DB_NAME() AS [Distribution Database], e.source_name AS [Source], e.error_code AS [Error Code], e.error_text AS [Error Text] "
                + "FROM dbo.MSrepl_errors e WHERE e.time >= DATEADD(hour, -24, GETDATE()) ORDER BY e.time DESC"));
        }

        /// <summary>
        /// Débit et latence moyens de distribution par heure (entiers) : dt, Average Delivery Rate, Average Delivery Latency
        /// </summary>
        public DataTable GetReplicationStats(out Exception ex, DateTime debut, DateTime fin, string distribution)
        {
            return LireOuErreur(distribution, "SELECT DATEADD(hour, DATEDIFF(hour, 0, h.time), 0) AS dt, "
                + "CAST(AVG(h.delivery_rate) AS int) AS [Average Delivery Rate], CAST(AVG(CAST(h.delivery_latency AS bigint)) AS int) AS [Average Delivery Latency] "
                + "FROM dbo.MSdistribution_history h WHERE h.time BETWEEN @debut AND @fin "
                + "GROUP BY DATEADD(hour, DATEDIFF(hour, 0, h.time), 0) ORDER BY dt", out ex,
                K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin));
        }
        #endregion

        #region timeline
        /// <summary>
        /// Événements de la période, par date : ceux saisis dans le repository (1), les erreurs du journal (2), les exécutions de jobs (3).
        /// ex garde la dernière erreur ; les autres sources sont rendues
        /// </summary>
        public List<K_Timeline> GetTimeline(out Exception ex, DateTime debut, DateTime fin, bool mesEvenements, bool journal, bool jobs)
        {
            ex = null;
            Exception e;
            List<K_Timeline> liste = new List<K_Timeline>();
            if (mesEvenements)
            {
                try
                {
                    foreach (DataRow r in K_Sql.LireRepository(K_Timeline.Selection + "WHERE k_instance_id = @id AND datedebut <= @fin "
                        + "AND (CASE WHEN isduration = 1 THEN datefin ELSE datedebut END) >= @debut",
                        K_Sql.Param("@id", Id), K_Sql.ParamDate("@debut", debut), K_Sql.ParamDate("@fin", fin)).Rows)
                    {
                        liste.Add(new K_Timeline(r));
                    }
                }
                catch (Exception er)
                {
                    ex = er;
                }
            }
            if (journal)
            {
                DataTable archives = LireOuErreur("master", "SET NOCOUNT ON; "
                    // the Date column is month/day/year text, whatever the login's language
                    + "SET DATEFORMAT mdy; "
                    + "CREATE TABLE #archives ([Archive #] int, [Date] datetime, [Log File Size (Byte)] bigint); "
                    + "INSERT INTO #archives EXEC master.dbo.xp_enumerrorlogs; "
                    + "SELECT [Archive #], [Date] FROM #archives; DROP TABLE #archives;", out e);
                ex = e ?? ex;
                foreach (int fichier in FichiersJournal(archives, debut))
                {
                    liste.AddRange(EvenementsJournal(GetErrorLog2(out e, debut, fin, fichier, false)));
                    ex = e ?? ex;
                }
            }
            if (jobs)
            {
                liste.AddRange(EvenementsJobs(GetJobHistory2(out e, debut, fin, false)));
                ex = e ?? ex;
            }
            liste.Sort((a, b) => a.DateDebut.CompareTo(b.DateDebut));
            return liste;
        }

        /// <summary>
        /// Fichiers du journal à lire depuis debut : le courant (0) et les archives écrites depuis (colonnes de xp_enumerrorlogs)
        /// </summary>
        internal static List<int> FichiersJournal(DataTable archives, DateTime debut)
        {
            List<int> fichiers = new List<int> { 0 };
            foreach (DataRow r in archives.Rows)
            {
                int numero = Convert.ToInt32(r["Archive #"]);
                if (numero > 0 && Convert.ToDateTime(r["Date"]) >= debut)
                {
                    fichiers.Add(numero);
                }
            }
            return fichiers;
        }

        /// <summary>
        /// Lignes du journal d'erreurs en événements rouges ponctuels
        /// </summary>
        internal static List<K_Timeline> EvenementsJournal(DataTable log)
        {
            List<K_Timeline> liste = new List<K_Timeline>();
            foreach (DataRow r in log.Rows)
            {
                DateTime date = (DateTime)r["LogDate"];
                liste.Add(new K_Timeline { EventType = 2, DateDebut = date, DateFin = date, Titre = r["Text"].ToString(),
                    Description = r["Text"].ToString(), CreatedBy = r["ProcessInfo"].ToString() });
            }
            return liste;
        }

        /// <summary>
        /// Exécutions de job (Step Id 0 de GetJobHistory2) en événements bleus qui durent le temps du job
        /// </summary>
        internal static List<K_Timeline> EvenementsJobs(DataTable historique)
        {
            List<K_Timeline> liste = new List<K_Timeline>();
            foreach (DataRow r in historique.Rows)
            {
                if (Convert.ToInt32(r["Step Id"]) == 0)
                {
                    DateTime date = (DateTime)r["Run Date"];
                    liste.Add(new K_Timeline { EventType = 3, DateDebut = date, DateFin = date.AddSeconds(Convert.ToInt32(r["__DurationSec"])),
                        IsDuration = true, Titre = r["Job"].ToString(), Description = r["Message"].ToString(), CreatedBy = r["Status"].ToString() });
                }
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
