/*
 * Checks that the signature query built for a table whose name holds a closing bracket parses
 * without error, names that one table unchanged, and both counts and checksums all its rows.
 */
using KankuruLL;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace NorriNix.Tests
{
    public class CompareTests
    {
        [Fact]
        public void CompareDataLight_CountsAndChecksumsTheWholeQuotedTable()
        {
            string sql = KMO.KTable.RequeteSignature("dbo", "Or]ders");
            string error;

            KQuery.ReformatQuery(sql, new SqlScriptGeneratorOptions(), out error);
            Assert.Equal(string.Empty, error);
            Assert.Equal(new[] { "dbo.Or]ders" }, KQuery.GetTableList(sql));
            Assert.Contains("CHECKSUM_AGG(BINARY_CHECKSUM(*))", sql);
            Assert.Contains("COUNT_BIG(*)", sql);
        }
    }
}
