/*
 * Tests how the instance dashboard is computed from two counter samples, and how the instance and
 * repository reads behave when they fail. Releve builds a sample with every counter at the same
 * value, and each test sets only the counters it checks before calling CalculerDashboard with 2
 * seconds between the samples. The reads must return an empty table or list together with the
 * exception.
 */
using System.Data;
using KankuruLL;
using Xunit;

namespace NorriNix.Tests
{
    /// <summary>
    /// Dashboard d'instance, dashboard AlwaysOn, historique et mises à jour (règles sans serveur)
    /// </summary>
    public class InstanceDashboardsTests
    {
        /// <summary>
        /// Relevé de tous les compteurs lus par le dashboard d'instance, chacun à la même valeur
        /// </summary>
        private static Dictionary<string, long> Releve(long valeur)
        {
            // Fifteen counters feed fourteen columns, because the buffer cache ratio and its base
            // make a single value.
            var compteurs = new[] { "Buffer cache hit ratio", "Buffer cache hit ratio base", "Page life expectancy", "Batch Requests/sec", "SQL Compilations/sec",
                "SQL Re-Compilations/sec", "User Connections", "Lock Waits/sec", "Page Splits/sec", "Processes blocked", "Checkpoint pages/sec",
                "Transactions/sec", "Lazy writes/sec", "io_stall_read_ms", "io_stall_write_ms" };
            return compteurs.ToDictionary(c => c, c => valeur);
        }

        [Fact]
        public void InstanceDashboard_GivesTheFourteenColumnsTheScreenReadsAsIntegers()
        {
            // les noms lus par DashboardInstance.ChargerGraph (int.Parse de la première ligne)
            var lus = new[] { "buffercachehitratio", "pagelifeexpectency", "batchrequestspersecond", "compilationspersecond", "recompilationspersecond",
                "userconnections", "lockwaitspersecond", "pagesplitspersecond", "processesblocked", "checkpointpagespersecond", "transactionpersecond",
                "lazywriterpersecond", "iostallreadpersecond", "iostallwritepersecond" };
            // The columns must come in the order the screen reads them, and each value must parse
            // as an int.
            DataTable dt = K_Instance.CalculerDashboard(Releve(10), Releve(30), 2);
            Assert.Single(dt.Rows);
            Assert.Equal(lus, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.All(lus, c => int.Parse(dt.Rows[0][c].ToString()));
        }

        [Fact]
        public void InstanceDashboard_RatesPerSecondBetweenSamplesRatioOfItsBaseAndGaugesFromTheSecondSample()
        {
            var avant = Releve(0);
            var apres = Releve(0);
            avant["Batch Requests/sec"] = 1000;
            apres["Batch Requests/sec"] = 1500;
            avant["io_stall_write_ms"] = 40;
            apres["io_stall_write_ms"] = 43;
            apres["Buffer cache hit ratio"] = 995;
            apres["Buffer cache hit ratio base"] = 1000;
            avant["Page life expectancy"] = 100;
            apres["Page life expectancy"] = 4200;
            avant["User Connections"] = 7;
            apres["User Connections"] = 12;

            DataRow r = K_Instance.CalculerDashboard(avant, apres, 2).Rows[0];
            // Batch requests: (1500 - 1000) / 2 = 250 per second.
            Assert.Equal(250, r["batchrequestspersecond"]);
            // Write stall: (43 - 40) / 2 = 1.5, which comes out as 2.
            Assert.Equal(2, r["iostallwritepersecond"]);
            // 995 over its base of 1000 is 99.5 percent, shown as 100.
            Assert.Equal(100, r["buffercachehitratio"]);
            // Page life expectancy and user connections are gauges, so the second sample's value
            // is taken as it is and not turned into a rate.
            Assert.Equal(4200, r["pagelifeexpectency"]);
            Assert.Equal(12, r["userconnections"]);

            // base nulle (aucune lecture depuis le démarrage) : pas de division
            apres["Buffer cache hit ratio base"] = 0;
            Assert.Equal(0, K_Instance.CalculerDashboard(avant, apres, 2).Rows[0]["buffercachehitratio"]);
        }

        [Fact]
        public void InstanceReads_WhenTheInstanceDoesNotAnswer_ReturnAnEmptyTableAndTheError()
        {
            var i = new K_Instance { IpName = "127.0.0.1", Name = "Default", AuthMode = 2, AuthUser = new string('u', 129), AuthPsw = "p" };
            // Both reads report their failure through the exception out value and return an empty
            // table.
            DataTable dt = i.GetDashboard(out Exception ex);
            Assert.NotNull(ex);
            Assert.Empty(dt.Rows);

            dt = i.GetAvalabilityGroup(out ex);
            Assert.NotNull(ex);
            Assert.Empty(dt.Rows);
        }

        [Fact]
        public void RepositoryReads_WithoutRepository_ReturnAnEmptyResultAndTheError()
        {
            // Only an Id is set, so the trace read depends on the repository alone.
            DataTable traces = new K_Instance { Id = 1 }.GetSauvegardeInstanceDashboard(out Exception ex);
            Assert.NotNull(ex);
            Assert.Empty(traces.Rows);

            // The history points come back as an empty list, not null, together with the
            // exception.
            List<K_Dashboard_SauvegardeHistorique> points = K_Dashboard_SauvegardeHistorique.ListeDesPoints(1, out ex);
            Assert.NotNull(ex);
            Assert.Empty(points);
        }
    }
}
