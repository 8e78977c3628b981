using System;
using System.Data;
using KankuruLL;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Aides SMO et vues système au niveau d'une base.
    /// </summary>
    public static class KDatabase
    {
        /// <summary>
        /// Dernières sauvegardes de la base (msdb), la plus récente d'abord. Backup Type : Full, Differential,
        /// Transaction Log, Snapshot (is_snapshot), File, Differential File, Partial, Differential Partial ;
        /// __TimeTakenInt = durée en secondes, __bkSizeInt = taille en Mo
        /// </summary>
        public static DataTable GetBackupHistory(Database db, int top)
        {
            return KServer.Lire(db.Parent, "SELECT TOP (@top) "
                + "CASE WHEN b.is_snapshot = 1 THEN 'Snapshot' WHEN b.type = 'D' THEN 'Full' WHEN b.type = 'I' THEN 'Differential' "
                + "WHEN b.type = 'L' THEN 'Transaction Log' WHEN b.type = 'F' THEN 'File' WHEN b.type = 'G' THEN 'Differential File' "
                + "WHEN b.type = 'P' THEN 'Partial' WHEN b.type = 'Q' THEN 'Differential Partial' ELSE b.type END AS [Backup Type], "
                + "b.backup_start_date AS [Backup Start Date], b.backup_finish_date AS [Backup Finish Date], "
                + "DATEDIFF(second, b.backup_start_date, b.backup_finish_date) AS [Time Taken (s)], "
                + "CAST(b.backup_size / 1048576.0 AS decimal(18, 2)) AS [Size (MB)], "
                + "CAST(b.compressed_backup_size / 1048576.0 AS decimal(18, 2)) AS [Compressed Size (MB)], "
                + "b.user_name AS [User], m.physical_device_name AS [Device], "
                + "DATEDIFF(second, b.backup_start_date, b.backup_finish_date) AS __TimeTakenInt, "
                + "CAST(b.backup_size / 1048576 AS int) AS __bkSizeInt "
                + "FROM msdb.dbo.backupset b "
                + "LEFT JOIN msdb.dbo.backupmediafamily m ON m.media_set_id = b.media_set_id AND m.family_sequence_number = 1 AND m.mirror = 0 "
                + "WHERE b.database_name = @db ORDER BY b.backup_start_date DESC",
                K_Sql.Param("@top", top), K_Sql.Param("@db", db.Name));
        }
        #region index
        /// <summary>
        /// Index manquants relevés par l'optimiseur pour la base, du plus utile au moins utile ;
        /// __script donne l'index à créer
        /// </summary>
        public static DataTable GetMissingIndexes(Database db)
        {
            DataTable dt = db.ExecuteWithResults(@"SELECT OBJECT_SCHEMA_NAME(d.object_id) AS schemaname, OBJECT_NAME(d.object_id) AS tablename,
    d.equality_columns, d.inequality_columns, d.included_columns, s.user_seeks, s.user_scans,
    s.avg_total_user_cost, s.avg_user_impact,
    CAST(s.avg_total_user_cost * s.avg_user_impact * (s.user_seeks + s.user_scans) AS decimal(19, 2)) AS improvement_measure,
    s.last_user_seek, d.statement AS __statement, d.index_handle AS __index_handle
FROM sys.dm_db_missing_index_details d
INNER JOIN sys.dm_db_missing_index_groups g ON g.index_handle = d.index_handle
INNER JOIN sys.dm_db_missing_index_group_stats s ON s.group_handle = g.index_group_handle
WHERE d.database_id = DB_ID()
ORDER BY improvement_measure DESC").Tables[0];
            dt.Columns.Add("__script");
            foreach (DataRow r in dt.Rows)
            {
                r["__script"] = ScriptIndexManquant(r["__statement"].ToString(), "IX_" + r["tablename"] + "_" + r["__index_handle"],
                    r["equality_columns"].ToString(), r["inequality_columns"].ToString(), r["included_columns"].ToString());
            }
            return dt;
        }

        /// <summary>
        /// CREATE INDEX d'un index manquant : colonnes d'égalité puis d'inégalité en clé, INCLUDE s'il y a des colonnes incluses
        /// </summary>
        internal static string ScriptIndexManquant(string table, string nomIndex, string egalite, string inegalite, string inclus)
        {
            string cles = egalite;
            if (!string.IsNullOrEmpty(inegalite))
            {
                cles = string.IsNullOrEmpty(cles) ? inegalite : cles + ", " + inegalite;
            }
            string script = "CREATE NONCLUSTERED INDEX " + KankuruLL.ToolBox.Crochets(nomIndex) + " ON " + table + " (" + cles + ")";
            if (!string.IsNullOrEmpty(inclus))
            {
                script += " INCLUDE (" + inclus + ")";
            }
            return script;
        }

        /// <summary>
        /// Index non cluster et non uniques plus écrits que lus depuis le démarrage de l'instance
        /// </summary>
        public static DataTable GetExpensiveIndexes(Database db)
        {
            return db.ExecuteWithResults(@"SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename, i.name AS indexname, i.type_desc,
    ISNULL(u.user_updates, 0) AS writes, ISNULL(u.user_seeks + u.user_scans + u.user_lookups, 0) AS reads,
    ISNULL(u.user_updates, 0) - ISNULL(u.user_seeks + u.user_scans + u.user_lookups, 0) AS difference,
    (SELECT SUM(p.used_page_count) * 8 FROM sys.dm_db_partition_stats p WHERE p.object_id = i.object_id AND p.index_id = i.index_id) AS size_kb,
    u.last_user_update
FROM sys.indexes i
INNER JOIN sys.objects o ON o.object_id = i.object_id
LEFT JOIN sys.dm_db_index_usage_stats u ON u.database_id = DB_ID() AND u.object_id = i.object_id AND u.index_id = i.index_id
WHERE o.type = 'U' AND o.is_ms_shipped = 0 AND i.index_id > 1 AND i.is_unique = 0 AND i.is_hypothetical = 0
    AND ISNULL(u.user_updates, 0) > ISNULL(u.user_seeks + u.user_scans + u.user_lookups, 0)
ORDER BY difference DESC").Tables[0];
        }
        #endregion

        /// <summary>
        /// Vrai si la base est la base de distribution de la réplication
        /// </summary>
        public static bool IsDistributor(Database db)
        {
            return (bool)db.ExecuteWithResults("SELECT is_distributor FROM sys.databases WHERE database_id = DB_ID()").Tables[0].Rows[0][0];
        }

        #region statistiques
        /// <summary>
        /// Statistiques des objets utilisateur ; autoCreated et isIndex filtrent (null = pas de filtre)
        /// </summary>
        public static DataTable StatisticsProperties(Database db, bool? autoCreated, bool? isIndex)
        {
            return FiltrerStatistiques(db.ExecuteWithResults(@"SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename, s.name AS statname,
    s.auto_created, s.user_created, s.no_recompute,
    CAST(CASE WHEN i.index_id IS NULL THEN 0 ELSE 1 END AS bit) AS is_index,
    STUFF((SELECT N', ' + c.name FROM sys.stats_columns sc
        INNER JOIN sys.columns c ON c.object_id = sc.object_id AND c.column_id = sc.column_id
        WHERE sc.object_id = s.object_id AND sc.stats_id = s.stats_id
        ORDER BY sc.stats_column_id FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, N'') AS columns,
    sp.last_updated, sp.rows, sp.rows_sampled, sp.modification_counter
FROM sys.stats s
INNER JOIN sys.objects o ON o.object_id = s.object_id
LEFT JOIN sys.indexes i ON i.object_id = s.object_id AND i.index_id = s.stats_id
OUTER APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) sp
WHERE o.is_ms_shipped = 0
ORDER BY schemaname, tablename, statname").Tables[0], autoCreated, isIndex);
        }

        /// <summary>
        /// Retire les lignes dont auto_created ou is_index diffère du filtre donné
        /// </summary>
        internal static DataTable FiltrerStatistiques(DataTable dt, bool? autoCreated, bool? isIndex)
        {
            foreach (DataRow r in dt.Select())
            {
                if ((autoCreated.HasValue && (bool)r["auto_created"] != autoCreated.Value) || (isIndex.HasValue && (bool)r["is_index"] != isIndex.Value))
                {
                    r.Delete();
                }
            }
            dt.AcceptChanges();
            return dt;
        }

        /// <summary>
        /// Options de la base pour les statistiques (une ligne) ; la création incrémentale existe depuis SQL Server 2014
        /// </summary>
        public static DataTable StatisticsConfiguration(Database db)
        {
            string incremental = db.Parent.VersionMajor >= 12 ? "is_auto_create_stats_incremental_on" : "CAST(NULL AS bit) AS is_auto_create_stats_incremental_on";
            return db.ExecuteWithResults("SELECT is_auto_create_stats_on, " + incremental + ", is_auto_update_stats_on, is_auto_update_stats_async_on "
                + "FROM sys.databases WHERE database_id = DB_ID()").Tables[0];
        }
        #endregion
    }
}
