using System;
using System.Data;

namespace KankuruLL
{
    /// <summary>
    /// Base SSRS (ReportServer) d'une instance.
    /// </summary>
    public class K_SSRSDb
    {
        private readonly int _instanceId;
        private readonly string _nomDb;
        private K_Instance _instance;

        public K_SSRSDb(int instanceId, string database)
        {
            _instanceId = instanceId;
            _nomDb = database;
        }

        public K_SSRSDb(K_Instance instance, string database) : this(instance.Id, database)
        {
            _instance = instance;
        }

        /// <summary>
        /// Vrai si la base contient les tables d'un serveur de rapports (Catalog, ExecutionLogStorage)
        /// </summary>
        public bool IsSSRSDb(out Exception ex)
        {
            ex = null;
            try
            {
                if (_instance == null)
                {
                    _instance = new K_Instance(_instanceId);
                }
                DataTable dt = K_Sql.LireInstance(_instance, _nomDb,
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.Catalog') IS NOT NULL AND OBJECT_ID(N'dbo.ExecutionLogStorage') IS NOT NULL THEN 1 ELSE 0 END");
                return (int)dt.Rows[0][0] == 1;
            }
            catch (Exception e)
            {
                ex = e;
                return false;
            }
        }

        /// <summary>
        /// Enregistre la base comme base SSRS de l'instance ; message donne l'erreur éventuelle
        /// </summary>
        public void Creer(out string message)
        {
            message = string.Empty;
            try
            {
                K_Sql.ExecuterRepository("INSERT INTO dbo.k_ssrs_databases (k_instance_id, dbname) VALUES (@instance, @dbname)",
                    K_Sql.Param("@instance", _instanceId), K_Sql.Param("@dbname", _nomDb));
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
        }

        /// <summary>
        /// Exécutions de rapports en échec (Status différent de rsSuccess) depuis GETDATE() - depuis ; colonnes LogDate, Texte
        /// </summary>
        public DataTable GetSsrsDashboardLog(TimeSpan depuis, out string message)
        {
            message = string.Empty;
            try
            {
                if (_instance == null)
                {
                    _instance = new K_Instance(_instanceId);
                }
                return K_Sql.LireInstance(_instance, _nomDb, "SELECT e.TimeStart AS LogDate, ISNULL(c.Path, N'') + N' : ' + e.Status AS Texte "
                    + "FROM dbo.ExecutionLogStorage e LEFT JOIN dbo.Catalog c ON c.ItemID = e.ReportID "
                    + "WHERE e.Status <> N'rsSuccess' AND e.TimeStart >= DATEADD(SECOND, -@secondes, GETDATE()) ORDER BY e.TimeStart DESC",
                    K_Sql.Param("@secondes", (int)depuis.TotalSeconds));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return new DataTable();
            }
        }
    }
}
