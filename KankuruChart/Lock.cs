using System;
using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// One session in a blocking chain, used for both the waiting and the blocking side.
    /// </summary>
    public class Lock
    {
        /// <summary>
        /// ID de la session en attente
        /// </summary>
        public int SessionId { get; set; }
        /// <summary>
        /// ID de la session qui bloque
        /// </summary>
        public int BlockingSessionId { get; set; }
        /// <summary>
        /// Database de la session en attente
        /// </summary>
        public string Database { get; set; }
        /// <summary>
        /// Login qui a lancé la session en attente
        /// </summary>
        public string LoginName { get; set; }
        /// <summary>
        /// Poste depuis lequel la session a été lancée
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// Nom du programme qui a lancé la session
        /// </summary>
        public string ProgramName { get; set; }
        /// <summary>
        /// Nom de l'interface est connectée
        /// </summary>
        public string ClientInterfaceName { get; set; }
        /// <summary>
        /// Date et heure de lancement de la session
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Durée totale de la session en s
        /// </summary>
        public double Duration { get; set; }
        /// <summary>
        /// Nom de la commande
        /// </summary>
        public string Command { get; set; }
        /// <summary>
        /// Durée cpu depuis le démarrage de la session
        /// </summary>
        public long Cpu { get; set; }
        /// <summary>
        /// Nombre d'actions de lecture depuis le démarrage de la session
        /// </summary>
        public long Reads { get; set; }
        /// <summary>
        /// Nombre d'actions d'écriture depuis le démarrage de la session
        /// </summary>
        public long Writes { get; set; }
        /// <summary>
        /// Query exectué ans la session en cours
        /// </summary>
        public string Query { get; set; }
    }
}
