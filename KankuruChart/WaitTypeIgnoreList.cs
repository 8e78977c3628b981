using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// A wait type with a checkbox state used to choose which types to ignore.
    /// </summary>
    public class WaitTypeIgnoreList
    {
        /// <summary>
        /// Nom du type de wait
        /// </summary>
        public string WaitType { get; set; }
        /// <summary>
        /// Coché
        /// </summary>
        public bool IsChecked { get; set; }
    }
}
