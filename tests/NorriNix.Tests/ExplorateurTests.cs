/*
 * Tests rules of the server explorer and the SQL editor without a server: splitting a table name
 * into schema and name, the column type text, the generated CRUD procedures and permission
 * statements. The generated scripts are parsed with the T-SQL 160 parser, so the tests check
 * procedure names and parameters as well as text. Procedures and Parametres are the helpers that
 * pull these out of a script.
 */
using KankuruLL;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace NorriNix.Tests
{
    /// <summary>
    /// Explorateur de serveurs, scripts et outils de l'éditeur SQL (règles sans serveur)
    /// </summary>
    public class ExplorateurTests
    {
        [Fact]
        public void Table_SchemaIsTheTextBeforeTheFirstDot()
        {
            // Only the first dot splits the name: Sales.Order.Archive gives schema Sales and name
            // Order.Archive, and a name without a dot gets an empty schema.
            var t = new K_Table("Sales.Order.Archive", "db", "inst", "srv");
            Assert.Equal("Sales", t.Schema);
            Assert.Equal("Order.Archive", t.Nom);
            t = new K_Table("Orders", "db", "inst", "srv");
            Assert.Equal("", t.Schema);
            Assert.Equal("Orders", t.Nom);
        }

        /// <summary>
        /// Each row passes through TypeSql and then TypeLit: nvarchar with a length of 100 bytes
        /// shows as 50 characters, -1 shows as max, decimal and datetime2 take their precision and
        /// scale from the arguments, and int leaves them out.
        /// </summary>
        [Theory]
        [InlineData("int", 4, 10, 0, false, " (int, not null)")]
        [InlineData("nvarchar", 100, 0, 0, true, " (nvarchar(50), null)")]
        [InlineData("varbinary", -1, 0, 0, true, " (varbinary(max), null)")]
        [InlineData("decimal", 9, 18, 2, false, " (decimal(18,2), not null)")]
        [InlineData("datetime2", 8, 27, 7, false, " (datetime2(7), not null)")]
        public void Colonne_TypeLitCarriesItsOwnSeparatorAndTheLengthInCharacters(string type, int longueur, int precision, int echelle, bool nullable, string attendu)
        {
            var c = new K_Colonne { Nom = "c", Type = K_Colonne.TypeSql(type, longueur, precision, echelle), IsNullable = nullable };
            // The leading space and the parentheses belong to TypeLit itself.
            Assert.Equal(attendu, c.TypeLit);
        }

        /// <summary>
        /// Id is an identity column and is the key only when asked, Label name contains a space,
        /// and Version is a timestamp, so the rules on writable columns and on cleaning names both
        /// have something to act on.
        /// </summary>
        private static List<K_Colonne> Colonnes(bool avecCle)
        {
            return new List<K_Colonne>
            {
                new K_Colonne { Nom = "Id", Type = "int", IsIdentity = true, IsClePrimaire = avecCle },
                new K_Colonne { Nom = "Label name", Type = "nvarchar(50)", IsNullable = true },
                new K_Colonne { Nom = "Version", Type = "timestamp" },
            };
        }

        /// <summary>
        /// Fails on any parse error, then gathers the CREATE PROCEDURE statements from every batch.
        /// </summary>
        private static List<CreateProcedureStatement> Procedures(string script)
        {
            var fragment = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(script), out IList<ParseError> erreurs);
            Assert.Empty(erreurs);
            return fragment.Batches.SelectMany(b => b.Statements).OfType<CreateProcedureStatement>().ToList();
        }

        /// <summary>
        /// Single fails unless exactly one procedure has that name.
        /// </summary>
        private static string[] Parametres(List<CreateProcedureStatement> procs, string nom)
        {
            return procs.Single(p => p.ProcedureReference.Name.BaseIdentifier.Value == nom).Parameters.Select(p => p.VariableName.Value).ToArray();
        }

        [Fact]
        public void GenererProcedures_CrudOnThePrimaryKeyWithHeadersAndOnlyWritableColumnsSet()
        {
            var t = new K_Table("Sales.Order", "db", "inst", "srv");
            // All six procedure kinds are asked for, and only the list and delete header templates
            // are given; {0} receives the table name and {1} the date.
            string script = t.ScriptProcedures(Colonnes(true), new DateTime(2024, 3, 1), true, true, true, true, true, true,
                "-- list {0} {1:yyyy-MM-dd}", "", "-- delete {0}", "", "", "", out bool error);

            Assert.False(error);
            Assert.Contains("-- list Order 2024-03-01", script);
            Assert.Contains("-- delete Order", script);
            Assert.Contains("CREATE TYPE [Sales].[Order_TVP] AS TABLE", script);
            var procs = Procedures(script);
            // The procedures come in this order, and the TVP select comes with the CREATE TYPE for
            // the _TVP table type.
            Assert.Equal(new[] { "Order_List", "Order_Select", "Order_Insert", "Order_Update", "Order_Delete", "Order_SelectTVP" },
                procs.Select(p => p.ProcedureReference.Name.BaseIdentifier.Value));
            // Insert takes only Label name: the identity Id and the timestamp Version are not set,
            // and the space in the name becomes an underscore in the parameter.
            Assert.Equal(new[] { "@Label_name" }, Parametres(procs, "Order_Insert"));
            // Update adds the key Id ahead of the writable columns.
            Assert.Equal(new[] { "@Id", "@Label_name" }, Parametres(procs, "Order_Update"));
            Assert.Equal(new[] { "@Id" }, Parametres(procs, "Order_Delete"));
            Assert.Contains("SET [Label name] = @Label_name", script);
            // The new identity value is returned under the key column's name.
            Assert.Contains("SELECT SCOPE_IDENTITY() AS [Id];", script);
        }

        [Fact]
        public void GenererProcedures_WithoutPrimaryKeyOnlyListAndInsertAreMadeAndTheErrorIsSet()
        {
            var t = new K_Table("dbo.Log", "db", "inst", "srv");
            // These are the same columns without a primary key: every kind is asked for, but only
            // List and Insert can be made without a key.
            string script = t.ScriptProcedures(Colonnes(false), DateTime.Now, true, true, true, true, true, true, "", "", "", "", "", "", out bool error);

            Assert.True(error);
            Assert.Equal(new[] { "Log_List", "Log_Insert" }, Procedures(script).Select(p => p.ProcedureReference.Name.BaseIdentifier.Value));
            // The skipped Update is noted in a comment inside the script, and the error flag is
            // set.
            Assert.Contains("-- [dbo].[Log] : Update not generated, no primary key", script);
        }

        [Fact]
        public void Droits_PermissionTextFollowsStateAndSecurableClass()
        {
            // GrantWithGrant adds WITH GRANT OPTION, and an object permission names the schema,
            // the object and the column.
            Assert.Equal("GRANT SELECT ON [Sales].[Order] ([Label]) TO [app] WITH GRANT OPTION",
                K_DataBase.TextePermission(PermissionState.GrantWithGrant, "SELECT", ObjectClass.ObjectOrColumn, "Sales", "Order", "Label", "app"));
            // A schema permission uses the SCHEMA:: class with the name alone.
            Assert.Equal("DENY EXECUTE ON SCHEMA::[Sales] TO [app]",
                K_DataBase.TextePermission(PermissionState.Deny, "EXECUTE", ObjectClass.Schema, null, "Sales", null, "app"));
            // A database permission has no ON clause, and a ] in the grantee is doubled.
            Assert.Equal("GRANT CONNECT, CREATE TABLE TO [a]]b]",
                K_DataBase.TextePermission(PermissionState.Grant, "CONNECT, CREATE TABLE", ObjectClass.Database, null, "db", null, "a]b"));
            // The endpoint class gets no text at all: the result is null.
            Assert.Null(K_DataBase.TextePermission(PermissionState.Grant, "CONNECT", ObjectClass.Endpoint, null, "e", null, "app"));
        }
    }
}
