/*
 * Runs the dashboard's periodic health checks on each monitored instance: blocking locks, page
 * life expectancy, CPU, disk space, file space, SSRS log errors and backups. For each check, a
 * timer tick starts a background thread unless the previous pass is still running, and that thread
 * walks ListeDesInstances one instance at a time. Each per-instance method skips downtimed
 * instances, applies any per-instance overrides from _listeConfigSpecInstance, queries the
 * instance, and passes an image, a message and a rank to AfficherStatut. The rank is 1 when the
 * query returns an error message, 2 for a breached threshold and mostly 3 for healthy, disabled or
 * downtimed. PLE, CPU, disk and file readings are also queued in _listeAHistoriser, which
 * SauvegarderHistorique later drains to storage before pruning old history.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KankuruLL;
using KankuruChart;
using NorriNix.Properties;
using System.Windows.Media;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for Dashboard.xaml
    /// </summary>
    public partial class Dashboard : UserControl
    {
        /// <summary>
        /// Shows the blocking-session status for one instance, turning each row returned by GetLock
        /// into one line of the message.
        /// </summary>
        private void ChargerStatutLockInstance(K_Instance i)
        {
            string messageInit, imageInit;
            int nbinit = 1;
            int ordre;
            // The global switch and session duration are copied into locals so a per-instance
            // override changes only this instance's pass.
            bool isActif = lockActif;
            int sessionDuration_ = sessionDuration;


            // A downtimed instance gets an inactive status and no query; the return skips the
            // loader and the lock lookup.
            if (ListDowntime.Contains(i.Id))
            {
                imageInit = _imgInactif;
                messageInit = "Downtimed";
                ordre = 3;
                AfficherStatut(i.Id, "statutLock", "messageLock", "ordreLock", imageInit, messageInit, ordre, "", "MAJLock", "NBLock");
                return;
            }
            AfficherLoader(i.Id, "statutLock");

            // SingleOrDefault allows at most one spec per instance; a second matching spec throws
            // InvalidOperationException, whereas the other checks loop and let the last match win.
            ConfigSpecInstance spec = _listeConfigSpecInstance.Where(c => c.instance == i.Id).SingleOrDefault();
            if (spec != null)
            {
                isActif = spec.lockActif;
                // -1 in a spec field means "no override", so the global sessionDuration is kept.
                if (spec.SessionDurationSpec != -1)
                {
                    sessionDuration_ = spec.SessionDurationSpec;
                }
            }

            if (isActif)
            {
                // GetLock reports failure through messageInit: an empty string means success, and
                // any text is treated as an error and shown as the message.
                DataTable dt = i.GetLock(sessionDuration_, i.GetErrorDiscard(), out messageInit);
                if (messageInit == "")
                {
                    // On success messageInit is empty, so the loop below builds the message from
                    // nothing and the count shown is the row count.
                    nbinit = dt.Rows.Count;
                    if (nbinit == 0)
                    {
                        imageInit = _imgOk;
                        ordre = 3;
                    }
                    else
                    {
                        imageInit = _imgKo2;
                        foreach (DataRow dr in dt.Rows)
                        {
                            // Each session becomes one line such as "Session 57 (53) - start :
                            // query", with the blocking session in parentheses; query newlines
                            // become " <-| " so a query stays on a single line.
                            messageInit = messageInit + "Session " + dr["session_id"].ToString() + 
                                " (" + dr["blocking_session_id"].ToString() + ") - " + dr["start_time"].ToString() + " : " + 
                                dr["query"].ToString().Replace(Environment.NewLine, " <-| ") + Environment.NewLine;
                        }
                        // Unlike the PLE and CPU checks, finding any blocking session also flashes
                        // the window, not only a failed query.
                        ClignoterFenetre();
                        ordre = 2;
                    }
                }
                else
                {
                    imageInit = _imgKo;
                    ClignoterFenetre();
                    ordre = 1;
                }
                AfficherStatut(i.Id, "statutLock", "messageLock", "ordreLock", imageInit, messageInit, ordre, "Sessions Count : " + nbinit.ToString(), "MAJLock", "NBLock");
            }
            else
            {
                imageInit = _imgInactif;
                messageInit = "This feature is disabled.";
                ordre = 3;
                AfficherStatut(i.Id, "statutLock", "messageLock", "ordreLock", imageInit, messageInit, ordre, "", "MAJLock", "NBLock");
            }
        }

        /// <summary>
        /// Stops the timers once the content sheet is closed; otherwise it starts ChargerStatutPLE
        /// on a new thread registered against _contentId, unless a pass is still running.
        /// </summary>
        private void dispatcherTimerPLE_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            // isPLELoading is set by ChargerStatutPLE itself, so a tick that arrives while the
            // previous pass is running starts no second thread.
            if (!isPLELoading)
            {
                tTime5 = new System.Threading.Thread(ChargerStatutPLE);
                KankuruHelper.RegisterThread(tTime5, _contentId);
                tTime5.Start();
            }

            // Asks WPF to re-evaluate the CanExecute state of commands, since loading state may
            // have changed since the last tick.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Checks the instances one after another on this background thread; isPLELoading stays
        /// true until the last instance is done.
        /// </summary>
        private void ChargerStatutPLE()
        {
            isPLELoading = true;

            foreach (K_Instance i in ListeDesInstances)
            {
                ChargerStatutPLEInstance(i);
            }

            isPLELoading = false;
        }



        /// <summary>
        /// Shows the page life expectancy status for one instance, comparing the reading with a
        /// fixed threshold or, when the smart option is on, with one derived from the returned
        /// value_in_use.
        /// </summary>
        private void ChargerStatutPLEInstance(K_Instance i)
        {
            string message, imageInit;
            int ordre;

            long valeurInit = 0;
            bool isActif = pleActif;
            int PLESeuil_ = PLESeuil;
            int PleSmartThreshold_ = PleSmartThreshold;
            int value_in_use = 0;

            if (ListDowntime.Contains(i.Id))
            {
                imageInit = _imgInactif;
                message = "Downtimed";
                ordre = 3;
                AfficherStatut(i.Id, "statutPLE", "messagePLE", "ordrePLE", imageInit, message, ordre, "", "MAJPLE", "NBPLE");
                return;
            }
            
            // Every matching spec applies its overrides in turn, so with duplicates the last one
            // wins; -1 leaves the global value in place.
            foreach (ConfigSpecInstance spec in _listeConfigSpecInstance)
            {
                if (spec.instance == i.Id)
                {
                    isActif = spec.pleActif;
                    if (spec.PLESeuilSpec != -1)
                    {
                        PLESeuil_ = spec.PLESeuilSpec;
                    }
                    if (spec.PleSmartThresholdSpec != -1)
                    {
                        PleSmartThreshold_ = spec.PleSmartThresholdSpec;
                    }
                }
            }
            AfficherLoader(i.Id, "statutPLE");
            if (isActif)
            {

                // As with the other checks, an empty out message means the query succeeded.
                DataTable dt = i.GetPle(out message);
                if (message == "")
                {
                    // Missing rows or a missing PLE value leave valeurInit and value_in_use at 0,
                    // and a value TryParse rejects also leaves its variable at 0.
                    if (dt != null && dt.Rows.Count > 0 && dt.Rows[0] != null && dt.Rows[0]["PLE"] != null)
                    {
                        long.TryParse(dt.Rows[0]["PLE"].ToString(), out valeurInit);
                        int.TryParse(dt.Rows[0]["value_in_use"].ToString(), out value_in_use);                    
                    }

                    try
                    {
                        // The raw reading is queued under type "P" before any threshold logic, so
                        // history records the value whatever the status.
                        if(isHistoriser)
                        HistoriserInMemory(new K_Dashboard_SauvegardeHistorique("P", i.Id, DateTime.Now, "", valeurInit));
                    }
                    catch (Exception ex)
                    {
                        ManageError(ex);
                    }

                    // With the smart option the threshold becomes value_in_use * 300 / 4096 in
                    // integer arithmetic, e.g. 8192 gives 600 and 10000 gives 732; the long cast
                    // keeps large values from overflowing int before the division.
                    if (PleSmartThreshold_ == 1)
                    {
                        PLESeuil_ = (int)(((long)value_in_use * 300) / 4096);
                    }

                    // Only a reading strictly above the threshold counts as healthy; equal to it
                    // is rank 2.
                    if (valeurInit > PLESeuil_)
                    {
                        imageInit = _imgOk;
                        ordre = 3;
                    }
                    else
                    {
                        imageInit = _imgKo2;
                        ordre = 2;
                    }
                }
                else
                {
                    // Only a failed query flashes the window here; a low reading changes just the
                    // image and rank.
                    imageInit = _imgKo;
                    ClignoterFenetre();
                    ordre = 1;
                }
                // The count field shows the reading even on the error path, where it is 0.
                AfficherStatut(i.Id, "statutPLE", "messagePLE", "ordrePLE", imageInit, message, ordre, "Page Life Expectancy : " + valeurInit.ToString(), "MAJPLE", "NBPLE");
            }
            else
            {
                imageInit = _imgInactif;
                message = "This feature is disabled.";
                ordre = 3;
                AfficherStatut(i.Id, "statutPLE", "messagePLE", "ordrePLE", imageInit, message, ordre, "", "MAJPLE", "NBPLE");
            }
        }

        /// <summary>
        /// Same tick pattern as the PLE timer, guarded by isCPULoading and running
        /// ChargerStatutCPU.
        /// </summary>
        private void dispatcherTimerCPU_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isCPULoading)
            {
                tTime6 = new System.Threading.Thread(ChargerStatutCPU);
                KankuruHelper.RegisterThread(tTime6, _contentId);
                tTime6.Start();
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Walks every instance sequentially; isCPULoading blocks overlapping passes from the
        /// timer.
        /// </summary>
        private void ChargerStatutCPU()
        {
            isCPULoading = true;

            foreach (K_Instance i in ListeDesInstances)
            {
                ChargerStatutCPUInstance(i);
            }

            isCPULoading = false;
        }



        /// <summary>
        /// Shows CPU status for one instance: the SQL and total CPU figures are both displayed and
        /// stored in history, but only the total is compared with the threshold.
        /// </summary>
        private void ChargerStatutCPUInstance(K_Instance i)
        {
            string message, imageInit;
            int ordre;

            int CPU = 0;
            int CPUSystem = 0;
            int CPUSeuil_ = CPUSeuil;
            bool isActif = cpuActif;
            if (ListDowntime.Contains(i.Id))
            {
                imageInit = _imgInactif;
                message = "Downtimed";
                ordre = 3;
                AfficherStatut(i.Id, "statutCPU", "messageCPU", "ordreCPU", imageInit, message, ordre, string.Empty, "MAJCPU", "NBCPU");
                return;
            }
            
            foreach (ConfigSpecInstance spec in _listeConfigSpecInstance)
            {
                if (spec.instance == i.Id)
                {
                    isActif = spec.cpuActif;
                    if (spec.CPUSeuilSpec != -1)
                    {
                        CPUSeuil_ = spec.CPUSeuilSpec;
                    }
                }
            }
            AfficherLoader(i.Id, "statutCPU");
            if (isActif)
            {
                DataTable dt = i.GetCpu(out message);
                if (message == "")
                {
                    // Rows[0] throws when the table is empty, so the count is checked first.
                    if (dt.Rows.Count > 0 && dt.Rows[0] != null)
                    {
                        // A value TryParse rejects leaves CPU or CPUSystem at 0, which then counts
                        // as healthy.
                        int.TryParse(dt.Rows[0]["cpu"].ToString(), out CPU);
                        int.TryParse(dt.Rows[0]["system_cpu"].ToString(), out CPUSystem);
                    }
                    // The total CPU must be strictly below the threshold: with a threshold of 80,
                    // a reading of 80 or 85 gives rank 2, and 79 gives rank 3.
                    if (CPUSystem < CPUSeuil_)
                    {
                        imageInit = _imgOk;
                        ordre = 3;
                    }
                    else
                    {
                        imageInit = _imgKo2;
                        ordre = 2;
                    }
                    try
                    {
                        // Two history entries share type "C" and are told apart by their labels
                        // "SQL" and "System", which also keeps HistoriserInMemory from treating
                        // one as a duplicate of the other.
                        if (isHistoriser)
                        {
                            HistoriserInMemory(new K_Dashboard_SauvegardeHistorique("C", i.Id, DateTime.Now, "SQL", CPU));
                            HistoriserInMemory(new K_Dashboard_SauvegardeHistorique("C", i.Id, DateTime.Now, "System", CPUSystem));
                        }
                    }
                    catch (Exception ex)
                    {
                        ManageError(ex);
                    }
                    
                }
                else
                {
                    imageInit = _imgKo;
                    ClignoterFenetre();
                    ordre = 1;
                }
                // The detail text shows both figures on two lines; after a failed query both are
                // 0.
                AfficherStatut(i.Id, "statutCPU", "messageCPU", "ordreCPU", imageInit, message, ordre, "CPU Sql : " + CPU.ToString() + Environment.NewLine + "Total CPU : " + CPUSystem.ToString(), "MAJCPU", "NBCPU");
            }
            else
            {
                imageInit = _imgInactif;
                message = "This feature is disabled.";
                ordre = 3;
                AfficherStatut(i.Id, "statutCPU", "messageCPU", "ordreCPU", imageInit, message, ordre, string.Empty, "MAJCPU", "NBCPU");
            }

        }

        /// <summary>
        /// Same tick pattern, guarded by isDiskLoading and running ChargerStatutDisk.
        /// </summary>
        private void dispatcherTimerDisk_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isDiskLoading)
            {
                tTime7 = new System.Threading.Thread(ChargerStatutDisk);
                KankuruHelper.RegisterThread(tTime7, _contentId);
                tTime7.Start();
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Sequential pass over all instances; isDiskLoading is cleared only after the last one.
        /// </summary>
        private void ChargerStatutDisk()
        {
            isDiskLoading = true;

            foreach (K_Instance i in ListeDesInstances)
            {
                ChargerStatutDiskInstance(i);
            }

            isDiskLoading = false;
        }
        /// <summary>
        /// Shows disk space status for one instance; each row gives a label, a size and a space
        /// figure, and any row under its threshold makes the status rank 2.
        /// </summary>
        private void ChargerStatutDiskInstance(K_Instance i)
        {
            string message;
            string totalmessage = string.Empty;
            string imageInit;
            int ordre;

            decimal pourcentage = 0;
            // Becomes false as soon as any row reports a size of 0, which adds the configuration
            // hint to the message.
            bool OLEActif = true;
            bool isActif = diskActif;
            int DiskSeuil_ = DiskSeuil;
            int DiskSeuilPer_ = DiskSeuilPer;

            if (ListDowntime.Contains(i.Id))
            {
                imageInit = _imgInactif;
                message = "Downtimed";
                ordre = 3;
                AfficherStatut(i.Id, "statutDisk", "messageDisk", "ordreDisk", imageInit, message, ordre, "", "MAJDisk", "NBDisk");
                return;
            }

            AfficherLoader(i.Id, "statutDisk");
            
            foreach (ConfigSpecInstance spec in _listeConfigSpecInstance)
            {
                if (spec.instance == i.Id)
                {
                    isActif = spec.diskActif;
                    if (spec.DiskSeuilSpec != -1)
                    {
                        DiskSeuil_ = spec.DiskSeuilSpec;
                    }
                    if (spec.DiskSeuilPerSpec != -1)
                    {
                        DiskSeuilPer_ = spec.DiskSeuilPerSpec;
                    }
                }
            }

            if (isActif)
            {
                message = string.Empty;
                DataTable dt = i.GetDisk(out message);
                int errDisk = 0;
                // Rows are read and queued for history before message is checked; on error, the
                // text built here is later replaced by the error message.
                foreach (DataRow dr in dt.Rows)
                {
                    string errDisk_loop = string.Empty;
                    string type = dr[0].ToString();
                    // int.Parse throws on empty or non-integer values in these two columns.
                    int taillefichier = int.Parse(dr[1].ToString());
                    int usedspace = int.Parse(dr[2].ToString());
                    try
                    {
                        if (isHistoriser)
                            HistoriserInMemory(new K_Dashboard_SauvegardeHistorique("D", i.Id, DateTime.Now, type, usedspace));
                    }
                    catch (Exception ex)
                    {
                        ManageError(ex);
                    }
                    // With no size available, no percentage can be computed, so the space value is
                    // compared directly with the absolute threshold DiskSeuil_.
                    if (taillefichier == 0)
                    {
                        OLEActif = false;
                        if (usedspace < DiskSeuil_) { errDisk++; errDisk_loop = " (low space) "; }
                        totalmessage = totalmessage + type + ": " + usedspace.ToString() + errDisk_loop + Environment.NewLine;
                    }
                    else
                    {
                        // Percentage is space over size times 100, e.g. 20 of 200 gives 10; with a
                        // DiskSeuilPer_ of 15 the row is marked low space.
                        pourcentage = decimal.Parse(usedspace.ToString()) / decimal.Parse(taillefichier.ToString()) * 100;
                        if (pourcentage < DiskSeuilPer_) { errDisk++; errDisk_loop = " (low space) "; }
                        // The percentage is rounded for display only; the comparison above uses
                        // the unrounded value.
                        totalmessage = totalmessage + type + ": " + Math.Round(pourcentage, 0) + "% (" + usedspace.ToString() + "/" + taillefichier.ToString() + ")" + errDisk_loop + Environment.NewLine;
                    }

                }
                if (message == "")
                {
                    // errDisk counts flagged rows; any flagged row makes the whole instance rank
                    // 2.
                    if (errDisk == 0)
                    {
                        imageInit = _imgOk;
                        ordre = 3;
                    }
                    else
                    {
                        imageInit = _imgKo2;
                        ordre = 2;
                    }
                }
                else
                {
                    imageInit = _imgKo;
                    ClignoterFenetre();
                    ordre = 1;
                    // On a query error the per-row text is discarded and the error message is
                    // shown instead.
                    totalmessage = message;
                }
                // The hint is appended whenever a row had no size, including after a query error,
                // since OLEActif was set during the row loop.
                if (!OLEActif)
                {
                    totalmessage = totalmessage + Environment.NewLine + "You can't recover the disk space percentage cause 'Ole Automation Procedures' is disabled.";
                    totalmessage = totalmessage + Environment.NewLine + "To enable 'Ole Automation Procedures', you must do this :";
                    totalmessage = totalmessage + Environment.NewLine + "sp_configure 'show advanced options', 1;";
                    totalmessage = totalmessage + Environment.NewLine + "GO";
                    totalmessage = totalmessage + Environment.NewLine + "RECONFIGURE;";
                    totalmessage = totalmessage + Environment.NewLine + "GO";
                    totalmessage = totalmessage + Environment.NewLine + "sp_configure 'Ole Automation Procedures', 1;";
                    totalmessage = totalmessage + Environment.NewLine + "GO";
                    totalmessage = totalmessage + Environment.NewLine + "RECONFIGURE;";
                    totalmessage = totalmessage + Environment.NewLine + "GO ";
                }
                AfficherStatut(i.Id, "statutDisk", "messageDisk", "ordreDisk", imageInit, totalmessage, ordre, "", "MAJDisk", "NBDisk");
            }
            else
            {
                imageInit = _imgInactif;
                message = "This feature is disabled.";
                ordre = 3;
                AfficherStatut(i.Id, "statutDisk", "messageDisk", "ordreDisk", imageInit, message, ordre, "", "MAJDisk", "NBDisk");
            }
        }

        /// <summary>
        /// Same tick pattern, guarded by isFileLoading and running ChargerStatutFile.
        /// </summary>
        private void dispatcherTimerFile_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isFileLoading)
            {
                tTime10 = new System.Threading.Thread(ChargerStatutFile);
                KankuruHelper.RegisterThread(tTime10, _contentId);
                tTime10.Start();
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Sequential pass over all instances; isFileLoading prevents overlapping passes.
        /// </summary>
        private void ChargerStatutFile()
        {
            isFileLoading = true;

            foreach (K_Instance i in ListeDesInstances)
            {
                ChargerStatutFileInstance(i);
            }

            isFileLoading = false;
        }
        /// <summary>
        /// Shows database file space status for one instance, listing each file whose free share
        /// falls under FileSeuilPer_.
        /// </summary>
        private void ChargerStatutFileInstance(K_Instance i)
        {
            string message;
            string totalmessage = string.Empty;
            string imageInit;
            int ordre;

            decimal sizeFileKo;
            decimal spaceUsedKo;
            decimal pourcentage;

            long freeKo;
            long sizeKo;

            bool isActif = fileActif;
            int FileSeuilPer_ = FileSeuilPer;

            if (ListDowntime.Contains(i.Id))
            {
                imageInit = _imgInactif;
                message = "Downtimed";
                ordre = 3;
                AfficherStatut(i.Id, "statutFile", "messageFile", "ordreFile", imageInit, message, ordre, "", "MAJFile", "NBFile");
                return;
            }
            AfficherLoader(i.Id, "statutFile");
            foreach (ConfigSpecInstance spec in _listeConfigSpecInstance)
            {
                if (spec.instance == i.Id)
                {
                    isActif = spec.fileActif;
                    if (spec.FileSeuilPerSpec != -1)
                    {
                        FileSeuilPer_ = spec.FileSeuilPerSpec;
                    }
                }
            }

            if (isActif)
            {

                DataTable dt = i.GetFile(out message);
                int nbInit = 0;
                foreach (DataRow dr in dt.Rows)
                {

                    // The label combines file type and logical name, and it also keys the history
                    // entries below.
                    string type = dr["filetype"].ToString() + " : " + dr["logicalfile"].ToString();
                    sizeFileKo = decimal.Parse(dr["filesize"].ToString());
                    spaceUsedKo = decimal.Parse(dr["spaceused"].ToString());
                    // Used space is capped at the file size so the free space is never negative.
                    if (spaceUsedKo > sizeFileKo)
                        spaceUsedKo = sizeFileKo;
                    decimal freeKo1 = sizeFileKo - spaceUsedKo;
                     // Free percentage is (size - used) / size * 100, e.g. size 1000 and used 950
                     // give free 50 and 5 percent.
                     pourcentage = freeKo1 / sizeFileKo * 100;
                    // Free and total sizes are rounded to whole numbers and converted to long
                    // through their string form for the history entries.
                    freeKo = long.Parse(Math.Round(freeKo1, 0).ToString());
                    sizeKo = long.Parse(Math.Round(sizeFileKo, 0).ToString());
                    try
                    {
                        if (isHistoriser)
                        {
                            // Free and total space are stored as two "F" series per file, told
                            // apart by their "FREE Space" and "TOTAL Space" label prefixes.
                            HistoriserInMemory(new K_Dashboard_SauvegardeHistorique("F", i.Id, DateTime.Now, "FREE Space " + type, freeKo));
                            HistoriserInMemory(new K_Dashboard_SauvegardeHistorique("F", i.Id, DateTime.Now, "TOTAL Space " + type, sizeKo));
                        }
                    }
                    catch (Exception ex)
                    {
                        ManageError(ex);
                    }
                    //Petit fichier de moins de 8Mo : on ignore
                    if (sizeKo > 8 && pourcentage < FileSeuilPer_)
                    {
                        // Only files flagged here are counted and listed; the listing shows
                        // unrounded free and total sizes after the rounded percentage.
                        nbInit++;
                        totalmessage = totalmessage + "- " + type + " : " + Math.Round(pourcentage, 0) + "% (" + freeKo1.ToString() + "/" + sizeFileKo.ToString() + ")" + Environment.NewLine;
                    }
                }
                if (message == "")
                {

                    if (nbInit == 0)
                    {
                        // When nothing was flagged, the text is replaced by a fixed all-clear
                        // message.
                        totalmessage = "All files have enough space";
                        imageInit = _imgOk;
                        ordre = 3;
                    }
                    else
                    {
                        imageInit = _imgKo2;
                        ordre = 2;
                    }
                }
                else
                {
                    imageInit = _imgKo;
                    ClignoterFenetre();
                    ordre = 1;
                    // A query error replaces the file list with the error text.
                    totalmessage = message;
                }
                AfficherStatut(i.Id, "statutFile", "messageFile", "ordreFile", imageInit, totalmessage, ordre, "", "MAJFile", "NBFile");
            }
            else
            {
                imageInit = _imgInactif;
                message = "This feature is disabled.";
                ordre = 3;
                AfficherStatut(i.Id, "statutFile", "messageFile", "ordreFile", imageInit, message, ordre, "", "MAJFile", "NBFile");
            }
        }

        /// <summary>
        /// Same tick pattern, guarded by isSSRSLoading and running ChargerStatutSSRS.
        /// </summary>
        private void dispatcherTimerSSRS_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isSSRSLoading)
            {
                tTime8 = new System.Threading.Thread(ChargerStatutSSRS);
                KankuruHelper.RegisterThread(tTime8, _contentId);
                tTime8.Start();
            }

            CommandManager.InvalidateRequerySuggested();
        }
        /// <summary>
        /// Refreshes the map of per-instance last-read times before checking instances, so every
        /// instance in the pass uses the same map.
        /// </summary>
        private void ChargerStatutSSRS()
        {
            isSSRSLoading = true;

            Dictionary<int,DateTime> dashboardSSRSDejaLu = ToolBox.GetDashboardSSRSDejaLu();
            // An empty result keeps the previous SSRSDejaLue instead of wiping it.
            if (dashboardSSRSDejaLu.Count >0)
            {
                SSRSDejaLue = dashboardSSRSDejaLu;
            }
            foreach (K_Instance i in ListeDesInstances)
            {
                ChargerStatutSSRSInstance(i);
            }

            isSSRSLoading = false;
        }

        /// <summary>
        /// Shows SSRS log errors for one instance, merging rows from each SSRS database and
        /// splitting them into entries newer and older than the instance's last-read time.
        /// </summary>
        private void ChargerStatutSSRSInstance(K_Instance i)
        {
            string message = string.Empty;
            string imageInit;
            string msgFirstFive = string.Empty;
            int ordre;
            // DateTime.MinValue remains when the instance has no last-read entry, so every log row
            // then counts as new.
            DateTime ssrsLastRead = DateTime.MinValue;
            int SSRSFromDays_ = SSRSFromDays;
            int SSRSFromHeure_ = SSRSFromHeure;
            int SSRSFromMinute_ = SSRSFromMinute;
            bool isActif = ssrsActif;
            if (ListDowntime.Contains(i.Id))
            {
                imageInit = _imgInactif;
                message = "Downtimed";
                ordre = 3;
                AfficherStatut(i.Id, "statutSSRS", "messageSSRS", "ordreSSRS", imageInit, message, ordre, "", "MAJSSRS", "NBSSRS", "MAJSSRSContext", "messageSSRSLu", "");
                return;
            }

            AfficherLoader(i.Id, "statutSSRS");

            foreach (ConfigSpecInstance spec in _listeConfigSpecInstance)
            {
                if (spec.instance == i.Id)
                {
                    isActif = spec.ssrsActif;
                    if(spec.SSRSFromDaysSpec != -1)
                    {
                        SSRSFromDays_ = spec.SSRSFromDaysSpec;
                    }
                    if(spec.SSRSFromHeureSpec != -1)
                    {
                        SSRSFromHeure_ = spec.SSRSFromHeureSpec;
                    }
                    if(spec.SSRSFromMinuteSpec != -1)
                    {
                        SSRSFromMinute_ = spec.SSRSFromMinuteSpec;
                    }
                }
            }

            if (isActif)
            {
                Exception ex = null;
                // An exception from the database lookup becomes the message, which marks the
                // instance as failed below.
                List<string> test = i.GetSSRSDatabase(out ex);
                if (ex != null)
                {
                    message = ex.Message;
                }
                // dtNew gathers rows from all SSRS databases into one table, adding the database
                // name as a column.
                DataTable dtNew = new DataTable();
                dtNew.Columns.Add("DBName");
                dtNew.Columns.Add("LogDate");
                dtNew.Columns.Add("Texte");
                foreach (string bdd in test)
                {
                    K_SSRSDb db = new K_SSRSDb(i, bdd);

                    // The look-back window is built from days, hours and minutes, e.g. 1, 2 and 30
                    // give a 1 day 2 hour 30 minute span.
                    DataTable dt = db.GetSsrsDashboardLog(new TimeSpan(SSRSFromDays_, SSRSFromHeure_, SSRSFromMinute_, 0), out message);
                    foreach (DataRow dr in dt.Rows)
                    {
                        DataRow drNew = dtNew.NewRow();
                        drNew["DBName"] = bdd;
                        drNew["LogDate"] = dr["LogDate"].ToString();
                        drNew["Texte"] = dr["Texte"].ToString();
                        dtNew.Rows.Add(drNew);
                    }

                }
                int nbinit = 0;
                if (SSRSDejaLue.ContainsKey(i.Id))
                {
                    SSRSDejaLue.TryGetValue(i.Id, out ssrsLastRead);
                }
                TimeSpan decallage = new TimeSpan();
                // The server offset is requested only when at least one SSRS database exists and
                // no error has been recorded.
                if (test.Any() && string.IsNullOrEmpty(message))
                {
                    decallage = i.GetDecallage(out message);
                    if (string.IsNullOrEmpty(message))
                    {
                        // Offsets within one minute either way are ignored; a larger offset shifts
                        // the last-read time so it can be compared with server-side log dates.
                        if (decallage.TotalMinutes > 1 || decallage.TotalMinutes < -1)
                        {

                            try
                            {
                                // Add throws when the result falls outside the DateTime range,
                                // e.g. MinValue shifted backwards; the exception is swallowed and
                                // the time stays unshifted.
                                ssrsLastRead = ssrsLastRead.Add(decallage);

                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }



                // nbInit is the total row count shown as "Error Count", while nbinit counts only
                // rows newer than the last read.
                int nbInit = dtNew.Rows.Count;
                System.Text.StringBuilder msgOld = new System.Text.StringBuilder();
                System.Text.StringBuilder msgNew = new System.Text.StringBuilder();
                foreach (DataRow dr in dtNew.Rows)
                {
                    // Only the first 20 rows are listed; the 21st adds "..." to both lists and
                    // ends the loop, so rows after it are also left out of nbinit.
                    if (dtNew.Rows.IndexOf(dr) < 20)
                    {
                        // Rows with a LogDate later than the last-read time go to the new list and
                        // the rest to the old list; DateTime.Parse throws on a date it cannot
                        // read.
                        if (ssrsLastRead < DateTime.Parse(dr["LogDate"].ToString()))
                        {
                            msgNew.AppendLine("- " + dr["LogDate"].ToString() + " : " + dr["DBName"].ToString() + " - " + dr["texte"].ToString() + System.Environment.NewLine);
                        }
                        else
                        {
                            msgOld.AppendLine("- " + dr["LogDate"].ToString() + " : " + dr["DBName"].ToString() + " - " + dr["texte"].ToString() + System.Environment.NewLine);
                        }
                    }
                    else
                    {
                        msgNew.AppendLine("...");
                        msgOld.AppendLine("...");
                        break;
                    }


                    if (ssrsLastRead < DateTime.Parse(dr["LogDate"].ToString()))
                    {
                        nbinit++;
                    }
                }
                if (message == "")
                {
                    if (test.Count > 0)
                    {
                        // Rows with none newer than the last read keep the OK image but still rank
                        // 2, and only unread rows flash the window.
                        if (nbInit == 0)
                        {
                            imageInit = _imgOk;
                            message = "No error";
                            ordre = 3;
                        }
                        else
                        {
                            if (nbinit > 0)
                            {
                                imageInit = _imgKo2;
                                ClignoterFenetre();
                            }
                            else
                            {
                                imageInit = _imgOk;
                            }
                            message = msgNew.ToString();
                            // The already-read rows go into msgFirstFive, which AfficherStatut
                            // receives as its last argument, while the unread rows become the main
                            // message.
                            msgFirstFive = msgOld.ToString();
                            ordre = 2;
                        }
                    }
                    else
                    {
                        // An instance with no SSRS database gets an inactive status with a hint
                        // instead of an OK or error.
                        imageInit = _imgInactif;
                        message = "No SSRS Database. Right-Click on your instance and select 'Activate SSRS Monitoring'.";
                        ordre = 3;
                    }
                }
                else
                {
                    imageInit = _imgKo;
                    ClignoterFenetre();
                    ordre = 1;
                }
                AfficherStatut(i.Id, "statutSSRS", "messageSSRS", "ordreSSRS", imageInit, message, ordre, "Error Count : " + nbInit.ToString(), "MAJSSRS", "NBSSRS", "MAJSSRSContext", "messageSSRSLu", msgFirstFive);
            }
            else
            {
                imageInit = _imgInactif;
                message = "This feature is disabled.";
                ordre = 3;
                AfficherStatut(i.Id, "statutSSRS", "messageSSRS", "ordreSSRS", imageInit, message, ordre, "", "MAJSSRS", "NBSSRS", "MAJSSRSContext", "messageSSRSLu", "");
            }
        }

        /// <summary>
        /// Same tick pattern, guarded by isbackupLoading and running ChargerStatutBackup.
        /// </summary>
        private void dispatcherTimerBackup_Tick(object sender, EventArgs e)
        {
            if (!KankuruHelper.SheetStillOpen(_contentId))
            {
                StoperTimer();
                return;
            }

            if (!isbackupLoading)
            {
                tTime9 = new System.Threading.Thread(ChargerStatutBackup);
                KankuruHelper.RegisterThread(tTime9, _contentId);
                tTime9.Start();
            }

            CommandManager.InvalidateRequerySuggested();
        }
        /// <summary>
        /// Sequential pass over all instances; isbackupLoading blocks overlapping passes.
        /// </summary>
        private void ChargerStatutBackup()
        {
            isbackupLoading = true;

            foreach (K_Instance i in ListeDesInstances)
            {
                ChargerStatutBackupInstance(i);
            }

            isbackupLoading = false;
        }

        /// <summary>
        /// Shows backup status for one instance, where each row GetBackup returns is listed and
        /// counted as a problem.
        /// </summary>
        private void ChargerStatutBackupInstance(K_Instance i)
        {
            string message = string.Empty;
            string imageInit;
            int ordre;
            int BackupFromJour_ = BackupFromJour;
            int BackupFromHeure_ = BackupFromHeure;
            int BackupFromMinute_ = BackupFromMinute;
            int BackupIsSystemDB_ = BackupIsSystemDB;
            bool isActif = backupActif;

            if (ListDowntime.Contains(i.Id))
            {
                imageInit = _imgInactif;
                message = "Downtimed";
                ordre = 3;
                AfficherStatut(i.Id, "statutBackup", "messageBackup", "ordreBackup", imageInit, message, ordre, "", "MAJBackup", "NBBackup");
                return;
            }
            AfficherLoader(i.Id, "statutBackup");

            foreach (ConfigSpecInstance spec in _listeConfigSpecInstance)
            {
                if (spec.instance == i.Id)
                {
                    isActif = spec.backupActif;
                    if (spec.BackupFromJourSpec != -1)
                    {
                        BackupFromJour_ = spec.BackupFromJourSpec;
                    }
                    if (spec.BackupFromHeureSpec != -1)
                    {
                        BackupFromHeure_ = spec.BackupFromHeureSpec;
                    }
                    if (spec.BackupFromMinuteSpec != -1)
                    {
                        BackupFromMinute_ = spec.BackupFromMinuteSpec;
                    }
                    if (spec.BackupIsSystemDBSpec != -1)
                    {
                        BackupIsSystemDB_ = spec.BackupIsSystemDBSpec;
                    }
                }
            }


            if (isActif)
            {
                // The look-back is passed as negated days, hours and minutes; the system-database
                // setting is turned into a bool by text replacement, so 1 becomes "True" and 0
                // becomes "False" for bool.Parse.
                DataTable dt = i.GetBackup(out message, -1 * BackupFromJour_, -1 * BackupFromHeure_, -1 * BackupFromMinute_, bool.Parse(BackupIsSystemDB_.ToString().Replace("1", "True").Replace("0", "False")));
                int nbInit = 0;
                string totalmessage = string.Empty;
                foreach (DataRow dr in dt.Rows)
                {
                    string libelle = dr[0].ToString();
                    string tempsecoule = dr[1].ToString();
                    // An empty elapsed-time value is shown as "never".
                    if (string.IsNullOrEmpty(tempsecoule))
                    {
                        tempsecoule = "never";
                    }


                    totalmessage = totalmessage + libelle + " : " + tempsecoule + Environment.NewLine;
                    nbInit++;
                }
                if (message == "")
                {
                    // No rows means every database passed, and the text is replaced by a fixed
                    // message.
                    if (nbInit == 0)
                    {
                        imageInit = _imgOk;
                        ordre = 3;
                        totalmessage = "All DB are saved";
                    }
                    else
                    {
                        imageInit = _imgKo2;

                        ordre = 2;
                    }
                }
                else
                {
                    imageInit = _imgKo;
                    ClignoterFenetre();

                    ordre = 1;
                    // A query error replaces the listing with the error text.
                    totalmessage = message;
                }
                AfficherStatut(i.Id, "statutBackup", "messageBackup", "ordreBackup", imageInit, totalmessage, ordre, "", "MAJBackup", "NBBackup");
            }
            else
            {
                imageInit = _imgInactif;
                message = "This feature is disabled.";
                ordre = 3;
                AfficherStatut(i.Id, "statutBackup", "messageBackup", "ordreBackup", imageInit, message, ordre, "", "MAJBackup", "NBBackup");
            }
        }

        /// <summary>
        /// Action si on clique sur le bouton go
        /// </summary>
        private void BuGo_Click(object sender, RoutedEventArgs e)
        {
            GoGoGo();
        }

        /// <summary>
        /// Lancer le Dashboard
        /// </summary>
        private void GoGoGo()
        {
            // The tooltip text serves as the run state: "Run" means stopped, so a click starts the
            // timers and shows the pause icon; any other tooltip stops them and restores the play
            // icon and "Run".
            if (BuGo.ToolTip.ToString() == "Run")
            {
                LancerTimer();
                System.Drawing.Bitmap pause = (Properties.Resources.pause);
                var img = new Image();
                img.Source = KankuruHelper.loadBitmap(pause);
                BuGo.Content=img;
                BuGo.ToolTip = "Pause";
            }
            else
            {
                StoperTimer();
                System.Drawing.Bitmap go = (Properties.Resources.lecture);

                var img = new Image();
                img.Source = KankuruHelper.loadBitmap(go);
                BuGo.Content = img;
                BuGo.ToolTip = "Run";
            }
        }

        /// <summary>
        /// Flushes queued history readings to storage, then prunes the C, D, F and P history using
        /// each type's retention setting; the flag turns away a second flush that starts while one
        /// is running.
        /// </summary>
        private void SauvegarderHistorique()
        {
            if (_isSauvegardeHistoriqueEnCours)
            {
                return;
            }
            _isSauvegardeHistoriqueEnCours = true;
            List<K_Dashboard_SauvegardeHistorique> ListeATraiter = new List<K_Dashboard_SauvegardeHistorique>();
            try
            {
                // The queue is copied and cleared under the same lock HistoriserInMemory uses, so
                // readings added during the slow saves below wait for the next flush instead of
                // being lost or blocked.
                lock (_listeAHistoriser)
                {
                    foreach (K_Dashboard_SauvegardeHistorique k in _listeAHistoriser)
                    {
                        ListeATraiter.Add(k);
                    }
                    _listeAHistoriser.Clear();
                }
            }
            catch (Exception ex)
            {
                ManageError(ex);
            }

            foreach (K_Dashboard_SauvegardeHistorique k in ListeATraiter)
            {
                try
                {
                    // Each save is wrapped separately so one failing record does not stop the
                    // rest.
                    k.EssayerEnregistrer();
                }
                catch (Exception ex)
                {
                    ManageError(ex);
                }
            }

            string messageOut = string.Empty;
            // The prune covers the four types the checks queue; lock, SSRS and backup results are
            // never historised.
            messageOut = K_Dashboard_History.DeleteHistory("C", daysHistoryCpu);
            messageOut = messageOut + K_Dashboard_History.DeleteHistory("D", daysHistoryDisk);
            messageOut = messageOut + K_Dashboard_History.DeleteHistory("F", daysHistoryFile);
            messageOut = messageOut + K_Dashboard_History.DeleteHistory("P", daysHistoryPle);


            _isSauvegardeHistoriqueEnCours = false;
        }



        /// <summary>
        /// Queues one reading unless a similar one is already queued; callers run on several check
        /// threads, hence the lock.
        /// </summary>
        private void HistoriserInMemory(K_Dashboard_SauvegardeHistorique kds)
        {
            lock (_listeAHistoriser)
            {
                // A reading is dropped when one with the same instance, type and label is queued
                // with a time no more than 20 minutes earlier, e.g. a queued entry 12 minutes old
                // blocks it and one 25 minutes old does not.
                if (!_listeAHistoriser.Any(a => a.InstanceId == kds.InstanceId && a.TypeSauvegarde == kds.TypeSauvegarde && a.Libelle == kds.Libelle && a.Horodatage >= kds.Horodatage.AddMinutes(-20)))
                {
                    _listeAHistoriser.Add(kds);
                }
            }

        }
        /// <summary>
        /// Starts a flush on a new registered thread every tick; overlap is handled inside
        /// SauvegarderHistorique by its in-progress flag.
        /// </summary>
        private void dispatcherTimerHistoriser_Tick(object sender, EventArgs e)
        {
            tTimeHistoriser = new System.Threading.Thread(SauvegarderHistorique);
            KankuruHelper.RegisterThread(tTimeHistoriser, _contentId);
            tTimeHistoriser.Start();
        }

        /// <summary>
        /// Starts a downtime refresh on a new registered thread; UpdateDowntimeList turns away
        /// overlapping runs itself.
        /// </summary>
        private void dispatcherTimerDowntime_Tick(object sender, EventArgs e)
        {
            tTimeDowntime = new System.Threading.Thread(UpdateDowntimeList);
            KankuruHelper.RegisterThread(tTimeDowntime, _contentId);
            tTimeDowntime.Start();
        }

        /// <summary>
        /// Relit les instances en arrêt prévu maintenant ; si le repository ne répond pas, la liste
        /// précédente est gardée
        /// </summary>
        private void UpdateDowntimeList()
        {
            if (isUpdateDowntimeInProgress)
            {
                return;
            }
            isUpdateDowntimeInProgress = true;
            Exception ex;
            List<int> liste = K_Dashboard_Downtime.GetActiveDowntimeInstances(out ex);
            if (ex == null)
            {
                // The list is replaced as a whole rather than changed in place, so check threads
                // reading ListDowntime see either the old or the new list.
                ListDowntime = liste;
            }
            else
            {
                ManageError(ex);
            }
            isUpdateDowntimeInProgress = false;
        }
    }
}
