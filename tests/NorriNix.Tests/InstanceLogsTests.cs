/*
 * Exercises the instance screens without any server, and also tests the static helpers that turn
 * log, job-history and archive tables into timeline events and Gantt job rows. The no-server test
 * builds an instance whose login SqlClient rejects locally. It then calls each reader and expects
 * an empty result plus a reported error, rather than an exception escaping the call. The other
 * tests feed hand-built DataTables to static helpers of K_Instance, so they need no database at
 * all.
 */
using System.Data;
using KankuruLL;
using Xunit;

namespace NorriNix.Tests
{
    /// <summary>
    /// Écrans d'instance : journaux, jobs, SSRS, réplication, timeline (règles sans serveur)
    /// </summary>
    public class InstanceLogsTests
    {
        /// <summary>
        /// Instance dont SqlClient refuse le login avant tout appel réseau (User ID de plus de 128 caractères)
        /// </summary>
        private static K_Instance SansServeur()
        {
            // The User ID is 129 characters long, past the 128 limit in the summary, so the
            // connection fails at once; AuthMode 2 is the mode in which ChaineConnexion puts User
            // ID and Password into the string.
            return new K_Instance { IpName = "127.0.0.1", Name = "Default", AuthMode = 2, AuthUser = new string('u', 129), AuthPsw = "p" };
        }

        [Fact]
        public void NoServer_EveryReaderReturnsAnEmptyResultAndTheError()
        {
            var i = SansServeur();
            // The 12-hour window is only passed through to the readers; with no server its value
            // does not change the outcome.
            DateTime debut = DateTime.Now.AddHours(-12), fin = DateTime.Now;
            // Each lambda pairs the returned table with its out exception. The tuple evaluates the
            // call first, so e is already assigned when it is read, and one loop can check all
            // thirteen readers.
            var tables = new List<Func<(DataTable, Exception)>>
            {
                () => (i.GetErrorLog2(out var e, debut, fin, 0, false), e),
                () => (i.GetDatabaseMailErrorLog(out var e, debut, fin), e),
                () => (i.GetDefaultTrace(out var e, debut, fin), e),
                () => (i.GetJobHistory2(out var e, debut, fin, true), e),
                () => (i.GetJobCategory(out var e), e),
                () => (i.GetReplication(out var e), e),
                () => (i.GetReplicationArticles("sub", "db", out var e), e),
                () => (i.GetReplicationTransactions(out var e), e),
                () => (i.GetReplicationError(out var e), e),
                () => (i.GetReplicationStats(out var e, debut, fin, "distribution"), e),
                () => (new K_SSRSDb(i, "ReportServer").GetSSRSLog(debut, fin, out var e, true), e),
                () => (new K_SSRSDb(i, "ReportServer").GetListeRapport(out var e), e),
                () => (new K_SSRSDb(i, "ReportServer").GetRapportExecutionDuration(out var e, debut, fin, Guid.NewGuid().ToString()), e),
            };
            foreach (var lire in tables)
            {
                // Assert.Empty(dt.Rows) needs a non-null table, so a reader that returned null
                // would fail here: the rule is an empty table, not null.
                var (dt, ex) = lire();
                Assert.NotNull(ex);
                Assert.Empty(dt.Rows);
            }

            // These readers return a collection or a string instead of a DataTable, so they are
            // checked one by one; GetDistributor must give an empty string, not null.
            Assert.Empty(i.GetJobHistory(out Exception ex2, debut, fin, true, "0, 1"));
            Assert.NotNull(ex2);
            Assert.Empty(i.GetDistributionDB(out ex2));
            Assert.NotNull(ex2);
            Assert.Equal("", i.GetDistributor(out ex2));
            Assert.NotNull(ex2);
            // GetRapportExecutionCount reports failure as a message string instead of an
            // Exception, so the check is only that the message is not empty.
            Assert.Empty(new K_SSRSDb(i, "ReportServer").GetRapportExecutionCount(out string message, debut, fin, Guid.NewGuid().ToString()).Rows);
            Assert.NotEqual("", message);
            // ni repository ni instance : liste vide, l'erreur d'une source est rendue
            Assert.Empty(i.GetTimeline(out ex2, debut, fin, true, true, true));
            Assert.NotNull(ex2);
        }

        [Fact]
        public void Timeline_ReadsTheCurrentLogAndOnlyTheArchivesWrittenSinceTheStart()
        {
            // Archive # 0 is the current log; archives 1 and 2 are dated after and before the 5
            // March start.
            var archives = new DataTable();
            archives.Columns.Add("Archive #", typeof(int));
            archives.Columns.Add("Date", typeof(DateTime));
            archives.Rows.Add(0, new DateTime(2024, 3, 10));
            archives.Rows.Add(1, new DateTime(2024, 3, 8));
            archives.Rows.Add(2, new DateTime(2024, 3, 1));
            // With a 5 March start, archive 0 (10 March) and archive 1 (8 March) are kept and
            // archive 2 (1 March) is dropped.
            Assert.Equal(new[] { 0, 1 }, K_Instance.FichiersJournal(archives, new DateTime(2024, 3, 5)));
            // An empty archive table still yields archive 0, so the current log is read even with
            // no archive list.
            Assert.Equal(new[] { 0 }, K_Instance.FichiersJournal(new DataTable(), new DateTime(2024, 3, 5)));
        }

        [Fact]
        public void Timeline_JobRunsLastTheirDurationAndLogLinesArePointEvents()
        {
            var historique = new DataTable();
            // Run Date is typed DateTime, Step Id and __DurationSec int, and the other columns
            // string.
            foreach (var c in new[] { "Run Date", "Job", "Step Id", "Status", "Message", "__DurationSec" })
                historique.Columns.Add(c, c == "Run Date" ? typeof(DateTime) : c == "Step Id" || c == "__DurationSec" ? typeof(int) : typeof(string));
            var debut = new DateTime(2024, 3, 5, 2, 0, 0);
            // Two rows of one job at the same time: a step-1 row and the step-0 row that carries
            // the job outcome.
            historique.Rows.Add(debut, "Backup", 1, "Succeeded", "step", 50);
            historique.Rows.Add(debut, "Backup", 0, "Failed", "The job failed.", 3725);
            var jobs = K_Instance.EvenementsJobs(historique);
            // Only one event comes out of the two rows: the step-0 row becomes the event and the
            // step-1 row gives none.
            var job = Assert.Single(jobs);
            // A job event has type 3, the job name as title, the status in CreatedBy and the
            // message as description.
            Assert.Equal((3, "Backup", "Failed", "The job failed."), (job.EventType, job.Titre, job.CreatedBy, job.Description));
            Assert.True(job.IsDuration);
            // 3725 seconds is 1 h 2 min 5 s, so the run that starts at 02:00:00 ends at 03:02:05.
            Assert.Equal(debut.AddHours(1).AddMinutes(2).AddSeconds(5), job.DateFin);

            var log = new DataTable();
            log.Columns.Add("LogDate", typeof(DateTime));
            log.Columns.Add("ProcessInfo");
            log.Columns.Add("Text");
            log.Rows.Add(debut, "spid52", "Error: 9002, Severity: 17");
            // A log line becomes one point event of type 2: Text is the title, ProcessInfo goes to
            // CreatedBy, and DateFin equals LogDate.
            var ligne = Assert.Single(K_Instance.EvenementsJournal(log));
            Assert.Equal((2, "Error: 9002, Severity: 17", "spid52", false), (ligne.EventType, ligne.Titre, ligne.CreatedBy, ligne.IsDuration));
            Assert.Equal(debut, ligne.DateFin);
        }

        [Fact]
        public void GanttJobs_AStepWithoutARunHasNoRunDateAndARunGivesItsStart()
        {
            var dt = new DataTable();
            // Text columns are added untyped (string); the run columns are int so that J2 can hold
            // DBNull, and enabled is a byte.
            foreach (var c in new[] { "job_id", "job_name", "category_name", "frequence", "debut", "step_name", "message" })
                dt.Columns.Add(c);
            foreach (var c in new[] { "step_id", "run_date", "run_time", "run_duration", "run_status" })
                dt.Columns.Add(c, typeof(int));
            dt.Columns.Add("enabled", typeof(byte));
            // run_date 20240105 and run_time 93005 give 5 January 09:30:05; run_duration 125, read
            // as hhmmss, is 1 min 25 s.
            dt.Rows.Add("J1", "Nightly", "Database Maintenance", "Daily", "2024-01-01", "Check", "ok", 1, 20240105, 93005, 125, 1, (byte)0);
            // J2 has never run: its run columns, schedule and message are null.
            dt.Rows.Add("J2", "Purge", "[Uncategorized (Local)]", null, null, "Delete", null, 1, null, null, null, null, (byte)1);

            var jobs = K_Instance.Jobs(dt);
            Assert.Equal(new DateTime(2024, 1, 5, 9, 30, 5), jobs[0].GetDateDebut());
            Assert.Equal("00:01:25", jobs[0].DureeLibelle());
            // The byte enabled and the int run_status come back as the strings "0" and "1".
            Assert.Equal(("0", "1", "Daily", "2024-01-01"), (jobs[0].IsEnabled, jobs[0].RunStatus, jobs[0].ProgFrequence, jobs[0].ProgDebut));
            // A null run_date and a null message come back as empty strings, not null.
            Assert.Equal(("", "1", ""), (jobs[1].RunDate, jobs[1].IsEnabled, jobs[1].Message));
        }
    }
}
