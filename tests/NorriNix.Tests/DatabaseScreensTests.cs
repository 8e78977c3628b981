/*
 * Tests rules of the database screens that need no server: the missing-index script, the
 * statistics filters and the delimited file reader. Each test builds its input in memory or in a
 * temporary file and compares the result to literal values.
 */
using System.Data;
using KankuruLL;
using KMO;
using Xunit;

namespace NorriNix.Tests
{
    public class DatabaseScreensTests
    {
        /// <summary>
        /// The key columns are the equality ones followed by the inequality ones, with a comma only
        /// when both are given, and INCLUDE appears only when included columns are given.
        /// </summary>
        [Theory]
        [InlineData("[a], [b]", "[c]", "[d]", "CREATE NONCLUSTERED INDEX [IX_T_7] ON [db].[dbo].[T] ([a], [b], [c]) INCLUDE ([d])")]
        [InlineData("", "[c]", "", "CREATE NONCLUSTERED INDEX [IX_T_7] ON [db].[dbo].[T] ([c])")]
        [InlineData("[a]", "", "", "CREATE NONCLUSTERED INDEX [IX_T_7] ON [db].[dbo].[T] ([a])")]
        public void MissingIndexScript_EqualityThenInequalityKeysAndIncludeOnlyWhenGiven(string egalite, string inegalite, string inclus, string attendu)
        {
            Assert.Equal(attendu, KDatabase.ScriptIndexManquant("[db].[dbo].[T]", "IX_T_7", egalite, inegalite, inclus));
        }

        /// <summary>
        /// The three statistics cover the three kinds the filters separate: auto-created,
        /// index-backed and user-created.
        /// </summary>
        private static DataTable Statistiques()
        {
            var dt = new DataTable();
            dt.Columns.Add("statname");
            dt.Columns.Add("auto_created", typeof(bool));
            dt.Columns.Add("is_index", typeof(bool));
            dt.Rows.Add("_WA_Sys_1", true, false);
            dt.Rows.Add("PK_T", false, true);
            dt.Rows.Add("ST_user", false, false);
            return dt;
        }

        private static string[] Noms(DataTable dt) => dt.Rows.Cast<DataRow>().Select(r => r["statname"].ToString()!).ToArray();

        [Fact]
        public void StatisticsFilters_NullKeepsAllAndEachFilterKeepsItsValue()
        {
            // Null for both filters keeps all three rows; the rows below show that the first
            // filter matches auto_created and the second matches is_index.
            Assert.Equal(3, KDatabase.FiltrerStatistiques(Statistiques(), null, null).Rows.Count);
            Assert.Equal(new[] { "_WA_Sys_1" }, Noms(KDatabase.FiltrerStatistiques(Statistiques(), true, null)));
            Assert.Equal(new[] { "PK_T", "ST_user" }, Noms(KDatabase.FiltrerStatistiques(Statistiques(), false, null)));
            Assert.Equal(new[] { "ST_user" }, Noms(KDatabase.FiltrerStatistiques(Statistiques(), false, false)));
            // No row is both auto-created and an index, so setting both filters to true leaves
            // nothing.
            Assert.Empty(Noms(KDatabase.FiltrerStatistiques(Statistiques(), true, true)));
        }

        /// <summary>
        /// Writes the text to a new temporary file and returns its path; each caller deletes the
        /// file itself.
        /// </summary>
        private static string Fichier(string contenu)
        {
            string chemin = Path.GetTempFileName();
            File.WriteAllText(chemin, contenu);
            return chemin;
        }

        [Fact]
        public void FileImport_HeaderNamesTheColumnsEmptyFieldIsNullAndBlankLinesAreSkipped()
        {
            string chemin = Fichier("id;name;city\r\n1;Anne;\r\n\r\n2;;Lyon\r\n");
            DataTable dt = ToolBox.LireFichierDelimite(chemin, ";", true);
            Assert.Equal(new[] { "id", "name", "city" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("Anne", dt.Rows[0]["name"]);
            // An empty field is read as DBNull, not as an empty string.
            Assert.Equal(DBNull.Value, dt.Rows[0]["city"]);
            Assert.Equal(DBNull.Value, dt.Rows[1]["name"]);
            File.Delete(chemin);
        }

        [Fact]
        public void FileImport_WithoutHeaderTheFirstLineIsDataAndAShortOrLongLineIsRefusedWithItsNumber()
        {
            // Without a header, the first line is data and becomes row 0.
            string chemin = Fichier("1\tAnne\n2\tLyon\n");
            DataTable dt = ToolBox.LireFichierDelimite(chemin, "\t", false);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("1", dt.Rows[0][0]);

            File.WriteAllText(chemin, "a,b\n1,2\n3\n");
            Assert.Contains("Line 3", Assert.Throws<FormatException>(() => ToolBox.LireFichierDelimite(chemin, ",", true)).Message);
            File.WriteAllText(chemin, "1,2\n3,4,5\n");
            Assert.Contains("Line 2", Assert.Throws<FormatException>(() => ToolBox.LireFichierDelimite(chemin, ",", false)).Message);
            File.Delete(chemin);
        }
    }
}
