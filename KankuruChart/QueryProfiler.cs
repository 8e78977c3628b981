using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// Aggregated statistics for one query text in one database.
    /// </summary>
    public class QueryProfiler
    {
        /// <summary>
        /// Nom de la base concernée
        /// </summary>
        public string DbName { get; set; }
        /// <summary>
        /// Requête exectée
        /// </summary>
        public string Query { get; set; }
        /// <summary>
        /// Nombre d'éxécution
        /// </summary>
        public long ExecutionCount { get; set; }
        /// <summary>
        /// Nombre d'éxécution unique
        /// </summary>
        public long UniqueExecutionCount { get; set; }
        /// <summary>
        /// Cpu utilisé
        /// </summary>
        public long Cpu { get; set; }
        /// <summary>
        /// Temps de traitement en ms
        /// </summary>
        public long ElapsedTime { get; set; }
        /// <summary>
        /// Nombre de lecture logique
        /// </summary>
        public long LogicalRead { get; set; }
        /// <summary>
        /// Nombre de lecture physique
        /// </summary>
        public long PhysicalRead { get; set; }
        /// <summary>
        /// Nombre d'écriture logique
        /// </summary>
        public long LogicalWrite { get; set; }
        /// <summary>
        /// ID de la base de donnée
        /// </summary>
        public int DatabaseId { get; set; }
    }
}
