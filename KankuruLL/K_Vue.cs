using Microsoft.SqlServer.Management.Smo;

namespace KankuruLL
{
    /// <summary>
    /// Vue d'une base.
    /// </summary>
    public class K_Vue
    {
        private readonly K_DataBase _db;

        public string Schema { get; set; }
        public string Nom { get; set; }

        /// <summary>
        /// vue sous la forme "schema.nom"
        /// </summary>
        public K_Vue(string vue, string db, string instance, string server)
        {
            ToolBox.SeparerSchema(vue, out string schema, out string nom);
            Schema = schema;
            Nom = nom;
            _db = new K_DataBase(db, instance, server);
        }

        /// <summary>
        /// Script de création de la vue (SMO)
        /// </summary>
        public string Scripter()
        {
            return _db.SurBase(d => ToolBox.ConstructeurScript(d.Views[Nom, Schema].Script(new ScriptingOptions())));
        }
    }
}
