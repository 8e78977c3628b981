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
            return KServer.LireSurServeur(db.Parent, "SELECT TOP (@top) "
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
    }
}
