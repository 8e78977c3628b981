using System;

namespace KankuruLL
{
    /// <summary>
    /// Exécution d'une étape de job SQL Server Agent. Les dates et durées sont gardées comme msdb
    /// les stocke : run_date = yyyyMMdd, run_time et run_duration = HHmmss en entier (sans zéros de tête).
    /// </summary>
    public class K_Job
    {
        public string JobId { get; set; } = string.Empty;
        public string JobName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string ProgFrequence { get; set; } = string.Empty;
        public string ProgDebut { get; set; } = string.Empty;
        public string StepId { get; set; } = string.Empty;
        public string StepName { get; set; } = string.Empty;
        /// <summary>
        /// "0" = job désactivé
        /// </summary>
        public string IsEnabled { get; set; } = string.Empty;
        /// <summary>
        /// "" = pas d'exécution dans la période
        /// </summary>
        public string RunDate { get; set; } = string.Empty;
        public string RunTime { get; set; } = string.Empty;
        public string RunDuration { get; set; } = string.Empty;
        /// <summary>
        /// "0" = échec, "1" = succès, autre = réessai, annulé, en cours
        /// </summary>
        public string RunStatus { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        public DateTime GetDateDebut()
        {
            int d = int.Parse(RunDate);
            return new DateTime(d / 10000, d / 100 % 100, d % 100).Add(Duree(RunTime));
        }

        /// <summary>
        /// Début + durée ; une durée nulle compte pour une seconde, pour que la barre du Gantt reste visible
        /// </summary>
        public DateTime GetDateFin()
        {
            TimeSpan duree = Duree(RunDuration);
            if (duree == TimeSpan.Zero)
            {
                duree = TimeSpan.FromSeconds(1);
            }
            return GetDateDebut().Add(duree);
        }

        /// <summary>
        /// Durée lisible "hh:mm:ss" (les heures peuvent dépasser 24)
        /// </summary>
        public string DureeLibelle()
        {
            TimeSpan duree = Duree(RunDuration);
            return string.Format("{0:00}:{1:00}:{2:00}", (int)duree.TotalHours, duree.Minutes, duree.Seconds);
        }

        /// <summary>
        /// Entier HHmmss de msdb en durée (93005 = 9 h 30 min 5 s)
        /// </summary>
        private static TimeSpan Duree(string hhmmss)
        {
            int v = int.Parse(hhmmss);
            return new TimeSpan(v / 10000, v / 100 % 100, v % 100);
        }
    }
}
