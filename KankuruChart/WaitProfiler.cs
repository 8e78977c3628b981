using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// Wait statistics for one wait type; Wait, Resource and Signal are decimal totals.
    /// </summary>
    public class WaitProfiler
    {
        /// <summary>
        /// Nom de l'attente
        /// </summary>
        public string WaitType { get; set; }
        /// <summary>
        /// Categorie
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// Wait
        /// </summary>
        public decimal Wait { get; set; }
        /// <summary>
        /// Ressource
        /// </summary>
        public decimal Resource { get; set; }
        /// <summary>
        /// Signal
        /// </summary>
        public decimal Signal { get; set; }
        /// <summary>
        /// Compte
        /// </summary>
        public long Count { get; set; }
        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }
    }
}
