using System;
using System.Data;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Aides SMO et vues système au niveau de l'instance.
    /// </summary>
    public static class KServer
    {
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
