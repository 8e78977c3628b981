/*
 * Shows the job step history of one server instance as a Gantt chart over a chosen time window.
 * Each constructor loads the job categories, adds every category id to the selection, and sets a
 * default window from one hour before now to one hour after. ChargerGrid checks the window on the
 * UI thread and starts a worker thread. The worker queries the history, builds one group per job
 * and one row per step, and hands the result to the chart through the Dispatcher. Category
 * checkboxes edit the shared selection list that the query reads, and a link opens a separate job
 * log document.
 */
using KankuruLL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for GanttJobV2.xaml
    /// </summary>
    public partial class GanttJobV2 : UserControl
    {
        /// <summary>
        /// Server and instance names used to build K_Serveur and K_Instance for every query; set by
        /// either constructor.
        /// </summary>
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;
        /// <summary>
        /// Identifies the hosting document and is passed with each worker thread to
        /// KankuruHelper.RegisterThread.
        /// </summary>
        string _contentId = string.Empty;
       
        /// <summary>
        /// ChargerGrid copies the checkbox into this field before the worker starts, so the thread
        /// never reads the control itself.
        /// </summary>
        bool _afficherSansHistory = true;

        /// <summary>
        /// Window bounds that CalculPlageDate computes on the UI thread and AsyncChargerGrid reads
        /// on the worker.
        /// </summary>
        DateTime _dateDebut;
        DateTime _dateFin;

        List<K_Job> maListeJob;
        /// <summary>
        /// Last groups handed to the chart; replaced on the UI thread at the end of each load.
        /// </summary>
        List<SCADAServis.Controls.GanttGroup> ListGroupe = new List<SCADAServis.Controls.GanttGroup>();

        /// <summary>
        /// Category ids sent to the history query. ChargerListeCategory fills it with every
        /// category, the checkbox handlers then edit it, and an empty list stops a load with a
        /// message.
        /// </summary>
        List<int> ListeCategorySelect = new List<int>();

        public GanttJobV2(string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();

            // Runs synchronously while the control is built, so the category query blocks the
            // constructor; only the combo box binding is queued on the Dispatcher.
            ChargerListeCategory();

            FixerValeurDefaut();
        }

        public GanttJobV2(string pServer, string pInstance, string pContentId)
        {
            InitializeComponent();

            _contentId = pContentId;
            _contexteServer = pServer;
            _contexteInstance = pInstance;

            ChargerListeCategory();

            FixerValeurDefaut();
        }

        /// <summary>
        /// Only whole hours go to the time pickers. At 23:30 the start is today at hour 22, and the
        /// end date rolls over to tomorrow at hour 0 because its date comes from now plus one hour.
        /// </summary>
        private void FixerValeurDefaut()
        {
            DateTime dateDebut = DateTime.Now.AddHours(-1);
            datePickerMin.SelectedDate = dateDebut.Date;
            timePickerMin.SetTime(dateDebut.Hour.ToString());

            DateTime dateFin = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = dateFin.Date;
            timePickerMax.SetTime(dateFin.Hour.ToString());
        }

        public void ChargerGrid()
        {
            // Both dates are required because CalculPlageDate reads SelectedDate.Value on each.
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
            {
                ExceptionBox box = new ExceptionBox(new Exception("Start date and end date must be set."), true);
                box.ShowDialog();
                return;
            }

            CalculPlageDate();

            // Equal bounds are rejected as well as reversed ones, so the window always has
            // positive length.
            if (_dateFin <= _dateDebut)
            {
                ExceptionBox box = new ExceptionBox(new Exception("Start date must be lower than end date."), true);
                box.ShowDialog();
                return;
            }

            _afficherSansHistory = checkBowShowSansHistory.IsChecked.Value;

            // The query runs on a plain thread registered under the content id, and every UI
            // change made by that thread goes back through BeginInvoke.
            Thread t = new Thread(new ThreadStart(AsyncChargerGrid));
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();
        }

        private void CalculPlageDate()
        {
            // The time parts are added to the selected date. Hour 9 and minute 30 on a selected
            // day give 09:30 that day.
            _dateDebut = datePickerMin.SelectedDate.Value.AddHours(timePickerMin.getHeure()).AddMinutes(timePickerMin.getMinute());
            _dateFin = datePickerMax.SelectedDate.Value.AddHours(timePickerMax.getHeure()).AddMinutes(timePickerMax.getMinute());
        }

        private void AsyncChargerGrid()
        {
            Exception _ex = null;

            // BeginInvoke queues without waiting, so the worker goes on to the query while the
            // busy indicator is shown.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                busyAnimation.Visibility = Visibility.Visible;
            });
            
            if(ListeCategorySelect.Count == 0)
            {
                // erreur aucune categorie selectionné
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    busyAnimation.Visibility = Visibility.Collapsed;
                    ExceptionBox box = new ExceptionBox(new Exception("You must select at least one category !"), true);
                    box.ShowDialog();
                });
                return;
            }

            List<SCADAServis.Controls.GanttGroup> listeGroupe = new List<SCADAServis.Controls.GanttGroup>();
            // Local copies let the final UI delegate set the chart to the same bounds that the
            // query used.
            DateTime dateDebut = _dateDebut;
            DateTime dateFin = _dateFin;

            // Recuperation des informations en base
            K_Serveur server = new K_Serveur(_contexteServer);
            K_Instance serverInstance = new K_Instance(_contexteInstance, server.Id);
            // The selected ids go to the query as a comma separated string, and a failure comes
            // back through _ex rather than being thrown here.
            List<K_Job> listeJob = serverInstance.GetJobHistory(out _ex, dateDebut, dateFin, _afficherSansHistory, ListeCategoryToString());
            maListeJob = listeJob;

            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    busyAnimation.Visibility = Visibility.Collapsed;
                    ExceptionBox box = new ExceptionBox(_ex, false);
                    box.ShowDialog();
                });
                return;
            }

            // A new group starts whenever JobId differs from the previous item. A new row starts
            // whenever StepId or JobId differs. The chart layout therefore depends on the list
            // order: a job whose items are not adjacent appears as several groups.
            string jobId = "";
            string stepId = "";
            SCADAServis.Controls.GanttGroup curGroup = new SCADAServis.Controls.GanttGroup();
            SCADAServis.Controls.GanttRow curRow = new SCADAServis.Controls.GanttRow();
            foreach (K_Job item in listeJob)
            {
                if (jobId != item.JobId)
                {
                    curGroup = new SCADAServis.Controls.GanttGroup();
                    curGroup.Caption = item.JobName;
                    curGroup.ToolTip = item.JobName
                        + Environment.NewLine + "Category : " + item.CategoryName
                        + Environment.NewLine + "Frequency : " + item.ProgFrequence
                        + Environment.NewLine + "Since : " + item.ProgDebut;
                    listeGroupe.Add(curGroup);
                }

                // JobId is checked too, so a step with the same id in the next job still gets its
                // own row. Both trackers are updated only inside this branch.
                if (stepId != item.StepId || jobId != item.JobId)
                {
                    curRow = new SCADAServis.Controls.GanttRow();
                    curRow.Caption = item.StepName;
                    curGroup.Rows.Add(curRow);
                    // Only the string "0" marks a disabled step, which is drawn grey with a suffix
                    // on its caption.
                    if (item.IsEnabled == "0")
                    {
                        curRow.Color = Brushes.Gray;
                        curRow.Caption = curRow.Caption + " (disabled)";
                    }
                    stepId = item.StepId;
                    jobId = item.JobId;
                }

                SCADAServis.Controls.GanttItem timeItem = new SCADAServis.Controls.GanttItem();

                // An item with an empty RunDate is still added to the row, but without start, end,
                // colour or caption set here.
                if (item.RunDate != "")
                {
                    timeItem.Start = item.GetDateDebut();
                    timeItem.End = item.GetDateFin();

                    switch (item.RunStatus)
                    {
                        // A failed run colours its item red and flags the whole row yellow. A
                        // later success on the same row does not undo the yellow.
                        case "0":   // failed
                            timeItem.Color = Brushes.Red.Color;
                            curRow.Color = Brushes.Yellow;
                            break;
                        case "1":   // success
                            timeItem.Color = Brushes.Green.Color;
                            timeItem.Caption = string.Empty;
                            break;
                        default:   // autre
                            timeItem.Color = Brushes.Orange.Color;
                            timeItem.Caption = string.Empty;
                            break;
                    }

                    // This overwrites the caption in every case, so the empty captions set in the
                    // switch do not last.
                    timeItem.Caption = item.DureeLibelle();
                    timeItem.ToolTipMessage = item.Message;
                }

                curRow.Items.Add(timeItem);
            }
            // The groups hold their own GanttItem objects, so clearing the job list leaves the
            // built chart data intact.
            listeJob.Clear();
            // The lock covers only the queuing of the delegate; the delegate itself runs later on
            // the UI thread, outside the lock.
            lock(this)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    try
                    {
                        ListGroupe = listeGroupe;
                        MyGantt.Groups = listeGroupe;
                        MyGantt.Start = dateDebut;
                        MyGantt.End = dateFin;
                        // Groups and bounds are assigned first, then Refresh redraws with them.
                        MyGantt.Refresh();

                    }
                    catch (Exception ex)
                    {
                        ExceptionBox box = new ExceptionBox(ex, false);
                        box.ShowDialog();
                    }
                    finally
                    {
                        // The indicator is hidden even when assigning to the chart throws.
                        busyAnimation.Visibility = Visibility.Collapsed;
                    }
                });
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGrid();
        }

        /// <summary>
        /// Selections 3 and 7 give "3, 7". An empty selection gives an empty string, but
        /// AsyncChargerGrid returns before calling this when nothing is selected.
        /// </summary>
        private string ListeCategoryToString()
        {
            bool premier = true;
            StringBuilder newList = new StringBuilder();
            foreach (int item in ListeCategorySelect)
            {
                if (!premier) newList.Append(", ");
                newList.Append(item.ToString());
                premier = false;
            }

            return newList.ToString();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The checkbox Tag must hold integer text, or int.Parse throws.
            int idCategorie = int.Parse((sender as CheckBox).Tag.ToString());
            // The Contains check avoids duplicates, since the list already starts with every
            // category.
            if (!ListeCategorySelect.Contains(idCategorie))
            {
                ListeCategorySelect.Add(idCategorie);
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            int idCategorie = int.Parse((sender as CheckBox).Tag.ToString());
            if (ListeCategorySelect.Contains(idCategorie))
            {
                ListeCategorySelect.Remove(idCategorie);
            }
        }

        public void ChargerListeCategory()
        {
            K_Serveur server = new K_Serveur(_contexteServer);
            K_Instance serverInstance = new K_Instance(_contexteInstance, server.Id);
            Exception _ex = null;
            System.Data.DataTable dtCategory = serverInstance.GetJobCategory(out _ex);

            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
                {
                    busyAnimation.Visibility = Visibility.Collapsed;
                    ExceptionBox box = new ExceptionBox(_ex, false);
                    box.ShowDialog();
                });
                return;
            }

            // The binding is queued, while the loop below fills the selection immediately on the
            // calling thread.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                ComboBoxCategory.ItemsSource = dtCategory.DefaultView;

            });

            foreach (System.Data.DataRow item in dtCategory.Rows)
            {
                // Every category_id value must parse as an int, or the load of categories throws
                // partway through the loop.
                ListeCategorySelect.Add(int.Parse(item["category_id"].ToString()));
            }

        }

        private void LinkJobLog_Click(object sender, RoutedEventArgs e)
        {
            K_Serveur server = new K_Serveur(_contexteServer);
            K_Instance serverInstance = new K_Instance(_contexteInstance, server.Id);
            Xceed.Wpf.AvalonDock.Layout.LayoutDocumentPane documentPane = MyContext.GetDocumentPane();
            if (documentPane != null)
            {
                Xceed.Wpf.AvalonDock.Layout.LayoutDocument filter = new Xceed.Wpf.AvalonDock.Layout.LayoutDocument { Title = "Job Logs - " + server.Name + @"\" + serverInstance.Name, IconSource = MyContext.GetImageGroupe(server.Groupe) };
                documentPane.Children.Add(filter);
                filter.IsActive = true;
                // The same GUID becomes the document's ContentId and the new JobLog's content id,
                // linking the control to its tab.
                string newGuid = Guid.NewGuid().ToString();
                filter.ContentId = newGuid;
                JobLog jobLog = new JobLog(server.Name, serverInstance.Name, newGuid);
                filter.Content = jobLog;
                // The log loads only after its document has been added to the pane and made
                // active.
                jobLog.ChargerGrid();
            }
        }
    }
}
