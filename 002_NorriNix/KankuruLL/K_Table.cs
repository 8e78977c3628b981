using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Management.Smo;

namespace KankuruLL
{
    /// <summary>
    /// Table d'une base.
    /// </summary>
    public class K_Table
    {
        public string Schema { get; set; }
        public string Nom { get; set; }
        public string ServeurName { get; set; }
        public string InstanceName { get; set; }
        public string DbName { get; set; }

        /// <summary>
        /// table sous la forme "schema.nom"
        /// </summary>
        public K_Table(string table, string db, string instance, string server)
        {
            ToolBox.SeparerSchema(table, out string schema, out string nom);
            Schema = schema;
            Nom = nom;
            DbName = db;
            InstanceName = instance;
            ServeurName = server;
        }

        private K_DataBase Base()
        {
            return new K_DataBase(DbName, InstanceName, ServeurName);
        }

        #region colonnes et index
        /// <summary>
        /// Colonnes de la table ; liste vide en cas d'erreur
        /// </summary>
        public List<K_Colonne> GetListeColonnes()
        {
            try
            {
                return Colonnes();
            }
            catch (Exception)
            {
                return new List<K_Colonne>();
            }
        }

        internal List<K_Colonne> Colonnes()
        {
            List<K_Colonne> liste = new List<K_Colonne>();
            DataTable dt = Base().Lire("SELECT c.name, TYPE_NAME(c.user_type_id) AS type_name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, c.is_computed, "
                + "CAST(CASE WHEN ic.column_id IS NULL THEN 0 ELSE 1 END AS bit) AS is_pk "
                + "FROM sys.columns c "
                + "LEFT JOIN sys.indexes i ON i.object_id = c.object_id AND i.is_primary_key = 1 "
                + "LEFT JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.column_id = c.column_id "
                + "WHERE c.object_id = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@nom)) ORDER BY c.column_id",
                K_Sql.Param("@schema", Schema), K_Sql.Param("@nom", Nom));
            foreach (DataRow r in dt.Rows)
            {
                liste.Add(new K_Colonne
                {
                    Nom = r["name"].ToString(),
                    Type = K_Colonne.TypeSql(r["type_name"].ToString(), Convert.ToInt32(r["max_length"]), Convert.ToInt32(r["precision"]), Convert.ToInt32(r["scale"])),
                    IsNullable = (bool)r["is_nullable"],
                    IsIdentity = (bool)r["is_identity"],
                    IsCalculee = (bool)r["is_computed"],
                    IsClePrimaire = (bool)r["is_pk"]
                });
            }
            return liste;
        }

        /// <summary>
        /// Index de la table (sans le tas) ; liste vide en cas d'erreur
        /// </summary>
        public List<K_Index> GetListeIndex()
        {
            List<K_Index> liste = new List<K_Index>();
            try
            {
                DataTable dt = Base().Lire("SELECT name, is_primary_key, is_unique_constraint FROM sys.indexes "
                    + "WHERE object_id = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@nom)) AND index_id > 0 ORDER BY name",
                    K_Sql.Param("@schema", Schema), K_Sql.Param("@nom", Nom));
                foreach (DataRow r in dt.Rows)
                {
                    K_Index index = new K_Index(r["name"].ToString(), Schema + "." + Nom, DbName, InstanceName, ServeurName);
                    index.TypeKey = (bool)r["is_primary_key"] ? IndexKeyType.DriPrimaryKey : (bool)r["is_unique_constraint"] ? IndexKeyType.DriUniqueKey : IndexKeyType.None;
                    liste.Add(index);
                }
            }
            catch (Exception)
            {
                liste.Clear();
            }
            return liste;
        }
        #endregion

        #region scripts SMO
        /// <summary>
        /// CREATE TABLE seul
        /// </summary>
        public string ScripterSimple()
        {
            return Scripter(new ScriptingOptions());
        }

        /// <summary>
        /// CREATE TABLE avec ses clés, contraintes et valeurs par défaut
        /// </summary>
        public string Scripter()
        {
            return Scripter(new ScriptingOptions { DriAll = true });
        }

        /// <summary>
        /// CREATE TABLE avec tout ce qui en dépend : clés, contraintes, index, déclencheurs, index full-text
        /// </summary>
        public string ScripterAll()
        {
            return Scripter(new ScriptingOptions { DriAll = true, Indexes = true, Triggers = true, FullTextIndexes = true, ExtendedProperties = true });
        }

        private string Scripter(ScriptingOptions options)
        {
            return Base().SurBase(d => ToolBox.ConstructeurScript(d.Tables[Nom, Schema].Script(options)));
        }
        #endregion
    }
}
