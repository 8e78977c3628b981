namespace KankuruLL
{
    /// <summary>
    /// Schéma d'une base (ses membres viennent avec l'explorateur de bases).
    /// </summary>
    public class K_Shema
    {
    }
}
