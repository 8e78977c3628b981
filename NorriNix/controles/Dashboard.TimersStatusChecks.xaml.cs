/*
 * Runs the dashboard's periodic health checks against each monitored instance and writes the
 * results into the rows of dataGridConn. LancerTimer starts a background thread for each enabled
 * check so the first pass runs at once, plus a DispatcherTimer for each enabled check whose tick
 * starts a fresh pass. Each pass walks ListeDesInstances, applies any per-instance override from
 * _listeConfigSpecInstance, queries the instance, and hands a status image, message, sort order
 * and update stamp to AfficherStatut, which queues the row writes onto the UI thread. A per-check
 * "Loading" flag keeps a tick from starting a second pass while one is still running. The status,
 * error, job and lock ticks call StoperTimer once KankuruHelper reports the sheet closed;
 * StoperTimer stops every timer, aborts every thread and re-enables the controls that LancerTimer
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KankuruChart;
using KankuruLL;
using NorriNix;
using NorriNix.controles;
using System.Windows.Threading;
using System.Windows.Markup;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Dashboard.xaml
    /// </summary>
    public partial class Dashboard : UserControl
    {
        #region methodes
        /// <summary>
        /// Starts every enabled check. It also starts a downtime timer and, when isHistoriser is
        /// set, a historiser timer. The loader button and group combo box stay disabled until
        /// StoperTimer turns them back on, because StoperTimer is the only method in this file that
        /// re-enables them.
        /// </summary>
        private void LancerTimer()
        {
            BuLoader.IsEnabled = false;
            ComboBoxGroupe.IsEnabled = false;
            dispatcherTimerDowntime = new DispatcherTimer();
            dispatcherTimerDowntime.Tick += new EventHandler(dispatcherTimerDowntime_Tick);
            // The downtime timer always fires once a minute, whether or not any check is enabled.
            dispatcherTimerDowntime.Interval = new TimeSpan(0, 1, 0);
            KankuruHelper.RegisterDispatcherTimer(dispatcherTimerDowntime);
            dispatcherTimerDowntime.Start();

            // Each enabled check gets one immediate pass on its own thread instead of waiting a
            // full interval. Every thread is registered with KankuruHelper under _contentId, which
            // is the same key that StoperTimer passes when it unregisters the thread.
            if (statutActif)
            {
                tTime1 = new Thread(new ThreadStart(ChargerStatutConn)); KankuruHelper.RegisterThread(tTime1, _contentId); tTime1.Start();
            }
            if(errorActif)
            {
                tTime2 = new Thread(new ThreadStart(ChargerStatutError)); KankuruHelper.RegisterThread(tTime2, _contentId); tTime2.Start();
            }
            if(jobActif)
            {
                tTime3 = new Thread(new ThreadStart(ChargerJobHistory)); KankuruHelper.RegisterThread(tTime3, _contentId); tTime3.Start();
            }
            if (lockActif)
            {
                tTime4 = new Thread(new ThreadStart(ChargerStatutLock)); KankuruHelper.RegisterThread(tTime4, _contentId); tTime4.Start();
            }
            if (pleActif)
            {
                tTime5 = new Thread(new ThreadStart(ChargerStatutPLE)); KankuruHelper.RegisterThread(tTime5, _contentId); tTime5.Start();
            }
            if (cpuActif)
            {
                tTime6 = new Thread(new ThreadStart(ChargerStatutCPU)); KankuruHelper.RegisterThread(tTime6, _contentId); tTime6.Start();
            }
            if (diskActif)
            {
                tTime7 = new Thread(new ThreadStart(ChargerStatutDisk)); KankuruHelper.RegisterThread(tTime7, _contentId); tTime7.Start();
            }
            // The file check is stored in tTime10, not in the next free number. StoperTimer pairs
            // tTime10 with dispatcherTimerFile, so a new check must keep that pairing consistent.
            if (fileActif)
            {
                tTime10 = new Thread(new ThreadStart(ChargerStatutFile)); KankuruHelper.RegisterThread(tTime10, _contentId); tTime10.Start();
            }
            if (ssrsActif)
            {
                tTime8 = new Thread(new ThreadStart(ChargerStatutSSRS)); KankuruHelper.RegisterThread(tTime8, _contentId); tTime8.Start();
            }
            if (backupActif)
            {
                tTime9 = new Thread(new ThreadStart(ChargerStatutBackup)); KankuruHelper.RegisterThread(tTime9, _contentId); tTime9.Start();
            }

            // Each check has its own hour, minute and second fields for its interval. For example,
            // statusHeure 0, statusMinute 5 and statusSeconde 0 give a tick every five minutes.
            if (statutActif)
            {
                dispatcherTimerStatut = new DispatcherTimer();
                dispatcherTimerStatut.Tick += new EventHandler(dispatcherTimerStatut_Tick);
                dispatcherTimerStatut.Interval = new TimeSpan(this.statusHeure, statusMinute, statusSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerStatut);
                dispatcherTimerStatut.Start();
            }
            if (errorActif)
            {
                dispatcherTimerError = new DispatcherTimer();
                dispatcherTimerError.Tick += new EventHandler(dispatcherTimerError_Tick);
                dispatcherTimerError.Interval = new TimeSpan(this.errorHeure, errorMinute, errorSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerError);
                dispatcherTimerError.Start();
            }
            if (jobActif)
            {
                dispatcherTimerJobHistory = new DispatcherTimer();
                dispatcherTimerJobHistory.Tick += new EventHandler(dispatcherTimerJobHistory_Tick);
                dispatcherTimerJobHistory.Interval = new TimeSpan(this.jobHeure, jobMinute, jobSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerJobHistory);
                dispatcherTimerJobHistory.Start();
            }
            if (lockActif)
            {
                dispatcherTimerLock = new DispatcherTimer();
                dispatcherTimerLock.Tick += new EventHandler(dispatcherTimerLock_Tick);
                dispatcherTimerLock.Interval = new TimeSpan(this.lockHeure, lockMinute, lockSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerLock);
                dispatcherTimerLock.Start();
            }
            if (pleActif)
            {
                dispatcherTimerPLE = new DispatcherTimer();
                dispatcherTimerPLE.Tick += new EventHandler(dispatcherTimerPLE_Tick);
                dispatcherTimerPLE.Interval = new TimeSpan(this.PLEHeure, PLEMinute, PLESeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerPLE);
                dispatcherTimerPLE.Start();
            }
            if (cpuActif)
            {
                dispatcherTimerCPU = new DispatcherTimer();
                dispatcherTimerCPU.Tick += new EventHandler(dispatcherTimerCPU_Tick);
                dispatcherTimerCPU.Interval = new TimeSpan(this.CPUHeure, CPUMinute, CPUSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerCPU);
                dispatcherTimerCPU.Start();
            }
            if (diskActif)
            {
                dispatcherTimerDisk = new DispatcherTimer();
                dispatcherTimerDisk.Tick += new EventHandler(dispatcherTimerDisk_Tick);
                dispatcherTimerDisk.Interval = new TimeSpan(this.DiskHeure, DiskMinute, DiskSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerDisk);
                dispatcherTimerDisk.Start();
            }
            if (fileActif)
            {
                dispatcherTimerFile = new DispatcherTimer();
                dispatcherTimerFile.Tick += new EventHandler(dispatcherTimerFile_Tick);
                dispatcherTimerFile.Interval = new TimeSpan(this.FileHeure, FileMinute, FileSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerFile);
                dispatcherTimerFile.Start();
            }

            if (ssrsActif)
            {
                dispatcherTimerSSRS = new DispatcherTimer();
                dispatcherTimerSSRS.Tick += new EventHandler(dispatcherTimerSSRS_Tick);
                dispatcherTimerSSRS.Interval = new TimeSpan(this.SSRSHeure, SSRSMinute, SSRSSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerSSRS);
                dispatcherTimerSSRS.Start();
            }
            if (backupActif)
            {
                dispatcherTimerBackup = new DispatcherTimer();
                dispatcherTimerBackup.Tick += new EventHandler(dispatcherTimerBackup_Tick);
                dispatcherTimerBackup.Interval = new TimeSpan(this.BackupHeure, BackupMinute, BackupSeconde);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerBackup);
                dispatcherTimerBackup.Start();
            }
            // The historiser interval is fixed at 30 seconds and is not read from configuration.
            if (isHistoriser)
            {
                dispatcherTimerHistoriser = new DispatcherTimer();
                dispatcherTimerHistoriser.Tick += new EventHandler(dispatcherTimerHistoriser_Tick);
                dispatcherTimerHistoriser.Interval = new TimeSpan(0, 0, 30);
                KankuruHelper.RegisterDispatcherTimer(dispatcherTimerHistoriser);
                dispatcherTimerHistoriser.Start();
            }
        }

        /// <summary>
        /// Each timer is stopped only when it exists and is still enabled, so calling this method
        /// before LancerTimer, or twice in a row, skips timers that are already stopped. A thread
        /// is unregistered and aborted whenever its field is non-null. The thread fields are never
        /// set back to null here, so a later call handles the same Thread objects again.
        /// </summary>
        private void StoperTimer()
        {
            #region statut
            // The timer is unregistered from KankuruHelper before it is stopped. Both steps are
            // skipped together when the timer is already disabled.
            if (dispatcherTimerStatut != null && dispatcherTimerStatut.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerStatut);
                dispatcherTimerStatut.Stop();
            }
            if (tTime1 != null)
            {
                KankuruHelper.UnregisterThread(tTime1, _contentId);
                // When this runs from a tick handler it executes on the UI thread, so Abort
                // targets the worker pass, not the caller. Only the thread most recently stored in
                // tTime1 is reached; older passes are no longer referenced.
                tTime1.Abort();
            }
            #endregion
            #region error
            if (dispatcherTimerError != null && dispatcherTimerError.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerError);
                dispatcherTimerError.Stop();
            }
            if (tTime2 != null)
            {
                KankuruHelper.UnregisterThread(tTime2, _contentId);
                tTime2.Abort();
            }
            #endregion
            #region jobhistory
            if (dispatcherTimerJobHistory != null && dispatcherTimerJobHistory.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerJobHistory);
                dispatcherTimerJobHistory.Stop();
            }
            if (tTime3 != null)
            {
                KankuruHelper.UnregisterThread(tTime3, _contentId);
                tTime3.Abort();
            }
            #endregion
            #region lock
            if (dispatcherTimerLock != null && dispatcherTimerLock.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerLock);
                dispatcherTimerLock.Stop();
            }
            if (tTime4 != null)
            {
                KankuruHelper.UnregisterThread(tTime4, _contentId);
                tTime4.Abort();
            }
            #endregion
            #region ple
            if (dispatcherTimerPLE != null && dispatcherTimerPLE.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerPLE);
                dispatcherTimerPLE.Stop();
            }
            if (tTime5 != null)
            {
                KankuruHelper.UnregisterThread(tTime5, _contentId);
                tTime5.Abort();
            }
            #endregion
            #region cpu
            if (dispatcherTimerCPU != null && dispatcherTimerCPU.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerCPU);
                dispatcherTimerCPU.Stop();
            }
            if (tTime6 != null)
            {
                KankuruHelper.UnregisterThread(tTime6, _contentId);
                tTime6.Abort();
            }
            #endregion
            #region disk
            if (dispatcherTimerDisk != null && dispatcherTimerDisk.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerDisk);
                dispatcherTimerDisk.Stop();
            }
            if (tTime7 != null)
            {
                KankuruHelper.UnregisterThread(tTime7, _contentId);
                tTime7.Abort();
            }
            #endregion
            #region file
            if (dispatcherTimerFile != null && dispatcherTimerFile.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerFile);
                dispatcherTimerFile.Stop();
            }
            if (tTime10 != null)
            {
                KankuruHelper.UnregisterThread(tTime10, _contentId);
                tTime10.Abort();
            }
            #endregion
            #region ssrs
            if (dispatcherTimerSSRS != null && dispatcherTimerSSRS.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerSSRS);
                dispatcherTimerSSRS.Stop();
            }
            if (tTime8 != null)
            {
                KankuruHelper.UnregisterThread(tTime8, _contentId);
                tTime8.Abort();
            }
            #endregion
            #region sqlbackup
            if (dispatcherTimerBackup != null && dispatcherTimerBackup.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerBackup);
                dispatcherTimerBackup.Stop();
            }
            if (tTime9 != null)
            {
                KankuruHelper.UnregisterThread(tTime9, _contentId);
                tTime9.Abort();
            }
            #endregion
            #region historiser
            // The historiser and downtime blocks follow the same timer-then-thread pattern as the
            // check blocks above.
            if (dispatcherTimerHistoriser != null && dispatcherTimerHistoriser.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerHistoriser);
                dispatcherTimerHistoriser.Stop();
            }
            if (tTimeHistoriser != null)
            {
                KankuruHelper.UnregisterThread(tTimeHistoriser, _contentId);
                tTimeHistoriser.Abort();
            }
            #endregion
            #region downtime
            if (dispatcherTimerDowntime != null && dispatcherTimerDowntime.IsEnabled)
            {
                KankuruHelper.UnregisterDispatcherTimer(dispatcherTimerDowntime);
                dispatcherTimerDowntime.Stop();
            }
            if (tTimeDowntime != null)
            {
                KankuruHelper.UnregisterThread(tTimeDowntime, _contentId);
                tTimeDowntime.Abort();
            }
            #endregion
            // This undoes the two IsEnabled changes made at the start of LancerTimer.
            BuLoader.IsEnabled = true;
            ComboBoxGroupe.IsEnabled = true;
        }

        /// <summary>
        /// Called from a worker thread at the start of an instance's check. It finds every grid row
        /// whose first column matches the instance id and queues a write of _imgRefresh into the
        /// given status column, so the cell shows the refresh image until AfficherStatut overwrites
        /// it.
        /// </summary>
        private void AfficherLoader(int idInstance , string colonne)
        {
            try
            {
                foreach (Object o in dataGridConn.Items)
                {
                    if (o is DataRowView)
                    {
                        DataRowView drv = (DataRowView)o;

                        // The id is compared as text, so 12 matches a cell holding the value 12.
                        // Every matching row is updated, not just the first one.
                        if (drv[0] != null && drv[0].ToString() == idInstance.ToString())
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                drv[colonne] = _imgRefresh;
                            }));
                        }
                    }
                }
                // The 10 ms pause happens once per call, after all matching rows have been queued,
                // not once per row.
                Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                // Errors are passed to ManageError and not rethrown, so the caller goes on to run
                // the check itself.
                ManageError(ex);
            }
        }

        /// <summary>
        /// Fills in one check's cells for an instance. The loop runs on the calling worker thread,
        /// but every cell write is queued through BeginInvoke, so the method returns before the row
        /// actually changes. _ligne counts only DataRowView items and is used as the container
        /// index when auto-collapse resizes the row.
        /// </summary>
        private void AfficherStatut(int idInstance, string colonneStatut, string colonneMessage, string colonneOrdre, string _statut, string _message, int _ordre, string _complement, string colonneMAJ, string colonneNB, string colonneMAJContext, string colonneMessageB, string _messageB)
        {
            int _ligneActuelle;
            try
            {
                int _ligne = 0;
                _ligneActuelle = 0;
                foreach (Object o in dataGridConn.Items)
                {
                    if (o is DataRowView)
                    {
                        DataRowView drv = (DataRowView)o;
                        
                        if (drv[0] != null && drv[0].ToString() == idInstance.ToString())
                        {
                            // _ligneActuelle is declared outside the loop, so the queued action
                            // reads its value when the dispatcher runs, not when it is queued.
                            // With a single matching row, that value is this row's index.
                            _ligneActuelle = _ligne;

                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                drv["tooltipSize"] = tooltipSize;
                                drv["tooltipMaxWidth"] = tooltipMaxWidth;

                                drv[colonneStatut] = _statut;
                                drv[colonneMessage] = _message;
                                drv[colonneOrdre] = _ordre;
                                // The update text uses the local clock of the machine running the
                                // dashboard, not the instance's clock.
                                drv[colonneMAJ] = "Update Date : " + DateTime.Now.ToString();
                                drv[colonneNB] = _complement;
                                // An empty column name means "leave this column alone". The
                                // ten-argument overload relies on this to skip the context
                                // timestamp and the second message.
                                if (colonneMAJContext != string.Empty)
                                {
                                    drv[colonneMAJContext] = DateTime.Now;
                                }
                                if (colonneMessageB != string.Empty)
                                {
                                    drv[colonneMessageB] = _messageB;
                                }
                                // With auto-collapse on, the row is given _hauteurLigne when any
                                // of its cells holds _imgKo or _imgKo2, and _hauteurLigneMini
                                // otherwise. The scan covers every column, so a failure in any
                                // check keeps the row expanded even when the check being written
                                // now succeeded.
                                if (isAutoCollapse)
                                {
                                    bool _isAutoResizeDataGridRow = false;
                                    for (int i = 0; i < drv.Row.ItemArray.Count(); i++)
                                    {
                                        // A DBNull cell becomes an empty string here, so empty
                                        // cells never match either failure image.
                                        string value = drv.Row.ItemArray[i].ToString();
                                        if (value == _imgKo || value == _imgKo2)
                                        { _isAutoResizeDataGridRow = true; }
                                    }
                                    // ContainerFromIndex returns null for a row whose container
                                    // has not been generated, for example a row scrolled out of a
                                    // virtualized grid. Such a row keeps its current height.
                                    var row = dataGridConn.ItemContainerGenerator.ContainerFromIndex(_ligneActuelle) as DataGridRow;
                                    if (row != null)
                                    {
                                        if (_isAutoResizeDataGridRow)
                                        { row.Height = _hauteurLigne; }
                                        else
                                        {
                                            row.Height = _hauteurLigneMini;
                                        }
                                    }
                                }

                            })); 
                        }
                        _ligne += 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the row search are passed to ManageError. Errors raised later inside
                // the queued action occur on the UI thread and are not caught here.
                ManageError(ex);
            }
        }
        /// <summary>
        /// Forme des checks sans marque "déjà lu" ni second message
        /// </summary>
        private void AfficherStatut(int idInstance, string colonneStatut, string colonneMessage, string colonneOrdre, string _statut, string _message, int _ordre, string _complement, string colonneMAJ, string colonneNB)
        {
            // Passing empty strings for the context column, the second-message column and its
            // value makes the full overload skip those two writes.
            AfficherStatut(idInstance, colonneStatut, colonneMessage, colonneOrdre, _statut, _message, _ordre, _complement, colonneMAJ, colonneNB, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// If the sheet has been closed, this tick stops every check and returns without starting
        /// anything. Otherwise a new connection pass starts only when the previous one has
        /// finished; either way, command states are refreshed afterwards.
        /// </summary>
        private void dispatcherTimerStatut_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isStatutLoading)
            {
                // tTime1 is replaced by the new thread, so StoperTimer can only abort the most
                // recent connection pass.
                tTime1 = new Thread(new ThreadStart(ChargerStatutConn)); KankuruHelper.RegisterThread(tTime1, _contentId); tTime1.Start();
            }
            // InvalidateRequerySuggested makes WPF re-evaluate the CanExecute state of its
            // commands after each tick.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Instances are checked one after another on this one thread, so a slow connection test
        /// delays every row that follows it. isStatutLoading stays true for the whole sweep, which
        /// is what the tick tests before starting a new pass.
        /// </summary>
        private void ChargerStatutConn()
        {
            isStatutLoading = true;
            foreach (K_Instance inst in ListeDesInstances)
            { ChargerStatutConnInstance(inst); }
            isStatutLoading= false;
        }

        /// <summary>
        /// Computes the connection status of one instance. The sort order written to the grid is 1
        /// for a failure, 2 for success, and 3 for downtimed or disabled. A downtimed instance is
        /// reported at once, with no loader image and no connection attempt.
        /// </summary>
        private void ChargerStatutConnInstance(K_Instance i)
        {
            int _id;
            string _statut;
            string _message;
            bool isInstanceStatutStatutActif = statutActif;
            if (ListDowntime.Contains(i.Id))
            {
                _statut = _imgInactif;
                _message = "Downtimed";
                _id = 3;
                AfficherStatut(i.Id, "statutConectionStatus", "messageConectionStatus", "ordreConectionStatus", _statut, _message, _id, string.Empty, "MAJConectionStatus", "NBConectionStatus", string.Empty, string.Empty, string.Empty);
                return;
            }

            AfficherLoader(i.Id, "statutConectionStatus");
            // A matching ConfigSpecInstance always replaces the global statutActif. If several
            // entries match the same instance, the last one in the list wins.
            foreach (ConfigSpecInstance _c in _listeConfigSpecInstance)
            {
                if (_c.instance == i.Id)
                {
                    isInstanceStatutStatutActif = _c.statutActif;
                }
            }
            if (isInstanceStatutStatutActif)
            {
                // The Stopwatch times only the TesterConnexion call; the time spent reading the
                // configuration list is not included.
                Stopwatch s = new Stopwatch();
                s.Start();
                bool isConnected = i.TesterConnexion(out _message);
                s.Stop();
                string message;
                // A successful test with an empty message is logged with its duration, for example
                // " - Duration : 42ms". Any non-empty message is logged as a connection error,
                // whatever TesterConnexion returned.
                if (string.IsNullOrEmpty(_message))
                {
                    message = DateTime.Now.ToString() + " - Duration : " + s.ElapsedMilliseconds.ToString() + "ms";
                }
                else
                {
                    message = DateTime.Now.ToString() + " - Connexion error " + _message;
                }

                // New log entries go in at index 0, so the shared ping list is newest-first. It is
                // then passed to PurgeListe together with this instance's id.
                ping.Insert(0, new PingLog() { Instance = i.Id, Message = message});
                PurgeListe(ref ping, i.Id);
                if (isConnected)
                {
                    _statut = _imgOk;
                    _message = "Ok";
                    _id = 2;
                }
                else
                {
                     // On failure, _message still holds the error text from TesterConnexion, and
                     // the log lines are appended after it.
                     _statut = _imgKo;
                     this.ClignoterFenetre();
                    _id = 1;
                }
                // The cell message is the headline ("Ok" or the error text) followed by every
                // remaining log line for this instance, newest first.
                foreach (PingLog pingloop in ping)
                {
                    if (pingloop.Instance == i.Id)
                    {
                        _message = _message + Environment.NewLine + pingloop.Message;
                    }
                }                
                AfficherStatut(i.Id, "statutConectionStatus", "messageConectionStatus", "ordreConectionStatus", _statut, _message, _id, string.Empty, "MAJConectionStatus", "NBConectionStatus", string.Empty, string.Empty, string.Empty);
                return;
            }
            else
            {
                _statut = _imgInactif;
                _message = "This feature is disabled.";
                _id = 3;
                AfficherStatut(i.Id, "statutConectionStatus", "messageConectionStatus", "ordreConectionStatus", _statut, _message, _id, string.Empty, "MAJConectionStatus", "NBConectionStatus", string.Empty, string.Empty, string.Empty);
                return;
            }
        }

        /// <summary>
        /// Same guard as the status tick: stop everything if the sheet is closed, and start a new
        /// error pass only when none is running.
        /// </summary>
        private void dispatcherTimerError_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isErrorLoading)
            {
                tTime2 = new Thread(new ThreadStart(ChargerStatutError)); KankuruHelper.RegisterThread(tTime2, _contentId); tTime2.Start();
            }
                CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Before the sweep, the "already read" timestamps are reloaded from ToolBox. An empty
        /// result keeps the previous ErrorDejaLue instead of clearing it. Every instance in this
        /// sweep is compared against the same map.
        /// </summary>
        private void ChargerStatutError()
        {
            isErrorLoading = true;
            Dictionary<int, DateTime> _dic = ToolBox.GetDashboardErrorDejaLu();
            if (_dic.Count > 0) 
            { ErrorDejaLue = _dic; }

            foreach (K_Instance inst in ListeDesInstances)
            { ChargerStatutErrorInstance(inst); }
            isErrorLoading = false;
        }
        /// <summary>
        /// Computes the error-log status of one instance. Rows logged after the instance's "already
        /// read" time go into the main message; older rows go into the second message. The order is
        /// 1 when the query or the offset lookup fails, 2 when there are rows, and 3 when there are
        /// none or the check is off.
        /// </summary>
        private void ChargerStatutErrorInstance(K_Instance i)
        {
            string _message;
            string _message2 = string.Empty;
            string _statut;
            int _nb;
            int _nbNonLu;
            int _id;
            DateTime _lastSeen = DateTime.MinValue;
            if (ListDowntime.Contains(i.Id))
            {
                _statut = _imgInactif;
                _message = "Downtimed";
                _id = 3;
                AfficherStatut(i.Id, "statutErrorLog", "messageErrorLog", "ordreErrorLog", _statut, _message, _id, "", "MAJErrorLog", "NBErrorLog", "MAJErrorLogContext", "messageErrorLogLu", "");
                return;
            }

            AfficherLoader(i.Id, "statutErrorLog");

            bool _errorActif = errorActif;
            int _errorFromJour = errorFromJour;
            int _errorFromHeure = errorFromHeure;
            int _errorFromMinute = errorFromMinute;
            int _errorFromSeconde = errorFromSeconde;
            int _errorIsInformationalMessage = errorIsInformationalMessage;
            int _errorIsDatabaseMail = errorIsDatabaseMail;
            int _errorWithReplication = errorWithReplication;
            // A matching ConfigSpecInstance always replaces errorActif. Each other setting is
            // replaced only when its Spec value is not -1, so -1 means "use the global value".
            foreach (ConfigSpecInstance _c in _listeConfigSpecInstance)
            {
                if (_c.instance == i.Id)
                {
                    _errorActif = _c.errorActif;
                    if (_c.errorFromJourSpec != -1)
                    { _errorFromJour = _c.errorFromJourSpec; }
                    if (_c.errorFromHeureSpec != -1)
                    { _errorFromHeure = _c.errorFromHeureSpec; }
                    if (_c.errorFromMinuteSpec != -1)
                    { _errorFromMinute = _c.errorFromMinuteSpec; }
                    if (_c.errorFromSecondeSpec != -1)
                    { _errorFromSeconde = _c.errorFromSecondeSpec; }
                    if (_c.errorIsInformationalMessageSpec != -1)
                    { _errorIsInformationalMessage = _c.errorIsInformationalMessageSpec; }
                    if (_c.errorIsDatabaseMailSpec != -1)
                    { _errorIsDatabaseMail = _c.errorIsDatabaseMailSpec; }
                    if (_c.errorWithReplicationSpec != -1)
                    { _errorWithReplication = _c.errorWithReplicationSpec; }
                }
            }

            if (_errorActif)
            {
                
                // The look-back window is built as days, hours, minutes, seconds; for example 1,
                // 0, 0, 0 gives one day. The three flags must be 0 or 1: 1 becomes "True", 0
                // becomes "False", and any other value, such as 2 or 10, makes bool.Parse throw.
                DataTable dt = i.GetErrorLog(new TimeSpan(_errorFromJour, _errorFromHeure, _errorFromMinute, _errorFromSeconde), out _message, bool.Parse(_errorIsInformationalMessage.ToString().Replace("1", "True").Replace("0", "False")), bool.Parse(_errorIsDatabaseMail.ToString().Replace("1", "True").Replace("0", "False")), i.GetErrorDiscard(), bool.Parse(_errorWithReplication.ToString().Replace("1", "True").Replace("0", "False")));
                _nbNonLu = 0;
                // An instance with no entry in ErrorDejaLue keeps _lastSeen at DateTime.MinValue,
                // so every row counts as unread.
                if (ErrorDejaLue.ContainsKey(i.Id))
                {
                    ErrorDejaLue.TryGetValue(i.Id, out _lastSeen);
                }
                
                // When the log query succeeds, the instance clock offset is fetched. A failure
                // there leaves its message in _message, which later turns the whole check into the
                // error state.
                TimeSpan dTime = new TimeSpan();
                if (string.IsNullOrEmpty(_message))
                {
                    dTime = i.GetDecallage(out _message);
                    if (string.IsNullOrEmpty(_message))
                    {
                        // Offsets within one minute either way are ignored. A larger offset is
                        // added to _lastSeen before it is compared with each row's LogDate.
                        if (dTime.TotalMinutes > 1d || dTime.TotalMinutes < -1d)
                        {
                            // The empty catch absorbs an out-of-range Add, for example a negative
                            // offset applied to DateTime.MinValue when the instance has no read
                            // mark. In that case _lastSeen stays unchanged.
                            try
                            {
                                _lastSeen = _lastSeen.Add(dTime);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                    // Only the first 20 rows are listed. Reaching row 21 appends "..." to both
                    // builders and stops the loop. _nb counts every row, but _nbNonLu counts only
                    // the listed rows: 25 rows that are all newer than _lastSeen give _nb 25 and
                    // _nbNonLu 20.
                    _nb = dt.Rows.Count;
                    StringBuilder sb = new StringBuilder();
                    StringBuilder sb2 = new StringBuilder();
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dt.Rows.IndexOf(dr) < 20)
                        {
                            // LogDate is parsed from its string form in the current culture, and a
                            // value that does not parse throws here.
                            if (_lastSeen < DateTime.Parse(dr["LogDate"].ToString()))
                            { sb2.AppendLine("- " + dr["LogDate"].ToString() + " : " + dr["texte"].ToString() + Environment.NewLine); }
                            else { sb.AppendLine("- " + dr["LogDate"].ToString() + " : " + dr["texte"].ToString() + Environment.NewLine); }
                        }
                        else
                        {
                            sb2.AppendLine("...");
                            sb.AppendLine("...");
                            break;
                        }
                        if (_lastSeen < DateTime.Parse(dr["LogDate"].ToString()))
                        { _nbNonLu = _nbNonLu + 1; }
                    }

                    // An empty _message means both the log query and the offset lookup succeeded.
                    if (_message == "")
                    {
                        if (_nb == 0)
                        {
                            _statut = _imgOk;
                            _message = "No error";
                            _id = 3;
                            
                        }
                        else
                        {

                            
                            // The row shows _imgKo2 and ClignoterFenetre is called only when at
                            // least one listed row is newer than the read mark. When every row has
                            // already been read, the cell shows _imgOk but still lists them.
                            if (_nbNonLu > 0)
                            {
                                _statut = _imgKo2;
                                this.ClignoterFenetre();
                            }
                            else
                            {
                                _statut = _imgOk;
                            }
                            
                            _message = sb2.ToString();
                            _message2 = sb.ToString();
                            _id = 2;
                        }
                    }
                    else
                    {
                        _statut = _imgKo;
                        this.ClignoterFenetre();
                        _id = 1;
                    }
                    // The count text goes to the NB column. Passing the context column also stamps
                    // it with the current local time.
                    AfficherStatut(i.Id, "statutErrorLog", "messageErrorLog", "ordreErrorLog", _statut, _message, _id, "Error Count : " + _nb.ToString(), "MAJErrorLog", "NBErrorLog", "MAJErrorLogContext", "messageErrorLogLu", _message2);
                
                return;
            }
            else
            {
                _statut = _imgInactif;
                _message = "This feature is disabled.";
                _id = 3;
                AfficherStatut(i.Id, "statutErrorLog", "messageErrorLog", "ordreErrorLog", _statut, _message, _id, "", "MAJErrorLog", "NBErrorLog", "MAJErrorLogContext", "messageErrorLogLu", "");
                return;
            }
        }


        /// <summary>
        /// Same guard as the other ticks, applied to the job-history pass.
        /// </summary>
        private void dispatcherTimerJobHistory_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isJobHistoryLoading)
            {
                tTime3 = new Thread(new ThreadStart(ChargerJobHistory)); KankuruHelper.RegisterThread(tTime3, _contentId); tTime3.Start();
            }
                CommandManager.InvalidateRequerySuggested();
        }
        /// <summary>
        /// Turns a date in yyyymmdd form and a time in hhmmss form, where the time may lack leading
        /// zeros, into a DateTime. For example, time "93015" becomes 09:30:15 and time "45" is
        /// padded to "000045", giving 00:00:45. A date whose length is not 8, an empty time, or a
        /// time longer than 6 characters leaves parts empty. The parse then fails and
        /// DateTime.MinValue is returned.
        /// </summary>
        private DateTime ConvertJobDateTime(string _date, string _heure)
        {
            string _annee = string.Empty;
            string _mois = string.Empty;
            string _jour = string.Empty;
            string _heu = string.Empty;
            string _min = string.Empty;
            string _sec = string.Empty;
            DateTime _conversion = DateTime.MinValue;

            if (_date.Length == 8)
            {
                _annee = _date.Substring(0, 4);
                _mois = _date.Substring(4, 2);
                _jour = _date.Substring(6, 2);
            }
            if (_heure.Length == 6)
            {
                _heu = _heure.Substring(0, 2);
                _min = _heure.Substring(2, 2);
                _sec = _heure.Substring(4, 2);
            }
            // The five-character case gives the same result as left-padding to six characters, as
            // the branch below does.
            if (_heure.Length == 5)
            {
                _heu = "0" + _heure.Substring(0,1);
                _min = _heure.Substring(1, 2);
                _sec = _heure.Substring(3, 2);
            }
            if (_heure.Length > 0 && _heure.Length < 5)
            {
                string _heureComplete = _heure.PadLeft(6, '0');
                _heu = _heureComplete.Substring(0, 2);
                _min = _heureComplete.Substring(2, 2);
                _sec = _heureComplete.Substring(4, 2);
            }
            // Because a failed parse returns DateTime.MinValue, the comparisons in
            // ChargerJobHistoryInstance treat an unparsable job row as already read.
            DateTime.TryParse(_annee + "/" + _mois + "/" + _jour + " " + _heu + ":" + _min + ":" + _sec, out _conversion);
            return _conversion;
        }
        /// <summary>
        /// Reloads the job "already read" map the same way ChargerStatutError does: an empty result
        /// from ToolBox keeps the previous JobDejaLue.
        /// </summary>
        private void ChargerJobHistory()
        {
            isJobHistoryLoading = true;
            Dictionary<int, DateTime> _dic = ToolBox.GetDashboardJobDejaLu();
            if (_dic.Count > 0)
            { JobDejaLue = _dic; }

            foreach (K_Instance inst in ListeDesInstances)
            { ChargerJobHistoryInstance(inst); }
            isJobHistoryLoading = false;
        }
        /// <summary>
        /// Computes the failed-job status of one instance, with the same read/unread split, 20-row
        /// cap and order codes as the error-log check. Only jobActif can be overridden per
        /// instance, and history is requested from DateTime.Today.
        /// </summary>
        private void ChargerJobHistoryInstance(K_Instance i)
        {
            string _message;
            string _message2 = string.Empty;
            string _statut;
            int _nb;
            int _nbNonLu;
            int _id;
            bool isInstanceJobActif = jobActif;
            DateTime _lastSeen = DateTime.MinValue;
            if (ListDowntime.Contains(i.Id))
            {
                _statut = _imgInactif;
                _message = "Downtimed";
                _id = 3;
                AfficherStatut(i.Id, "statutJobError", "messageJobError", "ordreJobError", _statut, _message, _id, "", "MAJJobError", "NBJobError", "MAJJobErrorContext", "messageJobErrorLu", "");
                return;
            }

            AfficherLoader(i.Id, "statutJobError");
            // As with the other checks, a matching ConfigSpecInstance always replaces the global
            // jobActif, and the last match wins.
            foreach (ConfigSpecInstance _c in _listeConfigSpecInstance)
            {
                if (_c.instance == i.Id)
                {
                    isInstanceJobActif = _c.jobActif;
                }
            }
            if (isInstanceJobActif)
            {
                DataTable dt = i.GetErrorJobHistory(DateTime.Today, i.GetErrorDiscard(), out _message);
                _nbNonLu = 0;
                if (JobDejaLue.ContainsKey(i.Id))
                {
                    JobDejaLue.TryGetValue(i.Id, out _lastSeen);
                }

                TimeSpan dTime = new TimeSpan();
                if (string.IsNullOrEmpty(_message))
                {
                    dTime = i.GetDecallage(out _message);
                    if (string.IsNullOrEmpty(_message))
                    {
                        // The clock offset is applied to _lastSeen under the same one-minute rule
                        // as the error-log check, with the same empty catch for an out-of-range
                        // Add.
                        if (dTime.TotalMinutes > 1d || dTime.TotalMinutes < -1d)
                        {
                            try
                            {
                                _lastSeen = _lastSeen.Add(dTime);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                _nb = dt.Rows.Count;
                StringBuilder sb = new StringBuilder();
                StringBuilder sb2 = new StringBuilder();
                // Rows are compared by converting run_date and run_time through
                // ConvertJobDateTime. Each listed row is converted twice: once to choose its
                // builder and once to count it as unread.
                foreach (DataRow dr in dt.Rows)
                {
                    if (dt.Rows.IndexOf(dr) < 20)
                    {
                        if (_lastSeen < ConvertJobDateTime(dr["run_date"].ToString(), dr["run_time"].ToString()))
                        { sb2.AppendLine("- " + dr["run_date"].ToString() + " " + dr["run_time"].ToString() + " - " + dr["name"].ToString() + " : " + dr["message"].ToString() + Environment.NewLine); }
                        else
                        { sb.AppendLine("- " + dr["run_date"].ToString() + " " + dr["run_time"].ToString() + " - " + dr["name"].ToString() + " : " + dr["message"].ToString() + Environment.NewLine); }
                    }
                    else
                    {
                        sb2.AppendLine("...");
                        sb.AppendLine("...");
                        break;
                    }
                    if (_lastSeen < ConvertJobDateTime(dr["run_date"].ToString(), dr["run_time"].ToString()))
                    { _nbNonLu = _nbNonLu + 1; }
                }
                // No rows gives _imgOk with "No error". Rows give _imgKo2 when any of them is
                // unread, otherwise _imgOk. A failed query or offset lookup gives _imgKo with the
                // failure message.
                if (_message == "")
                {
                    if (_nb == 0)
                    {
                        _statut = _imgOk;
                        _message = "No error";
                        _id = 3;
                    }
                    else
                    {   
                        if (_nbNonLu > 0)
                        {
                            _statut = _imgKo2;
                            this.ClignoterFenetre();
                        }
                        else
                        {
                            _statut = _imgOk;
                        }
                            
                        _message = sb2.ToString();
                        _message2 = sb.ToString();
                        _id = 2;
                    }
                }
                else
                {
                    _statut = _imgKo;
                    this.ClignoterFenetre();
                    _id = 1;
                }
                AfficherStatut(i.Id, "statutJobError", "messageJobError", "ordreJobError", _statut, _message, _id, "Error Count : " + _nb.ToString(), "MAJJobError", "NBJobError", "MAJJobErrorContext", "messageJobErrorLu", _message2);
               return;
            }
            else
            {
                _statut = _imgInactif;
                _message = "This feature is disabled.";
                _id = 3;
                AfficherStatut(i.Id, "statutJobError", "messageJobError", "ordreJobError", _statut, _message, _id, "", "MAJJobError", "NBJobError", "MAJJobErrorContext", "messageJobErrorLu", "");
                return;
            }
        }


        /// <summary>
        /// Same guard as the other ticks, applied to the lock check: stop everything if the sheet
        /// is closed, and start a new pass only when the previous one has finished.
        /// </summary>
        private void dispatcherTimerLock_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isLockLoading)
            {
                tTime4 = new Thread(new ThreadStart(ChargerStatutLock)); KankuruHelper.RegisterThread(tTime4, _contentId); tTime4.Start();
            }
                CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// isLockLoading stays true while every instance is checked in turn on this thread, and the
        /// lock tick tests it before starting a new pass.
        /// </summary>
        private void ChargerStatutLock()
        {
            isLockLoading = true;
            foreach (K_Instance inst in ListeDesInstances)
            { ChargerStatutLockInstance(inst); }
            isLockLoading= false;
        }
        #endregion
    }
}
