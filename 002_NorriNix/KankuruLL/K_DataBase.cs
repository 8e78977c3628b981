namespace KankuruLL
{
    /// <summary>
    /// Base de données d'une instance.
    /// </summary>
    public class K_DataBase
    {
        public string Nom { get; set; }
        /// <summary>
        /// Texte affiché à côté du nom (état de la base), vide si rien à signaler
        /// </summary>
        public string InfoComplementaire { get; set; } = string.Empty;
        public string InstanceName { get; set; }
        public string ServeurName { get; set; }

        public K_DataBase(string db, string instance, string server)
        {
            Nom = db;
            InstanceName = instance;
            ServeurName = server;
        }
    }
}
