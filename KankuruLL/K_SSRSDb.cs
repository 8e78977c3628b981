/*
 * Reads a report server database on one instance and registers it in the repository. Queries go to
 * the instance, which is built from the id on first need and then kept in _instance; when the
 * constructor receives a K_Instance, that object is reused and no lookup is made. Each public
 * method catches every exception and returns it through an out parameter, together with false or
 * an empty DataTable, so callers must test ex or message instead of waiting for a throw. Creer is
 * the only method that writes, and it writes to the repository, not to the report database.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace KankuruLL
{
    /// <summary>
    /// Base SSRS (ReportServer) d'une instance.
    /// </summary>
    public class K_SSRSDb
    {
        /// <summary>
        /// Repository id of the instance: stored by Creer, and used to load _instance when it is
        /// still null.
        /// </summary>
        private readonly int _instanceId;
        private readonly string _nomDb;
        /// <summary>
        /// Not readonly because it is filled lazily by the first query and then shared by every
        /// later one.
        /// </summary>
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
                // The CASE always returns exactly one row holding an int 1 or 0, so Rows[0] exists
                // and the cast holds.
                return (int)dt.Rows[0][0] == 1;
            }
            catch (Exception e)
            {
                ex = e;
                // A false result is also returned on connection or permission errors, so only ex
                // tells "not a report database" apart from "could not check".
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
                // A failed insert, such as a duplicate or an unknown instance id, only fills
                // message; nothing is thrown.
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
                // ISNULL keeps Texte non-null when the LEFT JOIN finds no catalog item. The window
                // is measured against the server's GETDATE(): depuis = 2 h gives @secondes = 7200,
                // and fractions of a second are dropped by the int cast.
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

        /// <summary>
        /// Requête sur la base SSRS
        /// </summary>
        private DataTable LireBaseSSRS(string sql, params SqlParameter[] parametres)
        {
            // Has no catch of its own: errors go up to the calling method's catch, which turns
            // them into its out value.
            if (_instance == null)
            {
                _instance = new K_Instance(_instanceId);
            }
            return K_Sql.LireInstance(_instance, _nomDb, sql, parametres);
        }

        /// <summary>
        /// Exécutions de rapports entre deux dates : LogDate, name, status, reportaction, username ;
        /// sansErreur : seulement les exécutions réussies (rsSuccess)
        /// </summary>
        public DataTable GetSSRSLog(DateTime debut, DateTime fin, out Exception ex, bool sansErreur)
        {
            ex = null;
            try
            {
                // Action codes 1 to 10 become names and any other code is shown as its number.
                // With sansErreur false, @sansErreur = 0 makes the OR true and keeps every status.
                // BETWEEN includes both bounds.
                return LireBaseSSRS("SELECT e.TimeStart AS LogDate, c.Name AS name, e.Status AS status, "
                    + "CASE e.ReportAction WHEN 1 THEN 'Render' WHEN 2 THEN 'BookmarkNavigation' WHEN 3 THEN 'DocumentMapNavigation' WHEN 4 THEN 'DrillThrough' "
                    + "WHEN 5 THEN 'FindString' WHEN 6 THEN 'GetDocumentMap' WHEN 7 THEN 'Toggle' WHEN 8 THEN 'Sort' WHEN 9 THEN 'Execute' WHEN 10 THEN 'RenderEdit' "
                    + "ELSE CAST(e.ReportAction AS varchar(10)) END AS reportaction, e.UserName AS username "
                    + "FROM dbo.ExecutionLogStorage e LEFT JOIN dbo.Catalog c ON c.ItemID = e.ReportID "
                    + "WHERE e.TimeStart BETWEEN @debut AND @fin AND (@sansErreur = 0 OR e.Status = 'rsSuccess') ORDER BY e.TimeStart DESC",
                    K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin), K_Sql.Param("@sansErreur", sansErreur));
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }

        /// <summary>
        /// Rapports du catalogue : itemID, Name, path
        /// </summary>
        public DataTable GetListeRapport(out Exception ex)
        {
            ex = null;
            try
            {
                return LireBaseSSRS("SELECT ItemID AS itemID, Name, Path AS path FROM dbo.Catalog WHERE Type = 2 ORDER BY Name, Path");
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }

        /// <summary>
        /// Durée (ms) de chaque exécution du rapport entre deux dates : TimeStart, duration
        /// </summary>
        public DataTable GetRapportExecutionDuration(out Exception ex, DateTime debut, DateTime fin, string rapportId)
        {
            ex = null;
            try
            {
                // A rapportId that is not a valid Guid throws inside the try, so the caller gets
                // an empty table with ex set.
                return LireBaseSSRS("SELECT TimeStart, DATEDIFF(millisecond, TimeStart, TimeEnd) AS duration FROM dbo.ExecutionLogStorage "
                    + "WHERE ReportID = @rapport AND TimeStart BETWEEN @debut AND @fin ORDER BY TimeStart",
                    K_Sql.Param("@rapport", new Guid(rapportId)), K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin));
            }
            catch (Exception e)
            {
                ex = e;
                return new DataTable();
            }
        }

        /// <summary>
        /// Nombre d'exécutions du rapport par heure entre deux dates : TimeStart, nb ; message = "" sans erreur
        /// </summary>
        public DataTable GetRapportExecutionCount(out string message, DateTime debut, DateTime fin, string rapportId)
        {
            message = string.Empty;
            try
            {
                // DATEDIFF(hour, 0, TimeStart) counts whole hours from the base date and DATEADD
                // adds them back, which truncates to the hour: 14:37:12 becomes 14:00:00. Hours
                // with no execution give no row, so the series can have gaps.
                return LireBaseSSRS("SELECT DATEADD(hour, DATEDIFF(hour, 0, TimeStart), 0) AS TimeStart, COUNT(*) AS nb FROM dbo.ExecutionLogStorage "
                    + "WHERE ReportID = @rapport AND TimeStart BETWEEN @debut AND @fin "
                    + "GROUP BY DATEADD(hour, DATEDIFF(hour, 0, TimeStart), 0) ORDER BY 1",
                    K_Sql.Param("@rapport", new Guid(rapportId)), K_Sql.Param("@debut", debut), K_Sql.Param("@fin", fin));
            }
            catch (Exception e)
            {
                message = e.Message;
                return new DataTable();
            }
        }
    }
}
