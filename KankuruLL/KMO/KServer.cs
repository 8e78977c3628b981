using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using KankuruLL;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Aides SMO et vues système au niveau de l'instance.
    /// </summary>
    public static class KServer
    {
        #region connexions et sessions
        /// <summary>
        /// Sessions de l'instance, comme sp_who2 (une ligne par session, requête en cours s'il y en a une)
        /// </summary>
        public static DataTable GetWho(Server serveur)
        {
            return Lire(serveur, "SELECT s.session_id AS SPID, COALESCE(r.status, s.status) AS Status, s.login_name AS Login, s.host_name AS HostName, "
                + "NULLIF(r.blocking_session_id, 0) AS BlkBy, DB_NAME(COALESCE(r.database_id, s.database_id)) AS DBName, r.command AS Command, "
                + "s.cpu_time AS CPUTime, s.reads + s.writes AS DiskIO, s.last_request_start_time AS LastBatch, s.program_name AS ProgramName "
                + "FROM sys.dm_exec_sessions s LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id "
                + "ORDER BY s.session_id");
        }

        /// <summary>
        /// Membres du rôle sysadmin (logins et groupes Windows)
        /// </summary>
        public static DataTable GetWhoIsSa(Server serveur)
        {
            return Lire(serveur, "SELECT p.name AS [Login], p.type_desc AS [Type], p.is_disabled AS [Disabled], p.create_date AS [Create Date], "
                + "p.modify_date AS [Modify Date], p.default_database_name AS [Default Database] "
                + "FROM sys.server_role_members m "
                + "INNER JOIN sys.server_principals r ON r.principal_id = m.role_principal_id "
                + "INNER JOIN sys.server_principals p ON p.principal_id = m.member_principal_id "
                + "WHERE r.name = N'sysadmin' ORDER BY p.name");
        }

        /// <summary>
        /// Lignes "Login failed" d'un fichier du journal d'erreurs (0 = courant) entre deux dates ; le message est la colonne texte
        /// </summary>
        public static DataTable GetLoginFailed(Server serveur, DateTime debut, DateTime fin, int fichier)
        {
            return Lire(serveur, "SET NOCOUNT ON; "
                + "CREATE TABLE #log (LogDate datetime, ProcessInfo nvarchar(100), texte nvarchar(max)); "
                + "INSERT INTO #log EXEC master.dbo.xp_readerrorlog @fichier, 1, N'Login failed', NULL, @debut, @fin; "
                + "SELECT LogDate, ProcessInfo, texte FROM #log ORDER BY LogDate DESC; "
                + "DROP TABLE #log;",
                K_Sql.Param("@fichier", fichier), K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin));
        }

        /// <summary>
        /// Activité par login : sessions ouvertes, CPU, lectures, écritures, mémoire (sessions utilisateur)
        /// </summary>
        public static DataTable GetLoginStats(Server serveur)
        {
            return Lire(serveur, "SELECT s.login_name AS [Login], COUNT(*) AS [Sessions], SUM(CASE WHEN s.status = N'running' THEN 1 ELSE 0 END) AS [Running], "
                + "SUM(CONVERT(bigint, s.cpu_time)) AS [CPU Time (ms)], SUM(s.logical_reads) AS [Logical Reads], SUM(s.reads) AS [Reads], SUM(s.writes) AS [Writes], "
                + "SUM(s.memory_usage) * 8 AS [Memory (KB)], MIN(s.login_time) AS [First Login], MAX(s.last_request_end_time) AS [Last Request] "
                + "FROM sys.dm_exec_sessions s WHERE s.is_user_process = 1 "
                + "GROUP BY s.login_name ORDER BY [CPU Time (ms)] DESC");
        }

        /// <summary>
        /// Connexions ouvertes par login, poste, programme et adresse cliente
        /// </summary>
        public static DataTable GetLoginConnections(Server serveur)
        {
            return Lire(serveur, "SELECT s.login_name AS [Login], s.host_name AS [Host], s.program_name AS [Program], c.client_net_address AS [Client Address], "
                + "c.net_transport AS [Transport], c.auth_scheme AS [Authentication], COUNT(*) AS [Connections], MAX(c.connect_time) AS [Last Connection] "
                + "FROM sys.dm_exec_connections c INNER JOIN sys.dm_exec_sessions s ON s.session_id = c.session_id "
                + "GROUP BY s.login_name, s.host_name, s.program_name, c.client_net_address, c.net_transport, c.auth_scheme "
                + "ORDER BY [Connections] DESC, [Login]");
        }
        #endregion

        #region sauvegardes
        /// <summary>
        /// Dernières sauvegardes de chaque base (msdb) ; DatabaseName identifie la base
        /// </summary>
        public static DataTable GetBackupHistory(Server serveur)
        {
            return Lire(serveur, "SELECT d.name AS DatabaseName, d.recovery_model_desc AS [Recovery Model], "
                + "MAX(CASE WHEN b.type = 'D' AND b.is_snapshot = 0 THEN b.backup_finish_date END) AS [Last Full], "
                + "MAX(CASE WHEN b.type = 'I' THEN b.backup_finish_date END) AS [Last Differential], "
                + "MAX(CASE WHEN b.type = 'L' THEN b.backup_finish_date END) AS [Last Transaction Log], "
                + "MAX(CASE WHEN b.is_snapshot = 1 THEN b.backup_finish_date END) AS [Last Snapshot], "
                + "COUNT(b.backup_set_id) AS [Backups] "
                + "FROM sys.databases d LEFT JOIN msdb.dbo.backupset b ON b.database_name = d.name "
                + "WHERE d.name <> N'tempdb' "
                + "GROUP BY d.name, d.recovery_model_desc ORDER BY d.name");
        }
        #endregion

        #region carte d'identité de l'instance
        /// <summary>
        /// Nom commercial de la version, par exemple "SQL Server 2016 SP2 CU17"
        /// </summary>
        public static string VersionName(Server s)
        {
            object maj = Lire(s, "SELECT SERVERPROPERTY('ProductUpdateLevel') AS updatelevel").Rows[0][0];
            return NomVersion(s.VersionMajor, s.VersionMinor, s.ProductLevel, Convert.ToString(maj));
        }

        /// <summary>
        /// Nom de la version d'après son numéro, suivi du niveau (RTM, SPn) et de la mise à jour (CUn) s'ils sont donnés
        /// </summary>
        internal static string NomVersion(int major, int minor, string niveau, string miseAJour)
        {
            string nom;
            switch (major)
            {
                case 8: nom = "2000"; break;
                case 9: nom = "2005"; break;
                case 10: nom = minor >= 50 ? "2008 R2" : "2008"; break;
                case 11: nom = "2012"; break;
                case 12: nom = "2014"; break;
                case 13: nom = "2016"; break;
                case 14: nom = "2017"; break;
                case 15: nom = "2019"; break;
                case 16: nom = "2022"; break;
                case 17: nom = "2025"; break;
                default: nom = major + "." + minor; break;
            }
            StringBuilder sb = new StringBuilder("SQL Server " + nom);
            foreach (string partie in new[] { niveau, miseAJour })
            {
                if (!string.IsNullOrEmpty(partie))
                {
                    sb.Append(" " + partie);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Type de machine virtuelle (NONE, HYPERVISOR, OTHER)
        /// </summary>
        public static string MachineType(Server s)
        {
            return Lire(s, "SELECT virtual_machine_type_desc FROM sys.dm_os_sys_info").Rows[0][0].ToString();
        }

        /// <summary>
        /// Colonnes drive, FreeSpace et TotalSize (Mo) des disques qui portent des fichiers ;
        /// avant 2012 seul l'espace libre est connu (xp_fixeddrives) et TotalSize vaut 0
        /// </summary>
        public static DataTable GetFreeDiskSpace(Server s)
        {
            if (s.VersionMajor >= 11)
            {
                return Lire(s, "SELECT DISTINCT vs.volume_mount_point AS drive, vs.available_bytes / 1048576 AS FreeSpace, vs.total_bytes / 1048576 AS TotalSize "
                    + "FROM sys.master_files mf CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) vs ORDER BY drive");
            }
            return Lire(s, "CREATE TABLE #drives (drive nvarchar(10), FreeSpace bigint); "
                + "INSERT INTO #drives EXEC master.dbo.xp_fixeddrives; "
                + "SELECT drive, FreeSpace, CAST(0 AS bigint) AS TotalSize FROM #drives ORDER BY drive; "
                + "DROP TABLE #drives;");
        }

        /// <summary>
        /// Date du dernier démarrage de l'instance
        /// </summary>
        public static DateTime LastRestart(Server s)
        {
            return (DateTime)Lire(s, "SELECT sqlserver_start_time FROM sys.dm_os_sys_info").Rows[0][0];
        }

        /// <summary>
        /// Colonnes servicename et serviceInfo (état, démarrage, compte) des services de l'instance ;
        /// le service SQL Server lui-même vient en dernier
        /// </summary>
        public static DataTable ServiceStatus(Server s)
        {
            return Lire(s, "SELECT servicename, status_desc + N' (' + startup_type_desc + N', ' + service_account + N')' AS serviceInfo "
                + "FROM sys.dm_server_services ORDER BY servicename DESC");
        }

        /// <summary>
        /// Trace flags actifs au niveau global (colonnes TraceFlag, Status, Global, Session)
        /// </summary>
        public static DataTable GetActiveTraceFlags(Server s)
        {
            return Lire(s, "DBCC TRACESTATUS(-1) WITH NO_INFOMSGS");
        }
        #endregion

        #region performances
        /// <summary>
        /// Attentes d'entrées/sorties par fichier depuis le démarrage, les plus longues d'abord
        /// </summary>
        public static DataTable GetIOStatistics(Server s)
        {
            return Lire(s, "SELECT DB_NAME(vfs.database_id) AS [Database], mf.name AS [Logical Name], mf.physical_name AS [Physical Name], mf.type_desc AS [File Type], "
                + "vfs.num_of_reads AS [Reads], vfs.io_stall_read_ms AS [Read Stall (ms)], "
                + "CAST(vfs.io_stall_read_ms * 1.0 / NULLIF(vfs.num_of_reads, 0) AS decimal(18,2)) AS [Avg Read Stall (ms)], "
                + "vfs.num_of_writes AS [Writes], vfs.io_stall_write_ms AS [Write Stall (ms)], "
                + "CAST(vfs.io_stall_write_ms * 1.0 / NULLIF(vfs.num_of_writes, 0) AS decimal(18,2)) AS [Avg Write Stall (ms)], "
                + "vfs.io_stall AS [IO Stall (ms)], "
                + "CAST(vfs.io_stall * 1.0 / NULLIF(vfs.num_of_reads + vfs.num_of_writes, 0) AS decimal(18,2)) AS [Avg IO Stall (ms)] "
                + "FROM sys.dm_io_virtual_file_stats(NULL, NULL) vfs "
                + "INNER JOIN sys.master_files mf ON mf.database_id = vfs.database_id AND mf.file_id = vfs.file_id "
                + "ORDER BY vfs.io_stall DESC");
        }

        /// <summary>
        /// Attentes cumulées depuis le démarrage sans celles de la liste ignoree (texte "'A', 'B', ''") :
        /// "Wait Time" en secondes, Category et Description (fichier des wait types) ajoutées
        /// </summary>
        public static DataTable GetWaitStatistics(Server s, string ignoree)
        {
            List<SqlParameter> parametres = new List<SqlParameter>();
            foreach (string nom in ListeNoms(ignoree))
            {
                parametres.Add(new SqlParameter("@w" + parametres.Count, nom));
            }
            string filtre = string.Empty;
            if (parametres.Count > 0)
            {
                filtre = " AND wait_type NOT IN (" + string.Join(", ", parametres.ConvertAll(p => p.ParameterName)) + ")";
            }
            DataTable dt = Lire(s, "SELECT wait_type AS [Wait Type], CAST(wait_time_ms / 1000.0 AS decimal(18,2)) AS [Wait Time], "
                + "CAST(100.0 * wait_time_ms / SUM(wait_time_ms) OVER () AS decimal(5,2)) AS [Percent], "
                + "CAST((wait_time_ms - signal_wait_time_ms) / 1000.0 AS decimal(18,2)) AS [Resource Wait Time], "
                + "CAST(signal_wait_time_ms / 1000.0 AS decimal(18,2)) AS [Signal Wait Time], "
                + "waiting_tasks_count AS [Waiting Tasks], "
                + "CAST(wait_time_ms * 1.0 / NULLIF(waiting_tasks_count, 0) AS decimal(18,2)) AS [Avg Wait (ms)], "
                + "max_wait_time_ms AS [Max Wait (ms)] "
                + "FROM sys.dm_os_wait_stats WHERE wait_time_ms > 0" + filtre + " ORDER BY wait_time_ms DESC", parametres.ToArray());
            dt.Columns.Add("Category", typeof(string)).SetOrdinal(1);
            dt.Columns.Add("Description", typeof(string));
            Dictionary<string, string> descriptions = Resources.WaitTypes.GetWaitsDictionary();
            foreach (DataRow r in dt.Rows)
            {
                string wait = r["Wait Type"].ToString();
                r["Category"] = CategorieWait(wait);
                string description;
                r["Description"] = descriptions.TryGetValue(wait, out description) ? description : string.Empty;
            }
            return dt;
        }

        /// <summary>
        /// Noms d'une liste SQL entre apostrophes ("'A', 'B', ''" donne A, B et "") ; '' dans un nom rend une apostrophe
        /// </summary>
        internal static List<string> ListeNoms(string liste)
        {
            List<string> noms = new List<string>();
            StringBuilder nom = null;
            for (int i = 0; i < liste.Length; i++)
            {
                char c = liste[i];
                if (nom == null)
                {
                    if (c == '\'') { nom = new StringBuilder(); }
                }
                else if (c != '\'')
                {
                    nom.Append(c);
                }
                else if (i + 1 < liste.Length && liste[i + 1] == '\'')
                {
                    nom.Append('\'');
                    i++;
                }
                else
                {
                    noms.Add(nom.ToString());
                    nom = null;
                }
            }
            return noms;
        }

        /// <summary>
        /// Catégories des attentes (celles du Query Store) : noms exacts, ou préfixes terminés par *
        /// </summary>
        private static readonly string[][] _categoriesWait =
        {
            new[] { "CPU", "SOS_SCHEDULER_YIELD" },
            new[] { "Worker Thread", "THREADPOOL" },
            new[] { "Lock", "LCK_M_*" },
            new[] { "Latch", "LATCH_*" },
            new[] { "Buffer Latch", "PAGELATCH_*" },
            new[] { "Buffer IO", "PAGEIOLATCH_*" },
            new[] { "Compilation", "RESOURCE_SEMAPHORE_QUERY_COMPILE" },
            new[] { "SQL CLR", "CLR*", "SQLCLR*" },
            new[] { "Mirroring", "DBMIRROR*" },
            new[] { "Transaction", "XACT*", "DTC*", "TRAN_MARKLATCH_*", "MSQL_XACT_*", "TRANSACTION_MUTEX" },
            new[] { "Idle", "SLEEP_*", "LAZYWRITER_SLEEP", "SQLTRACE_BUFFER_FLUSH", "SQLTRACE_INCREMENTAL_FLUSH_SLEEP", "SQLTRACE_WAIT_ENTRIES",
                "FT_IFTS_SCHEDULER_IDLE_WAIT", "XE_DISPATCHER_WAIT", "REQUEST_FOR_DEADLOCK_SEARCH", "LOGMGR_QUEUE", "ONDEMAND_TASK_QUEUE",
                "CHECKPOINT_QUEUE", "XE_TIMER_EVENT" },
            new[] { "Preemptive", "PREEMPTIVE_*" },
            new[] { "Service Broker", "BROKER_*" },
            new[] { "Tran Log IO", "LOGMGR", "LOGBUFFER", "LOGMGR_RESERVE_APPEND", "LOGMGR_FLUSH", "LOGMGR_PMM_LOG", "CHKPT", "WRITELOG" },
            new[] { "Network IO", "ASYNC_NETWORK_IO", "NET_WAITFOR_PACKET", "PROXY_NETWORK_IO", "EXTERNAL_SCRIPT_NETWORK_IOF" },
            new[] { "Parallelism", "CXPACKET", "CXCONSUMER", "EXCHANGE", "HT*", "BMP*", "BP*" },
            new[] { "Memory", "RESOURCE_SEMAPHORE", "CMEMTHREAD", "CMEMPARTITIONED", "EE_PMOLOCK", "MEMORY_ALLOCATION_EXT",
                "RESERVED_MEMORY_ALLOCATION_EXT", "MEMORY_GRANT_UPDATE" },
            new[] { "User Wait", "WAITFOR", "WAIT_FOR_RESULTS", "BROKER_RECEIVE_WAITFOR" },
            new[] { "Tracing", "TRACEWRITE", "SQLTRACE_LOCK", "SQLTRACE_FILE_BUFFER", "SQLTRACE_FILE_WRITE_IO_COMPLETION",
                "SQLTRACE_FILE_READ_IO_COMPLETION", "SQLTRACE_PENDING_BUFFER_WRITERS", "SQLTRACE_SHUTDOWN", "QUERY_TRACEOUT", "TRACE_EVTNOTIF" },
            new[] { "Full Text Search", "FT_RESTART_CRAWL", "FULLTEXT GATHERER", "MSSEARCH", "FT_METADATA_MUTEX", "FT_IFTSHC_MUTEX",
                "FT_IFTSISM_MUTEX", "FT_IFTS_RWLOCK", "FT_COMPROWSET_RWLOCK", "FT_MASTER_MERGE", "FT_PROPERTYLIST_CACHE",
                "FT_MASTER_MERGE_COORDINATOR", "PWAIT_RESOURCE_SEMAPHORE_FT_PARALLEL_QUERY_SYNC" },
            new[] { "Other Disk IO", "ASYNC_IO_COMPLETION", "IO_COMPLETION", "BACKUPIO", "WRITE_COMPLETION", "IO_QUEUE_LIMIT", "IO_RETRY" },
            new[] { "Log Rate Governor", "LOG_RATE_GOVERNOR", "POOL_LOG_RATE_GOVERNOR", "HADR_THROTTLE_LOG_RATE_GOVERNOR", "INSTANCE_LOG_RATE_GOVERNOR" },
            new[] { "Replication", "SE_REPL_*", "REPL_*", "HADR_*", "PWAIT_HADR_*", "REPLICA_WRITES", "FCB_REPLICA_WRITE", "FCB_REPLICA_READ", "PWAIT_HADRSIM" }
        };

        /// <summary>
        /// Catégorie d'une attente : un nom exact l'emporte sur un préfixe, sinon "Other"
        /// </summary>
        internal static string CategorieWait(string waitType)
        {
            foreach (string[] c in _categoriesWait)
            {
                if (Array.IndexOf(c, waitType, 1) > 0) { return c[0]; }
            }
            foreach (string[] c in _categoriesWait)
            {
                for (int i = 1; i < c.Length; i++)
                {
                    if (c[i].EndsWith("*") && waitType.StartsWith(c[i].TrimEnd('*'), StringComparison.Ordinal)) { return c[0]; }
                }
            }
            return "Other";
        }

        /// <summary>
        /// Colonnes de tri des top 50, calculées sur sys.dm_exec_procedure_stats ou sys.dm_exec_query_stats (alias qs)
        /// </summary>
        private const string ColonnesTop50 = "qs.execution_count AS [Execution Count], "
            + "qs.total_worker_time / 1000 AS [Total CPU (ms)], qs.total_worker_time / 1000 / qs.execution_count AS [Avg CPU (ms)], "
            + "qs.total_elapsed_time / 1000 AS [Total Elapsed (ms)], qs.total_elapsed_time / 1000 / qs.execution_count AS [Avg Elapsed (ms)], "
            + "qs.total_logical_reads AS [Total Logical Reads], qs.total_logical_writes AS [Total Logical Writes], "
            + "qs.total_physical_reads AS [Total Physical Reads], qs.last_execution_time AS [Last Execution]";

        /// <summary>
        /// Tri par la colonne nommée dans @tri ("[Total CPU (ms)]"...), "[Execution Count]" sinon
        /// </summary>
        private const string TriTop50 = "CASE @tri WHEN '[Total CPU (ms)]' THEN [Total CPU (ms)] WHEN '[Avg CPU (ms)]' THEN [Avg CPU (ms)] "
            + "WHEN '[Total Elapsed (ms)]' THEN [Total Elapsed (ms)] WHEN '[Avg Elapsed (ms)]' THEN [Avg Elapsed (ms)] "
            + "WHEN '[Total Logical Reads]' THEN [Total Logical Reads] WHEN '[Total Logical Writes]' THEN [Total Logical Writes] "
            + "WHEN '[Total Physical Reads]' THEN [Total Physical Reads] ELSE [Execution Count] END DESC";

        /// <summary>
        /// Les top procédures stockées du cache (SQL Server 2008 et plus), triées par la colonne tri ("[Execution Count]"...)
        /// </summary>
        public static DataTable GetTop50StoredProcedures(Server s, string tri, int top)
        {
            return Lire(s, "SELECT TOP (@top) * FROM (SELECT DB_NAME(qs.database_id) AS [Database], "
                + "OBJECT_SCHEMA_NAME(qs.object_id, qs.database_id) + N'.' + OBJECT_NAME(qs.object_id, qs.database_id) AS [Procedure], "
                + ColonnesTop50 + ", qs.cached_time AS [Cached Time] FROM sys.dm_exec_procedure_stats qs) t ORDER BY " + TriTop50,
                new SqlParameter("@top", top), new SqlParameter("@tri", tri));
        }

        /// <summary>
        /// Les top requêtes du cache des plans (texte de l'instruction), triées par la colonne tri ("[Execution Count]"...)
        /// </summary>
        public static DataTable GetTop50Queries(Server s, string tri, int top)
        {
            return Lire(s, "SELECT TOP (@top) * FROM (SELECT DB_NAME(st.dbid) AS [Database], "
                + "SUBSTRING(st.text, qs.statement_start_offset / 2 + 1, (CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text) "
                + "ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2 + 1) AS [Query], "
                + ColonnesTop50 + ", qs.creation_time AS [Cached Time] FROM sys.dm_exec_query_stats qs "
                + "CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st) t ORDER BY " + TriTop50,
                new SqlParameter("@top", top), new SqlParameter("@tri", tri));
        }

        /// <summary>
        /// Plans du cache avec leur texte : colonnes text, Plan Type, Query Type, Use Count et Query Plan (XML)
        /// </summary>
        public static DataTable GetPlanCache(Server s)
        {
            return Lire(s, "SELECT st.text, cp.cacheobjtype AS [Plan Type], cp.objtype AS [Query Type], cp.usecounts AS [Use Count], "
                + "CAST(qp.query_plan AS nvarchar(max)) AS [Query Plan] FROM sys.dm_exec_cached_plans cp "
                + "CROSS APPLY sys.dm_exec_sql_text(cp.plan_handle) st CROSS APPLY sys.dm_exec_query_plan(cp.plan_handle) qp "
                + "WHERE qp.query_plan IS NOT NULL ORDER BY cp.usecounts DESC");
        }

        /// <summary>
        /// Temps processeur des plans en cache par base : Database Name, CPU Time (ms) et CPU Percent
        /// </summary>
        public static DataTable GetCPUbyDatabase(Server s)
        {
            return Lire(s, "WITH cpu AS (SELECT CONVERT(int, pa.value) AS database_id, SUM(qs.total_worker_time) / 1000 AS cpu_ms "
                + "FROM sys.dm_exec_query_stats qs CROSS APPLY sys.dm_exec_plan_attributes(qs.plan_handle) pa "
                + "WHERE pa.attribute = N'dbid' GROUP BY CONVERT(int, pa.value)) "
                + "SELECT CASE database_id WHEN 32767 THEN N'ResourceDb' ELSE DB_NAME(database_id) END AS [Database Name], cpu_ms AS [CPU Time (ms)], "
                + "CAST(ISNULL(cpu_ms * 100.0 / NULLIF(SUM(cpu_ms) OVER (), 0), 0) AS decimal(5,2)) AS [CPU Percent] "
                + "FROM cpu ORDER BY cpu_ms DESC");
        }

        /// <summary>
        /// Utilisation processeur des dernières minutes (une ligne par minute) : EventTime, system_cpu (tout le serveur) et sql_cpu (l'instance), en %
        /// </summary>
        public static DataTable GetCPUFromRing(Server s)
        {
            return Lire(s, "DECLARE @now bigint = (SELECT ms_ticks FROM sys.dm_os_sys_info); "
                + "SELECT DATEADD(ms, -1 * CONVERT(int, @now - r.[timestamp]), GETDATE()) AS EventTime, 100 - r.SystemIdle AS system_cpu, r.ProcessUtilization AS sql_cpu "
                + "FROM (SELECT [timestamp], "
                + "CONVERT(xml, record).value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS SystemIdle, "
                + "CONVERT(xml, record).value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS ProcessUtilization "
                + "FROM sys.dm_os_ring_buffers WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%') r "
                + "ORDER BY EventTime");
        }

        /// <summary>
        /// Pages du buffer pool par base : Database Name, Buffer Size (MB), Dirty Pages (MB), Buffer Percent
        /// </summary>
        public static DataTable GetDatabaseBuffer(Server s)
        {
            return Lire(s, "SELECT CASE database_id WHEN 32767 THEN N'ResourceDb' ELSE DB_NAME(database_id) END AS [Database Name], "
                + "CAST(COUNT_BIG(*) / 128.0 AS decimal(18,2)) AS [Buffer Size (MB)], "
                + "CAST(SUM(CASE WHEN is_modified = 1 THEN 1 ELSE 0 END) / 128.0 AS decimal(18,2)) AS [Dirty Pages (MB)], "
                + "CAST(COUNT_BIG(*) * 100.0 / SUM(COUNT_BIG(*)) OVER () AS decimal(5,2)) AS [Buffer Percent] "
                + "FROM sys.dm_os_buffer_descriptors GROUP BY database_id ORDER BY [Buffer Size (MB)] DESC");
        }
        #endregion

        #region fichiers et disques
        /// <summary>
        /// Remplit @files (base, fichier, type DATA/LOG, taille et espace utilisé en Mo) pour chaque base en ligne accessible
        /// </summary>
        private const string FichiersBases = "DECLARE @files TABLE (DatabaseName nvarchar(128), FileName nvarchar(128), physical_name nvarchar(260), "
            + "FileType nvarchar(4), FileSize decimal(18,2), UsedSpace decimal(18,2)); "
            + "DECLARE @db nvarchar(128), @proc nvarchar(300); "
            + "DECLARE bases CURSOR LOCAL FAST_FORWARD FOR SELECT name FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1; "
            + "OPEN bases; FETCH NEXT FROM bases INTO @db; "
            + "WHILE @@FETCH_STATUS = 0 BEGIN "
            + "SET @proc = QUOTENAME(@db) + N'.sys.sp_executesql'; "
            + "INSERT INTO @files EXEC @proc N'SELECT DB_NAME(), name, physical_name, CASE type WHEN 1 THEN N''LOG'' ELSE N''DATA'' END, "
            + "size / 128.0, ISNULL(FILEPROPERTY(name, ''SpaceUsed''), 0) / 128.0 FROM sys.database_files WHERE type IN (0, 1)'; "
            + "FETCH NEXT FROM bases INTO @db; END; "
            + "CLOSE bases; DEALLOCATE bases; ";

        private const string SelectFileSize = "SELECT DatabaseName AS [Database], FileName AS [Logical Name], physical_name AS [Physical Name], "
            + "FileSize AS [Size (MB)], UsedSpace AS [Used (MB)], FileSize - UsedSpace AS [Free (MB)], "
            + "CAST(ISNULL((FileSize - UsedSpace) * 100 / NULLIF(FileSize, 0), 0) AS decimal(5,2)) AS [Free %] "
            + "FROM @files WHERE FileType = @type ORDER BY [Free (MB)] DESC";

        /// <summary>
        /// Fichiers de données ou journaux de toutes les bases, avec l'espace libre qu'on peut regagner (le plus grand d'abord)
        /// </summary>
        public static DataTable GetFileSize(Server s, Enums.FileType type)
        {
            return Lire(s, FichiersBases + SelectFileSize, new SqlParameter("@type", type.ToString()));
        }

        /// <summary>
        /// Dernière croissance automatique par fichier, lue dans la trace par défaut (si elle est active)
        /// </summary>
        private const string SelectTreeMaps = "DECLARE @path nvarchar(260) = (SELECT path FROM sys.traces WHERE is_default = 1); "
            + "DECLARE @growth TABLE (DatabaseName nvarchar(256), FileName nvarchar(256), LastGrowth datetime); "
            + "IF @path IS NOT NULL INSERT INTO @growth SELECT DatabaseName, FileName, MAX(StartTime) "
            + "FROM sys.fn_trace_gettable(@path, DEFAULT) WHERE EventClass IN (92, 93) GROUP BY DatabaseName, FileName; "
            + "SELECT f.FileName, f.physical_name, f.FileSize, "
            + "CAST(ISNULL((f.FileSize - f.UsedSpace) * 100 / NULLIF(f.FileSize, 0), 0) AS decimal(5,2)) AS FreeSpace, "
            + "f.FileType, f.DatabaseName, DATEDIFF(day, g.LastGrowth, GETDATE()) AS LastGrowth "
            + "FROM @files f LEFT JOIN @growth g ON g.DatabaseName = f.DatabaseName AND g.FileName = f.FileName "
            + "WHERE f.FileSize BETWEEN @mini AND @maxi AND ((@data = 1 AND f.FileType = N'DATA') OR (@log = 1 AND f.FileType = N'LOG')) "
            + "ORDER BY f.FileSize DESC";

        /// <summary>
        /// Fichiers dont la taille (Mo) est entre mini et maxi : FileName, physical_name, FileSize (Mo), FreeSpace (% libre),
        /// FileType (DATA ou LOG), DatabaseName, LastGrowth (jours depuis la dernière croissance automatique, NULL si inconnue)
        /// </summary>
        public static DataTable GetFileTreeMaps(Server s, int mini, int maxi, bool data, bool log)
        {
            return Lire(s, FichiersBases + SelectTreeMaps, new SqlParameter("@mini", mini), new SqlParameter("@maxi", maxi),
                new SqlParameter("@data", data), new SqlParameter("@log", log));
        }

        /// <summary>
        /// Fichiers de tempdb : taille, espace libre (fichiers de données), croissance et taille maximale
        /// </summary>
        public static DataTable GetTempDBFiles(Server s)
        {
            return Lire(s, "SELECT df.name AS [Logical Name], df.physical_name AS [Physical Name], df.type_desc AS [File Type], "
                + "CAST(df.size / 128.0 AS decimal(18,2)) AS [Size (MB)], CAST(su.unallocated_extent_page_count / 128.0 AS decimal(18,2)) AS [Free (MB)], "
                + "CASE WHEN df.is_percent_growth = 1 THEN CAST(df.growth AS nvarchar(20)) + N' %' "
                + "ELSE CAST(CAST(df.growth / 128.0 AS decimal(18,2)) AS nvarchar(20)) + N' MB' END AS [Growth], "
                + "CASE df.max_size WHEN -1 THEN N'Unlimited' ELSE CAST(CAST(df.max_size / 128.0 AS decimal(18,2)) AS nvarchar(20)) + N' MB' END AS [Max Size] "
                + "FROM tempdb.sys.database_files df LEFT JOIN tempdb.sys.dm_db_file_space_usage su ON su.file_id = df.file_id "
                + "ORDER BY df.type, df.file_id");
        }

        /// <summary>
        /// Occupation des fichiers de données de tempdb : colonnes Usage et Size (MB)
        /// </summary>
        public static DataTable GetTempDBSpaceUsage(Server s)
        {
            return Lire(s, "SELECT u.Usage, CAST(u.Pages / 128.0 AS decimal(18,2)) AS [Size (MB)] FROM ("
                + "SELECT N'User Objects' AS Usage, SUM(user_object_reserved_page_count) AS Pages FROM tempdb.sys.dm_db_file_space_usage "
                + "UNION ALL SELECT N'Internal Objects', SUM(internal_object_reserved_page_count) FROM tempdb.sys.dm_db_file_space_usage "
                + "UNION ALL SELECT N'Version Store', SUM(version_store_reserved_page_count) FROM tempdb.sys.dm_db_file_space_usage "
                + "UNION ALL SELECT N'Mixed Extents', SUM(mixed_extent_page_count) FROM tempdb.sys.dm_db_file_space_usage "
                + "UNION ALL SELECT N'Free Space', SUM(unallocated_extent_page_count) FROM tempdb.sys.dm_db_file_space_usage) u");
        }
        #endregion

        /// <summary>
        /// Premier jeu de résultats d'une requête sur la connexion du serveur SMO (ouverte au besoin par le DataAdapter)
        /// </summary>
        internal static DataTable Lire(Server s, string sql, params SqlParameter[] parametres)
        {
            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, s.ConnectionContext.SqlConnectionObject))
            {
                cmd.CommandTimeout = s.ConnectionContext.StatementTimeout;
                cmd.Parameters.AddRange(parametres);
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }
            }
            return dt;
        }
        /// <summary>
        /// Sessions de l'instance avec leur requête en cours (sinon la dernière) ; système seulement si systemSessions,
        /// plan XML en cours dans __execPlan seulement si withQueryPlan (vide sinon)
        /// </summary>
        public static DataTable GetLiveSession(Server server, bool systemSessions, bool withQueryPlan)
        {
            DataTable dt = new DataTable();
            using (Microsoft.Data.SqlClient.SqlCommand cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT s.session_id AS [Session Id], "
                + "CASE WHEN r.blocking_session_id > 0 THEN r.blocking_session_id END AS [Blocking Session Id], "
                + "s.login_name AS [Login], s.host_name AS [Host], s.program_name AS [Program], DB_NAME(ISNULL(r.database_id, s.database_id)) AS [Database], "
                + "ISNULL(r.status, s.status) AS [Status], r.command AS [Command], r.wait_type AS [Wait Type], r.wait_time AS [Wait Time (ms)], "
                + "r.total_elapsed_time AS [Elapsed Time (ms)], s.cpu_time AS [CPU (ms)], s.reads AS [Reads], s.writes AS [Writes], "
                + "s.logical_reads AS [Logical Reads], s.open_transaction_count AS [Open Transactions], s.login_time AS [Login Time], "
                + "s.last_request_start_time AS [Last Request Start], t.text AS [Query], qp.query_plan AS [__execPlan] "
                + "FROM sys.dm_exec_sessions s LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id "
                + "OUTER APPLY (SELECT TOP (1) c.most_recent_sql_handle FROM sys.dm_exec_connections c WHERE c.session_id = s.session_id) c "
                + "OUTER APPLY sys.dm_exec_sql_text(ISNULL(r.sql_handle, c.most_recent_sql_handle)) t "
                + "OUTER APPLY (SELECT CONVERT(nvarchar(max), p.query_plan) AS query_plan FROM sys.dm_exec_query_plan(r.plan_handle) p WHERE @plan = 1) qp "
                + "WHERE s.is_user_process = 1 OR @systeme = 1 ORDER BY s.session_id", server.ConnectionContext.SqlConnectionObject))
            {
                cmd.Parameters.AddWithValue("@plan", withQueryPlan);
                cmd.Parameters.AddWithValue("@systeme", systemSessions);
                using (Microsoft.Data.SqlClient.SqlDataAdapter da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }
            }
            return dt;
        }
    }
}
