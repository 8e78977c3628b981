using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// Aggregated execution statistics for one stored procedure, keyed by DatabaseId and ObjectId.
    /// </summary>
    public class SPProfiler2
    {

        /// <summary>
        /// Nom de la base de donnéee
        /// </summary>
        public string DbName { get; set; }
        /// <summary>
        /// Nom de la methode
        /// </summary>
        public string ObjectName { get; set; }
        /// <summary>
        /// Nombre d'éxécution
        /// </summary>
        public long ExecutionCount { get; set; }
        /// <summary>
        /// Temps cpu utilisé en ms
        /// </summary>
        public long Cpu { get; set; }
        /// <summary>
        /// Durée en ms
        /// </summary>
        public long ElapsedTime { get; set; }
        /// <summary>
        /// Lecture logique
        /// </summary>
        public long LogicalRead { get; set; }
        /// <summary>
        /// Lecture physique
        /// </summary>
        public long PhysicalRead { get; set; }
        /// <summary>
        /// Ecriture logique
        /// </summary>
        public long LogicalWrite { get; set; }
        /// <summary>
        /// ID de la base de donné
        /// </summary>
        public int DatabaseId { get; set; }
        /// <summary>
        /// ID de l'objet
        /// </summary>
        public int ObjectId { get; set; }

    }
}
