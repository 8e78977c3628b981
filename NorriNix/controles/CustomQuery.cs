namespace NorriNix.controles
{
    /// <summary>
    /// Requête personnalisée du ruban : un fichier .sql du dossier des requêtes et son image.
    /// </summary>
    public class CustomQuery
    {
        public string Label { get; set; }
        public string FileName { get; set; }
        public string ToolTip { get; set; }
        public string ImageUrl { get; set; }
    }
}
