namespace KankuruLL
{
    /// <summary>
    /// Valeurs communes aux écrans.
    /// </summary>
    public static class KDefault
    {
        /// <summary>
        /// Nature d'une ligne du dashboard AlwaysOn
        /// </summary>
        public enum ObjectType
        {
            AVAILABILITY_AG,
            AVAILABILITY_DATABASE
        }
    }
}
