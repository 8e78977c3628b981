/*
 * Drives a ribbon toolbar that opens analysis tools as tabs in a docking document pane. Refresh
 * sets which buttons are usable from the instance, database and table entries in
 * Application.Current.Properties: it first disables them all, then three independent blocks enable
 * them again. Almost every click handler follows one shape: get the pane from MyContext, add and
 * activate a new LayoutDocument, create a GUID that becomes both the ContentId and the module's
 * id, then attach the module and, for many modules, load its data. A DispatcherTimer switched by a
 * ribbon toggle cycles the selected tab. A custom group is rebuilt from .sql files found in a
 * folder under the user's Documents folder.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using KankuruLL;
using NorriNix.controles.Audit;
using NorriNix.controles.Common;
using Microsoft.Win32;
using Xceed.Wpf.AvalonDock.Layout;

#endregion

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour ToolBar2.xaml
    /// </summary>
    public partial class ToolBar2
    {

        /// <summary>
        /// Holds the rotation timer that BuRotate_Checked and BuRotate_Unchecked share. It stays
        /// null until the first check, and each check replaces it with a new instance. Its Tick
        /// runs on the UI dispatcher thread, which is why Rotate can change tab selection directly
        /// without marshalling.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        public ToolBar2()
        {
            // InitializeComponent must run before Refresh or any handler touches a named button,
            // because the generated code is what assigns those fields. Refresh is not called here,
            // so until a caller runs it the enabled state comes from the markup.
            InitializeComponent();
        }

        /// <summary>
        /// Re-derives which buttons are usable from the current selection stored in
        /// Application.Current.Properties. Call it whenever the selected server, instance, database
        /// or table changes.
        /// </summary>
        public void Refresh()
        {
            // initialisation
            buDashboardInstance.IsEnabled = false;
            // Together with the line above, this list resets each button that any block below can
            // enable. A button added to a block must also be added here, or it stays enabled after
            // the selection moves to a level that no longer supports it.
            buTimeLine.IsEnabled = false;
            buTopSQL.IsEnabled = false;
            buTopSP.IsEnabled = false;
            buIndexInfo.IsEnabled = false;
            BuSqlEditor2.IsEnabled = false;
            BuIOStall.IsEnabled = false;
            BuGainDiskSpace.IsEnabled = false;
            BuFileTreeMap.IsEnabled = false;
            BuLoginStat.IsEnabled = false;
            BuMissingIndex.IsEnabled = false;
            BuBadType.IsEnabled = false;
            BuHeap.IsEnabled = false;
            BuDbIdCard.IsEnabled = false;
            BuFKWithoutIndex.IsEnabled = false;
            BuTableWithoutPK.IsEnabled = false;
            BuLastTableAccess.IsEnabled = false;
            BuLastProcedureExecution.IsEnabled = false;
            BuDuplicated.IsEnabled = false;
            BuExpensiveIndex.IsEnabled = false;
            BuStatistics.IsEnabled = false;
            BuWaitType.IsEnabled = false;
            BuDatabaseBuffer.IsEnabled = false;
            BuDatabaseCpuUsage.IsEnabled = false;
            BuFilegroupMigrator.IsEnabled = false;
            BuBackupHistory.IsEnabled = false;
            BuHistory.IsEnabled = false;
            BuLiveSession.IsEnabled = false;
            BuLiveSPProfiler.IsEnabled = false;
            BuLiveWaitProfiler.IsEnabled = false;
            BuLiveLatchProfiler.IsEnabled = false;
            BuLiveIOProfiler.IsEnabled = false;
            BuLiveQueryProfiler.IsEnabled = false;
            BuLiveLockProfiler.IsEnabled = false;
            BuLiveProcessProfiler.IsEnabled = false;
            BuWho.IsEnabled = false;
            BuWhoIsSa.IsEnabled = false;
            BuLoginFailed.IsEnabled = false;
            BuErrorLog.IsEnabled = false;
            BuDefaultTrace.IsEnabled = false;
            BuDbMailLog.IsEnabled = false;
            BuSSRSLog.IsEnabled = false;
            BuGanttJob.IsEnabled = false;
            BuLogJob.IsEnabled = false;
            BuIDCard.IsEnabled = false;
            BuTempDB.IsEnabled = false;
            BuSaveUserRights.IsEnabled = false;
            BuDatabaseCompilator.IsEnabled = false;
            BuBadClusterIndex.IsEnabled = false;
            BuHardCoded.IsEnabled = false;
            BuDisabledIndex.IsEnabled = false;
            buSSRSExecStat.IsEnabled = false;
            BuScriptProcedure.IsEnabled = false;
            BuDBTreeMap.IsEnabled = false;
            BuReplication.IsEnabled = false;

            // The "instance", "database" and "table" keys must already exist. Calling ToString on
            // a missing key's null value throws, so these properties have to be set, even to an
            // empty string, before the first Refresh.
            if (Application.Current.Properties["instance"].ToString() != "")
            {
                // Instance-level tools need only a selected instance, and their handlers title
                // tabs with GetInstanceLong. Example: with an instance set and the database empty,
                // these become usable while the database tools stay disabled from the reset above.
                buTopSQL.IsEnabled = true;
                buTopSP.IsEnabled = true;
                BuIOStall.IsEnabled = true;
                BuWaitType.IsEnabled = true;
                BuLoginStat.IsEnabled = true;
                BuDatabaseBuffer.IsEnabled = true;
                BuDatabaseCpuUsage.IsEnabled = true;
                BuGainDiskSpace.IsEnabled = true;
                BuFileTreeMap.IsEnabled = true;
                BuBackupHistory.IsEnabled = true;
                BuLiveSession.IsEnabled = true;
                BuLiveSPProfiler.IsEnabled = true;
                BuLiveWaitProfiler.IsEnabled = true;
                BuLiveLatchProfiler.IsEnabled = true;
                BuLiveIOProfiler.IsEnabled = true;
                BuLiveQueryProfiler.IsEnabled = true;
                BuLiveLockProfiler.IsEnabled = true;
                BuLiveProcessProfiler.IsEnabled = true;
                BuWho.IsEnabled = true;
                BuWhoIsSa.IsEnabled = true;
                BuLoginFailed.IsEnabled = true;
                BuErrorLog.IsEnabled = true;
                BuDefaultTrace.IsEnabled = true;
                BuDbMailLog.IsEnabled = true;
                BuSSRSLog.IsEnabled = true;
                BuGanttJob.IsEnabled = true;
                BuLogJob.IsEnabled = true;
                // The instance dashboard sits in this block, unlike the global dashboards, which
                // Refresh never touches and which stay clickable with nothing selected.
                buDashboardInstance.IsEnabled = true;
                BuIDCard.IsEnabled = true;
                BuTempDB.IsEnabled = true;
                buTimeLine.IsEnabled = true;
                buSSRSExecStat.IsEnabled = true;
                BuSqlEditor2.IsEnabled = true;
                BuReplication.IsEnabled = true;
                BuHistory.IsEnabled = true;
            }

            // The blocks are independent and only add. A selected database does not by itself
            // enable instance buttons; that relies on the instance key also being non-empty
            // whenever a database is set.
            if (Application.Current.Properties["database"].ToString() != "")
            {
                // Database-level tools title their tabs with GetDatabase, and most of their
                // handlers load data before attaching the module to the tab. Example: with
                // database Sales selected, Missing Index opens as "Missing Index - Sales".
                BuMissingIndex.IsEnabled = true;
                BuExpensiveIndex.IsEnabled = true;
                BuStatistics.IsEnabled = true;
                BuFilegroupMigrator.IsEnabled = true;
                BuBadType.IsEnabled = true;
                BuHeap.IsEnabled = true;
                BuDbIdCard.IsEnabled = true;
                BuDuplicated.IsEnabled = true;
                BuFKWithoutIndex.IsEnabled = true;
                BuTableWithoutPK.IsEnabled = true;
                BuLastTableAccess.IsEnabled = true;
                BuLastProcedureExecution.IsEnabled = true;
                BuSaveUserRights.IsEnabled = true;
                BuDatabaseCompilator.IsEnabled = true;
                BuBadClusterIndex.IsEnabled = true;
                BuHardCoded.IsEnabled = true;
                BuDisabledIndex.IsEnabled = true;
                BuScriptProcedure.IsEnabled = true;
                BuDBTreeMap.IsEnabled = true;
            }

            // Only Index Informations needs a table, and its tab title is built from GetTable.
            if (Application.Current.Properties["table"].ToString() != "")
            {
                // Example: with table Orders set but the instance and database keys empty, this is
                // the only button enabled, because each block checks only its own key.
                buIndexInfo.IsEnabled = true;
            }
        }

        /// <summary>
        /// The tab-opening handlers share one pattern. Without a document pane nothing opens. The
        /// new LayoutDocument is added and activated before its content exists. A fresh GUID serves
        /// both as the document's ContentId and as the id passed to the module, which ties the two
        /// together.
        /// </summary>
        private void buTopSQL_Click(object sender, RoutedEventArgs e)
        {
            // When GetDocumentPane yields null the click does nothing: no tab, no GUID, no module.
            // The same guard opens nearly every tab handler in this class.
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // The title is read once, when the click runs, so it records the instance selected
                // at that moment. A later change of selection does not rename this tab.
                documentlayout.Title = "Top 50 Queries - " + MyContext.GetInstanceLong();
                // GetImageGroupe supplies the tab icon. The global tools further down skip this
                // assignment and show no icon.
                documentlayout.IconSource = MyContext.GetImageGroupe();
                // Adding the document to the pane before setting Content means the tab appears at
                // once, even if building the module below is slow or throws.
                doc.Children.Add(documentlayout);
                // Activating makes the new tab the current one right away, so the user lands on it
                // while the module below is still being built.
                documentlayout.IsActive = true;
                // A new GUID on every click means repeated clicks open separate tabs and never
                // reuse an existing one.
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // top50requete gets no load call from here, unlike IOStall and the other instance
                // tools below, which call ChargerGrid after attaching.
                var module = new top50requete(idqv);
                documentlayout.Content = module;
            }
        }

        private void buTopSP_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Top 50 SP - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Same sequence as buTopSQL_Click with a different title and module. Top50SP is
                // likewise attached without a load call.
                var module = new Top50SP(idqv);
                documentlayout.Content = module;
            }
        }

        private void BuIOStall_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "IO Stall per File - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // IOStall is built only after the tab holds its ContentId, so the id it receives
                // already names a document in the pane.
                var module = new IOStall(idqv);
                documentlayout.Content = module;
                // ChargerGrid runs after Content is set, so the module is already in the visual
                // tree when it loads its data.
                module.ChargerGrid();
            }
        }

        private void BuWaitType_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Wait Type - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new WaitType(idqv);
                documentlayout.Content = module;
                // Same attach-then-load order as IOStall. There is no try/catch, so an exception
                // from ChargerGrid leaves this handler after the tab and module are already in
                // place.
                module.ChargerGrid();
            }
        }

        private void BuLoginStat_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Login - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The local is named mod rather than module; otherwise the steps match the
                // handlers above, with ChargerGrid last.
                var mod = new LoginStat(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void BuDatabaseBuffer_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Database Buffer - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // DatabaseBuffer is gated by the instance block in Refresh and titled with
                // GetInstanceLong, so it opens without any database selected.
                var module = new DatabaseBuffer(idqv);
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuDatabaseCpuUsage_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Database CPU Usage - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Like DatabaseBuffer, this view is enabled by the instance block and titled by
                // instance, so the database key plays no part in reaching it.
                var module = new DatabaseCpuUsage(idqv);
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuGainDiskSpace_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Disk Space - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // GainDiskSpace is loaded after it becomes Content, in the same order as the other
                // instance tools in this group of handlers.
                var module = new GainDiskSpace(idqv);
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuFileTreeMap_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "File TreeMaps - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Compare BuDBTreeMap_Click further down, which titles by database and loads
                // before attaching. This tree map is instance-level and loads after attaching.
                var module = new FileTreeMaps(idqv);
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuBackupHistory_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Backup History - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Backup history is enabled by the instance block in Refresh, so it can open with
                // no database selected, and its title carries only the instance.
                var module = new BackupHistory(idqv);
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuLiveSession_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live Session - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The module is built before ContentId is set. Only the order of these assignments
                // differs from the other handlers; both still receive the same idqv.
                var module = new LiveSession(idqv);
                documentlayout.ContentId = idqv;
                documentlayout.Content = module;
                // ChargerGrid still runs last, after Content, so building the module before
                // ContentId does not change when the data loads.
                module.ChargerGrid();
            }
        }

        private void BuLiveSPProfiler_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live SP Profiler - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                var module = new LiveSPProfiler(idqv);
                // No ChargerGrid call is made here; this module is shown without an explicit load
                // from the toolbar.
                documentlayout.Content = module;
                // Content is set before ContentId here, the reverse of most handlers. Both still
                // receive the same idqv before the handler returns.
                documentlayout.ContentId = idqv;
            }
        }

        private void BuLiveProcessProfiler_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live Process Profiler - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // Follows the Live SP Profiler shape: build the module, attach it, then set
                // ContentId, with no load call.
                var module = new LiveProcessProfiler(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        private void BuWho_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Who - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // Who builds its module before ContentId, like LiveSession, yet still calls
                // ChargerGrid only after it becomes Content.
                var module = new Who(idqv);
                documentlayout.ContentId = idqv;
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuWhoIsSa_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Who is sa - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // WhoIsSa uses the common order: ContentId, build, attach, then ChargerGrid.
                var module = new WhoIsSa(idqv);
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuLoginFailed_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Login Failed - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The Login Failed button opens the FailedLogin module, which loads after being
                // attached like the other log viewers in this group.
                var module = new FailedLogin(idqv);
                documentlayout.Content = module;
                module.ChargerGrid();
            }
        }

        private void BuErrorLog_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Error Logs - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // ErrorLog follows the standard instance shape, with ChargerGrid after Content is
                // set.
                var mod = new ErrorLog(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void BuDefaultTrace_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Default Trace - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // DefaultTrace is titled by instance and loaded after it becomes the tab's
                // Content.
                var mod = new DefaultTrace(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void BuDbMailLog_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "DB Mail Logs - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The DB Mail Logs button opens DatabaseMailErrorLog. Like the other log viewers
                // here, it loads after being attached.
                var mod = new DatabaseMailErrorLog(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void BuSSRSLog_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "SSRS Logs - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // SSRSLog is gated by the instance block, not by any report-server setting read in
                // this class.
                var mod = new SSRSLog(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void BuGanttJob_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Job Gantt - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The Job Gantt button opens GanttJobV2; no other handler here creates that type.
                var mod = new GanttJobV2(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void BuIDCard_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "ID Card - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // BuIDCard opens the instance-level IdCard. The database-level card is BuDbIdCard,
                // which creates Audit.DBIdCard instead.
                var mod = new IdCard(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void BuTempDB_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "TempDB Dashboard - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The TempDB dashboard is an instance tool with a ChargerGrid call, unlike the
                // global dashboards further down.
                var mod = new DashboardTempDB(idqv);
                documentlayout.Content = mod;
                mod.ChargerGrid();
            }
        }

        private void buSSRSExecStat_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "SSRS Execution Statistics - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // No load call is made for this module from the toolbar.
                var mod = new SSRSUsage(idqv);
                documentlayout.Content = mod;
            }
        }

        private void buIndexInfo_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Index Informations - " + MyContext.GetTable();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // IndexInfo is attached before ChargerTout runs, like the instance tools, even
                // though it is table-scoped. The database handlers below use the opposite order.
                var module = new IndexInfo(idqv);
                documentlayout.Content = module;
                // The table-level view loads through ChargerTout rather than ChargerGrid.
                module.ChargerTout();
            }
        }

        private void BuMissingIndex_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // The database name is read at click time. Example: with database Sales selected,
                // the title is "Missing Index - Sales".
                documentlayout.Title = "Missing Index - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // In the database handlers the grid loads before the module becomes the tab's
                // Content, the reverse of the instance handlers. A failure in ChargerGrid
                // therefore leaves an empty tab already added to the pane.
                var mod = new MissingIndex(idqv);
                mod.ChargerGrid();
                documentlayout.Content = mod;
            }
        }

        private void BuExpensiveIndex_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Expensive Index - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Same load-then-attach order as MissingIndex, so the grid is filled before the
                // module becomes the tab's Content.
                var module = new ExpensiveIndex(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuStatistics_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Statistics - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Statistics follows the database pattern: ContentId, build, ChargerGrid, then
                // Content.
                var module = new Statistics(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuFilegroupMigrator_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Filegroup Migrator - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new FilegroupMigrator(idqv);
                // ChargerTout runs before Content is assigned, so any exception leaves the
                // already-added tab empty.
                module.ChargerTout();
                documentlayout.Content = module;
            }
        }

        private void BuDatabaseCompilator_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Database Compilator - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // DbCompilator follows the FilegroupMigrator pattern, with ChargerTout before
                // Content is assigned.
                var module = new DbCompilator(idqv);
                module.ChargerTout();
                documentlayout.Content = module;
            }
        }

        private void BuChargerServerExplorer_Click(object sender, RoutedEventArgs e)
        {
            // No tab is created here. The main window returned by MyContext loads the server
            // explorer itself.
            MyContext.GetMainWindow().ChargerServerExplorer();
        }

        private void BuConfig_Click(object sender, RoutedEventArgs e)
        {
            // Configuration is modal; the toolbar waits until the window closes.
            var fenConfig = new Configuration();
            // Nothing here calls Refresh after Configuration closes, so any effect of changed
            // settings on the buttons waits for the next Refresh.
            fenConfig.ShowDialog();
        }

        private void BuAbout_Click(object sender, RoutedEventArgs e)
        {
            // About is modeless, so repeated clicks open several windows.
            var winAbout = new About();
            winAbout.Show();
        }

        /// <summary>
        /// Not referenced by any ribbon element. Scripts the current object based on the JeSuisOu
        /// string and opens the result in a SQL editor tab.
        /// </summary>
        private void BuScripter_Click(object sender, RoutedEventArgs e)
        {
            string script = string.Empty;
            // Only "Table", "Index", "Vue" and "sp" produce a script. Any other value leaves
            // script empty, and an editor opens with no text.
            switch (MyContext.JeSuisOu())
            {
                case "Table":
                    // Each case gathers the selection from the object outward: the object name
                    // first, then database, instance and server.
                    var table = new K_Table(MyContext.GetTable(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                    script = table.Scripter();
                    break;
                case "Index":
                    // The index case is the only one that reads two object names, the index and
                    // its table, before database, instance and server.
                    var index = new K_Index(MyContext.GetIndex(), MyContext.GetTable(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                    script = index.Scripter();
                    break;
                case "Vue":
                    // The view and stored-procedure cases mirror the table case, each with its own
                    // name getter.
                    var view = new K_Vue(MyContext.GetView(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                    script = view.Scripter();
                    break;
                case "sp":
                    var sp = new K_SP(MyContext.GetSP(), MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                    script = sp.Scripter();
                    break;
            }


            // Scripting runs before the pane check, so with a null pane Scripter still runs and
            // its result is then dropped.
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // The title uses server/instance/database, but the editor's Contexte below holds
                // only server/instance.
                documentlayout.Title = "SQL Editor - " + MyContext.GetServer() + "/" + MyContext.GetInstance() + "/" + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Here the script text is the first constructor argument. BuSqlEditor2_Click
                // instead passes server, instance and database separately.
                var module = new SqlEditor2(script, idqv) {Contexte = MyContext.GetServer() + "/" + MyContext.GetInstance()};
                documentlayout.Content = module;
            }
        }

        private void BuChargerNews_Click(object sender, RoutedEventArgs e)
        {
            // Like the server explorer and contact buttons, this hands off to the main window
            // instead of opening a document tab.
            MyContext.GetMainWindow().ChargerNews();
        }

        private void BuBadType_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Potentially Bad Type - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The module is built before ContentId is set. As in the other database audits,
                // ChargerGrid still runs before the module becomes Content.
                var module = new AuditBadType(idqv);
                documentlayout.ContentId = idqv;
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuHeap_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Heap Index - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // AuditHeap loads its grid before attaching, the usual database-level order.
                var module = new AuditHeap(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuDbIdCard_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "DB IdCard - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // From inside this namespace, the Audit. prefix resolves to
                // NorriNix.controles.Audit.DBIdCard.
                var module = new Audit.DBIdCard(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuDuplicated_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Duplicated Index - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The Duplicated Index button opens AuditIndexDoublon, filling its grid before the
                // tab receives it.
                var mod = new AuditIndexDoublon(idqv);
                mod.ChargerGrid();
                documentlayout.Content = mod;
            }
        }

        private void BuFKWithoutIndex_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "FK Without Index - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // AuditFKWithoutIndex uses the same load-before-attach order as the other audits.
                var module = new AuditFKWithoutIndex(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuTableWithoutPK_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Tables Without PK/Clustered - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The title mentions both PK and Clustered, but the handler passes only the id;
                // the checks belong to the module.
                var module = new AuditTableWithoutPK(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuLastTableAccess_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Last Table Access - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // AuditLastTableAccess loads before attach, like its neighbour for procedure
                // execution.
                var module = new AuditLastTableAccess(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuLastProceduresExecution_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Last Procedures Execution - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new AuditLastProceduresExecution(idqv);
                // Same database-level order: ChargerGrid runs before Content is assigned.
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuBadClusterIndex_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Bad Clustered Index - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // Built before ContentId, like AuditBadType. The load-before-attach order is
                // unchanged.
                var module = new AuditBadClusterIndex(idqv);
                documentlayout.ContentId = idqv;
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuHardCoded_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Hard Coded - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // AuditHardCoded follows the standard database-audit sequence.
                var module = new AuditHardCoded(idqv);
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuSaveUserRights_Click(object sender, RoutedEventArgs e)
        {
            // The rights script is produced before any tab exists. A non-empty log is shown as an
            // error, but the editor still opens with whatever partial script came back.
            string script = string.Empty;
          
                // The object is addressed with the same database, instance and server triple the
                // audit handlers read through MyContext.
                var bdd = new K_DataBase(MyContext.GetDatabase(), MyContext.GetInstance(), MyContext.GetServer());
                // This empty value is overwritten by the out argument, so the check below sees
                // only what GenererDroits assigns.
                string log = string.Empty;
                // GenererDroits reports problems through the out parameter instead of throwing; an
                // empty log is the only success signal checked here.
                script = bdd.GenererDroits( out log);

            // Example: a returned log of two lines yields a dialog whose message is the fixed
            // sentence, a line break, then those two lines.
            if (log != string.Empty)
            {
                // Environment.NewLine separates the fixed sentence from the log details, so they
                // show on separate lines in the dialog.
                var ex = new Exception("Error on scripting User Rights. Script is not complete ! Please contact support on dalbelor.com." + Environment.NewLine + log);
                // ExceptionBox is used as a general message dialog. ShowDialog blocks until the
                // user closes it, so the editor tab opens only afterwards.
                var winException = new ExceptionBox(ex, true);

                winException.ShowDialog();
            }


            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // The title and Contexte match BuScripter_Click, so the two kinds of editor tab
                // differ only in the script they start with.
                documentlayout.Title = "SQL Editor - " + MyContext.GetServer() + "/" + MyContext.GetInstance() + "/" + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new SqlEditor2(script, idqv) {Contexte = MyContext.GetServer() + "/" + MyContext.GetInstance()};
                documentlayout.Content = module;
            }
        }

        private void buDashboard2_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // Global dashboards need no selection. They get no IconSource and a fixed title,
                // and they stay enabled regardless of Refresh.
                documentlayout.Title = "Dashboard";
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The false argument is passed through to Dashboard as-is.
                var module = new Dashboard(idqv, false);
                documentlayout.Content = module;
                // ContentId is set after Content here, as in the other dashboard handlers that
                // build the module first.
                documentlayout.ContentId = idqv;
            }
        }

        private void buDashboardInstance_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // Unlike the global dashboard above, this one depends on Refresh's instance block
                // and has both an icon and an instance suffix.
                documentlayout.Title = "Dashboard - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                var module = new DashboardInstance(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        /// <summary>
        /// The menu header must mirror IsMinimized. Both are flipped together so the label always
        /// names the action a click will perform.
        /// </summary>
        private void MiMinimize_Click(object sender, RoutedEventArgs e)
        {
            if (MyRibbon.IsMinimized)
            {
                // Example: clicking while the ribbon is minimized restores it and switches the
                // header to offer minimizing again.
                MyRibbon.IsMinimized = false;
                MiMinimize.Header = "Minimize the ToolBar";
            }
            else
            {
                MyRibbon.IsMinimized = true;
                MiMinimize.Header = "Maximize the ToolBar";
            }
        }

        private void buTimeLine_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Timeline - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // Timeline takes no id, so idqv is used only as the document's ContentId.
                var module = new Timeline();
                documentlayout.Content = module;
                // idqv is still generated so the tab gets a unique ContentId like every other tab.
                documentlayout.ContentId = idqv;
            }
        }

        private void BuCache_Click(object sender, RoutedEventArgs e)
        {
            // The user is told the cache is cleared straight after ViderCache returns. That call's
            // own errors are not caught here.
            K_Configuration.ViderCache();
            // The exception object only carries the message. It is never thrown, just handed to
            // ExceptionBox for display.
            var ex = new Exception("Your cache has been cleared");
            // The true argument is the same one the user-rights error dialog passes to
            // ExceptionBox.
            var winException = new ExceptionBox(ex, true);

            winException.ShowDialog();
        }

        private void BuContact_Click(object sender, RoutedEventArgs e)
        {
            // Delegates to the main window, like the news and server explorer buttons, without
            // touching the document pane.
            MyContext.GetMainWindow().ChargerContact();
        }

        private void buDashboardUpToDate_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // A global tool: fixed title, no icon, and no dependency on Refresh or the current
                // selection.
                documentlayout.Title = "Sql Server Update Dashboard";
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new DashboardUpToDate(idqv);
                documentlayout.Content = module;
            }
        }

        private void BuDbCompare_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "DB Compare";
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // The compare module receives only the id. Unlike the scripting handlers, nothing
                // from MyContext is passed in.
                var module = new KankuruCompare(idqv);
                documentlayout.Content = module;
            }
        }

        private void BuSqlIndent_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "SQL Indent";
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // SQL Indent is global like DB Compare, opening with a fixed title and only its
                // id.
                var module = new SqlIndent(idqv);
                documentlayout.Content = module;
            }
        }

        private void BuSqlEditor2_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // This editor gets server, instance and database directly instead of a prepared
                // script.
                documentlayout.Title = "SQL Editor (Beta) - " + MyContext.GetServer() + "/" + MyContext.GetInstance();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // Contexte repeats the server/instance pair already passed as arguments, so the
                // editor has both the separate values and the combined string.
                var module = new SqlEditor2(MyContext.GetServer(), MyContext.GetInstance(), MyContext.GetDatabase(), idqv) {Contexte = MyContext.GetServer() + "/" + MyContext.GetInstance()};
                documentlayout.Content = module;
            }
        }

        private void buDashboardAG_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "AlwaysOn Dashboard (Beta Version)";
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The -1 argument is passed unchanged to DashboardAlwaysOn.
                var module = new DashboardAlwaysOn(-1, idqv);
                documentlayout.Content = module;
                // ContentId comes last here, after the module is attached, matching the other
                // dashboards.
                documentlayout.ContentId = idqv;
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Each tick moves the selection by one tab through Rotate. At most one tab changes per
            // tick.
            Rotate();
        }

        private void Rotate()
        {
            // Rotates only the first document pane returned by GetDocumentPanes; with zero panes
            // the [0] index throws, and with zero or one document nothing visibly changes.
            var documents = MyContext.GetDocumentPanes()[0].Children;
            // i is declared outside the loop but not read after it; only the loop's own steps
            // decide which tab gets selected.
            int i;
            // Finds the currently selected tab and selects the one after it, wrapping to the
            // first. If no tab is selected the loop ends without selecting anything, so rotation
            // stays idle until the user picks a tab.
            for (i = 0; i < documents.Count; i++)
            {
                if (documents[i].IsSelected)
                {
                    // Example: with 4 tabs and tab 3 (index 2) selected, index 3 is selected next;
                    // with tab 4 (index 3) selected, i + 1 equals Count so control falls through
                    // to wrap to index 0.
                    if (i + 1 < documents.Count)
                    {
                        try
                        {
                            documents[i + 1].IsSelected = true;
                        }
                        catch (Exception)
                        {
                            // If selecting the next tab throws, the loop moves on with i + 1,
                            // which is the tab just tried. It is not marked selected, so the loop
                            // usually ends without a change on this tick and tries again on the
                            // next one.
                            continue;
                        }
                        // Stops after one successful move; without this break the newly selected
                        // tab at i + 1 would be seen as selected on the next iteration and
                        // rotation would keep advancing within a single tick.
                        break;
                    }
                    // Reached only for the last tab: wraps to the first tab.
                    try
                    {
                        documents[0].IsSelected = true;
                    }
                    catch (Exception)
                    {
                        // On the last index, continue simply ends the loop, so a failed wrap
                        // leaves the selection where it was.
                        continue;
                    }
                    // Ends the loop after a successful wrap, for the same reason as the break
                    // inside the branch above.
                    break;
                }
            }
        }

        private void BuRotate_Checked(object sender, RoutedEventArgs e)
        {
            // A new timer is created on every check. The previous instance is only stopped by
            // Unchecked, so keep Checked and Unchecked paired to avoid two timers rotating at
            // once.
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // One step every 15 seconds (hours, minutes, seconds). A full cycle through n tabs
            // takes 15 × n seconds, e.g. 60 seconds for 4 tabs.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 15);
            // A DispatcherTimer raises its first Tick only after one Interval, so the first
            // rotation comes 15 seconds after the toggle is checked, not at once.
            dispatcherTimer.Start();
        }

        private void BuRotate_Unchecked(object sender, RoutedEventArgs e)
        {
            // Relies on Checked having run first. The toggle starts unchecked, so Unchecked should
            // only follow a Checked, which creates the timer.
            dispatcherTimer.Stop();
        }

        private void BuScriptProcedure_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Script Procedures - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                // ScriptProcedures gets no load call and no script here; it opens with only its
                // id.
                var module = new ScriptProcedures(idqv);
                documentlayout.Content = module;
            }
        }

        private void BuDBTreeMap_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Database TreeMaps - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new DatabaseTreeMaps(idqv);
                // DatabaseTreeMaps loads before attaching, the database-level order, unlike the
                // instance-level FileTreeMaps.
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuReplication_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Replication info - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new Replication(idqv);
                // Replication is enabled by the instance block yet loads before attaching, unlike
                // the neighbouring instance tools that load after.
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuLiveQueryProfiler_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live Query Profiler - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The live profilers share one shape: build, attach, set ContentId, and no load
                // call from the toolbar.
                var module = new LiveQueryProfiler(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        private void BuLiveWaitProfiler_OnClick(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live Wait Profiler - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // Same live-profiler sequence as the query profiler above, with a wait-specific
                // module.
                var module = new LiveWaitProfiler(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        private void BuLiveLatchProfiler_OnClick(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live Latch Profiler - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The latch profiler follows the same no-load sequence as the other live
                // profilers.
                var module = new LiveLatchProfiler(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        private void BuLiveIOProfiler_OnClick(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live IO Profiler - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The IO profiler is gated by the instance block and opened without a load call,
                // like the other live profilers.
                var module = new LiveIOProfiler(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        private void BuLiveLockProfiler_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Live Locks Profiler - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The title says Locks while the module is LiveLockProfiler; the handler simply
                // opens it without loading.
                var module = new LiveLockProfiler(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        private void BuHistory_OnClick(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "History - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                // The History button opens DashboardHistory, titled by instance and attached
                // without a load call.
                var module = new DashboardHistory(idqv);
                documentlayout.Content = module;
                documentlayout.ContentId = idqv;
            }
        }

        private void BuDisabledIndex_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Disabled Index - " + MyContext.GetDatabase();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new AuditDisabledIndex(idqv);
                // AuditDisabledIndex is filled by ChargerGrid before the tab receives it.
                module.ChargerGrid();
                documentlayout.Content = module;
            }
        }

        private void BuFileImporter_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                // The importer needs no selection, so it has no icon and the title has no context
                // suffix.
                documentlayout.Title = "File Importer";
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new FileImporter(idqv);
                // Only the id reaches the importer; nothing about the current server or database
                // is passed from here.
                documentlayout.Content = module;
    
            }
        }

        private void BuLogJob_Click(object sender, RoutedEventArgs e)
        {
            var doc = MyContext.GetDocumentPane();
            if (doc != null)
            {
                var documentlayout = new LayoutDocument();
                documentlayout.Title = "Job Log - " + MyContext.GetInstanceLong();
                documentlayout.IconSource = MyContext.GetImageGroupe();
                doc.Children.Add(documentlayout);
                documentlayout.IsActive = true;
                string idqv = Guid.NewGuid().ToString();
                documentlayout.ContentId = idqv;
                var module = new JobLog(idqv);
                documentlayout.Content = module;
                // JobLog loads after attachment, the same order as the other instance-level job
                // viewer, GanttJobV2.
                module.ChargerGrid();
            }
        }

        #region CUSTOM 

        /// <summary>
        /// Custom query buttons are built once on load and rebuilt only by Reload, so files added
        /// to the folder later show up only after a reload.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is removed and re-added to the visual tree.
            // Because LoadCustomQueriesMenu clears the group first, a repeat only rebuilds the
            // same buttons.
            LoadCustomQueriesMenu();
        }

        private void BuCustomReload_Click(object sender, RoutedEventArgs e)
        {
            // A reload repeats the full scan, picking up .sql files and images that were added,
            // removed or renamed since the last build.
            LoadCustomQueriesMenu();
        }

        /// <summary>
        /// Rebuilds the My Queries group from the .sql files in a DalbelorCustomQueries folder
        /// under the user's Documents folder.
        /// </summary>
        private void LoadCustomQueriesMenu()
        {
            // Clearing first keeps a reload from duplicating buttons.
            CustomGroup.Items.Clear();

            // The folder path is recomputed on every load, so it follows the current user's
            // Documents location.
            var customQueryFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "DalbelorCustomQueries");
            
              
            //create folder
            if (!Directory.Exists(customQueryFolder))
            {
                // Creating the folder up front means GetFiles below never fails on a missing
                // directory; an empty folder just leaves the group empty.
                Directory.CreateDirectory(customQueryFolder);
            }

            // The "*.sql" pattern picks the files; each one becomes a button labelled with its
            // file name without extension. Example: "Blocking.sql" gives the label "Blocking".
            var files = Directory.GetFiles(customQueryFolder, "*.sql");
            // Queries are first collected into this list and turned into ribbon buttons in a
            // second loop.
            var myQueries = new List<CustomQuery>();

            foreach (var file in files)
            {

                // The file name without extension serves both as the button label and as the base
                // name for the image lookup.
                var query = Path.GetFileNameWithoutExtension(file);

                

                // This default packaged image is used when no picture sits next to the query file.
                string imageFound = "pack://application:,,,/NorriNix;component/Resources/ineedyou.png";

                // Images are looked for beside the query file under the same base name. Example:
                // for Blocking.sql the candidates are Blocking.png and Blocking.jpg in the same
                // folder.
                var pngPath = Path.Combine(customQueryFolder,query + ".png");
                var jpgPath = Path.Combine(customQueryFolder, query + ".jpg");

                if (File.Exists(pngPath))
                {
                    imageFound = pngPath;
                    
                }

                // The .jpg check runs after the .png check, so when both exist the .jpg wins.
                // Example: "Blocking.png" and "Blocking.jpg" together give the .jpg.
                if (File.Exists(jpgPath))
                {
                    imageFound = jpgPath;

                }

                // The button's Tag carries the full .sql path, and CustomButton_Click reads it
                // back. ToolTip is the same fixed text for every query.
                myQueries.Add(new CustomQuery {Label = query, FileName = file, ToolTip = "tooltip", ImageUrl = imageFound });
            }

            

            //Create Custom Buttons loop queries
            foreach (var query in myQueries)
            {
                // new Uri accepts both the pack URI default and the image path, because
                // Path.Combine on the Documents folder yields an absolute file path.
                var customButton = new System.Windows.Controls.Ribbon.RibbonButton()
                {
                    LargeImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(query.ImageUrl)),        
                    IsEnabled = true,           
                    ToolTipDescription  = query.ToolTip,         
                    ToolTipTitle        = query.Label,         
                    Label               = query.Label,
                    Tag                 = query.FileName
                };
                // All custom buttons share one handler; the path in Tag is what tells them apart.
                customButton.Click += CustomButton_Click;

                // Buttons are added in the order Directory.GetFiles returned the files, and that
                // order is not sorted here.
                CustomGroup.Items.Add(customButton);
            }
        }

        private void CustomButton_Click(object sender, RoutedEventArgs e)
        {
            // The as cast gives null for any sender that is not a RibbonButton, and the handler
            // then returns without doing anything.
            var button = sender as System.Windows.Controls.Ribbon.RibbonButton;
            if (button == null) return;

            // The custom query runs only with a server selected. Both the raw property and
            // MyContext's value are checked, so a missing key and an empty name both end here
            // silently.
            if (Application.Current.Properties["serveur"] == null) return;
            // The key checked here is "serveur", a different key from the instance, database and
            // table keys that Refresh reads.
            if ( string.IsNullOrEmpty(MyContext.GetServer()) ) return;

            var doc = MyContext.GetDocumentPane();
            // With no pane the handler returns after the checks, before any tab or module is
            // created.
            if (doc == null) return;

       

            var documentlayout = new LayoutDocument();
            var database = MyContext.GetDatabase();
            // With no database selected the query runs against master, and the tab title shows
            // "master".
            if ( string.IsNullOrEmpty(database))
            {
                database = "master";
            }

            // Example: a button labelled Blocking with database Sales gives "Blocking - Sales";
            // with no database the title is "Blocking - master".
            documentlayout.Title = button.Label + " - " + database;
            documentlayout.IconSource = MyContext.GetImageGroupe();
            doc.Children.Add(documentlayout);
            documentlayout.IsActive = true;
            string idqv = Guid.NewGuid().ToString();
            documentlayout.ContentId = idqv;
            // Tag always holds the file path set in LoadCustomQueriesMenu, so ToString yields that
            // path.
            var module = new Common.CustomQueryResult(idqv, button.Tag.ToString());
            // The module is attached before LoadGrid runs, so a failure while loading still leaves
            // the tab showing it.
            documentlayout.Content = module;

            // LoadGrid runs after the module is the tab's Content, matching the instance handlers'
            // order.
            module.LoadGrid();

        }

        private void BuCustomHelp_Click(object sender, RoutedEventArgs e)
        {
            // Help opens as a modeless window, so the toolbar stays usable while it is shown.
            var help = new CustomQueryHelp();
            help.Show();
        }

        #endregion
    }
}
