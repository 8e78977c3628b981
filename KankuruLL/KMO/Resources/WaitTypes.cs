using System.Collections.Generic;
using System.IO;

namespace KMO.Resources
{
    /// <summary>
    /// Descriptions des types d'attente (fichier WaitTypes.txt livré avec la bibliothèque).
    /// </summary>
    public static class WaitTypes
    {
        /// <summary>
        /// Type d'attente → description ; chaque ligne du fichier est "TYPE&lt;tab&gt;description"
        /// </summary>
        public static Dictionary<string, string> GetWaitsDictionary()
        {
            Dictionary<string, string> waits = new Dictionary<string, string>();
            using (Stream flux = typeof(WaitTypes).Assembly.GetManifestResourceStream("KMO.Resources.WaitTypes.txt"))
            using (StreamReader lecteur = new StreamReader(flux))
            {
                string ligne;
                while ((ligne = lecteur.ReadLine()) != null)
                {
                    int tab = ligne.IndexOf('\t');
                    if (tab > 0)
                    {
                        waits[ligne.Substring(0, tab)] = ligne.Substring(tab + 1);
                    }
                }
            }
            return waits;
        }
    }
}
