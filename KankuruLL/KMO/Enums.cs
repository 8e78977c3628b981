namespace KMO
{
    /// <summary>
    /// Énumérations des aides SMO.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// Fichiers de données ou journaux d'une base
        /// </summary>
        public enum FileType
        {
            DATA,
            LOG
        }
    }
}
