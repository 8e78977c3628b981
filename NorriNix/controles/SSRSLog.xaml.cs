/*
 * A user control that shows log rows from every database that an instance's GetSSRSDatabase
 * returns, filtered to a date and time window chosen with two date pickers and two time pickers.
 * ChargerGrid, run by the load button or by a caller, resolves the server and instance, builds the
 * window and starts a worker thread. That thread runs _chargerGrid, which merges every database's
 * rows into one table. Results and errors go back to the UI thread through Dispatcher.BeginInvoke.
 * The window bounds and the no-error flag are fields set on the UI thread before the thread starts
 * and read by the worker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace NorriNix.controles
{
    public partial class SSRSLog : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// When true, ChargerContexte keeps the server and instance given to the constructor
        /// instead of reading them from MyContext.
        /// </summary>
        private bool _isContextLoaded = false;
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;
        private string _contentId = string.Empty;
        /// <summary>
        /// The window start and end are written by CalculPlageDate before the worker starts, and
        /// the worker only reads them.
        /// </summary>
        private DateTime _dateDebut;
        private DateTime _dateFin;
        /// <summary>
        /// Holds a copy of CBNoError taken on the UI thread, because the worker thread cannot read
        /// a WPF control.
        /// </summary>
        private bool   isNoError;

        /// <summary>
        /// Without a server and instance, the context is read from MyContext at the first load.
        /// </summary>
        public SSRSLog(string pContentId)
        {
            this.InitializeComponent();
            this._contentId = pContentId;
            FixerValeurDefaut();
        }

        public SSRSLog(string pServer,string pInstance,string pContentId)
        {
            this.InitializeComponent();
            this._contentId = pContentId;
            this._contexteServer = pServer;
            this._contexteInstance = pInstance;
            this._isContextLoaded = true;
            FixerValeurDefaut();
        }

        /// <summary>
        /// Sets a default window from one hour before now to one hour after, passing only whole
        /// hours to the time pickers. For example, at 23:20 the start is today at hour 22 and the
        /// end is the next day at hour 0.
        /// </summary>
        private void FixerValeurDefaut()
        {
            DateTime myDate = DateTime.Now.AddHours(-1);
            datePickerMin.SelectedDate = myDate.Date;
            timePickerMin.SetTime(myDate.Hour.ToString());
            myDate = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = myDate.Date;
            timePickerMax.SetTime(myDate.Hour.ToString());
        }

        /// <summary>
        /// Each bound is the picker's date at midnight plus the picked hour and minute, so a date
        /// of the 5th with hour 13 and minute 30 gives the 5th at 13:30.
        /// </summary>
        private void CalculPlageDate()
        {
            this._dateDebut = datePickerMin.SelectedDate.Value;
            this._dateDebut = this._dateDebut.AddHours(timePickerMin.getHeure());
            this._dateDebut = this._dateDebut.AddMinutes(timePickerMin.getMinute());
            this._dateFin = datePickerMax.SelectedDate.Value;
            this._dateFin = this._dateFin.AddHours(timePickerMax.getHeure());
            this._dateFin = this._dateFin.AddMinutes(timePickerMax.getMinute());
        }

        /// <summary>
        /// The context is resolved first. The method returns with no message if either date is
        /// empty.
        /// </summary>
        public void ChargerGrid()
        {
            ChargerContexte();
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
                return;
            CalculPlageDate();
            // An end equal to the start is also rejected, so the window must be at least one
            // minute long.
            if (this._dateFin <= this._dateDebut)
            {
                ExceptionBox myException = new ExceptionBox(new Exception("Start date must be lower than end date."),true);
                myException.ShowDialog();
            }
            else
            {
                this.isNoError = this.CBNoError.IsChecked.Value ;
                Thread myWorkThread = new Thread(AsyncChargerGrid);
                // The thread is registered under this control's content id before it starts.
                KankuruHelper.RegisterThread(myWorkThread, this._contentId);
                myWorkThread.Start();
            }
        }

        private void ChargerContexte()
        {
            if (!this._isContextLoaded)
            {
                this._contexteServer = MyContext.GetServer();
                this._contexteInstance = MyContext.GetInstance();
                this._isContextLoaded = true;
            }
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            this.ChargerGrid();
        }

        /// <summary>
        /// Runs on the worker thread, so every change to a control goes through the Dispatcher.
        /// </summary>
        private void AsyncChargerGrid()
        {
            // On met la grille en mode attente
            this.busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
            { 
                this.busyAnimation.Visibility = System.Windows.Visibility.Visible; });
            // Stays null if _chargerGrid throws. The grid then keeps its previous rows, but the
            // busy animation is still hidden.
            System.Data.DataTable myDt = null;
            try
            {
               myDt = _chargerGrid();
            }
            catch(Exception ex)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
                { ExceptionBox myEx; myEx = new ExceptionBox(ex, false); myEx.ShowDialog(); });
            }
            // On recharge la grid
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
            {
                if (myDt != null)
                    this.dataGrid1.ItemsSource = myDt.DefaultView;
                this.busyAnimation.Visibility = System.Windows.Visibility.Hidden;
            });
        }

        /// <summary>
        /// Builds a table of six untyped columns, which means string columns. If listing the
        /// databases fails, it shows the error and returns the empty table.
        /// </summary>
        private System.Data.DataTable _chargerGrid()
        {
            try
            {
                KankuruLL.K_Serveur   myServeur     = new KankuruLL.K_Serveur(this._contexteServer);
                KankuruLL.K_Instance  myInstance    = new KankuruLL.K_Instance(this._contexteInstance,myServeur.Id);
                Exception             myException   = null;  
                System.Data.DataTable dtExport      = new DataTable();
                dtExport.Columns.Add("DBName");
                dtExport.Columns.Add("LogDate");
                dtExport.Columns.Add("name");
                dtExport.Columns.Add("status");
                dtExport.Columns.Add("reportaction");
                dtExport.Columns.Add("username");
                List<string> listDb = myInstance.GetSSRSDatabase(out myException);
                // gestion des erreur
                if (myException != null)
                {
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
                    { ExceptionBox myEx; myEx = new ExceptionBox(myException, false); myEx.ShowDialog(); });
                    return dtExport;
                }
                string myMessage = String.Empty;
                // An error in one database does not stop the loop. Its message is added to
                // myMessage, and the other databases are still read.
                foreach (string db in listDb)
                {
                    KankuruLL.K_SSRSDb myDB             = new KankuruLL.K_SSRSDb(myInstance, db);
                    System.Data.DataTable dtSsrs        = myDB.GetSSRSLog(this._dateDebut, this._dateFin, out myException,this.isNoError);
                    if (myException != null)
                        myMessage += myException.Message + System.Environment.NewLine;
                    foreach (System.Data.DataRow dr in dtSsrs.Rows)
                    {
                        System.Data.DataRow drNew = dtExport.NewRow();
                        drNew["DBName"] = db;
                        // Values are copied as text, so LogDate is stored and sorted as a string,
                        // not as a date.
                        drNew["LogDate"] = dr["LogDate"].ToString();
                        drNew["status"] = dr["status"].ToString();
                        drNew["reportaction"] = dr["reportaction"].ToString();
                        drNew["name"] = dr["name"].ToString();
                        drNew["username"] = dr["username"].ToString();
                        dtExport.Rows.Add(drNew);
                    }
                }
                // All the per-database errors are shown together in one dialog after every
                // database has been read, and the rows that were loaded are still returned.
                if (myMessage != string.Empty)
                {
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate ()
                    { ExceptionBox myEx; myEx = new ExceptionBox(new Exception(myMessage),true); myEx.ShowDialog(); });
                }
                return dtExport;
            }
            catch (Exception ex)
            { throw ex; }
        }
    }
}
