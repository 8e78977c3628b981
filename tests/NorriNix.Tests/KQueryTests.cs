/*
 * Tests KQuery, which reformats T-SQL through ScriptDom and extracts the tables and procedures
 * that a script names. The shared script mixes a literal holding a newline, a line comment, a GO
 * separator, an EXEC of a variable and the same table written in two cases. Parse failures must
 * return the input text and an error message.
 */
using KankuruLL;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace NorriNix.Tests
{
    public class KQueryTests
    {
        /// <summary>
        /// The literal spans a line break, so reformatting must keep it intact, while the trailing
        /// comment is dropped.
        /// </summary>
        private const string Script =
            "select a, b from dbo.Orders o join Customers c on o.c = c.id where o.x = 'a\nb' -- note\n" +
            "GO\n" +
            "exec dbo.Purge 1\nexec @proc\ninsert into dbo.orders (a) select a from [sales].[Lines]";

        [Fact]
        public void ReformatQuery_IndentsWithTheCallersOptions()
        {
            string error;
            var options = new Sql130ScriptGenerator().Options;
            options.KeywordCasing = KeywordCasing.Lowercase;
            string script = KQuery.ReformatQuery("SELECT a,b FROM t WHERE a=1", options, out error);

            Assert.Equal(string.Empty, error);
            Assert.Contains("select a,", script);
            Assert.Contains("\n", script);
            // The expected text includes the clause alignment and the terminating semicolon that
            // the generator produces.
            Assert.Contains("where  a = 1;", script);
        }

        [Fact]
        public void ReformatQueryOneLine_JoinsBatchesWithGoAndKeepsLiterals()
        {
            string error;
            string line = KQuery.ReformatQueryOneLine(Script, out error);

            Assert.Equal(string.Empty, error);
            // On one line the keywords are uppercased, aliases get AS, JOIN becomes INNER JOIN,
            // each statement ends with ";", batches are joined by " GO " and the newline inside
            // the literal is kept.
            Assert.Equal("SELECT a, b FROM dbo.Orders AS o INNER JOIN Customers AS c ON o.c = c.id WHERE o.x = 'a\nb'; GO EXECUTE dbo.Purge 1; EXECUTE @proc ; INSERT INTO dbo.orders (a) SELECT a FROM [sales].[Lines];", line);
        }

        [Fact]
        public void GetLists_NameEachTableAndProcedureOnce()
        {
            // Each name appears once, in order of first use: dbo.orders does not repeat
            // dbo.Orders, brackets are removed from [sales].[Lines], and EXEC @proc names no
            // procedure.
            Assert.Equal(new[] { "dbo.Orders", "Customers", "sales.Lines" }, KQuery.GetTableList(Script));
            Assert.Equal(new[] { "dbo.Purge" }, KQuery.GetProcedureList(Script));
        }

        [Fact]
        public void ParseError_ReturnsTheTextAndTellsWhere()
        {
            string error;
            const string bad = "select * from where";

            Assert.Equal(bad, KQuery.ReformatQuery(bad, new SqlScriptGeneratorOptions(), out error));
            Assert.StartsWith("Line 1, Column 10: Incorrect syntax near", error);

            Assert.Equal(bad, KQuery.ReformatQueryOneLine(bad, out error));
            Assert.NotEqual(string.Empty, error);
            // Text that does not parse yields no table names.
            Assert.Empty(KQuery.GetTableList(bad));
        }
    }
}
