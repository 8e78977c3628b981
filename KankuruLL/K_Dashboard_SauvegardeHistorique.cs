using System;
using System.Collections.Generic;
using System.Data;

namespace KankuruLL
{
    /// <summary>
    /// Point d'historique du dashboard, gardé en mémoire puis enregistré dans le repository.
    /// </summary>
    public class K_Dashboard_SauvegardeHistorique
    {
        /// <summary>
        /// C = CPU, D = disque, F = fichier, P = page life expectancy
        /// </summary>
        public string TypeSauvegarde { get; set; }
        public int InstanceId { get; set; }
        public DateTime Horodatage { get; set; }
        /// <summary>
        /// Série du point ("SQL", "System", lecteur, fichier…)
        /// </summary>
        public string Libelle { get; set; }
        public long Valeur { get; set; }

        public K_Dashboard_SauvegardeHistorique(string typeSauvegarde, int instanceId, DateTime horodatage, string libelle, long valeur)
        {
            TypeSauvegarde = typeSauvegarde;
            InstanceId = instanceId;
            Horodatage = horodatage;
            Libelle = libelle;
            Valeur = valeur;
        }

        /// <summary>
        /// Enregistre le point ; une erreur remonte à l'appelant, qui passe au point suivant
        /// </summary>
        public void EssayerEnregistrer()
        {
            K_Sql.ExecuterRepository("INSERT INTO dbo.k_dashboard_historique (type, k_instance_id, horodatage, libelle, valeur) VALUES (@type, @instance, @horodatage, @libelle, @valeur)",
                K_Sql.Param("@type", TypeSauvegarde), K_Sql.Param("@instance", InstanceId), K_Sql.ParamDate("@horodatage", Horodatage),
                K_Sql.Param("@libelle", Libelle), K_Sql.Param("@valeur", Valeur));
        }

        /// <summary>
        /// Points enregistrés pour l'instance, rangés par type, série puis date
        /// </summary>
        public static List<K_Dashboard_SauvegardeHistorique> ListeDesPoints(int instanceId, out Exception ex)
        {
            ex = null;
            List<K_Dashboard_SauvegardeHistorique> liste = new List<K_Dashboard_SauvegardeHistorique>();
            try
            {
                foreach (DataRow r in K_Sql.LireRepository("SELECT type, horodatage, libelle, valeur FROM dbo.k_dashboard_historique WHERE k_instance_id = @instance ORDER BY type, libelle, horodatage",
                    K_Sql.Param("@instance", instanceId)).Rows)
                {
                    liste.Add(new K_Dashboard_SauvegardeHistorique(r["type"].ToString(), instanceId, (DateTime)r["horodatage"], r["libelle"].ToString(), (long)r["valeur"]));
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }
    }
}
