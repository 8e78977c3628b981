using Microsoft.SqlServer.Management.Smo;

namespace KankuruLL
{
    /// <summary>
    /// Index d'une table.
    /// </summary>
    public class K_Index
    {
        private readonly K_DataBase _db;
        private readonly string _schemaTable;
        private readonly string _nomTable;

        public string Nom { get; set; }
        /// <summary>
        /// Clé primaire, contrainte unique ou simple index
        /// </summary>
        public IndexKeyType TypeKey { get; set; }

        /// <summary>
        /// table sous la forme "schema.nom"
        /// </summary>
        public K_Index(string index, string table, string db, string instance, string server)
        {
            Nom = index;
            ToolBox.SeparerSchema(table, out _schemaTable, out _nomTable);
            _db = new K_DataBase(db, instance, server);
        }

        /// <summary>
        /// Script de création de l'index (SMO)
        /// </summary>
        public string Scripter()
        {
            return _db.SurBase(d => ToolBox.ConstructeurScript(d.Tables[_nomTable, _schemaTable].Indexes[Nom].Script(new ScriptingOptions())));
        }
    }
}
