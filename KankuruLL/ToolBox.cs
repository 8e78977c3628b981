using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;

namespace KankuruLL
{
    /// <summary>
    /// Listes du repository et petits outils communs.
    /// </summary>
    public static class ToolBox
    {
        private static readonly object _verrouLog = new object();

        /// <summary>
        /// Ajoute l'erreur au journal %LOCALAPPDATA%\Kankuru\kankuruErreur.log
        /// </summary>
        public static void LogErreur(Exception e)
        {
            // appelé par les gestionnaires d'erreurs : le journal ne doit jamais lever d'exception
            try
            {
                string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kankuru");
                Directory.CreateDirectory(dossier);
                lock (_verrouLog)
                {
                    File.AppendAllText(Path.Combine(dossier, "kankuruErreur.log"), DateTime.Now.ToString() + " - " + e + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ids des groupes enregistrés, sans le groupe par défaut (0)
        /// </summary>
        public static List<int> ListeDesGroupes(out string msgErreur)
        {
            msgErreur = string.Empty;
            try
            {
                return ListeIds("SELECT id FROM dbo.k_groupes ORDER BY name");
            }
            catch (Exception ex)
            {
                msgErreur = ex.Message;
                return new List<int>();
            }
        }

        /// <summary>
        /// Colonnes id, name et checked ("0") des groupes enregistrés, sans le groupe par défaut
        /// </summary>
        public static DataTable ListeDesGroupesLibelle()
        {
            return K_Sql.LireRepository("SELECT id, name, '0' AS checked FROM dbo.k_groupes ORDER BY name");
        }

        /// <summary>
        /// Colonnes id et name de tous les serveurs
        /// </summary>
        public static DataTable ListeDesServeurLibelle()
        {
            return K_Sql.LireRepository("SELECT id, name FROM dbo.k_serveurs ORDER BY name");
        }

        public static List<int> ListeDesServeur()
        {
            return ListeIds("SELECT id FROM dbo.k_serveurs ORDER BY name");
        }

        /// <summary>
        /// Ids des serveurs rangés par groupe (le groupe par défaut d'abord), puis par nom
        /// </summary>
        public static List<int> ListeDesServeurTrieGroupe()
        {
            return ListeIds("SELECT s.id FROM dbo.k_serveurs s LEFT JOIN dbo.k_groupes g ON g.id = s.groupe ORDER BY g.name, s.name");
        }

        /// <summary>
        /// Colonnes id et Name ("serveur\instance") de toutes les instances
        /// </summary>
        public static DataTable GetInstanceListWithServerName()
        {
            return K_Sql.LireRepository("SELECT i.id, s.name + N'\\' + i.name AS Name FROM dbo.k_instances i INNER JOIN dbo.k_serveurs s ON s.id = i.k_serveur_id ORDER BY s.name, i.name");
        }

        /// <summary>
        /// Assemble les lots d'un script SMO, chacun suivi de GO
        /// </summary>
        public static string ConstructeurScript(StringCollection script)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string lot in script)
            {
                sb.AppendLine(lot);
                sb.AppendLine("GO");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Nom entre crochets, les ] doublés (comme QUOTENAME)
        /// </summary>
        internal static string Crochets(string nom)
        {
            return "[" + nom.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Sépare "schema.nom" au premier point ; sans point le schéma est vide
        /// </summary>
        internal static void SeparerSchema(string schemaNom, out string schema, out string nom)
        {
            int point = schemaNom.IndexOf('.');
            schema = point < 0 ? string.Empty : schemaNom.Substring(0, point);
            nom = schemaNom.Substring(point + 1);
        }

        internal static List<int> ListeIds(string sql, params SqlParameter[] parametres)
        {
            List<int> liste = new List<int>();
            foreach (DataRow r in K_Sql.LireRepository(sql, parametres).Rows)
            {
                liste.Add((int)r[0]);
            }
            return liste;
        }

        #region dashboard
        /// <summary>
        /// Date jusqu'à laquelle le journal SQL de chaque instance est lu (clé 'statutErrorLog')
        /// </summary>
        public static Dictionary<int, DateTime> GetDashboardErrorDejaLu()
        {
            return GetDashboardDejaLu("statutErrorLog");
        }

        public static Dictionary<int, DateTime> GetDashboardJobDejaLu()
        {
            return GetDashboardDejaLu("statutJobError");
        }

        public static Dictionary<int, DateTime> GetDashboardSSRSDejaLu()
        {
            return GetDashboardDejaLu("statutSSRSError");
        }

        /// <summary>
        /// Marques "déjà lu" d'une clé par instance ; vide si le repository ne répond pas (threads du dashboard)
        /// </summary>
        private static Dictionary<int, DateTime> GetDashboardDejaLu(string cle)
        {
            Dictionary<int, DateTime> dejaLu = new Dictionary<int, DateTime>();
            try
            {
                foreach (DataRow r in K_Sql.LireRepository("SELECT k_instance_id, datelu FROM dbo.k_dashboard_dejalu WHERE cle = @cle", K_Sql.Param("@cle", cle)).Rows)
                {
                    dejaLu[(int)r["k_instance_id"]] = (DateTime)r["datelu"];
                }
            }
            catch (Exception)
            {
            }
            return dejaLu;
        }
        #endregion

        /// <summary>
        /// Lit un fichier texte délimité : une ligne par enregistrement, champs séparés par separateur (sans guillemets),
        /// lignes vides ignorées. Avec entete la première ligne donne les noms des colonnes ; un champ vide vaut DBNull.
        /// Une ligne qui n'a pas le nombre de champs de la première lève une FormatException.
        /// </summary>
        public static DataTable LireFichierDelimite(string chemin, string separateur, bool entete)
        {
            DataTable dt = new DataTable();
            int numero = 0;
            foreach (string ligne in File.ReadAllLines(chemin))
            {
                numero++;
                if (ligne.Length == 0)
                    continue;
                string[] champs = ligne.Split(new string[] { separateur }, StringSplitOptions.None);
                if (dt.Columns.Count == 0)
                {
                    foreach (string champ in champs)
                    {
                        dt.Columns.Add(entete ? champ : string.Empty);
                    }
                    if (entete)
                        continue;
                }
                if (champs.Length != dt.Columns.Count)
                    throw new FormatException("Line " + numero + " has " + champs.Length + " fields, " + dt.Columns.Count + " expected");
                DataRow r = dt.NewRow();
                for (int i = 0; i < champs.Length; i++)
                {
                    r[i] = champs[i].Length == 0 ? (object)DBNull.Value : champs[i];
                }
                dt.Rows.Add(r);
            }
            return dt;
        }
    }
}
