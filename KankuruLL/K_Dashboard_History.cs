using System;

namespace KankuruLL
{
    /// <summary>
    /// Historique du dashboard enregistré dans le repository (points K_Dashboard_SauvegardeHistorique).
    /// </summary>
    public static class K_Dashboard_History
    {
        /// <summary>
        /// Supprime les points d'un type (C, D, F, P) plus vieux que jours ; rend l'erreur ("" si aucune)
        /// </summary>
        public static string DeleteHistory(string type, int jours)
        {
            try
            {
                // les points sont horodatés à l'heure du poste (DateTime.Now)
                K_Sql.ExecuterRepository("DELETE FROM dbo.k_dashboard_historique WHERE type = @type AND horodatage < @limite",
                    K_Sql.Param("@type", type), K_Sql.ParamDate("@limite", DateTime.Now.AddDays(-jours)));
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
