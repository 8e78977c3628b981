using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// I/O wait statistics for one database file.
    /// </summary>
    public class IOProfiler
    {
        /// <summary>
        /// Nom du fichier
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Nom de la base de donnéee
        /// </summary>
        public string DbName { get; set; }
        /// <summary>
        /// Temps d'attente en lecture en ms
        /// </summary>
        public long IOStallReadMs { get; set; }
        /// <summary>
        /// Nombre de lecture
        /// </summary>
        public long ReadCount { get; set; }
        /// <summary>
        /// Temps d'attente en écriture en ms
        /// </summary>
        public long IOStallWriteMs { get; set; }
        /// <summary>
        /// Nombre d'écriture
        /// </summary>
        public long WriteCount { get; set; }
        /// <summary>
        /// Temps total en ms
        /// </summary>
        public long IOStallMs { get; set; }
        /// <summary>
        /// Nombre total d'action
        /// </summary>
        public long IOCount { get; set; }
    }
}
