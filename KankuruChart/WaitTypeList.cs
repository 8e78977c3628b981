using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// Name and description of a known wait type.
    /// </summary>
    public class WaitTypeList
    {
        /// <summary>
        /// Nom du type de wait
        /// </summary>
        public string WaitType { get; set; }
        /// <summary>
        /// Description du type de wait
        /// </summary>
        public string Description { get; set; }

    }
}
