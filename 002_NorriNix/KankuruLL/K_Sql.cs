using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace KankuruLL
{
    /// <summary>
    /// Connexion SQL au repository Kankuru ou à une base d'une instance surveillée.
    /// </summary>
    public class K_Sql
    {
        /// <summary>
        /// Connexion ouverte par OuvreConnection
        /// </summary>
        public SqlConnection MaConn { get; private set; }

        #region connexion
        /// <summary>
        /// Ouvre la connexion au repository Kankuru
        /// </summary>
        public void OuvreConnection()
        {
            OuvreConnection(K_Configuration.ConnectionString());
        }

        public void OuvreConnection(string chaineConnexion)
        {
            MaConn = new SqlConnection(chaineConnexion);
            MaConn.Open();
        }

        /// <summary>
        /// Ouvre la connexion à l'instance, sur la base par défaut du login
        /// </summary>
        public void OuvreConnection(K_Instance instance)
        {
            OuvreConnection(instance.ChaineConnexion());
        }

        /// <summary>
        /// Ouvre la connexion à une base de l'instance
        /// </summary>
        public void OuvreConnection(K_Instance instance, string database)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(instance.ChaineConnexion());
            csb.InitialCatalog = database;
            OuvreConnection(csb.ConnectionString);
        }

        public void FermeConnection()
        {
            MaConn.Close();
        }
        #endregion

        #region requetes
        /// <summary>
        /// Lève une exception si le serveur ne répond pas
        /// </summary>
        public void k_TestConnection()
        {
            Scalaire("SELECT @@VERSION");
        }

        /// <summary>
        /// Exécute un texte SQL libre sur la connexion ouverte (même session) et rend le premier jeu de résultats
        /// </summary>
        public DataTable k_SqlLibre(string sql)
        {
            return Lire(sql);
        }

        /// <summary>
        /// Liste de complétion de l'éditeur : tables, vues et procédures de la base connectée (type_desc de
        /// sys.objects) puis leurs colonnes (type_desc COLUMNS) ; more donne le schéma ou la table et le type
        /// </summary>
        public DataTable k_Intelli()
        {
            return Lire("SELECT o.name, o.type_desc, SCHEMA_NAME(o.schema_id) + N'.' + o.name AS more "
                + "FROM sys.objects o WHERE o.type IN ('U', 'V', 'P') AND o.is_ms_shipped = 0 "
                + "UNION ALL "
                + "SELECT c.name, N'COLUMNS', SCHEMA_NAME(o.schema_id) + N'.' + o.name + N' (' + TYPE_NAME(c.user_type_id) + N')' "
                + "FROM sys.columns c INNER JOIN sys.objects o ON o.object_id = c.object_id WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 "
                + "ORDER BY name");
        }

        internal DataTable Lire(string sql, params SqlParameter[] parametres)
        {
            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, MaConn))
            {
                cmd.Parameters.AddRange(parametres);
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }
            }
            return dt;
        }

        internal object Scalaire(string sql, params SqlParameter[] parametres)
        {
            using (SqlCommand cmd = new SqlCommand(sql, MaConn))
            {
                cmd.Parameters.AddRange(parametres);
                return cmd.ExecuteScalar();
            }
        }

        internal int Executer(string sql, params SqlParameter[] parametres)
        {
            using (SqlCommand cmd = new SqlCommand(sql, MaConn))
            {
                cmd.Parameters.AddRange(parametres);
                return cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region connexions courtes
        // Chaque appel ouvre et ferme sa propre connexion (au repository ou à une base d'une instance).
        internal static DataTable LireRepository(string sql, params SqlParameter[] parametres)
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection();
            try { return k.Lire(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        internal static DataTable LireInstance(K_Instance instance, string database, string sql, params SqlParameter[] parametres)
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection(instance, database);
            try { return k.Lire(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        internal static object ScalaireRepository(string sql, params SqlParameter[] parametres)
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection();
            try { return k.Scalaire(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        internal static int ExecuterRepository(string sql, params SqlParameter[] parametres)
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection();
            try { return k.Executer(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        /// <summary>
        /// Paramètre d'une valeur (le type objet évite que 0 soit pris pour un SqlDbType)
        /// </summary>
        internal static SqlParameter Param(string nom, object valeur)
        {
            return new SqlParameter(nom, valeur);
        }

        /// <summary>
        /// Paramètre datetime2, qui accepte aussi DateTime.MinValue
        /// </summary>
        internal static SqlParameter ParamDate(string nom, DateTime valeur)
        {
            return new SqlParameter(nom, SqlDbType.DateTime2) { Value = valeur };
        }
        #endregion
    }
}
