/*
 * Handles the dashboard's per-instance context menus and status-image clicks. Each menu handler
 * reads an instance id from the clicked item's CommandParameter and loads the instance and its
 * server. It then does one of three things: opens a new AvalonDock document that hosts a detail
 * view, cycles the instance's error log, or re-runs one of the dashboard's status loaders for that
 * instance. Double-clicks on status images take the id from the image's Tag and call the same
 * loaders. ManageError appends exception details to a log file under local application data, and
 * PurgeListe trims a ping log list to ten entries per instance.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using Xceed.Wpf.AvalonDock.Layout;
using KankuruLL;
using KankuruChart;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace NorriNix.controles
{
    public partial class Dashboard : UserControl
    {
        #region Event
        /// <summary>
        /// Opens a Database Mail log view for the instance whose id is carried by the clicked menu
        /// item. The steps are: parse the id, load the instance and then its server, get the shared
        /// document pane, add and activate a titled document, give it a fresh GUID as ContentId,
        /// host the view and load its grid. The document-opening handlers that follow repeat this
        /// sequence with a different title and view type.
        /// </summary>
        private void MenuErrorLog_DatabaseMail_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            // TryParse leaves id at 0 when the parameter is not an integer, so "abc" gives 0 and
            // nothing opens, while "12" opens instance 12. An id of 0 is treated the same as no
            // selection.
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                // The server is loaded through the instance's K_serveur_id. Its Name and Groupe
                // supply the document title and icon.
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                // When MyContext has no document pane, the click does nothing and shows no
                // message.
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    // For server "SRV1" and instance "INST", the title is "DB Mail Logs -
                    // SRV1\INST".
                    ld.Title = "DB Mail Logs - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    // A new GUID is made on every click, so opening the same instance twice gives
                    // two documents with different ContentIds. The same string is passed to the
                    // view's constructor, which ties the view to its document.
                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    DatabaseMailErrorLog c = new DatabaseMailErrorLog(s.Name, i.Name, guid);
                    ld.Content = c;
                    // The grid is loaded only after the view has become the document's content.
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the Replication view for the instance. The steps and the id-0 and null-pane cases
        /// are the same as in the Database Mail handler.
        /// </summary>
        private void MenuErrorLog_Replication_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Replication - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    Replication c = new Replication(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the FailedLogin view, titled "Login Failed", for the instance. It follows the same
        /// open-document sequence.
        /// </summary>
        private void MenuErrorLog_Login_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Login Failed - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    FailedLogin c = new FailedLogin(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Cycles the instance's error log after the user confirms, then refreshes the dashboard's
        /// error status for that instance.
        /// </summary>
        private void MenuErrorLog_CycleErrorLog_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                // The dialog offers only Yes and No; No leaves the method before anything is
                // contacted.
                if (MessageBox.Show("Are you sure to cycle ErrorLog ?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return;

                try
                {
                    K_Instance i = new K_Instance(id);
                    i.CycleErrorLog();
                    // Success is also shown through ExceptionBox: a message is wrapped in an
                    // Exception and the flag is true. The catch below uses false for real
                    // failures.
                    ExceptionBox dlg = new ExceptionBox(new Exception("ErrorLog was cycled successfully !"), true);
                    dlg.ShowDialog();
                    // The error status is reloaded only when CycleErrorLog returned without
                    // throwing. A failure jumps straight to the catch and leaves the status as it
                    // was.
                    ChargerStatutErrorInstance(i);
                }
                catch (Exception ex)
                {
                    ExceptionBox dlg = new ExceptionBox(ex, false);
                    dlg.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Opens the GanttJobV2 view, titled "Job Gantt", from the job-error menu. It uses the same
        /// open-document sequence.
        /// </summary>
        private void MenuJobError_Error_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Job Gantt - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    GanttJobV2 c = new GanttJobV2(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the JobLog view for the instance, titled "Job Logs".
        /// </summary>
        private void MenuJobError_Log_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Job Logs - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    JobLog c = new JobLog(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens a LiveSession view for the instance and loads its grid right away.
        /// </summary>
        private void MenuLiveSession_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Live Session" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    LiveSession c = new LiveSession(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the DatabaseBuffer view. Unlike most handlers here, it does not call ChargerGrid;
        /// the view is only constructed and set as content.
        /// </summary>
        private void MenuRam_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Database Buffer" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    DatabaseBuffer c = new DatabaseBuffer(s.Name, i.Name, guid);
                    ld.Content = c;
                }
            }
        }

        /// <summary>
        /// Opens the DatabaseCpuUsage view. As with DatabaseBuffer, ChargerGrid is not called here.
        /// </summary>
        private void MenuCPU_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Database CPU Usage" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    DatabaseCpuUsage c = new DatabaseCpuUsage(s.Name, i.Name, guid);
                    ld.Content = c;
                }
            }
        }

        /// <summary>
        /// Opens the GainDiskSpace view for the instance and loads its grid.
        /// </summary>
        private void MenuDiskSpace_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Gain Disk Space" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    GainDiskSpace c = new GainDiskSpace(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the FileTreeMaps view for the instance and loads its grid.
        /// </summary>
        private void MenuFileTreeMaps_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "File TreeMaps" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    FileTreeMaps c = new FileTreeMaps(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the BackupHistory view for the instance and loads its grid.
        /// </summary>
        private void MenuBackup_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "Backup History" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    BackupHistory c = new BackupHistory(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the SSRSLog view, titled "SSRS Logs", and loads its grid.
        /// </summary>
        private void MenuSSRS_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "SSRS Logs" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    string guid = System.Guid.NewGuid().ToString();
                    ld.ContentId = guid;
                    SSRSLog c = new SSRSLog(s.Name, i.Name, guid);
                    ld.Content = c;
                    c.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Opens the SSRSUsage view. No GUID is made: the document's ContentId stays unset, and the
        /// view is built from the server and instance names alone, without a ChargerGrid call.
        /// </summary>
        private void MenuSSRSUsage_Click(object sender, RoutedEventArgs e)
        {
            MenuItem e2 = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(e2.CommandParameter.ToString(), out id);
            if (id != 0)
            {
                K_Instance i = new K_Instance(id);
                K_Serveur s = new K_Serveur(i.K_serveur_id);

                LayoutDocumentPane layDoc = MyContext.GetDocumentPane();
                if (layDoc != null)
                {
                    LayoutDocument ld = new LayoutDocument();
                    ld.Title = "SSRS Usage" + " - " + s.Name + "\\" + i.Name;
                    ld.IconSource = MyContext.GetImageGroupe(s.Groupe);
                    layDoc.Children.Add(ld);
                    ld.IsActive = true;

                    SSRSUsage c = new SSRSUsage(s.Name, i.Name);
                    ld.Content = c;
                }
            }
        }
        
        /// <summary>
        /// This handler and the refresh handlers below share one shape. They parse the menu item's
        /// CommandParameter, stop on id 0, and pass a freshly loaded K_Instance to one status
        /// loader. This one reloads the connection status.
        /// </summary>
        private void MenuConectionStatusRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutConnInstance(i);
        }

        /// <summary>
        /// Reloads the error-log status for the instance. This loader is also called after a
        /// successful error-log cycle.
        /// </summary>
        private void MenuErrorRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutErrorInstance(i);
        }

        /// <summary>
        /// Reloads the instance's job history status.
        /// </summary>
        private void MenuJobErrorRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerJobHistoryInstance(i);
        }

        /// <summary>
        /// Reloads the instance's lock status.
        /// </summary>
        private void MenuLockRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutLockInstance(i);
        }

        /// <summary>
        /// The RAM menu's refresh calls ChargerStatutPLEInstance.
        /// </summary>
        private void MenuRamRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutPLEInstance(i);
        }

        /// <summary>
        /// Reloads the CPU status for the instance.
        /// </summary>
        private void MenuCpuRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutCPUInstance(i);
        }
 
        /// <summary>
        /// Reloads the disk status for the instance.
        /// </summary>
        private void MenuDiskRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutDiskInstance(i);
        }

        /// <summary>
        /// Reloads the file status for the instance.
        /// </summary>
        private void MenuFileRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutFileInstance(i);
        }

        /// <summary>
        /// Reloads the SSRS status for the instance.
        /// </summary>
        private void MenuSSRSRefresh_Click(object sender, RoutedEventArgs e)
        {
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutSSRSInstance(i);
        }

        /// <summary>
        /// Reloads the backup status for the instance.
        /// </summary>
        private void MenuBackupRefresh_Click(object sender, RoutedEventArgs e)
        { 
            MenuItem c = e.OriginalSource as MenuItem;
            int id = 0;
            int.TryParse(c.CommandParameter.ToString(), out id);
            if (id == 0)
                return;
            K_Instance i = new K_Instance(id);
            ChargerStatutBackupInstance(i);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Appends a text entry for the exception to kankuruDashboard.log in the "Kankuru" folder
        /// under the user's local application data. The folder and file are created when missing.
        /// </summary>
        private void ManageError(Exception ex)
        {
            // Any exception raised while creating the folder or file, building the entry or
            // writing it is swallowed by the empty catch. Logging therefore never raises an error
            // back to the caller, and an entry that fails part way is not written.
            try
            {
                StringBuilder sb = new StringBuilder();
                string configFolder = Path.Combine(
                                                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                                                    , "Kankuru");
                if (!Directory.Exists(configFolder))
                    Directory.CreateDirectory(configFolder);

                // The path is built by plain concatenation with a backslash, not by Path.Combine.
                string logPath = configFolder + @"\kankuruDashboard.log";
                // The empty file is created and its writer disposed at once, so the handle is
                // released before File.AppendText opens the file.
                if (!File.Exists(logPath))
                    File.CreateText(logPath).Dispose();

                // This text is always added, making the file longer over time
                // if it is not deleted.
                using (StreamWriter sw = File.AppendText(logPath))
                {
                    // Each entry starts with the local time and " : ", followed by the outer
                    // message with no line break after it.
                    sb.Append(DateTime.Now.ToString("yyyyMMdd hh:mm:ss"));
                    sb.Append(" : ");
                    sb.Append(ex.Message);
                    // Walks the whole InnerException chain, writing each message with AppendLine.
                    // The first inner message therefore follows the outer one on the same line.
                    // For outer "A" and inner "B", the line reads "<time> : AB".
                    for (Exception ee = ex.InnerException; ee != null; ee = ee.InnerException)
                    {
                        sb.AppendLine(ee.Message);
                    }
                    // Only the outer exception's stack trace is written. The blank line from
                    // AppendLine plus the newline from WriteLine separate entries.
                    sb.AppendLine(ex.StackTrace.ToString());
                    sb.AppendLine();
                    sw.WriteLine(sb.ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps, for the given instance, the first ten entries in list order and removes every
        /// later one. Entries for other instances are left alone. The list passed in is changed in
        /// place.
        /// </summary>
        private void PurgeListe(ref List<PingLog> maListe, int instance)
        {
            // i counts only entries that match the instance, so entries for other instances do not
            // use up the ten places.
            int i = 0;
            List<PingLog> newListe = new List<PingLog>();
            foreach (PingLog log in maListe)
            {
                if (log.Instance == instance)
                {
                    // With 13 matching entries, i runs from 0 to 12, and the entries at counts 10,
                    // 11 and 12 are collected, leaving 10. With ten or fewer matching entries,
                    // nothing is collected or removed.
                    if (i > 9)
                    {
                        newListe.Add(log);
                    }
                    i++;
                }
            }

            // Removal runs in a second loop because changing maListe inside the first foreach
            // would make the enumerator throw InvalidOperationException.
            foreach (PingLog log in newListe)
            {
                maListe.Remove(log);
            }
        }
        #endregion
        #region MouseDown

        /// <summary>
        /// Reloads the connection status on a left-button double-click. A single click or another
        /// button is ignored.
        /// </summary>
        private void ImageStatus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    Image i = e.OriginalSource as Image;
                    int id = 0;
                    // The id comes from the image's Tag instead of a CommandParameter. Unlike the
                    // menu handlers, these image handlers do not check for 0 and pass the parsed
                    // value to K_Instance unchanged.
                    int.TryParse(i.Tag.ToString(), out id);
                    K_Instance instance = new K_Instance(id);
                    ChargerStatutConnInstance(instance);
                }
            }
        }

        /// <summary>
        /// Reloads the error-log status on a left double-click on the error-log image.
        /// </summary>
        private void ImageErrorLog_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    Image i = e.OriginalSource as Image;
                    int id = 0;
                    int.TryParse(i.Tag.ToString(), out id);
                    K_Instance instance = new K_Instance(id);
                    ChargerStatutErrorInstance(instance);
                }
            }
        }

        /// <summary>
        /// Reloads the job history status on a left double-click on the job-error image.
        /// </summary>
        private void ImageJobError_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    Image i = e.OriginalSource as Image;
                    int id = 0;
                    int.TryParse(i.Tag.ToString(), out id);
                    K_Instance instance = new K_Instance(id);
                    ChargerJobHistoryInstance(instance);
                }
            }
        }
        #endregion
    }
}
