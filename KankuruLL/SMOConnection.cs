using Microsoft.SqlServer.Management.Common;

namespace KankuruLL
{
    /// <summary>
    /// Connexion SMO ouverte sur une instance, pour new Server(MaConnection).
    /// </summary>
    public class SMOConnection
    {
        public ServerConnection MaConnection { get; private set; }

        public SMOConnection(K_Instance instance) : this(instance, -1, -1)
        {
        }

        /// <summary>
        /// -1 garde le délai par défaut (connexion et requête, en secondes)
        /// </summary>
        public SMOConnection(K_Instance instance, int delaiConnexion, int delaiRequete)
        {
            MaConnection = instance.ConnexionSMO(delaiConnexion, delaiRequete);
        }

        public void Deconnecter()
        {
            MaConnection.Disconnect();
        }
    }
}
