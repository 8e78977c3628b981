/*
 * Per-instance settings: an integer instance id, boolean switches for each monitored area, and
 * integer settings for errors, sessions, memory, CPU, disk, files, reports and backups. The only
 * logic is hasConf, which reads the integer settings and treats -1 as "not set". It tells whether
 * the instance carries any specific configuration at all. The boolean switches play no part in
 * that decision.
 */
namespace KankuruChart
{
    public class ConfigSpecInstance
    {
        /// <summary>
        /// Integer id of the instance these settings belong to.
        /// </summary>
        public int instance { get; set; }
        /// <summary>
        /// Boolean switches are toggled independently of one another, and hasConf never reads them.
        /// </summary>
        public bool statutActif { get; set; }
        public bool errorActif { get; set; }
        public bool jobActif { get; set; }
        public bool lockActif { get; set; }
        public bool pleActif { get; set; }
        public bool cpuActif { get; set; }
        public bool diskActif { get; set; }
        public bool fileActif { get; set; }
        public bool ssrsActif { get; set; }
        public bool backupActif { get; set; }
        /// <summary>
        /// From here on, integer settings. In hasConf, the value -1 means the setting is unset.
        /// </summary>
        public int errorFromJourSpec { get; set; }
        public int errorFromHeureSpec { get; set; }
        public int errorFromMinuteSpec { get; set; }
        public int errorFromSecondeSpec { get; set; }
        public int errorIsInformationalMessageSpec { get; set; }
        public int errorIsDatabaseMailSpec { get; set; }
        public int errorWithReplicationSpec { get; set; }
        public int SessionDurationSpec { get; set; }
        public int PLESeuilSpec { get; set; }
        public int PleSmartThresholdSpec { get; set; }
        public int CPUSeuilSpec { get; set; }
        public int DiskSeuilSpec { get; set; }
        public int DiskSeuilPerSpec { get; set; }
        public int FileSeuilPerSpec { get; set; }
        public int SSRSFromDaysSpec { get; set; }
        public int SSRSFromHeureSpec { get; set; }
        public int SSRSFromMinuteSpec { get; set; }
        public int BackupFromJourSpec { get; set; }
        public int BackupFromHeureSpec { get; set; }
        public int BackupFromMinuteSpec { get; set; }
        public int BackupIsSystemDBSpec { get; set; }
        /// <summary>
        /// Returns false only when all eighteen settings listed in the test equal -1. Any other
        /// value in any one of them gives true, for example all at -1 except CPUSeuilSpec = 80.
        /// </summary>
        public bool hasConf()
        {
            bool a = true;

            // A new object has every integer at 0, so it returns true until the settings are set
            // to -1. errorIsDatabaseMailSpec, errorWithReplicationSpec and PleSmartThresholdSpec
            // are not part of this test.
            if (
                    this.errorFromHeureSpec == -1 &&
                    this.errorFromJourSpec == -1 &&
                    this.errorFromMinuteSpec == -1 &&
                    this.errorFromSecondeSpec == -1 &&
                    this.errorIsInformationalMessageSpec == -1 &&
                    this.SessionDurationSpec == -1 &&
                    this.PLESeuilSpec == -1 &&
                    this.CPUSeuilSpec == -1 &&
                    this.DiskSeuilSpec == -1 &&
                    this.DiskSeuilPerSpec == -1 &&
                    this.FileSeuilPerSpec == -1 &&
                    this.SSRSFromDaysSpec == -1 &&
                    this.SSRSFromHeureSpec == -1 &&
                    this.SSRSFromMinuteSpec == -1 &&
                    this.BackupFromHeureSpec == -1 &&
                    this.BackupFromJourSpec == -1 &&
                    this.BackupFromMinuteSpec == -1 &&
                    this.BackupIsSystemDBSpec == -1)
            {
                a = false;
            }

            return a;
        }
    }
}
