namespace KankuruLL
{
    /// <summary>
    /// Réglages du poste, lus et écrits dans le registre (HKCU\Software\Kankuru) par K_Configuration.
    /// Chaque valeur absente reste vide.
    /// </summary>
    public class ConfigurationData
    {
        /// <summary>
        /// Instance SQL Server du repository (hôte ou hôte\instance)
        /// </summary>
        public string Instance { get; set; } = string.Empty;
        /// <summary>
        /// Base du repository
        /// </summary>
        public string Catalog { get; set; } = string.Empty;
        /// <summary>
        /// "1" = authentification Windows, sinon login SQL (Uid / Psw)
        /// </summary>
        public string AuthMode { get; set; } = string.Empty;
        public string Uid { get; set; } = string.Empty;
        public string Psw { get; set; } = string.Empty;
        /// <summary>
        /// "0" = pas de recherche de mise à jour au démarrage (valeur UpdateAuto du registre)
        /// </summary>
        public string AutoUpdate { get; set; } = string.Empty;
        /// <summary>
        /// Dossier du thème sous Themes/ (vide = "origine")
        /// </summary>
        public string Theme { get; set; } = string.Empty;
        /// <summary>
        /// Options "0" / "1" du dashboard
        /// </summary>
        public string AutoStartDashboard { get; set; } = string.Empty;
        public string AutoCollapseDashboard { get; set; } = string.Empty;
        public string EnableHistory { get; set; } = string.Empty;
    }
}
