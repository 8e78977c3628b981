namespace KankuruLL
{
    /// <summary>
    /// Schéma d'une base.
    /// </summary>
    public class K_Shema
    {
        public string Nom { get; set; }

        public K_Shema(string nom)
        {
            Nom = nom;
        }
    }
}
