/*
 * Loads the dashboard's settings into its check boxes, radio buttons, text boxes and numeric
 * fields, and builds a list of per-instance overrides. ChargerConfiguration reads the general
 * options and one table of id and value rows, then routes each row by its id to a control and a
 * field. ChargerConfigurationSpec gathers every instance of every server and starts each one from
 * defaults. It then applies that instance's own rows on top of those defaults. The two click
 * handlers open and close the modal that shows these controls, and isNumeric checks the text typed
 * into it, showing an error label when the text is rejected.
 */
using KankuruLL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour Dashboard.xaml
    /// </summary>
    public partial class Dashboard : UserControl
    {
        /// <summary>
        /// Charger la configuration générale
        /// </summary>
        private void ChargerConfiguration()
        {
            // Options du poste : repli des lignes sans erreur et historique
            ConfigurationData options = K_Configuration.GetRegistreConfig();
            // Only the exact text "1" turns these options on, so values such as "true" or " 1"
            // leave both flags false.
            isAutoCollapse = options.AutoCollapseDashboard == "1";
            isHistoriser = options.EnableHistory == "1";

            // Each row is an id and value pair, and ids are grouped by hundreds per dashboard
            // section. Rows whose id matches no case are skipped. When an id appears twice, the
            // later row overwrites the earlier one, because each row simply assigns its control
            // and field.
            foreach (DataRow rwo in K_Configuration.DashboardGetConfig().Rows)
            {
                // The id is matched as text, so a stored "01" would not reach case "1".
                switch (rwo["id"].ToString())
                {
                    // Ids -1 to -10 are the on and off switches of the ten sections. Only the
                    // exact text "0" changes anything here: it clears the field and unticks the
                    // box.
                    case "-1":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            statutActif = false;
                            CheckStatutActif.IsChecked = false;
                        }
                        else
                        {
                            // The field is not assigned on this branch, so it keeps whatever value
                            // it held before the load. The same holds for ids -2 to -10.
                            CheckStatutActif.IsChecked = true;
                        }
                        break;
                    case "-2":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            errorActif = false;
                            CheckErrorActif.IsChecked = false;
                        }
                        else
                        {
                            CheckErrorActif.IsChecked = true;
                        }
                        break;
                    case "-3":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            jobActif = false;
                            CheckJobActif.IsChecked = false;
                        }
                        else
                        {
                            CheckJobActif.IsChecked = true;
                        }
                        break;
                    case "-4":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            lockActif = false;
                            CheckLockActif.IsChecked = false;
                        }
                        else
                        {
                            CheckLockActif.IsChecked = true;
                        }
                        break;
                    case "-5":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            pleActif = false;
                            CheckPLEActif.IsChecked = false;
                        }
                        else
                        {
                            CheckPLEActif.IsChecked = true;
                        }
                        break;
                    case "-6":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            cpuActif = false;
                            CheckCPUActif.IsChecked = false;
                        }
                        else
                        {
                            CheckCPUActif.IsChecked = true;
                        }
                        break;
                    case "-7":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            diskActif = false;
                            CheckDiskActif.IsChecked = false;
                        }
                        else
                        {
                            CheckDiskActif.IsChecked = true;
                        }
                        break;
                    case "-8":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            ssrsActif = false;
                            CheckSSRSActif.IsChecked = false;
                        }
                        else
                        {
                            CheckSSRSActif.IsChecked = true;
                        }
                        break;
                    case "-9":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            backupActif = false;
                            CheckBackupActif.IsChecked = false;
                        }
                        else
                        {
                            CheckBackupActif.IsChecked = true;
                        }
                        break;
                    case "-10":
                        if (rwo["valeur"].ToString() == "0")
                        {
                            fileActif = false;
                            CheckFileActif.IsChecked = false;
                        }
                        else
                        {
                            CheckFileActif.IsChecked = true;
                        }
                        break;
                    // For the numeric ids, the text box gets the raw stored text, while the field
                    // gets the parsed number. TryParse writes 0 when parsing fails, so a stored
                    // "abc" shows as "abc" in the box but sets the field to 0.
                    case "1":
                        TxtStatusHeure.Text = rwo["valeur"].ToString();
                        // The same text-plus-parse pattern repeats for every numeric id down to
                        // 1104, each with its own box and field.
                        Int32.TryParse(rwo["valeur"].ToString(), out statusHeure);
                        break;
                    case "2":
                        TxtStatusMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out statusMinute);
                        break;
                    case "3":
                        TxtStatusSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out statusSeconde);
                        break;
                    // Ids 101 to 103 are the hour, minute and second boxes of the error section.
                    // Ids 104 to 107 fill its four "From" boxes.
                    case "101":
                        TxtLogErrorHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out errorHeure);
                        break;
                    case "102":
                        TxtLogErrorMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out errorMinute);
                        break;
                    case "103":
                        TxtLogErrorSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out errorSeconde);
                        break;
                    // Ids 104 to 107 are also among those that ChargerConfigurationSpec can
                    // override per instance.
                    case "104":
                        TxtLogErrorFromJours.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out errorFromJour);
                        break;
                    case "105":
                        TxtLogErrorFromHeures.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out errorFromHeure);
                        break;
                    case "106":
                        TxtLogErrorFromMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out errorFromMinute);
                        break;
                    case "107":
                        TxtLogErrorFromSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out errorFromSeconde);
                        break;
                    case "110":
                        // The box is ticked for "1" and cleared for any other value, so it shows
                        // what is saved back on OK; the field takes the parsed number.
                        if (rwo["valeur"].ToString() == "1")
                        {
                            CheckInformationalMessage.IsChecked = true;
                        }
                        else
                        {
                            CheckInformationalMessage.IsChecked = false;
                        }
                        Int32.TryParse(rwo["valeur"].ToString(), out errorIsInformationalMessage);
                        break;
                    case "111":
                        // Id 111 uses the same rule as 110: the box is ticked only for "1", and
                        // the field holds the parsed number.
                        if (rwo["valeur"].ToString() == "1")
                        {
                            CheckDatabaseMailLog.IsChecked = true;
                        }
                        else
                        {
                            CheckDatabaseMailLog.IsChecked = false;
                        }
                        Int32.TryParse(rwo["valeur"].ToString(), out errorIsDatabaseMail);
                        break;
                    case "112":
                        if (rwo["valeur"].ToString() == "1")
                        {
                            CheckWithReplication.IsChecked = true;
                        }
                        else
                        {
                            CheckWithReplication.IsChecked = false;
                        }
                        Int32.TryParse(rwo["valeur"].ToString(), out errorWithReplication);
                        break;
                    // The job section has only the hour, minute and second ids 201 to 203. It has
                    // no per-instance override.
                    case "201":
                        TxtJobHistoryHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out jobHeure);
                        break;
                    case "202":
                        TxtJobHistoryMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out jobMinute);
                        break;
                    case "203":
                        TxtJobHistorySeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out jobSeconde);
                        break;
                    case "301":
                        TxtLockStatusHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out lockHeure);
                        break;
                    case "302":
                        TxtLockStatusMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out lockMinute);
                        break;
                    case "303":
                        TxtLockStatusSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out lockSeconde);
                        break;
                    // Id 304 is the one value of the lock section beyond its interval ids, and it
                    // is the lock value read per instance.
                    case "304":
                        TxtSessionDuration.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out sessionDuration);
                        break;
                    case "401":
                        TxtPLEHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out PLEHeure);
                        break;
                    case "402":
                        TxtPLEMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out PLEMinute);
                        break;
                    case "403":
                        TxtPLESeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out PLESeconde);
                        break;
                    // Ids 404 and 504 are the single threshold boxes of their sections, while the
                    // disk section has two, 604 and 605.
                    case "404":
                        TxtPLESeuil.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out PLESeuil);
                        break;
                    // Id 405 works like 110: the box is ticked for "1" and cleared otherwise. The
                    // field takes the parsed number, so "abc" gives 0.
                    case "405":
                        if (rwo["valeur"].ToString() == "1")
                        {
                            CheckPleSmartThreshold.IsChecked = true;
                        }
                        else
                        {
                            CheckPleSmartThreshold.IsChecked = false;
                        }
                        Int32.TryParse(rwo["valeur"].ToString(), out PleSmartThreshold);
                        break;
                    case "501":
                        TxtCPUHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out CPUHeure);
                        break;
                    case "502":
                        TxtCPUMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out CPUMinute);
                        break;
                    case "503":
                        TxtCPUSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out CPUSeconde);
                        break;
                    case "504":
                        TxtCPUSeuil.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out CPUSeuil);
                        break;
                    case "601":
                        TxtDiskHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out DiskHeure);
                        break;
                    case "602":
                        TxtDiskMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out DiskMinute);
                        break;
                    case "603":
                        TxtDiskSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out DiskSeconde);
                        break;
                    case "604":
                        TxtDiskSeuil.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out DiskSeuil);
                        break;
                    case "605":
                        TxtDiskSeuilPer.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out DiskSeuilPer);
                        break;
                    case "701":
                        TxtSSRSHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out SSRSHeure);
                        break;
                    case "702":
                        TxtSSRSMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out SSRSMinute);
                        break;
                    case "703":
                        TxtSSRSSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out SSRSSeconde);
                        break;
                    case "704":
                        // Ids 704 to 706 are "From" boxes for days, hours and minutes. Unlike the
                        // error section, there is no seconds box here.
                        TxtSSRSFromJours.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out SSRSFromDays);
                        break;
                    case "705":
                        TxtSSRSFromHeures.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out SSRSFromHeure);
                        break;
                    case "706":
                        TxtSSRSFromMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out SSRSFromMinute);
                        break;
                    case "801":
                        TxtBackupHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out BackupHeure);
                        break;
                    case "802":
                        TxtBackupMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out BackupMinute);
                        break;
                    case "803":
                        TxtBackupSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out BackupSeconde);
                        break;
                    // Ids 804 to 806 follow the same days, hours and minutes layout as 704 to 706.
                    case "804":
                        TxtBackupFromJours.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out BackupFromJour);
                        break;
                    case "805":
                        TxtBackupFromHeures.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out BackupFromHeure);
                        break;
                    case "806":
                        TxtBackupFromMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out BackupFromMinute);
                        break;
                    case "807":
                        // As for ids 110 to 112 and 405, this box is cleared when the value is
                        // not "1".
                        if (rwo["valeur"].ToString() == "1")
                        {
                            CheckBackupSystem.IsChecked = true;
                        }
                        else
                        {
                            CheckBackupSystem.IsChecked = false;
                        }
                        Int32.TryParse(rwo["valeur"].ToString(), out BackupIsSystemDB);
                        break;
                    // Id 901 picks one of three radio buttons. "1" selects Origine and "2" selects
                    // Signa. Any other text, including empty or unparsable text, selects New. Each
                    // branch sets all three buttons explicitly.
                    case "901":
                        if (rwo["valeur"].ToString() == "1")
                        {
                            RadioPastilleOrigine.IsChecked = true;
                            RadioPastilleNew.IsChecked = false;
                            RadioPastilleSigna.IsChecked = false;
                        }
                        else if (rwo["valeur"].ToString() == "2")
                        {
                            RadioPastilleSigna.IsChecked = true;
                            RadioPastilleNew.IsChecked = false;
                            RadioPastilleOrigine.IsChecked = false;
                        }
                        else
                        {
                            RadioPastilleOrigine.IsChecked = false;
                            RadioPastilleNew.IsChecked = true;
                            RadioPastilleSigna.IsChecked = false;
                        }
                        // The field takes the parsed number, not the button chosen. For example,
                        // "3" selects New and stores 3, while "abc" also selects New but stores 0.
                        Int32.TryParse(rwo["valeur"].ToString(), out pastilleLook);
                        break;

                    // The file section reads ids 1001, 1002, 1003 and 1005. There is no case for
                    // 1004, so such a row is skipped.
                    case "1001":
                        TxtFileHeure.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out FileHeure);
                        break;
                    case "1002":
                        TxtFileMinute.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out FileMinute);
                        break;
                    case "1003":
                        TxtFileSeconde.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out FileSeconde);
                        break;
                    case "1005":
                        TxtFileSeuilPer.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out FileSeuilPer);
                        break;
                    // Ids 1101 to 1104 hold the day counts for the CPU, disk, file and PLE
                    // history. None of them has a per-instance override.
                    case "1101":
                        TxtDaysCpu.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out daysHistoryCpu);
                        break;
                    case "1102":
                        TxtDaysDisk.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out daysHistoryDisk);
                        break;
                    case "1103":
                        TxtDaysFiles.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out daysHistoryFile);
                        break;
                    case "1104":
                        TxtDaysPle.Text = rwo["valeur"].ToString();
                        Int32.TryParse(rwo["valeur"].ToString(), out daysHistoryPle);
                        break;
                }
            }
        }

        /// <summary>
        /// Charger la configuration spécifique par instance
        /// </summary>
        private void ChargerConfigurationSpec()
        {
            // All instances are gathered first, and only afterwards is the shared list cleared and
            // rebuilt.
            List<K_Instance> listeInstance = new List<K_Instance>();

            // Récupérer la liste des inst
            foreach (Int32 srv in ToolBox.ListeDesServeurTrieGroupe())
            {
                // Servers are visited in the order ToolBox returns them, so
                // _listeConfigSpecInstance ends up in that same order, instance by instance.
                K_Serveur serveur = new K_Serveur(srv);
                Exception ex = null;
                foreach (Int32 itm in serveur.ListeDesInstance(out ex))
                {
                    K_Instance instance = new K_Instance(itm);
                    listeInstance.Add(instance);
                }
            }

            // One ConfigSpecInstance is added for each instance gathered above, replacing whatever
            // the list held before.
            _listeConfigSpecInstance.Clear();
            foreach (K_Instance instance in listeInstance)
            {
                KankuruChart.ConfigSpecInstance i = new KankuruChart.ConfigSpecInstance();
                i.instance = instance.Id;

                // Every instance starts with all ten sections on and every override at -1. A field
                // keeps -1 only when no row for its id is found for this instance.
                Int32 nullInt = -1;
                i.statutActif = true;
                i.errorActif = true;
                i.jobActif = true;
                i.lockActif = true;
                i.pleActif = true;
                i.cpuActif = true;
                i.diskActif = true;
                i.fileActif = true;
                i.ssrsActif = true;
                i.backupActif = true;
                i.errorFromJourSpec = nullInt;
                i.errorFromHeureSpec = nullInt;
                i.errorFromMinuteSpec = nullInt;
                i.errorFromSecondeSpec = nullInt;
                i.errorIsInformationalMessageSpec = nullInt;
                i.errorIsDatabaseMailSpec = nullInt;
                i.errorWithReplicationSpec = nullInt;
                i.SessionDurationSpec = nullInt;
                i.PLESeuilSpec = nullInt;
                i.PleSmartThresholdSpec = nullInt;
                i.CPUSeuilSpec = nullInt;
                i.DiskSeuilSpec = nullInt;
                i.DiskSeuilPerSpec = nullInt;
                i.FileSeuilPerSpec = nullInt;
                i.SSRSFromDaysSpec = nullInt;
                i.SSRSFromHeureSpec = nullInt;
                i.SSRSFromMinuteSpec = nullInt;
                i.BackupFromJourSpec = nullInt;
                i.BackupFromHeureSpec = nullInt;
                i.BackupFromMinuteSpec = nullInt;
                i.BackupIsSystemDBSpec = nullInt;

                String msgError;
                // Only this instance's rows are read, so the overrides of one instance never
                // affect another.
                foreach (DataRow rwo in K_Configuration.DashboardGetConfigSpec(i.instance, out msgError).Rows)
                {
                    // The value is parsed before the id is looked at. Empty text becomes 0, and
                    // unparsable text also becomes 0 because TryParse writes 0 on failure. Text
                    // such as "-1" parses to -1. For example, a stored "" turns an override into
                    // 0, not -1.
                    nullInt = -1;
                    if (rwo["valeur"].ToString() == "")
                    {
                        nullInt = 0;
                    }
                    else
                    {
                        Int32.TryParse(rwo["valeur"].ToString(), out nullInt);
                    }
                    switch (rwo["id"].ToString())
                    {
                        // Here the parsed number is compared, not the text. So "00", "abc" or an
                        // empty value switch a section off, where the general load only reacts to
                        // "0". Any other number leaves the section on.
                        case "-1":
                            if (nullInt == 0)
                            {
                                i.statutActif = false;
                            }
                            break;
                        case "-2":
                            if (nullInt == 0)
                            {
                                i.errorActif = false;
                            }
                            break;
                        case "-3":
                            if (nullInt == 0)
                            {
                                i.jobActif = false;
                            }
                            break;
                        case "-4":
                            if (nullInt == 0)
                            {
                                i.lockActif = false;
                            }
                            break;
                        case "-5":
                            if (nullInt == 0)
                            {
                                i.pleActif = false;
                            }
                            break;
                        case "-6":
                            if (nullInt == 0)
                            {
                                i.cpuActif = false;
                            }
                            break;
                        case "-7":
                            if (nullInt == 0)
                            {
                                i.diskActif = false;
                            }
                            break;
                        case "-8":
                            if (nullInt == 0)
                            {
                                i.ssrsActif = false;
                            }
                            break;
                        case "-9":
                            if (nullInt == 0)
                            {
                                i.backupActif = false;
                            }
                            break;
                        case "-10":
                            if (nullInt == 0)
                            {
                                i.fileActif = false;
                            }
                            break;
                        // Only the "From", threshold, check box and 304 ids are read per instance.
                        // Rows for interval ids, for 901 and for 1101 to 1104 fall through the
                        // switch and are ignored.
                        case "104":
                            i.errorFromJourSpec = nullInt;
                            break;
                        case "105":
                            i.errorFromHeureSpec = nullInt;
                            break;
                        case "106":
                            i.errorFromMinuteSpec = nullInt;
                            break;
                        case "107":
                            i.errorFromSecondeSpec = nullInt;
                            break;
                        // Ids 110 to 112, 405 and 807 are stored as numbers here. They are not
                        // turned into true or false, so 0, 1 and the -1 default all stay distinct.
                        case "110":
                            i.errorIsInformationalMessageSpec = nullInt;
                            break;
                        case "111":
                            i.errorIsDatabaseMailSpec = nullInt;
                            break;
                        case "112":
                            i.errorWithReplicationSpec = nullInt;
                            break;
                        case "304":
                            i.SessionDurationSpec = nullInt;
                            break;
                        case "404":
                            i.PLESeuilSpec = nullInt;
                            break;
                        case "405":
                            i.PleSmartThresholdSpec = nullInt;
                            break;
                        case "504":
                            i.CPUSeuilSpec = nullInt;
                            break;
                        case "604":
                            i.DiskSeuilSpec = nullInt;
                            break;
                        case "605":
                            i.DiskSeuilPerSpec = nullInt;
                            break;
                        case "704":
                            i.SSRSFromDaysSpec = nullInt;
                            break;
                        case "705":
                            i.SSRSFromHeureSpec = nullInt;
                            break;
                        case "706":
                            i.SSRSFromMinuteSpec = nullInt;
                            break;
                        case "804":
                            i.BackupFromJourSpec = nullInt;
                            break;
                        case "805":
                            i.BackupFromHeureSpec = nullInt;
                            break;
                        case "806":
                            i.BackupFromMinuteSpec = nullInt;
                            break;
                        case "807":
                            i.BackupIsSystemDBSpec = nullInt;
                            break;
                        // Id 1005 is the only file value read per instance. Id 1001 to 1003 are
                        // intervals and are not.
                        case "1005":
                            i.FileSeuilPerSpec = nullInt;
                            break;
                    }
                }
                // The entry is added after all of its rows are applied, so the list only ever
                // holds finished entries.
                _listeConfigSpecInstance.Add(i);
            }
        }

        /// <summary>
        /// Only the popup is shown here. Nothing is reloaded, so the controls show whatever
        /// ChargerConfiguration or the user last put in them.
        /// </summary>
        private void BuConfig_Click(object sender, RoutedEventArgs e)
        {
            modalPopup.ShowModalContent();
        }

        private void BuCancelConfig_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the popup does not reset the controls, so edits made before cancelling stay
            // in the boxes until the configuration is loaded again.
            modalPopup.HideModalContent();
        }

        /// <summary>
        /// Accepts blank text or a non-negative whole number that fits in Int32, and returns false
        /// otherwise. On rejection it also shows the error label. Nothing here hides the label
        /// again, so it stays visible after a later value passes.
        /// </summary>
        private bool isNumeric(String valeur)
        {
            bool fgResult = true;
            // Blank or all-space text is replaced by "0" and so accepted. A null value would throw
            // at Trim before any check runs.
            if (String.IsNullOrEmpty(valeur.Trim()))
            {
                valeur = "0";
            }
            Int32 i = int.MinValue;
            // TryParse also fails on values beyond Int32. For example, "3000000000" yields 0,
            // which differs from "0", so it is rejected.
            Int32.TryParse(valeur, out i);
            // Failure is detected by a result of 0 from text that is not exactly "0". For example,
            // "abc" is rejected. But "00" or " 0" with inner spaces also parse to 0 and are
            // rejected, and so is a negative number such as "-5", while "+5" passes. Text that is
            // not trimmed yet parses, such as " 7", passes too, because TryParse allows
            // surrounding spaces.
            if ((i == 0 && valeur != "0") || i < 0)
            {
                fgResult = false;
                // The same message is shown whichever value failed, so the user is not told which
                // box holds the bad text.
                LblConfigErreur.Content = "All parameters must be numeric !";
                LblConfigErreur.Visibility = Visibility.Visible;
            }
            return fgResult;
        }
    }
}
