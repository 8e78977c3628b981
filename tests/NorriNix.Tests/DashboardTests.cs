/*
 * Exercises the all-instance dashboard's rules without a server: the saved setting ids, the checks
 * run against an instance that does not answer, the repository reads when no repository is
 * reachable, the discard filter and the job date number. The failing cases require each read to
 * return an empty table or list together with a non-empty error rather than throwing.
 * CycleErrorLog, which has no error output, is the one call expected to throw.
 */
using System.Data;
using KankuruLL;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace NorriNix.Tests
{
    /// <summary>
    /// Dashboard de toutes les instances : réglages, checks et lectures du repository faites par ses threads (sans serveur)
    /// </summary>
    public class DashboardTests
    {
        [Fact]
        public void Settings_EverySavedIdIsOneTheReaderReadsBack()
        {
            // ids lus par Dashboard.ChargerConfiguration (1004 n'y est pas : le seuil des fichiers revient sous 1005)
            int[] lus = { -10, -9, -8, -7, -6, -5, -4, -3, -2, -1, 1, 2, 3, 101, 102, 103, 104, 105, 106, 107, 110, 111, 112,
                201, 202, 203, 301, 302, 303, 304, 401, 402, 403, 404, 405, 501, 502, 503, 504, 601, 602, 603, 604, 605,
                701, 702, 703, 704, 705, 706, 801, 802, 803, 804, 805, 806, 807, 901, 1001, 1002, 1003, 1005, 1101, 1102, 1103, 1104 };
            // Every enum value, sorted, must equal the sorted list the reader reads, so a setting
            // that is saved but not read fails here, and so does one that is read but not saved.
            int[] enregistres = Enum.GetValues<K_Configuration.dashboardEnum>().Select(e => (int)e).OrderBy(v => v).ToArray();
            Assert.Equal(lus.OrderBy(v => v), enregistres);
            Assert.Equal(1005, (int)K_Configuration.dashboardEnum.FileSeuil);
        }

        [Fact]
        public void Checks_AnInstanceThatDoesNotAnswerGivesAnEmptyResultAndItsErrorWithoutThrowing()
        {
            // port fermé : la première connexion échoue (~15 s), les suivantes à l'identique échouent tout de suite
            var i = new K_Instance { IpName = "127.0.0.1", Name = "Default", AuthMode = 2, AuthUser = new string('u', 129), AuthPsw = "p" };
            // Passing a discard list makes the checks take their filtering path as well, even
            // though the failed connection leaves nothing to filter.
            var discard = new List<string> { "Login failed" };
            // Each read's table is paired with its message so that one loop can check them all: no
            // rows and a message that is not empty.
            var resultats = new List<(DataTable, string)>();
            string m;
            // The error log read gets a six-hour window, built as zero days and six hours.
            resultats.Add((i.GetErrorLog(new TimeSpan(0, 6, 0, 0), out m, false, true, discard, true), m));
            resultats.Add((i.GetErrorJobHistory(DateTime.Today, discard, out m), m));
            resultats.Add((i.GetLock(1, discard, out m), m));
            resultats.Add((i.GetPle(out m), m));
            resultats.Add((i.GetCpu(out m), m));
            resultats.Add((i.GetDisk(out m), m));
            resultats.Add((i.GetFile(out m), m));
            resultats.Add((i.GetBackup(out m, 0, -12, 0, true), m));
            resultats.Add((new K_SSRSDb(i, "master").GetSsrsDashboardLog(TimeSpan.FromDays(1), out m), m));
            foreach ((DataTable dt, string message) in resultats)
            {
                Assert.Empty(dt.Rows);
                Assert.NotEqual("", message);
            }
            // GetDecallage returns a TimeSpan rather than a table, so its failure shows up as a
            // zero offset with the message set.
            Assert.Equal(TimeSpan.Zero, i.GetDecallage(out m));
            Assert.NotEqual("", m);
            // CycleErrorLog has no out message, so unlike the reads it is expected to throw.
            Assert.ThrowsAny<Exception>(() => i.CycleErrorLog());
        }

        [Fact]
        public void RepositoryReads_WithoutRepositoryGiveEmptyResultsOrTheError()
        {
            // ici le registre (donc le repository) n'est pas lisible : ce que lisent les threads des checks ne lève rien
            var i = new K_Instance { Id = 1 };
            // The instance has only an Id, so each of these reads depends on the repository alone.
            Assert.Empty(i.GetErrorDiscard());
            Assert.Empty(ToolBox.GetDashboardErrorDejaLu());
            Assert.Empty(ToolBox.GetDashboardJobDejaLu());
            Assert.Empty(ToolBox.GetDashboardSSRSDejaLu());
            Assert.NotEqual("", K_Dashboard_History.DeleteHistory("C", 30));
            // Downtime reports its failure through an exception out value and the config read
            // through a message, yet both still return empty results.
            Assert.Empty(K_Dashboard_Downtime.GetActiveDowntimeInstances(out Exception ex));
            Assert.NotNull(ex);
            Assert.Empty(K_Configuration.DashboardGetConfigSpec(1, out string msg).Rows);
            Assert.NotEqual("", msg);
            // Saving the already-read mark returns nothing, so only its error string is checked.
            i.Dashboard_SauvegarderDejaLu("statutErrorLog", DateTime.Now, out string erreur);
            Assert.NotEqual("", erreur);
        }

        [Fact]
        public void DiscardFilter_EachMessageIsAParameterAndTheQueryStillParses()
        {
            var parametres = new List<SqlParameter>();
            // The pattern holds quotes, a semicolon and a comment marker, which shows that it
            // never enters the SQL text itself.
            string motif = "Login failed for user ''x''; DROP TABLE t --";
            string filtre = K_Instance.FiltreDiscard("texte", new List<string> { "BACKUP failed", motif }, parametres);

            // Each message becomes one parameter value, in the order of the list.
            Assert.Equal(new object[] { "BACKUP failed", motif }, parametres.Select(p => p.Value));
            // No word from the messages appears in the filter, so the filter refers to the
            // messages only through parameters.
            Assert.DoesNotContain("failed", filtre);
            // The filter is appended after an existing WHERE condition, so it must bring its own
            // operator and still parse as T-SQL 160.
            new TSql160Parser(true).Parse(new StringReader("SELECT texte FROM t WHERE LogDate >= @debut" + filtre), out IList<ParseError> erreurs);
            Assert.Empty(erreurs);
            // With no messages the filter is empty, so appending it leaves the query as it was.
            Assert.Equal("", K_Instance.FiltreDiscard("texte", new List<string>(), parametres));
        }

        [Fact]
        public void JobDate_IsMsdbRunDateAndRunTimeJoined()
        {
            // même nombre que CAST(run_date AS bigint) * 1000000 + run_time : run_time n'a pas de zéros devant
            Assert.Equal(20240105L * 1000000 + 93005, K_Instance.DateJob(new DateTime(2024, 1, 5, 9, 30, 5)));
            // At midnight run_time is 0, so the number is the date followed by six zeros: 20241231
            // * 1000000.
            Assert.Equal(20241231000000L, K_Instance.DateJob(new DateTime(2024, 12, 31)));
        }
    }
}
