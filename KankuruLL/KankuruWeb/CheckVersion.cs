using System;
using System.Net;

namespace KankuruWeb
{
    /// <summary>
    /// Dernière version publiée de Kankuru.
    /// </summary>
    public static class CheckVersion
    {
        /// <summary>
        /// Adresse du fichier texte qui donne la dernière version (peut pointer sur un serveur local)
        /// </summary>
        public static string AdresseVersion { get; set; } = "http://software.example/download/version.txt";

        /// <summary>
        /// Numéro de la dernière version ("a.b.c.d") ; msg n'est pas vide quand il ne peut pas être lu
        /// </summary>
        public static string GetVersion(out string msg)
        {
            msg = string.Empty;
            try
            {
                using (WebClient client = new WebClient())
                {
                    string texte = client.DownloadString(AdresseVersion).Trim();
                    Version version;
                    if (Version.TryParse(texte, out version))
                    {
                        return version.ToString();
                    }
                    msg = "Unreadable version number : " + texte;
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            return string.Empty;
        }
    }
}
