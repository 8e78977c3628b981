/*
 * Tests the fixed data and pure functions behind the instance resource screens without a server:
 * wait descriptions, parsing of an ignore list, wait categories, version names and configuration
 * defaults. The private SQL constants of KServer are read by reflection. They are parsed with
 * ScriptDom or matched with a regex, so a syntax slip or a sort name that does not match a column
 * fails here.
 */
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using KankuruLL;
using KMO;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace NorriNix.Tests
{
    public class InstanceResourcesTests
    {
        #region attentes
        [Fact]
        public void WaitsDictionary_ReadsTheShippedFile()
        {
            var waits = KMO.Resources.WaitTypes.GetWaitsDictionary();
            // The bound of 100 only shows that the list was loaded, not its exact size.
            Assert.True(waits.Count > 100);
            Assert.Contains("parallel", waits["CXPACKET"]);
            Assert.All(waits, w => Assert.False(string.IsNullOrWhiteSpace(w.Value)));
        }

        [Theory]
        [InlineData("'BROKER_TASK_STOP', 'CHKPT CLR_AUTO_EVENT', ''", new[] { "BROKER_TASK_STOP", "CHKPT CLR_AUTO_EVENT", "" })]
        [InlineData("''", new[] { "" })]
        [InlineData("'O''X', 'A'", new[] { "O'X", "A" })]
        [InlineData("", new string[0])]
        public void IgnoreList_QuotedNamesBecomeParameterValues(string liste, string[] noms)
        {
            Assert.Equal(noms, KServer.ListeNoms(liste));
        }

        /// <summary>
        /// An exact name is looked up before any prefix: LATCH_EX is Latch but PAGELATCH_EX is
        /// Buffer Latch, BROKER_RECEIVE_WAITFOR is User Wait while other BROKER_ waits are Service
        /// Broker, and an unknown name falls to Other.
        /// </summary>
        [Theory]
        [InlineData("LCK_M_X", "Lock")]
        [InlineData("PAGEIOLATCH_SH", "Buffer IO")]
        [InlineData("PAGELATCH_EX", "Buffer Latch")]
        [InlineData("LATCH_EX", "Latch")]
        [InlineData("SOS_SCHEDULER_YIELD", "CPU")]
        [InlineData("BROKER_RECEIVE_WAITFOR", "User Wait")]
        [InlineData("BROKER_TRANSMITTER", "Service Broker")]
        [InlineData("HADR_THROTTLE_LOG_RATE_GOVERNOR", "Log Rate Governor")]
        [InlineData("HADR_SYNC_COMMIT", "Replication")]
        [InlineData("LOGMGR_QUEUE", "Idle")]
        [InlineData("WRITELOG", "Tran Log IO")]
        [InlineData("SOMETHING_NEW", "Other")]
        public void WaitCategory_ExactNameBeforePrefix(string wait, string categorie)
        {
            Assert.Equal(categorie, KServer.CategorieWait(wait));
        }
        #endregion

        [Theory]
        [InlineData(10, 50, "SP3", "", "SQL Server 2008 R2 SP3")]
        [InlineData(10, 0, "RTM", null, "SQL Server 2008 RTM")]
        [InlineData(13, 0, "SP2", "CU17", "SQL Server 2016 SP2 CU17")]
        [InlineData(42, 1, "", "", "SQL Server 42.1")]
        public void VersionName_FromVersionLevelAndUpdate(int major, int minor, string niveau, string maj, string nom)
        {
            Assert.Equal(nom, KServer.NomVersion(major, minor, niveau, maj));
        }

        [Fact]
        public void ConfigDefaults_DefaultThenStrategicSplitAtThePipe()
        {
            var dt = new DataTable();
            dt.Columns.Add("Name");
            dt.Columns.Add("Default Value", typeof(long));
            dt.Columns.Add("Strategic Value", typeof(long));
            dt.Rows.Add("cost threshold for parallelism", 5L, 50L);
            dt.Rows.Add("cursor threshold", -1L, -1L);

            // Each name maps to "default|strategic"; negative values keep their sign, as in
            // "-1|-1".
            var liste = K_Configuration.DictionnaireConfig(dt);
            Assert.Equal("5|50", liste["cost threshold for parallelism"]);
            Assert.Equal("-1|-1", liste["cursor threshold"]);
        }

        private static string Constante(string nom)
        {
            // GetRawConstantValue reads a private const field; the null-forgiving operators let a
            // misspelt name throw here instead of returning null.
            return (string)typeof(KServer).GetField(nom, BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
        }

        [Theory]
        [InlineData("SelectFileSize")]
        [InlineData("SelectTreeMaps")]
        public void FileQueries_ParseWithTheFileCollectingBatch(string select)
        {
            // The select constant is parsed after FichiersBases in the same text, so its
            // statements are checked together with that batch.
            new TSql160Parser(true).Parse(new StringReader(Constante("FichiersBases") + Constante(select)), out IList<ParseError> erreurs);
            Assert.Empty(erreurs);
        }

        [Fact]
        public void Top50Sort_EverySortNameIsAColumnOfTheTop()
        {
            string colonnes = Constante("ColonnesTop50");
            // Each match captures the bracketed name after WHEN and the column after THEN in the
            // sort CASE; seven branches are expected.
            var tris = Regex.Matches(Constante("TriTop50"), @"WHEN '(\[[^\]]+\])' THEN (\[[^\]]+\])");
            Assert.Equal(7, tris.Count);
            foreach (Match m in tris)
            {
                // The sort key and its column must be the same bracketed name, and that name must
                // appear as an alias "AS [Name]" in the column list.
                Assert.Equal(m.Groups[1].Value, m.Groups[2].Value);
                Assert.Contains("AS " + m.Groups[1].Value, colonnes);
            }
            // An unknown sort name falls back to Execution Count.
            Assert.Contains("ELSE [Execution Count] END", Constante("TriTop50"));
        }
    }
}
