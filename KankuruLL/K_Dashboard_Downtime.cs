using System;
using System.Collections.Generic;
using System.Data;

namespace KankuruLL
{
    /// <summary>
    /// Arrêts prévus des instances (downtime) : le dashboard ne les interroge pas pendant ce temps.
    /// Les dates sont celles du poste.
    /// </summary>
    public static class K_Dashboard_Downtime
    {
        private const string Selection = "SELECT s.name + N'\\' + i.name AS Instance, d.datedebut AS [From], d.datefin AS [To], "
            + "d.createdby AS [Created by], d.datecreation AS [Created on] FROM dbo.k_dashboard_downtime d "
            + "INNER JOIN dbo.k_instances i ON i.id = d.k_instance_id INNER JOIN dbo.k_serveurs s ON s.id = i.k_serveur_id ";

        /// <summary>
        /// Arrêts en cours
        /// </summary>
        public static DataTable GetActiveDowntimeInfo()
        {
            return K_Sql.LireRepository(Selection + "WHERE d.datedebut <= @maintenant AND d.datefin > @maintenant ORDER BY Instance",
                K_Sql.ParamDate("@maintenant", DateTime.Now));
        }

        /// <summary>
        /// Dernier arrêt (le plus récent début) de chaque instance
        /// </summary>
        public static DataTable GetMostRecentDowntimeInfo()
        {
            return K_Sql.LireRepository(Selection + "WHERE d.id IN (SELECT TOP (1) WITH TIES id FROM dbo.k_dashboard_downtime "
                + "ORDER BY ROW_NUMBER() OVER (PARTITION BY k_instance_id ORDER BY datedebut DESC)) ORDER BY Instance");
        }

        public static void SetDowntime(int instanceId, DateTime debut, DateTime fin)
        {
            K_Sql.ExecuterRepository("INSERT INTO dbo.k_dashboard_downtime (k_instance_id, datedebut, datefin, createdby) VALUES (@instance, @debut, @fin, @createdby)",
                K_Sql.Param("@instance", instanceId), K_Sql.ParamDate("@debut", debut), K_Sql.ParamDate("@fin", fin), K_Sql.Param("@createdby", Environment.UserName));
        }

        /// <summary>
        /// Ids des instances en arrêt maintenant ; vide et ex donné si le repository ne répond pas
        /// </summary>
        public static List<int> GetActiveDowntimeInstances(out Exception ex)
        {
            ex = null;
            try
            {
                return ToolBox.ListeIds("SELECT DISTINCT k_instance_id FROM dbo.k_dashboard_downtime WHERE datedebut <= @maintenant AND datefin > @maintenant",
                    K_Sql.ParamDate("@maintenant", DateTime.Now));
            }
            catch (Exception e)
            {
                ex = e;
                return new List<int>();
            }
        }
    }
}
