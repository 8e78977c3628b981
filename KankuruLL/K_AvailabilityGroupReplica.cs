using System.Data;
using Microsoft.Data.SqlClient;

namespace KankuruLL
{
    /// <summary>
    /// Réplica d'un groupe de disponibilité AlwaysOn, avec de quoi s'y connecter et y lire l'état du groupe.
    /// </summary>
    public class K_AvailabilityGroupReplica
    {
        /// <summary>
        /// group_id du groupe (texte d'un uniqueidentifier)
        /// </summary>
        public string GroupId { get; set; }
        /// <summary>
        /// Instance qui porte le réplica (replica_server_name)
        /// </summary>
        public string Host { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsWindowsAuthentication { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }

        public string ChaineConnexion()
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = Host;
            csb.InitialCatalog = "master";
            // SqlClient chiffre par défaut : le certificat auto-signé des serveurs internes est accepté
            csb.TrustServerCertificate = true;
            if (IsWindowsAuthentication)
            {
                csb.IntegratedSecurity = true;
            }
            else
            {
                csb.UserID = Login;
                csb.Password = Password;
            }
            return csb.ConnectionString;
        }

        /// <summary>
        /// Réplicas du groupe : replica_server_name, is_primary (1 pour le primaire)
        /// </summary>
        public DataTable GetListeReplica()
        {
            return Lire("SELECT ar.replica_server_name, CASE WHEN ar.replica_server_name = gs.primary_replica THEN 1 ELSE 0 END AS is_primary "
                + "FROM sys.availability_replicas ar LEFT JOIN sys.dm_hadr_availability_group_states gs ON gs.group_id = ar.group_id "
                + "WHERE ar.group_id = @group ORDER BY ar.replica_server_name");
        }

        /// <summary>
        /// Bases du groupe : database_name
        /// </summary>
        public DataTable GetListeDatabase()
        {
            return Lire("SELECT database_name FROM sys.availability_databases_cluster WHERE group_id = @group ORDER BY database_name");
        }

        /// <summary>
        /// État du groupe et de chaque réplica (complet sur le primaire ; un secondaire ne connaît que son propre état)
        /// </summary>
        public DataTable GetEtatReplica()
        {
            return Lire("SELECT ISNULL(gs.primary_replica, N'') AS primary_replica, ISNULL(gs.synchronization_health_desc, N'') AS group_health, "
                + "ar.replica_server_name, ISNULL(rs.role_desc, N'') AS role_desc, ISNULL(rs.connected_state_desc, N'') AS connected_state_desc, "
                + "ISNULL(rs.synchronization_health_desc, N'') AS synchronization_health_desc, ar.availability_mode_desc, ar.failover_mode_desc "
                + "FROM sys.availability_replicas ar LEFT JOIN sys.dm_hadr_availability_group_states gs ON gs.group_id = ar.group_id "
                + "LEFT JOIN sys.dm_hadr_availability_replica_states rs ON rs.replica_id = ar.replica_id "
                + "WHERE ar.group_id = @group ORDER BY ar.replica_server_name");
        }

        /// <summary>
        /// État de chaque base sur chaque réplica : database_name, replica_server_name, synchronization_state_desc,
        /// synchronization_health_desc, log_send_queue_size et redo_queue_size (Ko)
        /// </summary>
        public DataTable GetEtatDatabase()
        {
            return Lire("SELECT dc.database_name, ar.replica_server_name, drs.synchronization_state_desc, drs.synchronization_health_desc, "
                + "ISNULL(drs.log_send_queue_size, 0) AS log_send_queue_size, ISNULL(drs.redo_queue_size, 0) AS redo_queue_size "
                + "FROM sys.dm_hadr_database_replica_states drs "
                + "INNER JOIN sys.availability_databases_cluster dc ON dc.group_database_id = drs.group_database_id "
                + "INNER JOIN sys.availability_replicas ar ON ar.replica_id = drs.replica_id "
                + "WHERE drs.group_id = @group ORDER BY dc.database_name, ar.replica_server_name");
        }

        private DataTable Lire(string sql)
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection(ChaineConnexion());
            try { return k.Lire(sql, K_Sql.Param("@group", GroupId)); }
            finally { k.FermeConnection(); }
        }
    }
}
