/*
 * A WPF control that draws SQL Server Agent job history as a Gantt chart, one group per job and
 * one row per job step. A button or a ChargerGrid call works out the start of the time window on
 * the UI thread and then starts a worker thread. The worker reads the jobs and their history
 * through SMO, builds the groups off-screen and hands them back through the Dispatcher. The fields
 * _dateDebut and _afficherSansHistory are set before the thread starts and only read by it.
 * _chargementsEnCours counts running loads so the refresh button can ignore clicks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;

using System.Windows.Threading;
using System.Threading;

using KankuruLL;
using SCADAServis.Controls;



namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for GanttJob.xaml
    /// </summary>
    public partial class GanttJob : UserControl
    {
        /// <summary>
        /// Start of the charted window, set by CalculDateDebut; it filters job history and becomes
        /// the chart's Start.
        /// </summary>
        DateTime _dateDebut;
        string _contexteServer = string.Empty;
        string _contexteInstance = string.Empty;
        /// <summary>
        /// Copied from the checkbox on the UI thread so the worker never touches the control; when
        /// true, jobs with no history in the window still get a group.
        /// </summary>
        bool _afficherSansHistory = true;
        /// <summary>
        /// Raised on the UI thread before a load starts and lowered in the final dispatcher
        /// callback, so it stays above zero until the chart has been filled.
        /// </summary>
        int _chargementsEnCours = 0;

        public GanttJob()
        {
            InitializeComponent();
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
        }

        public GanttJob(string pServer, string pInstance)
        {
            InitializeComponent();
            _contexteServer = pServer;
            _contexteInstance = pInstance;
        }

        /// <summary>
        /// Unlike the refresh button, this does not check _chargementsEnCours before starting a
        /// load.
        /// </summary>
        public void ChargerGrid()
        {            
            CalculDateDebut();                       
            _afficherSansHistory = checkBowShowSansHistory.IsChecked.Value;
            _chargementsEnCours++;

            Thread Chargement = new Thread(AsyncChargerGrid);
            Chargement.Start();
        }

        /// <summary>
        /// Maps the selected combo item's Tag to a window start: "10" is one hour back, "20" six
        /// hours, "30" midnight today, "40" seven days, "50" the first of this month, "60" the
        /// first of this year. An unknown tag or no selection falls back to one hour.
        /// </summary>
        void CalculDateDebut()
        {
            ComboBoxItem cbx = this.ComboMinute.SelectedItem as ComboBoxItem;
            if (cbx != null)
            {
                switch (cbx.Tag.ToString())
                {
                    case "10":
                        _dateDebut = DateTime.Now.AddHours(-1);
                        break;
                    case "20":
                        _dateDebut = DateTime.Now.AddHours(-6);
                        break;
                    case "30":
                        _dateDebut = DateTime.Today;
                        break;
                    case "40":
                        _dateDebut = DateTime.Now.AddDays(-7);
                        break;
                    case "50":
                        _dateDebut = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                        break;
                    case "60":
                        _dateDebut = new DateTime(DateTime.Today.Year, 1, 1);
                        break;
                    default:
                        _dateDebut = DateTime.Now.AddHours(-1);
                        break;
                }
            }
            else 
                _dateDebut = DateTime.Now.AddHours(-1);
        }

        /// <summary>
        /// Runs on a worker thread; every change to visual elements goes through
        /// Dispatcher.BeginInvoke, and the result is published in one final callback.
        /// </summary>
        void AsyncChargerGrid()
        {
            lock (this)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
                {
                    busyAnimation.Visibility = Visibility.Visible;
                    MyGantt.Groups.Clear();
                }));
            }

            List<GanttGroup> ListGroupe = new List<GanttGroup>();

            K_Serveur serv = new K_Serveur(_contexteServer);
            K_Instance inst = new K_Instance(_contexteInstance, serv.Id);                       


            SMOConnection cnx = new SMOConnection(inst);
            Server server = new Server(cnx.MaConnection);
            // Limits the properties SMO loads for each Job and JobStep to the ones read below, so
            // enumerating many jobs stays cheap.
            server.SetDefaultInitFields(typeof(Job), new string[] { "LastRunDate", "Name", "IsEnabled" });
            server.SetDefaultInitFields(typeof(JobStep), new string[] { "Name" });

            JobServer Jobs = null;
            try
            {
                // If the Agent cannot be reached, Jobs stays null, the loop is skipped and an
                // empty chart is published with the busy indicator hidden.
                Jobs = server.JobServer;
            }
            catch (Exception)
            {

            }
            
            // The grid is cleared through the dispatcher, since this runs on the worker thread.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
            {
                MyGantt.Groups.Clear();
            }));
            if (Jobs != null)
            {                
                foreach (Job l_job in Jobs.Jobs)
                {
                    JobHistoryFilter thisFilter = new JobHistoryFilter();
                    thisFilter.StartRunDate = _dateDebut;

                    DataTable thisTable = null;
                    // History is only queried when the job's last run falls after the window
                    // start; otherwise thisTable stays null and the job has no bars.
                    if (l_job.LastRunDate > thisFilter.StartRunDate)
                        thisTable = l_job.EnumHistory(thisFilter);
                    // A job is charted when it has history rows in the window, or in every case
                    // when the "show without history" option is on.
                    if ((thisTable != null && thisTable.Rows.Count > 0) || _afficherSansHistory)
                    {
                        GanttGroup group = new GanttGroup();
                        group.Caption = l_job.Name;
                        foreach (JobStep step in l_job.JobSteps)
                        {
                            GanttRow row = new GanttRow();
                            row.Caption = step.Name;
                            group.Rows.Add(row);

                            if (l_job.IsEnabled == false)
                            {
                                row.Color = Brushes.Gray;
                                row.Caption += " (disabled)";
                            }

                            if (thisTable != null)
                            {
                                foreach (DataRow dr in thisTable.Rows)
                                {
                                    if (dr["stepname"].ToString() == step.Name)
                                    {
                                        GanttItem item = new GanttItem();
                                        
                                        item.Start = DateTime.Parse(dr["rundate"].ToString());
                                        
                                        // The duration is left-padded to six digits and read as
                                        // HHMMSS. For example "130" becomes "000130": 0 h, 1 min,
                                        // 30 s, so the bar ends 90 seconds after it starts.
                                        string duration = "000000" + dr["runduration"].ToString();
                                        duration = duration.Substring(duration.Length - 6, 6);
                                        // A zero duration is raised to one second so the bar still
                                        // has some width.
                                        if (int.Parse(duration) == 0) duration = "000001";
                                        int hh = int.Parse(duration.Substring(0, 2));
                                        int mi = int.Parse(duration.Substring(2, 2));
                                        int se = int.Parse(duration.Substring(4, 2));

                                        item.End = DateTime.Parse(dr["rundate"].ToString()).AddSeconds(se).AddMinutes(mi).AddHours(hh);

                                        int elapsed = (hh * 3600) + mi * 60 + se;
                                        item.Caption = "Duration : " + elapsed.ToString() + " sec. Message : " + dr["message"].ToString();
                                        string status = dr["runstatus"].ToString();
                                        // A status of "0" paints the bar red and the whole step
                                        // row yellow, so a failure stays visible even when bars
                                        // are small.
                                        if (status == "0") // echec
                                        {
                                            item.Color = Brushes.Red.Color;
                                            row.Color = Brushes.Yellow;
                                        }

                                        row.Items.Add(item);
                                    }
                                }
                            }
                        }
                        ListGroupe.Add(group);
                    }
                }
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
            {
                MyGantt.Groups = ListGroupe;
                
                MyGantt.Start = _dateDebut;
                MyGantt.End = DateTime.Now;

                try
                {
                    // Refresh is skipped when there are no groups, and an exception from drawing
                    // only shows a message instead of leaving the load unfinished.
                    if (ListGroupe.Count > 0) MyGantt.Refresh();
                }
                catch (Exception)
                {
                    MessageBox.Show("Error : please try again");
                }

                busyAnimation.Visibility = Visibility.Hidden;
                // Runs on the UI thread, like the increment, so the counter is only ever changed
                // on one thread.
                _chargementsEnCours--;
            }));
        }

        private void BuRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (_chargementsEnCours > 0) return;
            CalculDateDebut();
            _afficherSansHistory = checkBowShowSansHistory.IsChecked.Value;
            _chargementsEnCours++;

            // Each click starts a new load thread; a click made while a load is running is ignored.
            Thread Chargement = new Thread(AsyncChargerGrid);
            Chargement.Start();
        }
    }
}
