namespace KankuruLL
{
    /// <summary>
    /// Table d'une base (ses membres viennent avec l'explorateur de bases).
    /// </summary>
    public class K_Table
    {
    }
}
