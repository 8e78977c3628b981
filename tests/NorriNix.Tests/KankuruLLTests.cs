/*
 * Tests the library parts that need no server: connection strings for instances and for the
 * repository, the default group, SQL Agent job time arithmetic, the repository schema and its
 * upgrade scripts, batch assembly and reading the published version. Connection strings are
 * checked by reading them back with SqlConnectionStringBuilder. SQL scripts are checked by parsing
 * them with ScriptDom and counting their batches and CREATE TABLE statements.
 */
using System.Collections.Specialized;
using System.Reflection;
using System.Text.RegularExpressions;
using KankuruLL;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace NorriNix.Tests
{
    public class KankuruLLTests
    {
        #region connexions
        [Theory]
        [InlineData("Default", "", "srv01")]
        [InlineData("INST1", "1433", @"srv01\INST1,1433")]
        public void ChaineConnexion_DefaultInstanceIsTheHostAndPortFollowsAComma(string nom, string port, string source)
        {
            // For Default the data source is only the host; a named instance adds "\name", and a
            // non-empty port adds ",port".
            var i = new K_Instance { IpName = "srv01", Name = nom, IpPort = port, AuthMode = 1 };
            Assert.Equal(source, i.ServerInstance());
            Assert.Equal(source, new SqlConnectionStringBuilder(i.ChaineConnexion()).DataSource);
        }

        [Fact]
        public void ChaineConnexion_WindowsOrSqlLogin()
        {
            var i = new K_Instance { IpName = "srv01", Name = "Default", AuthMode = 1, AuthUser = "u", AuthPsw = "p" };
            var csb = new SqlConnectionStringBuilder(i.ChaineConnexion());
            // AuthMode 1 uses Windows login and leaves out the user and password that are set on
            // the instance.
            Assert.True(csb.IntegratedSecurity);
            Assert.Equal("", csb.UserID);

            i.AuthMode = 2;
            csb = new SqlConnectionStringBuilder(i.ChaineConnexion());
            Assert.False(csb.IntegratedSecurity);
            Assert.Equal("u", csb.UserID);
            Assert.Equal("p", csb.Password);
        }

        [Fact]
        public void RepositoryConnectionString_EmptyUntilConfiguredThenFollowsAuthMode()
        {
            // Instance and Catalog are both required; if either is missing the result is an empty
            // string.
            Assert.Equal("", K_Configuration.ConnectionString(new ConfigurationData { Instance = "srv01" }));
            Assert.Equal("", K_Configuration.ConnectionString(new ConfigurationData { Catalog = "Kankuru" }));

            // Here AuthMode is a string, and "1" selects Windows login as it does for instances.
            var data = new ConfigurationData { Instance = @"srv01\INST1", Catalog = "Kankuru", AuthMode = "1", Uid = "u", Psw = "p" };
            var csb = new SqlConnectionStringBuilder(K_Configuration.ConnectionString(data));
            Assert.Equal(@"srv01\INST1", csb.DataSource);
            Assert.Equal("Kankuru", csb.InitialCatalog);
            Assert.True(csb.IntegratedSecurity);
            Assert.Equal("", csb.UserID);

            data.AuthMode = "2";
            csb = new SqlConnectionStringBuilder(K_Configuration.ConnectionString(data));
            Assert.False(csb.IntegratedSecurity);
            Assert.Equal("u", csb.UserID);
            Assert.Equal("p", csb.Password);
        }
        #endregion

        [Fact]
        public void DefaultGroup_IsGroupZeroWithAColourAndItsNameIsTaken()
        {
            var g = new K_Groupe(0);
            Assert.Equal("Default Group", g.Name);
            // The colour is "#" followed by eight uppercase hex digits.
            Assert.Matches("^#[0-9A-F]{8}$", g.Couleur);
            Assert.Equal(0, new K_Groupe("Default Group").Id);
            Assert.True(g.ExisteDeja("Default Group", 0));
        }

        #region jobs
        [Fact]
        public void Job_StartComesFromRunDateAndRunTimeWithoutLeadingZeros()
        {
            // RunTime has no leading zero: "93005" reads as 09:30:05 and "5" as 00:00:05.
            var j = new K_Job { RunDate = "20240105", RunTime = "93005", RunDuration = "0" };
            Assert.Equal(new DateTime(2024, 1, 5, 9, 30, 5), j.GetDateDebut());
            j.RunTime = "5";
            Assert.Equal(new DateTime(2024, 1, 5, 0, 0, 5), j.GetDateDebut());
        }

        [Fact]
        public void Job_EndAddsTheDurationAndAZeroDurationLastsOneSecond()
        {
            var j = new K_Job { RunDate = "20241231", RunTime = "233000", RunDuration = "11234" };
            // 23:30:00 plus a run_duration of 11234 (1 h 12 min 34 s) rolls over to 1 January
            // 00:42:34.
            Assert.Equal(new DateTime(2025, 1, 1, 0, 42, 34), j.GetDateFin());
            j.RunDuration = "0";
            // A zero duration still lasts one second, so start and end never coincide.
            Assert.Equal(new DateTime(2024, 12, 31, 23, 30, 1), j.GetDateFin());
        }

        [Fact]
        public void Job_DureeLibelle_HoursCanPassADay()
        {
            // 1234 reads as 00:12:34, and 1000005 as 100 h 0 min 5 s: hours are not folded into
            // days.
            Assert.Equal("00:12:34", new K_Job { RunDuration = "1234" }.DureeLibelle());
            Assert.Equal("100:00:05", new K_Job { RunDuration = "1000005" }.DureeLibelle());
        }
        #endregion

        #region repository
        private static TSqlScript Parse(string sql)
        {
            // A parse error fails the test here, so later counts never run on a partial tree.
            var fragment = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
            Assert.Empty(errors);
            return (TSqlScript)fragment;
        }

        private static IEnumerable<string> TablesCreees(TSqlScript script)
        {
            // Takes the base name of each CREATE TABLE across all batches, without its schema.
            return script.Batches.SelectMany(b => b.Statements).OfType<CreateTableStatement>()
                .Select(s => s.SchemaObjectName.BaseIdentifier.Value);
        }

        [Fact]
        public void Schema_CreatesTheBaseTablesAndStoresVersion0730()
        {
            string schema = K_Configuration.GetKankuruSchema();
            var script = Parse(schema);
            Assert.Single(script.Batches);
            Assert.Contains("k_instances", TablesCreees(script));
            Assert.Contains("k_version", TablesCreees(script));
            Assert.Contains("VALUES ('0.7.3.0')", schema);
        }

        [Fact]
        public void UpgradeSteps_EachHasOneBatchScriptTheLastIs1410AndEveryTableIsCreatedOnce()
        {
            var versions = typeof(K_Configuration).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name.StartsWith("ExecuteMAJ_"))
                .Select(m => m.Name.Substring("ExecuteMAJ_".Length).Replace('_', '.'))
                .OrderBy(v => new Version(v)).ToList();
            Assert.Equal(11, versions.Count);
            Assert.Equal("1.4.10.0", versions.Last());

            var tables = TablesCreees(Parse(K_Configuration.GetKankuruSchema())).ToList();
            foreach (string v in versions)
            {
                // ScriptEtape gives the script of a step from its dotted version string.
                var script = Parse(K_Configuration.ScriptEtape(v));
                // la commande de l'étape ne peut pas contenir de séparateur GO
                Assert.Single(script.Batches);
                tables.AddRange(TablesCreees(script));
            }
            // Across the base schema and all steps, no table is created twice.
            Assert.Equal(tables.Count, tables.Distinct().Count());
            foreach (string t in new[] { "k_groupes", "k_serveurs", "k_instances", "k_ssrs_databases", "k_timeline", "k_dashboard_config",
                "k_dashboard_config_instance", "k_dashboard_dejalu", "k_dashboard_historique", "k_dashboard_downtime", "k_discard_messages",
                "k_instance_dashboard", "k_instance_config_default", "k_index_usage_history", "k_version" })
            {
                Assert.Contains(t, tables);
            }
        }
        #endregion

        [Fact]
        public void ConstructeurScript_EndsEachBatchWithGo()
        {
            var lots = new StringCollection { "SET ANSI_NULLS ON", "CREATE VIEW v AS SELECT 1 AS a" };
            string n = Environment.NewLine;
            // Every batch, including the last, is followed by a new line, GO and a new line.
            Assert.Equal("SET ANSI_NULLS ON" + n + "GO" + n + "CREATE VIEW v AS SELECT 1 AS a" + n + "GO" + n, ToolBox.ConstructeurScript(lots));
        }

        [Fact]
        public void CheckVersion_ReturnsTheVersionReadOrAMessage()
        {
            // A temporary file is served through a file URI so that GetVersion runs without the
            // network; the static address is restored in finally.
            string fichier = Path.GetTempFileName();
            string adresse = KankuruWeb.CheckVersion.AdresseVersion;
            try
            {
                KankuruWeb.CheckVersion.AdresseVersion = new Uri(fichier).AbsoluteUri;
                // Surrounding spaces and the new line are trimmed from the version that is read.
                File.WriteAllText(fichier, " 1.4.11.0\n");
                Assert.Equal("1.4.11.0", KankuruWeb.CheckVersion.GetVersion(out string msg));
                Assert.Equal("", msg);

                // Content that is not a version gives an empty version and a message.
                File.WriteAllText(fichier, "<html>maintenance</html>");
                Assert.Equal("", KankuruWeb.CheckVersion.GetVersion(out msg));
                Assert.NotEqual("", msg);

                // A missing file also gives a message.
                File.Delete(fichier);
                KankuruWeb.CheckVersion.GetVersion(out msg);
                Assert.NotEqual("", msg);
            }
            finally
            {
                KankuruWeb.CheckVersion.AdresseVersion = adresse;
                // File.Delete does not throw when the file is already gone.
                File.Delete(fichier);
            }
        }
    }
}
