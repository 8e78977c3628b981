/*
 * Represents one table of a database on a monitored instance and produces what the tool needs for
 * it: its columns and indexes read from the catalog views, CREATE scripts built with SMO,
 * generated CRUD stored procedures, and bulk imports of DataTable rows. Every operation goes
 * through a new K_DataBase built from the stored database, instance and server names, so no
 * connection is kept between calls. ScriptProcedures turns the column list from Colonnes into
 * procedure text. Procedure writes each CREATE PROCEDURE block, while Parametre and Declarations
 * derive the parameter names and lists. The list getters return empty lists on error,
 * GenererProcedures turns an error into a commented line, and Importer lets exceptions reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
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
            // Schema and Nom are kept apart so queries can pass each one to QUOTENAME and scripts
            // can bracket each one.
            ToolBox.SeparerSchema(table, out string schema, out string nom);
            Schema = schema;
            Nom = nom;
            DbName = db;
            InstanceName = instance;
            ServeurName = server;
        }

        /// <summary>
        /// Builds a new K_DataBase on each call; nothing is cached between queries.
        /// </summary>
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
            // Any failure, such as an unreachable server or a failed cast while reading rows,
            // gives an empty list, as does an unknown table, since OBJECT_ID returns NULL. Callers
            // cannot tell these cases apart from a table with no columns.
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
            // The LEFT JOINs match only the primary key index, so is_pk is 1 for primary key
            // columns and 0 for all others, including every column of a table with no primary key.
            // Rows come in column_id order, which keeps the table's column order in the generated
            // procedures.
            DataTable dt = Base().Lire("SELECT c.name, TYPE_NAME(c.user_type_id) AS type_name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, c.is_computed, "
                + "CAST(CASE WHEN ic.column_id IS NULL THEN 0 ELSE 1 END AS bit) AS is_pk "
                + "FROM sys.columns c "
                + "LEFT JOIN sys.indexes i ON i.object_id = c.object_id AND i.is_primary_key = 1 "
                + "LEFT JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.column_id = c.column_id "
                + "WHERE c.object_id = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@nom)) ORDER BY c.column_id",
                K_Sql.Param("@schema", Schema), K_Sql.Param("@nom", Nom));
            foreach (DataRow r in dt.Rows)
            {
                // K_Colonne.TypeSql builds the Type text from the type name, byte length,
                // precision and scale. That text is reused as it is in parameter declarations and
                // in the TVP type.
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
                // index_id > 0 skips the heap row, and rows are sorted by index name.
                DataTable dt = Base().Lire("SELECT name, is_primary_key, is_unique_constraint FROM sys.indexes "
                    + "WHERE object_id = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@nom)) AND index_id > 0 ORDER BY name",
                    K_Sql.Param("@schema", Schema), K_Sql.Param("@nom", Nom));
                foreach (DataRow r in dt.Rows)
                {
                    // Each K_Index gets the table back as schema.nom together with the database,
                    // instance and server names, the same form this class's constructor takes.
                    K_Index index = new K_Index(r["name"].ToString(), Schema + "." + Nom, DbName, InstanceName, ServeurName);
                    // A primary key takes precedence over a unique constraint. An index that is
                    // neither, including a plain unique index, gets IndexKeyType.None.
                    index.TypeKey = (bool)r["is_primary_key"] ? IndexKeyType.DriPrimaryKey : (bool)r["is_unique_constraint"] ? IndexKeyType.DriUniqueKey : IndexKeyType.None;
                    liste.Add(index);
                }
            }
            catch (Exception)
            {
                // Clearing drops any indexes added before the failure, so a failure yields an
                // empty list.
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
            // Default ScriptingOptions produce the bare CREATE TABLE, without the keys and
            // constraints that DriAll adds.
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
            // SMO looks the table up by name and then schema. Script returns the statements as a
            // collection of strings, which ToolBox.ConstructeurScript turns into the returned
            // text.
            return Base().SurBase(d => ToolBox.ConstructeurScript(d.Tables[Nom, Schema].Script(options)));
        }
        #endregion

        #region procédures CRUD
        /// <summary>
        /// Procédures List, Select, Insert, Update, Delete et Select TVP de la table, chacune précédée
        /// de son entête ({0} = table, {1} = date) ; error est vrai quand une procédure cochée n'a pas
        /// pu être générée (le script le dit en commentaire)
        /// </summary>
        public string GenererProcedures(bool list, bool select, bool delete, bool update, bool insert, bool selectTVP,
            string hList, string hSelect, string hDelete, string hUpdate, string hInsert, string hSelectTVP, out bool error)
        {
            try
            {
                // Reads the columns live and takes DateTime.Now once, so every header written in
                // one call carries the same date.
                return ScriptProcedures(Colonnes(), DateTime.Now, list, select, delete, update, insert, selectTVP,
                    hList, hSelect, hDelete, hUpdate, hInsert, hSelectTVP, out error);
            }
            catch (Exception ex)
            {
                error = true;
                // The message may span several lines, so every newline is followed by -- to keep
                // the whole error a SQL comment, and error is set.
                return "-- " + Schema + "." + Nom + " : " + ex.Message.Replace("\n", "\n-- ") + Environment.NewLine;
            }
        }

        internal string ScriptProcedures(List<K_Colonne> colonnes, DateTime date, bool list, bool select, bool delete, bool update, bool insert, bool selectTVP,
            string hList, string hSelect, string hDelete, string hUpdate, string hInsert, string hSelectTVP, out bool error)
        {
            // error starts false and is only ever assigned the true returned by NonGeneree, so a
            // later procedure cannot reset it. The no-column-to-update case writes its comment
            // without setting the flag.
            error = false;
            StringBuilder sb = new StringBuilder();
            // Names are bracketed through ToolBox.Crochets, so schema dbo and table Client give
            // [dbo].[Client].
            string table = ToolBox.Crochets(Schema) + "." + ToolBox.Crochets(Nom);
            // cles drives the WHERE clause of Select, Update and Delete and the columns of the TVP
            // type. modifiables, taken from K_Colonne.IsModifiable, are the columns written by
            // Insert. aModifier removes the key columns from them, so Update never sets a key.
            List<K_Colonne> cles = colonnes.Where(c => c.IsClePrimaire).ToList();
            List<K_Colonne> modifiables = colonnes.Where(c => c.IsModifiable).ToList();
            List<K_Colonne> aModifier = modifiables.Where(c => !c.IsClePrimaire).ToList();
            string selection = string.Join(", ", colonnes.Select(c => ToolBox.Crochets(c.Nom)));
            // With keys Id and Code this gives WHERE [Id] = @Id AND [Code] = @Code;. With no key
            // it would read WHERE ;, which is why every use is guarded by cles.Count == 0.
            string where = "WHERE " + string.Join(" AND ", cles.Select(c => ToolBox.Crochets(c.Nom) + " = " + Parametre(c))) + ";";

            if (list)
                Procedure(sb, hList, date, "List", "", "SELECT " + selection, "FROM " + table + ";");

            if (select && cles.Count == 0)
                error = NonGeneree(sb, table, "Select", "no primary key");
            else if (select)
                Procedure(sb, hSelect, date, "Select", Declarations(cles), "SELECT " + selection, "FROM " + table, where);

            if (insert)
            {
                List<string> corps = new List<string>();
                // With no modifiable column the insert falls back to DEFAULT VALUES. Otherwise
                // columns and parameters are listed in the same order, such as ([Nom], [Ville])
                // with (@Nom, @Ville).
                corps.Add(modifiables.Count == 0 ? "INSERT INTO " + table + " DEFAULT VALUES;"
                    : string.Format("INSERT INTO {0} ({1})\r\n    VALUES ({2});", table, string.Join(", ", modifiables.Select(c => ToolBox.Crochets(c.Nom))), string.Join(", ", modifiables.Select(Parametre))));
                // Only the first identity column is used. SCOPE_IDENTITY returns the value
                // generated by the INSERT in this procedure, sent back as a result set named after
                // that column.
                K_Colonne identite = colonnes.FirstOrDefault(c => c.IsIdentity);
                if (identite != null)
                    corps.Add("SELECT SCOPE_IDENTITY() AS " + ToolBox.Crochets(identite.Nom) + ";");
                Procedure(sb, hInsert, date, "Insert", Declarations(modifiables), corps.ToArray());
            }

            // Update needs a key for its WHERE and at least one non-key column for its SET, and
            // only a missing key sets error. Its parameters list the keys first and then the
            // columns to set.
            if (update && cles.Count == 0)
                error = NonGeneree(sb, table, "Update", "no primary key");
            else if (update && aModifier.Count == 0)
                NonGeneree(sb, table, "Update", "no column to update");
            else if (update)
                Procedure(sb, hUpdate, date, "Update", Declarations(cles.Concat(aModifier)), "UPDATE " + table,
                    "SET " + string.Join(", ", aModifier.Select(c => ToolBox.Crochets(c.Nom) + " = " + Parametre(c))), where);

            if (delete && cles.Count == 0)
                error = NonGeneree(sb, table, "Delete", "no primary key");
            else if (delete)
                Procedure(sb, hDelete, date, "Delete", Declarations(cles), "DELETE FROM " + table, where);

            if (selectTVP && cles.Count == 0)
                error = NonGeneree(sb, table, "Select TVP", "no primary key");
            else if (selectTVP)
            {
                // type table des clés, créé avant la procédure qui le reçoit en paramètre READONLY
                string type = ToolBox.Crochets(Schema) + "." + ToolBox.Crochets(Nom + "_TVP");
                // The table type is named after the table with _TVP appended, such as
                // [dbo].[Client_TVP], and holds the key columns as NOT NULL. The GO ends the batch
                // because CREATE PROCEDURE must be the first statement of its own batch.
                sb.Append("CREATE TYPE ").Append(type).AppendLine(" AS TABLE");
                sb.AppendLine("(");
                sb.AppendLine(string.Join("," + Environment.NewLine, cles.Select(c => "    " + ToolBox.Crochets(c.Nom) + " " + c.Type + " NOT NULL")));
                sb.AppendLine(");");
                sb.AppendLine("GO");
                // The procedure joins the table to the @Liste rows on every key column, returning
                // the table rows whose keys appear in the list.
                Procedure(sb, hSelectTVP, date, "SelectTVP", "    @Liste " + type + " READONLY",
                    "SELECT " + string.Join(", ", colonnes.Select(c => "t." + ToolBox.Crochets(c.Nom))),
                    "FROM " + table + " t",
                    "INNER JOIN @Liste l ON " + string.Join(" AND ", cles.Select(c => "l." + ToolBox.Crochets(c.Nom) + " = t." + ToolBox.Crochets(c.Nom))) + ";");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Entête puis CREATE PROCEDURE [schema].[table_suffixe] avec ses paramètres et les lignes du corps
        /// </summary>
        private void Procedure(StringBuilder sb, string entete, DateTime date, string suffixe, string parametres, params string[] corps)
        {
            // entete is a composite format string in which {0} becomes the table name and {1} the
            // date. TrimEnd removes trailing blank lines so the header sits right above CREATE
            // PROCEDURE. A stray brace in the header makes string.Format throw, and
            // GenererProcedures catches that.
            if (!string.IsNullOrEmpty(entete))
                sb.AppendLine(string.Format(entete, Nom, date).TrimEnd());
            sb.Append("CREATE PROCEDURE ").AppendLine(ToolBox.Crochets(Schema) + "." + ToolBox.Crochets(Nom + "_" + suffixe));
            // List passes an empty parameter list, so nothing is written between the procedure
            // name and AS.
            if (parametres != string.Empty)
                sb.AppendLine(parametres);
            sb.AppendLine("AS");
            sb.AppendLine("BEGIN");
            // Each body line is indented four spaces. The closing GO ends the batch so several
            // procedures can run as one script.
            sb.AppendLine("    SET NOCOUNT ON;");
            foreach (string ligne in corps)
                sb.AppendLine("    " + ligne);
            sb.AppendLine("END");
            sb.AppendLine("GO");
            sb.AppendLine();
        }

        private static string Declarations(IEnumerable<K_Colonne> colonnes)
        {
            // Gives one indented line per column, holding the parameter name followed by the
            // column's Type text, with the lines joined by a comma and a newline.
            return string.Join("," + Environment.NewLine, colonnes.Select(c => "    " + Parametre(c) + " " + c.Type));
        }

        private static bool NonGeneree(StringBuilder sb, string table, string procedure, string raison)
        {
            // The reason goes into the script as a SQL comment so the output can still be run. The
            // returned true feeds the error flag.
            sb.AppendLine("-- " + table + " : " + procedure + " not generated, " + raison);
            sb.AppendLine();
            return true;
        }

        /// <summary>
        /// Nom du paramètre d'une colonne : @ suivi du nom, les caractères hors lettres, chiffres et _ remplacés par _
        /// </summary>
        private static string Parametre(K_Colonne c)
        {
            // For example Code-Postal gives @Code_Postal and Date Fin gives @Date_Fin. Accented
            // letters are kept, because .NET \W treats Unicode letters as word characters.
            return "@" + Regex.Replace(c.Nom, @"\W", "_");
        }
        #endregion

        #region import
        /// <summary>
        /// Ajoute les lignes à la table (SqlBulkCopy) : colonnes prises par leur nom si parNom, sinon par position ;
        /// rend le nombre de lignes importées
        /// </summary>
        public int Importer(DataTable dt, bool parNom)
        {
            K_Sql k = new K_Sql();
            // The import opens its own connection on the table's database and closes it in
            // finally, even when WriteToServer throws.
            k.OuvreConnection(Base().Instance(), DbName);
            try
            {
                using (Microsoft.Data.SqlClient.SqlBulkCopy bc = new Microsoft.Data.SqlClient.SqlBulkCopy(k.MaConn))
                {
                    // Brackets the destination name so names containing spaces or dots are taken
                    // whole.
                    bc.DestinationTableName = ToolBox.Crochets(Schema) + "." + ToolBox.Crochets(Nom);
                    // Without mappings SqlBulkCopy matches columns by position, so the DataTable
                    // must follow the table's column order. With parNom each DataTable column maps
                    // to the table column of the same name, and a name missing from the table
                    // makes the copy fail.
                    if (parNom)
                    {
                        foreach (DataColumn c in dt.Columns)
                        {
                            bc.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                        }
                    }
                    bc.WriteToServer(dt);
                }
            }
            finally
            {
                k.FermeConnection();
            }
            // The count is the number of rows in the source DataTable, not a count read back from
            // the server.
            return dt.Rows.Count;
        }
        #endregion
    }
}
