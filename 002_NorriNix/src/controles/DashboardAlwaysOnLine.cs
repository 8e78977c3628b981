namespace NorriNix.controles
{
    /// <summary>
    /// Une ligne du dashboard AlwaysOn : un groupe de disponibilité, ses réplicas et ses bases.
    /// </summary>
    public class DashboardAlwaysOnLine
    {
    }
}
