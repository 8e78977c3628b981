using System;
using System.Data;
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
            return LireSurServeur(serveur, "SELECT s.session_id AS SPID, COALESCE(r.status, s.status) AS Status, s.login_name AS Login, s.host_name AS HostName, "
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
            return LireSurServeur(serveur, "SELECT p.name AS [Login], p.type_desc AS [Type], p.is_disabled AS [Disabled], p.create_date AS [Create Date], "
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
            return LireSurServeur(serveur, "SET NOCOUNT ON; "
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
            return LireSurServeur(serveur, "SELECT s.login_name AS [Login], COUNT(*) AS [Sessions], SUM(CASE WHEN s.status = N'running' THEN 1 ELSE 0 END) AS [Running], "
                + "SUM(s.cpu_time) AS [CPU Time (ms)], SUM(s.logical_reads) AS [Logical Reads], SUM(s.reads) AS [Reads], SUM(s.writes) AS [Writes], "
                + "SUM(s.memory_usage) * 8 AS [Memory (KB)], MIN(s.login_time) AS [First Login], MAX(s.last_request_end_time) AS [Last Request] "
                + "FROM sys.dm_exec_sessions s WHERE s.is_user_process = 1 "
                + "GROUP BY s.login_name ORDER BY [CPU Time (ms)] DESC");
        }

        /// <summary>
        /// Connexions ouvertes par login, poste, programme et adresse cliente
        /// </summary>
        public static DataTable GetLoginConnections(Server serveur)
        {
            return LireSurServeur(serveur, "SELECT s.login_name AS [Login], s.host_name AS [Host], s.program_name AS [Program], c.client_net_address AS [Client Address], "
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
            return LireSurServeur(serveur, "SELECT d.name AS DatabaseName, d.recovery_model_desc AS [Recovery Model], "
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

        /// <summary>
        /// Requête paramétrée sur la connexion du serveur SMO (l'adaptateur l'ouvre si SMO l'a refermée)
        /// </summary>
        internal static DataTable LireSurServeur(Server serveur, string sql, params SqlParameter[] parametres)
        {
            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, serveur.ConnectionContext.SqlConnectionObject))
            {
                cmd.CommandTimeout = serveur.ConnectionContext.StatementTimeout;
                cmd.Parameters.AddRange(parametres);
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }
            }
            return dt;
        }
    }
}
