using Microsoft.SqlServer.Management.Smo;

namespace KankuruLL
{
    /// <summary>
    /// Procédure stockée d'une base.
    /// </summary>
    public class K_SP
    {
        private readonly K_DataBase _db;

        public string Schema { get; set; }
        public string Nom { get; set; }

        /// <summary>
        /// procédure sous la forme "schema.nom"
        /// </summary>
        public K_SP(string sp, string db, string instance, string server)
        {
            ToolBox.SeparerSchema(sp, out string schema, out string nom);
            Schema = schema;
            Nom = nom;
            _db = new K_DataBase(db, instance, server);
        }

        /// <summary>
        /// Script de création de la procédure (SMO)
        /// </summary>
        public string Scripter()
        {
            return _db.SurBase(d => ToolBox.ConstructeurScript(d.StoredProcedures[Nom, Schema].Script(new ScriptingOptions())));
        }
    }
}
