namespace KankuruChart
{
    /// <summary>
    /// CPU used by one process, as read by the live process profiler.
    /// </summary>
    public class ProcessProfiler
    {
        /// <summary>
        /// Nom du process
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Temps CPU consommé
        /// </summary>
        public decimal CPU { get; set; }
    }
}
