/*
 * Handles the Dashboard's options dialog, its per-instance context menus and its row-zoom buttons.
 * Saving the options runs in fixed steps: check every text box, copy the boxes and check boxes
 * into the control's fields, write each value to the configuration store under its dashboardEnum
 * key, refresh images and columns, restart the timer only while it is running, then close the
 * modal. The "mark as read" menus store a date per instance in a dictionary, save it through
 * K_Instance, and set that instance's grid cell to the OK image. The zoom buttons change
 * dataGridConn.RowHeight and pick a matching font and tooltip size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using KankuruLL;
using NorriNix;
using NorriNix.controles;
using Microsoft.SqlServer.Management.Smo;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.Toolkit;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Dashboard.xaml
    /// </summary>
    public partial class Dashboard : UserControl
    {
        /// <summary>
        /// Saves the options dialog. Each text box must pass isNumeric before any field or stored
        /// value changes. The first box that fails makes the method return with nothing written and
        /// the modal still open, so a half-valid form never reaches the store.
        /// </summary>
        private void BuOkConfig_Click(object sender, RoutedEventArgs e)
        {

            if(!isNumeric(this.TxtStatusHeure.Text)) { return; }
            if (!isNumeric(this.TxtStatusMinute.Text)) { return; }
            if (!isNumeric(this.TxtStatusSeconde.Text)) { return; }

            if (!isNumeric(this.TxtLogErrorHeure.Text)) { return; }
            if (!isNumeric(this.TxtLogErrorMinute.Text)) { return; }
            if (!isNumeric(this.TxtLogErrorSeconde.Text)) { return; }
            if (!isNumeric(this.TxtLogErrorFromJours.Text)) { return; }
            if (!isNumeric(this.TxtLogErrorFromHeures.Text)) { return; }
            if (!isNumeric(this.TxtLogErrorFromMinute.Text)) { return; }
            if (!isNumeric(this.TxtLogErrorFromSeconde.Text)) { return; }

            if (!isNumeric(this.TxtJobHistoryHeure.Text)) { return; }
            if (!isNumeric(this.TxtJobHistoryMinute.Text)) { return; }
            if (!isNumeric(this.TxtJobHistorySeconde.Text)) { return; }

            if (!isNumeric(this.TxtLockStatusHeure.Text)) { return; }
            if (!isNumeric(this.TxtLockStatusMinute.Text)) { return; }
            if (!isNumeric(this.TxtLockStatusSeconde.Text)) { return; }
            if (!isNumeric(this.TxtSessionDuration.Text)) { return; }

            if (!isNumeric(this.TxtPLEHeure.Text)) { return; }
            if (!isNumeric(this.TxtPLEMinute.Text)) { return; }
            if (!isNumeric(this.TxtPLESeconde.Text)) { return; }
            if (!isNumeric(this.TxtPLESeuil.Text)) { return; }
            
            if (!isNumeric(this.TxtCPUHeure.Text)) { return; }
            if (!isNumeric(this.TxtCPUMinute.Text)) { return; }
            if (!isNumeric(this.TxtCPUSeconde.Text)) { return; }
            if (!isNumeric(this.TxtCPUSeuil.Text)) { return; }
            
            if (!isNumeric(this.TxtDiskHeure.Text)) { return; }
            if (!isNumeric(this.TxtDiskMinute.Text)) { return; }
            if (!isNumeric(this.TxtDiskSeconde.Text)) { return; }
            if (!isNumeric(this.TxtDiskSeuil.Text)) { return; }
            if (!isNumeric(this.TxtDiskSeuilPer.Text)) { return; }

            if (!isNumeric(this.TxtFileHeure.Text)) { return; }
            if (!isNumeric(this.TxtFileMinute.Text)) { return; }
            if (!isNumeric(this.TxtFileSeconde.Text)) { return; }
            if (!isNumeric(this.TxtFileSeuilPer.Text)) { return; }

            if (!isNumeric(this.TxtSSRSHeure.Text)) { return; }
            if (!isNumeric(this.TxtSSRSMinute.Text)) { return; }
            if (!isNumeric(this.TxtSSRSSeconde.Text)) { return; }
            if (!isNumeric(this.TxtSSRSFromJours.Text)) { return; }
            if (!isNumeric(this.TxtSSRSFromHeures.Text)) { return; }
            if (!isNumeric(this.TxtSSRSFromMinute.Text)) { return; }

            if (!isNumeric(this.TxtBackupHeure.Text)) { return; }
            if (!isNumeric(this.TxtBackupMinute.Text)) { return; }
            if (!isNumeric(this.TxtBackupSeconde.Text)) { return; }
            if (!isNumeric(this.TxtBackupFromJours.Text)) { return; }
            if (!isNumeric(this.TxtBackupFromHeures.Text)) { return; }
            if (!isNumeric(this.TxtBackupFromMinute.Text)) { return; }

            if (!isNumeric(this.TxtDaysCpu.Text)) { return; }
            if (!isNumeric(this.TxtDaysDisk.Text)) { return; }
            if (!isNumeric(this.TxtDaysFiles.Text)) { return; }
            if (!isNumeric(this.TxtDaysPle.Text)) { return; }


            // The error label is hidden only after every check has passed, so a rejected form
            // leaves the label as it was.
            LblConfigErreur.Visibility = Visibility.Hidden;

            // IsChecked is a nullable bool, and .Value throws InvalidOperationException when it is
            // null. Each of these check boxes must therefore be checked or unchecked, never
            // indeterminate.
            statutActif = this.CheckStatutActif.IsChecked.Value;
            errorActif = this.CheckErrorActif.IsChecked.Value;
            jobActif = this.CheckJobActif.IsChecked.Value;
            lockActif = this.CheckLockActif.IsChecked.Value;
            pleActif = this.CheckPLEActif.IsChecked.Value;
            cpuActif = this.CheckCPUActif.IsChecked.Value;
            diskActif = this.CheckDiskActif.IsChecked.Value;
            fileActif = this.CheckFileActif.IsChecked.Value;
            ssrsActif = this.CheckSSRSActif.IsChecked.Value;
            backupActif = this.CheckBackupActif.IsChecked.Value;

            // The boolean result of TryParse is ignored. If the text does not parse as an Int32,
            // TryParse still writes 0 to the out field, so every field is overwritten either way.
            int.TryParse(TxtStatusHeure.Text, out statusHeure);
            int.TryParse(TxtStatusMinute.Text, out statusMinute);
            int.TryParse(TxtStatusSeconde.Text, out statusSeconde);

            int.TryParse(TxtLogErrorHeure.Text, out errorHeure);
            int.TryParse(TxtLogErrorMinute.Text, out errorMinute);
            int.TryParse(TxtLogErrorSeconde.Text, out errorSeconde);
            int.TryParse(TxtLogErrorFromJours.Text, out errorFromJour);
            int.TryParse(TxtLogErrorFromHeures.Text, out errorFromHeure);
            int.TryParse(TxtLogErrorFromMinute.Text, out errorFromMinute);
            int.TryParse(TxtLogErrorFromSeconde.Text, out errorFromSeconde);

            // The check box becomes an int flag, 1 or 0, because every setting goes to the
            // configuration store as an int.
            if (this.CheckInformationalMessage.IsChecked.Value) { errorIsInformationalMessage = 1; }
            else { errorIsInformationalMessage = 0; }

            if (this.CheckDatabaseMailLog.IsChecked.Value) { errorIsDatabaseMail = 1; }
            else { errorIsDatabaseMail = 0; }

            if (this.CheckWithReplication.IsChecked.Value) { errorWithReplication = 1; }
            else { errorWithReplication = 0; }

            if (this.CheckPleSmartThreshold.IsChecked.Value) { PleSmartThreshold = 1; }
            else { PleSmartThreshold = 0; }

            int.TryParse(TxtJobHistoryHeure.Text, out jobHeure);
            int.TryParse(TxtJobHistoryMinute.Text, out jobMinute);
            int.TryParse(TxtJobHistorySeconde.Text, out jobSeconde);

            int.TryParse(TxtLockStatusHeure.Text, out lockHeure);
            int.TryParse(TxtLockStatusMinute.Text, out lockMinute);
            int.TryParse(TxtLockStatusSeconde.Text, out lockSeconde);
            int.TryParse(TxtSessionDuration.Text, out sessionDuration);

            int.TryParse(TxtPLEHeure.Text, out PLEHeure);
            int.TryParse(TxtPLEMinute.Text, out PLEMinute);
            int.TryParse(TxtPLESeconde.Text, out PLESeconde);
            int.TryParse(TxtPLESeuil.Text, out PLESeuil);

            int.TryParse(TxtCPUHeure.Text, out CPUHeure);
            int.TryParse(TxtCPUMinute.Text, out CPUMinute);
            int.TryParse(TxtCPUSeconde.Text, out CPUSeconde);
            int.TryParse(TxtCPUSeuil.Text, out CPUSeuil);
           
            int.TryParse(TxtDiskHeure.Text, out DiskHeure);
            int.TryParse(TxtDiskMinute.Text, out DiskMinute);
            int.TryParse(TxtDiskSeconde.Text, out DiskSeconde);
            int.TryParse(TxtDiskSeuil.Text, out DiskSeuil);
            int.TryParse(TxtDiskSeuilPer.Text, out DiskSeuilPer);

            int.TryParse(TxtFileHeure.Text, out FileHeure);
            int.TryParse(TxtFileMinute.Text, out FileMinute);
            int.TryParse(TxtFileSeconde.Text, out FileSeconde);
            int.TryParse(TxtFileSeuilPer.Text, out FileSeuilPer);

            int.TryParse(TxtSSRSHeure.Text, out SSRSHeure);
            int.TryParse(TxtSSRSMinute.Text, out SSRSMinute);
            int.TryParse(TxtSSRSSeconde.Text, out SSRSSeconde);
            int.TryParse(TxtSSRSFromJours.Text, out SSRSFromDays);
            int.TryParse(TxtSSRSFromHeures.Text, out SSRSFromHeure);
            int.TryParse(TxtSSRSFromMinute.Text, out SSRSFromMinute);

            int.TryParse(TxtBackupHeure.Text, out BackupHeure);
            int.TryParse(TxtBackupMinute.Text, out BackupMinute);
            int.TryParse(TxtBackupSeconde.Text, out BackupSeconde);
            int.TryParse(TxtBackupFromJours.Text, out BackupFromJour);
            int.TryParse(TxtBackupFromHeures.Text, out BackupFromHeure);
            int.TryParse(TxtBackupFromMinute.Text, out BackupFromMinute);

            if (this.CheckBackupSystem.IsChecked.Value) { BackupIsSystemDB = 1; }
            else { BackupIsSystemDB = 0; }

            // The first checked radio button sets the badge style: RadioPastilleOrigine gives 1,
            // RadioPastilleSigna gives 2, and any other choice gives 0.
            if (this.RadioPastilleOrigine.IsChecked.Value) { pastilleLook = 1; }
            else if (this.RadioPastilleSigna.IsChecked.Value) { pastilleLook = 2; }
            else { pastilleLook = 0; }

            int.TryParse(TxtDaysCpu.Text, out daysHistoryCpu);
            int.TryParse(TxtDaysDisk.Text, out daysHistoryDisk);
            int.TryParse(TxtDaysFiles.Text, out daysHistoryFile);
            int.TryParse(TxtDaysPle.Text, out daysHistoryPle);


            // The store takes ints, so each bool is turned into text, the text is mapped to a
            // digit and then parsed. For example, true gives "True", then "1", then 1. Each
            // setting is written by its own call, keyed by the dashboardEnum member cast to int.
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.StatutActif, int.Parse(statutActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorActif, int.Parse(errorActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.JobActif, int.Parse(jobActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.LockActif, int.Parse(lockActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PleActif, int.Parse(pleActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.CpuActif, int.Parse(cpuActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.DiskActif, int.Parse(diskActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SSRSActif, int.Parse(ssrsActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupActif, int.Parse(backupActif.ToString().Replace("True", "1").Replace("False", "0")));
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.FileActif, int.Parse(fileActif.ToString().Replace("True", "1").Replace("False", "0")));

            // Interval parts (hour, minute, second) are stored as three separate keys for each
            // monitor. The same pattern repeats for the log-error, job, lock, PLE, CPU, disk,
            // SSRS, backup and file groups.
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.StatutHeure, statusHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.StatutMinute, statusMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.StatutSeconde, statusSeconde);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorHeure, errorHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorMinute, errorMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorSeconde, errorSeconde);
            // The "From" days, hours, minutes and seconds are stored as separate keys beside the
            // interval.
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorFromJours, errorFromJour);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorFromHeures, errorFromHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorFromMinutes, errorFromMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorFromSeconds, errorFromSeconde);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorInformational, errorIsInformationalMessage);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorDatabaseMail, errorIsDatabaseMail);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.ErrorReplication, errorWithReplication);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.JobHeure, jobHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.JobMinute, jobMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.JobSeconde, jobSeconde);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.LockHeure, lockHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.LockMinute, lockMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.LockSeconde, lockSeconde);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SessionDuration, sessionDuration);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PLEHeure, PLEHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PLEMinute, PLEMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PLESeconde, PLESeconde);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PLESeuil, PLESeuil);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PLESmart, PleSmartThreshold);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.CPUHeure, CPUHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.CPUMinute, CPUMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.CPUSeconde, CPUSeconde);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.CPUSeuil, CPUSeuil);
            
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.DiskHeure, DiskHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.DiskMinute, DiskMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.DiskSeconde, DiskSeconde);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.DiskSeuil, DiskSeuil);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.DiskSeuilPer, DiskSeuilPer);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SSRSHeure, SSRSHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SSRSMinute, SSRSMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SSRSSeconde, SSRSSeconde);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SSRSFromDays, SSRSFromDays);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SSRSFromHeure, SSRSFromHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.SSRSFromMinute, SSRSFromMinute);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupHeure, BackupHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupMinute, BackupMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupSeconde, BackupSeconde);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupFromJour, BackupFromJour);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupFromHeure, BackupFromHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupFromMinute, BackupFromMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.BackupIsSystemDB, BackupIsSystemDB);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PastilleLook, pastilleLook);

            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.FileHeure, FileHeure);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.FileMinute, FileMinute);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.FileSeconde, FileSeconde);
            // The percentage from TxtFileSeuilPer is stored under the FileSeuil key, because the
            // file group has no key of its own for a percentage.
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.FileSeuil, FileSeuilPer);

            // History lengths in days for the CPU, disk, file and PLE data are stored last, after
            // the display and interval settings.
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.CpuHistoryDays, daysHistoryCpu);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.DiskHistoryDays, daysHistoryDisk);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.FilesHistoryDays, daysHistoryFile);
            K_Configuration.SauvegarderConfigurationDashboard((int)K_Configuration.dashboardEnum.PleHistoryDays, daysHistoryPle);



            // These two run only after the fields and the store hold the new values, so they see
            // the updated settings.
            ChoixImages();
            ChoixColonne();

            // Only when the go button's tooltip reads "Pause" is the timer stopped and relaunched.
            // Otherwise the new values are saved and the timer is left as it is.
            if (BuGo.ToolTip.ToString() == "Pause")
            {
                StoperTimer();
                LancerTimer();
            }

            // The modal closes only on this path. Every validation failure returns earlier and
            // leaves it open.
            modalPopup.HideModalContent();
        }

        /// <summary>
        /// Marks the error log of one instance as read. The menu item's CommandParameter carries
        /// the instance id and its Tag carries the read date. The date goes into ErrorDejaLue, is
        /// saved to the "statutErrorLog" column, is shown in the grid, and then the instance's
        /// error status is reloaded.
        /// </summary>
        private void MenuErrorLog_Click(object sender, RoutedEventArgs e)
        {
            MenuItem itemSelect = e.OriginalSource as MenuItem;
            

            int _idInstance = 0;
            // When the parameter does not parse, TryParse leaves 0, and id 0 is treated as "no
            // instance", so the handler returns.
            int.TryParse(itemSelect.CommandParameter.ToString(), out _idInstance);
            if (_idInstance == 0) { return; }

            DateTime _dateLu = DateTime.MinValue;
            // TryParse sets DateTime.MinValue when the tag does not parse. The MinValue check
            // below catches that case and stops the handler before anything is stored.
            DateTime.TryParse(itemSelect.Tag.ToString(), out _dateLu);
            if(_dateLu == DateTime.MinValue) { return; }

            // Remove then Add replaces any earlier date for this instance. Dictionary.Add alone
            // would throw ArgumentException on a duplicate key.
            if (this.ErrorDejaLue.ContainsKey(_idInstance))
            {
                this.ErrorDejaLue.Remove(_idInstance);
            }
            this.ErrorDejaLue.Add(_idInstance, _dateLu);

            // The date is saved before the grid is repainted. Any save error is shown in a dialog
            // and is not thrown here, so the grid cell is updated even when the save failed.
            SauvegarderDejaLu(_idInstance, "statutErrorLog", _dateLu);
            AfficherDejaLu(_idInstance, "statutErrorLog");

            K_Instance instanceCourante = new K_Instance(_idInstance);
            ChargerStatutErrorInstance(instanceCourante);
        }

        /// <summary>
        /// Same flow as the error-log handler, but it uses JobDejaLue and the "statutJobError"
        /// column, then reloads the instance's job history.
        /// </summary>
        private void MenuJobError_Click(object sender, RoutedEventArgs e)
        {
            MenuItem itemSelect = e.OriginalSource as MenuItem;

            int _idInstance = 0;
            int.TryParse(itemSelect.CommandParameter.ToString(), out _idInstance);
            if (_idInstance == 0) { return; }

            DateTime _dateLu = DateTime.MinValue;
            DateTime.TryParse(itemSelect.Tag.ToString(), out _dateLu);
            if (_dateLu == DateTime.MinValue) { return; }

            if (this.JobDejaLue.ContainsKey(_idInstance))
            {
                this.JobDejaLue.Remove(_idInstance);
            }
            this.JobDejaLue.Add(_idInstance, _dateLu);

            SauvegarderDejaLu(_idInstance, "statutJobError", _dateLu);
            AfficherDejaLu(_idInstance, "statutJobError");

            K_Instance instanceCourante = new K_Instance(_idInstance);
            ChargerJobHistoryInstance(instanceCourante);

        }

        /// <summary>
        /// Same flow for SSRS. The date is saved under the "statutSSRSError" column, but the grid
        /// column that gets repainted is "statutSSRS". These two names differ, and both must be
        /// kept in step if either changes.
        /// </summary>
        private void MenuSSRSRead_Click(object sender, RoutedEventArgs e)
        {
            MenuItem itemSelect = e.OriginalSource as MenuItem;

            int _idInstance = 0;
            int.TryParse(itemSelect.CommandParameter.ToString(), out _idInstance);
            if (_idInstance == 0) { return; }

            DateTime _dateLu = DateTime.MinValue;
            DateTime.TryParse(itemSelect.Tag.ToString(), out _dateLu);
            if (_dateLu == DateTime.MinValue) { return; }

            if (this.SSRSDejaLue.ContainsKey(_idInstance))
            {
                this.SSRSDejaLue.Remove(_idInstance);
            }
            this.SSRSDejaLue.Add(_idInstance, _dateLu);

            SauvegarderDejaLu(_idInstance, "statutSSRSError", _dateLu);
            AfficherDejaLu(_idInstance, "statutSSRS");

            K_Instance instanceCourante = new K_Instance(_idInstance);
            ChargerStatutSSRSInstance(instanceCourante);
        }

        /// <summary>
        /// Builds a K_Instance for the id and asks it to save the read date in the named column.
        /// Errors come back as a non-empty out string rather than an exception. Any such message is
        /// wrapped in a new Exception and shown in a modal ExceptionBox, and the method then
        /// returns normally to its caller.
        /// </summary>
        private void SauvegarderDejaLu(int idInstance,string colonne, DateTime _dateLu)
        {
            K_Instance instance = new K_Instance(idInstance);
            string sErreur = string.Empty;
            instance.Dashboard_SauvegarderDejaLu(colonne, _dateLu, out sErreur);
            if (!string.IsNullOrEmpty(sErreur))
            {
                ExceptionBox win = new ExceptionBox(new Exception(sErreur), true);
                win.ShowDialog();
            }
        }

        /// <summary>
        /// Finds the grid row whose first column, read as text, equals the instance id, and sets
        /// the named column of that row to the OK image. Items that are not DataRowView, such as a
        /// new-item placeholder, are skipped.
        /// </summary>
        private void AfficherDejaLu( int idInstance, string colonne)
        {
            try
            {
                foreach (Object row in dataGridConn.Items)
                {
                    if (row is DataRowView)
                    {
                        DataRowView drv = (DataRowView)row;
                        // The ids are compared as strings, so for example 12 matches a cell whose
                        // text is "12".
                        if (drv[0] != null && drv[0].ToString() == idInstance.ToString())
                        {
                            // The cell assignment is queued on the dispatcher and runs after this
                            // loop ends. drv is declared inside the loop, so each queued action
                            // keeps its own row.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                            drv[colonne] = _imgOk;
                            }));
                        }
                    }
                }

                // Blocks the calling thread for 10 ms after the cell updates have been queued.
                System.Threading.Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                // Any exception while walking the items goes to ManageError instead of reaching
                // the menu handler.
                ManageError(ex);
            }
        }

        /// <summary>
        /// Flashes the main window to draw attention when it is not the foreground window. The
        /// check runs later on the dispatcher. Errors both inside the queued work and while queuing
        /// it are swallowed, so a failed flash never disturbs the caller.
        /// </summary>
        private void ClignoterFenetre()
        {
            try
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        // The Win32 foreground-window handle is compared with the main window's
                        // handle from WindowInteropHelper. If they are equal, the user is already
                        // looking at the window and nothing is done.
                        IntPtr activeWindow = GetForegroundWindow();
                        var _fenetre = MyContext.GetMainWindow();
                        WindowInteropHelper mainWindow = new WindowInteropHelper(_fenetre);

                        if (activeWindow != mainWindow.Handle)
                        {
                            // FlashWindow with true inverts the window's caption and taskbar state
                            // once.
                            FlashWindow(mainWindow.Handle, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Grows every row by 2 pixels only while the result stays below 60. For example, 56
        /// becomes 58, but at 58 the step to 60 is refused. The new height is copied to
        /// _hauteurLigne so that rows already created follow it.
        /// </summary>
        private void BuPlus_Click(object sender, RoutedEventArgs e)
        {
            if(dataGridConn.RowHeight + 2 < 60)
            {
                dataGridConn.RowHeight += 2;

                _hauteurLigne = dataGridConn.RowHeight;

                ResizeLigneCollapse();

                ResizeTexte();
            }
        }

        /// <summary>
        /// Shrinks rows by 2 pixels only while the result stays above 11. For example, 14 becomes
        /// 12, but at 12 the step to 10 is refused.
        /// </summary>
        private void BuMoins_Click(object sender, RoutedEventArgs e)
        {
            if (dataGridConn.RowHeight - 2 > 11)
            {
                dataGridConn.RowHeight -= 2;
                _hauteurLigne = dataGridConn.RowHeight;

                ResizeLigneCollapse();

                ResizeTexte();           
            }
        }

        /// <summary>
        /// Applies _hauteurLigne to each row that has already been created, walking by index.
        /// ContainerFromIndex returns null for rows that have no container, and those are skipped.
        /// A row whose height equals _hauteurLigneMini keeps it, so collapsed rows stay collapsed
        /// after a zoom.
        /// </summary>
        private void ResizeLigneCollapse()
        {
            int i = 0;
            foreach (var item in dataGridConn.Items)
            {
                DataGridRow dgr = this.dataGridConn.ItemContainerGenerator.ContainerFromIndex(i) as DataGridRow;

                if (dgr != null && dgr.Height != _hauteurLigneMini)
                {
                    dgr.Height = _hauteurLigne;
                }
                i++;
            }
        }

        /// <summary>
        /// Maps the row height to a font size and a tooltip size. The bands do not overlap, so
        /// exactly one applies. For example, a height of 42 falls in 40–47 and gives font and
        /// tooltip size 17, bold, with a tooltip width of 750.
        /// </summary>
        private void ResizeTexte()
        {

            if (dataGridConn.RowHeight >= 54)
            {
                tooltipSize = 20;
                tooltipMaxWidth = 900;
                dataGridConn.FontSize = 20;
                dataGridConn.FontWeight = FontWeights.Bold;
            }

            if (dataGridConn.RowHeight >= 48 && dataGridConn.RowHeight < 54)
            {
                tooltipSize = 18;
                tooltipMaxWidth = 800;
                dataGridConn.FontSize = 18;
                dataGridConn.FontWeight = FontWeights.Bold;
            }

            if (dataGridConn.RowHeight >= 40 && dataGridConn.RowHeight < 48)
            {
                tooltipSize = 17;
                tooltipMaxWidth = 750;
                dataGridConn.FontSize = 17;
                dataGridConn.FontWeight = FontWeights.Bold;
            }

            if (dataGridConn.RowHeight >= 32 && dataGridConn.RowHeight < 40)
            {
                tooltipSize = 15;
                tooltipMaxWidth = 700;
                dataGridConn.FontSize = 15;
                dataGridConn.FontWeight = FontWeights.Bold;
            }

            if (dataGridConn.RowHeight >= 24 && dataGridConn.RowHeight < 32)
            {
                tooltipSize = 13;
                tooltipMaxWidth = 650;
                dataGridConn.FontSize = 13;
                dataGridConn.FontWeight = FontWeights.Bold;
            }

            if (dataGridConn.RowHeight >= 18 && dataGridConn.RowHeight < 24)
            {
                tooltipSize = 11;
                tooltipMaxWidth = 650;
                dataGridConn.FontSize = 11;
                dataGridConn.FontWeight = FontWeights.Bold;
            }

            // Below 18 pixels the font drops to 9 and the only non-bold weight is used.
            if (dataGridConn.RowHeight < 18)
            {
                tooltipSize = 9;
                tooltipMaxWidth = 650;
                dataGridConn.FontSize = 9;
                dataGridConn.FontWeight = FontWeights.Normal;
            }
        }

        /// <summary>
        /// Opens a new docked Timeline document for the chosen instance, titled with
        /// server\instance. Nothing happens when the id does not parse to a non-zero value or when
        /// no document pane is available.
        /// </summary>
        private void MenuInstanceTimeline_Click(object sender, RoutedEventArgs e)
        {
            MenuItem itemSelect = e.OriginalSource as MenuItem;

            int idInstance = 0;
            int.TryParse(itemSelect.CommandParameter.ToString(), out idInstance);
            if (idInstance != 0)
            {
                K_Instance instance = new K_Instance(idInstance);
                K_Serveur serveur = new K_Serveur(instance.K_serveur_id);
                var documentPane = MyContext.GetDocumentPane();
                if (documentPane != null)
                {
                    LayoutDocument _layoutDoc = new LayoutDocument();
                    _layoutDoc.Title = "Timeline - " + serveur.Name + "\\" + instance.Name;
                    _layoutDoc.IconSource = MyContext.GetImageGroupe();
                    documentPane.Children.Add(_layoutDoc);
                    _layoutDoc.IsActive = true;
                    // A fresh GUID is used as the ContentId, so each click opens a separate
                    // document even for the same instance.
                    string contentID = Guid.NewGuid().ToString();
                    Timeline _dba = new Timeline(serveur.Name, instance.Name);
                    _layoutDoc.Content = _dba;
                    _layoutDoc.ContentId = contentID;
                }
            }
        }

        /// <summary>
        /// Opens an Id Card document. The same GUID is passed to IdCard and set as the document's
        /// ContentId. ChargerGrid is called only after the control is placed in the document.
        /// </summary>
        private void MenuInstanceIdCard_Click(object sender, RoutedEventArgs e)
        {
            MenuItem itemSelect = e.OriginalSource as MenuItem;

            int idInstance = 0;
            int.TryParse(itemSelect.CommandParameter.ToString(), out idInstance);
            if (idInstance != 0)
            {
                K_Instance instance = new K_Instance(idInstance);
                K_Serveur serveur = new K_Serveur(instance.K_serveur_id);
                var documentPane = MyContext.GetDocumentPane();
                if (documentPane != null)
                {
                    LayoutDocument _layoutDoc = new LayoutDocument();
                    _layoutDoc.Title = "Id Card - " + serveur.Name + "\\" + instance.Name;
                    _layoutDoc.IconSource = MyContext.GetImageGroupe();
                    documentPane.Children.Add(_layoutDoc);
                    _layoutDoc.IsActive = true;
                    string contentID = Guid.NewGuid().ToString();
                    IdCard _dba = new IdCard(serveur.Name, instance.Name, contentID);
                    _layoutDoc.Content = _dba;
                    _layoutDoc.ContentId = contentID;
                    _dba.ChargerGrid();
                }
            }
        }

        /// <summary>
        /// Builds a K_DataBase on the instance's "master" database and hands it to OpenInSSMS. No
        /// docked document is created.
        /// </summary>
        private void MenuInstanceSsms_Click(object sender, RoutedEventArgs e)
        {
            MenuItem itemSelect = e.OriginalSource as MenuItem;

            int idInstance = 0;
            int.TryParse(itemSelect.CommandParameter.ToString(), out idInstance);
            if (idInstance != 0)
            {
                K_Instance instance = new K_Instance(idInstance);
                K_Serveur serveur = new K_Serveur(instance.K_serveur_id);
                K_DataBase db = new K_DataBase("master", instance.Name, serveur.Name);
                db.OpenInSSMS();
            }
        }

        /// <summary>
        /// Opens an Error Logs document. Its icon uses the server's group, unlike the Timeline and
        /// Id Card menus. The ContentId is set before the ErrorLog control is built with the same
        /// GUID.
        /// </summary>
        private void MenuErrorLog_Error_Click(object sender, RoutedEventArgs e)
        {
            MenuItem itemSelect = e.OriginalSource as MenuItem;

            int idInstance = 0;
            int.TryParse(itemSelect.CommandParameter.ToString(), out idInstance);
            if (idInstance != 0)
            {
                K_Instance instance = new K_Instance(idInstance);
                K_Serveur serveur = new K_Serveur(instance.K_serveur_id);
                LayoutDocumentPane documentPane = MyContext.GetDocumentPane();
                if (documentPane != null)
                {
                    LayoutDocument _layoutDoc = new LayoutDocument();
                    _layoutDoc.Title = "Error Logs - " + serveur.Name + "\\" + instance.Name;
                    _layoutDoc.IconSource = MyContext.GetImageGroupe(serveur.Groupe);
                    documentPane.Children.Add(_layoutDoc);
                    _layoutDoc.IsActive = true;
                    string contentID = Guid.NewGuid().ToString();
                    _layoutDoc.ContentId = contentID;

                    ErrorLog _userControl = new ErrorLog(serveur.Name, instance.Name, contentID);
                    _layoutDoc.Content = _userControl;
                    // The grid is loaded only after the control is attached to the document's
                    // Content.
                    _userControl.ChargerGrid();
                }
            }
        }
    }
}
