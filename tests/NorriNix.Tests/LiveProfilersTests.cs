/*
 * Tests the live profiler readers of K_Instance without a server, and LireLocks, which turns rows
 * of a blocking query into LockProfiler samples for one poll. Each lock row holds two sets of
 * columns, prefixed blocked_ and blocking_, describing one waiting pair. The sample table models
 * the chain 60 waits on 55, 55 waits on 52.
 */
using System.Data;
using System.Text;
using KankuruChart;
using KankuruLL;
using Xunit;

namespace NorriNix.Tests
{
    public class LiveProfilersTests
    {
        [Fact]
        public void LiveSamples_WithoutServer_GiveEmptyListsAndTheError()
        {
            // port fermé : la connexion est refusée
            var i = new K_Instance { IpName = "127.0.0.1", Name = "Default", AuthMode = 2, AuthUser = new string('u', 129), AuthPsw = "p" };

            Assert.Empty(i.GetLiveSPProfiler2(out Exception ex));
            Assert.NotNull(ex);
            Assert.Empty(i.GetLiveQueryProfiler(out ex));
            Assert.NotNull(ex);
            // The ignore list uses the same quoted, comma-separated form that KServer.ListeNoms
            // parses.
            Assert.Empty(i.GetLiveWaitProfiler(out ex, new StringBuilder("'WAITFOR', ''")));
            Assert.NotNull(ex);
            Assert.Empty(i.GetLiveLatchProfiler(out ex));
            Assert.NotNull(ex);
            Assert.Empty(i.GetLiveIOProfiler(out ex));
            Assert.NotNull(ex);
            Assert.Empty(i.GetLiveLockProfiler(out ex));
            Assert.NotNull(ex);
            // The process profiler reports through ref, so the variable must be assigned before
            // the call.
            Exception refEx = null;
            Assert.Empty(i.GetLiveProcessProfiler(ref refEx));
            Assert.NotNull(refEx);
        }

        /// <summary>
        /// Each name is added twice, once with blocked_ and once with blocking_, so a row carries a
        /// whole pair.
        /// </summary>
        private static readonly string[] ColonnesLock = { "session_id", "blocking_session_id", "database", "login_name", "host_name", "program_name",
            "client_interface_name", "login_time", "duration", "command", "cpu", "reads", "writes", "query" };

        /// <summary>
        /// Login and query are derived from the session id so that the two sides can be told apart;
        /// the program may be DBNull.
        /// </summary>
        private static object[] Cote(int session, int bloqueur, string db, object programme)
        {
            return new object[] { session, bloqueur, db, "login" + session, "host", programme, ".Net SqlClient", new DateTime(2024, 1, 1), 1.5,
                "UPDATE", 10L, 20L, 30L, "query " + session };
        }

        [Fact]
        public void LockPoll_OneRowWithoutSessionThenOnePairPerBlockedSession()
        {
            var dt = new DataTable();
            foreach (string cote in new[] { "blocked_", "blocking_" })
                foreach (string c in ColonnesLock)
                    dt.Columns.Add(cote + c, typeof(object));
            // 60 attend 55, qui attend 52 (tête de chaîne)
            dt.Rows.Add(Cote(60, 55, "Sales", "app").Concat(Cote(55, 52, "Sales", "app")).ToArray());
            // Session 52 blocks with blocking id 0, so it heads the chain; its program is DBNull.
            dt.Rows.Add(Cote(55, 52, "Sales", "app").Concat(Cote(52, 0, "Stock", DBNull.Value)).ToArray());
            var date = new DateTime(2024, 5, 1, 10, 0, 0);

            List<LockProfiler> releve = K_Instance.LireLocks(dt, date);

            // Two input rows plus one leading sample with both sessions null give three samples.
            Assert.Equal(3, releve.Count);
            Assert.All(releve, l => Assert.Equal(date, l.profilerDate));
            Assert.Null(releve[0].blockedSession);
            Assert.Null(releve[0].blockingSession);
            // l'historique de l'écran : lignes du relevé moins une
            Assert.Equal(2, releve.GroupBy(l => l.profilerDate).Single().Count() - 1);
            // seule la paire dont le bloqueur n'est pas bloqué est de premier niveau
            Assert.Equal(new[] { 52 }, releve.Skip(1).Where(l => l.blockingSession.BlockingSessionId == 0).Select(l => l.blockingSession.SessionId));
            // Input values are read through: the DBNull program becomes an empty string, and
            // duration and query are kept.
            var bloqueur = releve[2].blockingSession;
            Assert.Equal("Stock", bloqueur.Database);
            Assert.Equal("", bloqueur.ProgramName);
            Assert.Equal(1.5, bloqueur.Duration);
            Assert.Equal("query 52", bloqueur.Query);
            // Samples keep the input order, so the second sample is the 60/55 pair.
            Assert.Equal(60, releve[1].blockedSession.SessionId);

            // Clone copies the columns but not the rows, so an empty poll still gives its one
            // leading sample.
            Assert.Single(K_Instance.LireLocks(dt.Clone(), date));
        }
    }
}
