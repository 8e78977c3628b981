using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;

namespace KankuruLL
{
    /// <summary>
    /// Base de données d'une instance.
    /// </summary>
    public class K_DataBase
    {
        public string Nom { get; set; }
        /// <summary>
        /// Texte affiché à côté du nom (état de la base), vide si rien à signaler
        /// </summary>
        public string InfoComplementaire { get; set; } = string.Empty;
        public string InstanceName { get; set; }
        public string ServeurName { get; set; }

        public K_DataBase(string db, string instance, string server)
        {
            Nom = db;
            InstanceName = instance;
            ServeurName = server;
        }

        #region connexion
        /// <summary>
        /// Instance du repository qui porte la base (retrouvée par les noms du serveur et de l'instance)
        /// </summary>
        internal K_Instance Instance()
        {
            return new K_Instance(InstanceName, new K_Serveur(ServeurName).Id);
        }

        /// <summary>
        /// Base SMO connectée (l'appelant fait Parent.ConnectionContext.Disconnect())
        /// </summary>
        public Database maDb()
        {
            return Instance().GetServer().Databases[Nom];
        }

        /// <summary>
        /// Exécute l'action sur la base SMO puis ferme la connexion
        /// </summary>
        internal T SurBase<T>(Func<Database, T> action)
        {
            Database d = maDb();
            try
            {
                return action(d);
            }
            finally
            {
                d.Parent.ConnectionContext.Disconnect();
            }
        }

        internal DataTable Lire(string sql, params SqlParameter[] parametres)
        {
            return K_Sql.LireInstance(Instance(), Nom, sql, parametres);
        }
        #endregion

        #region objets de la base
        public List<K_Table> GetListeTable(out Exception ex)
        {
            return ListeObjets("sys.tables", n => new K_Table(n, Nom, InstanceName, ServeurName), out ex);
        }

        public List<K_Vue> GetListeVue(out Exception ex)
        {
            return ListeObjets("sys.views", n => new K_Vue(n, Nom, InstanceName, ServeurName), out ex);
        }

        public List<K_SP> GetListeSP(out Exception ex)
        {
            return ListeObjets("sys.procedures", n => new K_SP(n, Nom, InstanceName, ServeurName), out ex);
        }

        /// <summary>
        /// Objets utilisateur d'une vue système, créés à partir de "schema.nom", rangés par schéma puis nom
        /// </summary>
        private List<T> ListeObjets<T>(string vueSysteme, Func<string, T> creer, out Exception ex)
        {
            ex = null;
            List<T> liste = new List<T>();
            try
            {
                foreach (DataRow r in Lire("SELECT SCHEMA_NAME(schema_id) AS schema_name, name FROM " + vueSysteme
                    + " WHERE is_ms_shipped = 0 ORDER BY schema_name, name").Rows)
                {
                    liste.Add(creer(r["schema_name"] + "." + r["name"]));
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        public List<K_Shema> GetListeShema()
        {
            List<K_Shema> liste = new List<K_Shema>();
            foreach (DataRow r in Lire("SELECT name FROM sys.schemas ORDER BY name").Rows)
            {
                liste.Add(new K_Shema(r["name"].ToString()));
            }
            return liste;
        }
        #endregion

        #region mode d'accès
        public void SetSingleUserImmediate()
        {
            ChangerAcces("SINGLE_USER WITH ROLLBACK IMMEDIATE");
        }

        public void SetSingleUserNoWait()
        {
            ChangerAcces("SINGLE_USER WITH NO_WAIT");
        }

        public void SetMultiUser()
        {
            ChangerAcces("MULTI_USER");
        }

        /// <summary>
        /// ALTER DATABASE depuis master ; le nom de la base passe en paramètre
        /// </summary>
        private void ChangerAcces(string acces)
        {
            K_Sql.LireInstance(Instance(), "master", "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET " + acces + "'; EXEC (@sql);",
                K_Sql.Param("@db", Nom));
        }
        #endregion

        /// <summary>
        /// Ouvre SQL Server Management Studio sur l'instance et la base (login Windows ou login SQL à compléter)
        /// </summary>
        public void OpenInSSMS()
        {
            K_Instance instance = Instance();
            string arguments = "-S \"" + instance.ServerInstance() + "\" -d \"" + Nom + "\"";
            arguments += instance.AuthMode == 1 ? " -E" : " -U \"" + instance.AuthUser + "\"";
            Process.Start(new ProcessStartInfo("ssms.exe", arguments) { UseShellExecute = true });
        }
    }
}
