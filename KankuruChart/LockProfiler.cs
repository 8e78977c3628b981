using System;
using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// One blocked/blocking pair captured at a given profiling time.
    /// </summary>
    public class LockProfiler
    {
        //Date du dernier profiling
        public DateTime profilerDate { get; set; }
        /// <summary>
        /// Elément bloqué
        /// </summary>
        public Lock blockedSession { get; set; }
        /// <summary>
        /// Elément bloquant
        /// </summary>
        public Lock blockingSession { get; set; }
    }
}
