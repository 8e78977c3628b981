/*
 * A dialog collects a start date and time, an optional end date and time, a duration flag, a title
 * and a description for a timeline event, then saves them through K_Timeline on a background
 * thread. The constructors prefill the controls from the current time, from passed values, or from
 * a K_Timeline loaded by id. BuOK_Click validates the controls and copies their values into the
 * fields, and Creer or Modifier sends those fields. Both worker methods reach the UI only through
 * the dispatcher. On success they refresh the selected Timeline document found by
 * GetTimelineControl and close the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using KankuruLL;
using NorriNix.controles;
using Xceed.Wpf.AvalonDock.Layout;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for TimelineAddEvent.xaml
    /// </summary>
    public partial class TimelineAddEvent : Window
    {
        #region "FIELDS"
        /// <summary>
        /// Chooses the save path in BuOK_Click: "I" runs Creer, and any other value runs Modifier.
        /// </summary>
        private string _mode;
        private int _instanceId;
        private int _eventType;
        /// <summary>
        /// Set by the constructors that take an eventDate; BuOK_Click overwrites it only while
        /// datePickerMin is enabled.
        /// </summary>
        private DateTime _dateDebut;
        /// <summary>
        /// Overwritten in BuOK_Click only when datePickerMax has a selected date; otherwise it
        /// keeps the constructor value or default(DateTime).
        /// </summary>
        private DateTime _dateFin;
        private bool _isDuration;
        private string _titre;
        private string _description;
        /// <summary>
        /// Assigned only by the timelineId constructor, and Modifier writes the edited values onto
        /// this object.
        /// </summary>
        private K_Timeline _timeLine;
        #endregion

        #region "CONSTRUCTORS"
        /// <summary>
        /// The start and end pickers get defaults from FixerValeurDefaut, and the title and
        /// description start empty.
        /// </summary>
        public TimelineAddEvent(string Mode, int instanceId, int eventType)
        {
            InitializeComponent();
            this._mode = Mode;
            this._instanceId = instanceId;
            this._eventType = eventType;
            FixerValeurDefaut();
        }

        public TimelineAddEvent(string Mode, int instanceId, int eventType, DateTime eventDate, string eventTitre, string eventDescription)
        {
            InitializeComponent();
            this._mode = Mode;
            this._instanceId = instanceId;
            this._eventType = eventType;
            this._dateDebut = eventDate;
            // With the start pickers disabled, BuOK_Click skips reading them, so _dateDebut keeps
            // eventDate even though the pickers show no date.
            datePickerMin.IsEnabled = false;
            timePickerMin.IsEnabled = false;
            this.TxtTitle.Text = eventTitre;
            this.TxtDescription.Text = eventDescription;
            this.hasDuration.IsChecked = false;
        }

        /// <summary>
        /// Both the start and the end are fixed by the caller; only the title and description stay
        /// editable.
        /// </summary>
        public TimelineAddEvent(string Mode, int instanceId, int eventType, DateTime eventDate, DateTime eventDateFin, string eventTitre, string eventDescription)
        {
            InitializeComponent();
            this._mode = Mode;
            this._instanceId = instanceId;
            this._eventType = eventType;
            this._dateDebut = eventDate;
            this._dateFin = eventDateFin;
            datePickerMin.IsEnabled = false;
            timePickerMin.IsEnabled = false;
            this.TxtTitle.Text = eventTitre;
            this.TxtDescription.Text = eventDescription;
            this.hasDuration.IsChecked = true;
            // These are disabled after hasDuration is checked because hasDuration_Checked enables
            // them. With the order reversed, they could end up editable if that handler runs.
            // Since they hold no date, BuOK_Click keeps _dateFin from eventDateFin.
            datePickerMax.IsEnabled = false;
            timePickerMax.IsEnabled = false;
        }

        /// <summary>
        /// Loads the existing record by id and copies every stored value into the controls, leaving
        /// the start and end editable.
        /// </summary>
        public TimelineAddEvent(string Mode, int timelineId)
        {
            InitializeComponent();
            this._mode = Mode;
            this._timeLine = new K_Timeline(timelineId);
            this._instanceId = this._timeLine.InstanceId;
            this._eventType = this._timeLine.EventType;
            datePickerMin.SelectedDate = this._timeLine.DateDebut;
            // SetTime takes the hour and minute as strings, so 9:05 is passed as "9" and "5".
            timePickerMin.SetTime(this._timeLine.DateDebut.Hour.ToString(), this._timeLine.DateDebut.Minute.ToString());
            datePickerMax.SelectedDate = this._timeLine.DateFin;
            timePickerMax.SetTime(this._timeLine.DateFin.Hour.ToString(), this._timeLine.DateFin.Minute.ToString());
            this.TxtTitle.Text = this._timeLine.Titre;
            this.TxtDescription.Text = this._timeLine.Description;
            this.hasDuration.IsChecked = this._timeLine.IsDuration;
        }
        #endregion

        /// <summary>
        /// Sets the start to today at the current hour and the end one hour later. At 23:40 the end
        /// becomes the next day's date at hour 0, because AddHours(1) crosses midnight before .Date
        /// is taken.
        /// </summary>
        private void FixerValeurDefaut()
        {
            //Definir la date du jour par defaut
            DateTime __now = DateTime.Now;
            datePickerMin.SelectedDate = __now.Date;
            // Only the hour is passed, so the minutes stay at whatever the time picker uses by
            // default.
            timePickerMin.SetTime(__now.Hour.ToString());
            DateTime __next = DateTime.Now.AddHours(1);
            datePickerMax.SelectedDate = __next.Date;
            timePickerMax.SetTime(__next.Hour.ToString());
        }

        /// <summary>
        /// Reads every control into the fields first, then rejects an empty title, then starts the
        /// worker thread, which reads only the fields and not the controls.
        /// </summary>
        private void BuOK_Click(object sender, RoutedEventArgs e)
        {
            if (datePickerMin.IsEnabled)
            {
                if (!datePickerMin.SelectedDate.HasValue)
                {
                    ExceptionBox __dbox = new ExceptionBox(new Exception("Start date is requisite !"), true);
                    __dbox.ShowDialog();
                    return;
                }
                // SelectedDate.Value is midnight of the chosen day, so picking day D with 14 and
                // 30 gives D at 14:30.
                this._dateDebut = datePickerMin.SelectedDate.Value.AddHours(timePickerMin.getHeure()).AddMinutes(timePickerMin.getMinute());
            }
            // The end is read whenever a date is selected, even when hasDuration is unchecked;
            // _isDuration records whether the end counts.
            if (datePickerMax.SelectedDate.HasValue)
            {
                this._dateFin = datePickerMax.SelectedDate.Value.AddHours(timePickerMax.getHeure()).AddMinutes(timePickerMax.getMinute());
            }
            // IsChecked.Value throws if hasDuration is in the indeterminate (null) state, so the
            // checkbox must be checked or unchecked here.
            this._isDuration = hasDuration.IsChecked.Value;
            this._titre = TxtTitle.Text;
            this._description = TxtDescription.Text;

            //Controler que le titre n'est pas vide
            if (this._titre == string.Empty)
            {
                // Only an exactly empty title is rejected; a title of spaces passes.
                ExceptionBox __ebox = new ExceptionBox(new Exception("Title is requisite !"),true);
                __ebox.ShowDialog();
                return;
            }

            // The save runs off the UI thread so the window keeps responding while busyAnimation
            // shows.
            if (this._mode == "I")
            {
                //Creer la tache d'execution
                System.Threading.Thread __thread = new System.Threading.Thread(this.Creer);
                __thread.Start();
            }
            else 
            {
                 //Creer la tache d'execution
                System.Threading.Thread __thread = new System.Threading.Thread(this.Modifier);
                __thread.Start();
            }


        }

        /// <summary>
        /// Runs on the worker thread. It stamps UpdatedBy with the Windows user name, copies the
        /// fields onto _timeLine and calls its Modifier. On an error it shows the exception through
        /// the dispatcher and returns without closing the window.
        /// </summary>
        private void Modifier()
        {
            // BeginInvoke does not wait, so the save continues while the animation is queued to
            // appear.
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            this._timeLine.UpdatedBy = System.Environment.UserName;
            this._timeLine.DateDebut = this._dateDebut;
            this._timeLine.DateFin = this._dateFin;
            this._timeLine.IsDuration = this._isDuration;
            this._timeLine.Titre = this._titre;
            this._timeLine.Description = this._description;

            Exception _ex = null;
            this._timeLine.Modifier(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox __ebox = new ExceptionBox(_ex, false);
                    __ebox.ShowDialog();
                }));
                return;
            }
            // On success the refresh, the hiding of the animation and the close all run together
            // on the UI thread, in that order.
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                controles.Timeline tm = this.GetTimelineControl();
                if (tm != null)
                {
                    tm.Refresh();
                }
                busyAnimation.Visibility = Visibility.Hidden;
                this.Close();
            }));


        }

        /// <summary>
        /// Same flow as Modifier, except it builds a new K_Timeline stamped with CreatedBy and
        /// carries the InstanceId and EventType given to the constructor.
        /// </summary>
        private void Creer()
        {
            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            K_Timeline __timeline = new K_Timeline();
            __timeline.CreatedBy = System.Environment.UserName;
            __timeline.DateDebut = this._dateDebut;
            __timeline.DateFin = this._dateFin;
            __timeline.IsDuration = this._isDuration;
            __timeline.Titre = this._titre;
            __timeline.Description = this._description;
            __timeline.InstanceId = this._instanceId;
            __timeline.EventType = this._eventType;
            Exception _ex = null;
            __timeline.Creer(out _ex);
            if (_ex != null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ExceptionBox __ebox = new ExceptionBox(_ex, false);
                    __ebox.ShowDialog();
                }));
                return;
            }

            busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                controles.Timeline tm = GetTimelineControl();
                if (tm != null) 
                {
                    tm.Refresh();
                }
                busyAnimation.Visibility = Visibility.Hidden;
                this.Close();
            }));
            
        }

        /// <summary>
        /// Scans the document pane for selected items whose content is a Timeline and returns the
        /// last match. It returns null when there is no pane or no such item. It is called only
        /// inside dispatcher callbacks, so it runs on the UI thread.
        /// </summary>
        private controles.Timeline GetTimelineControl()
        {
             controles.Timeline _result = null;
             LayoutDocumentPane __pane = MyContext.GetDocumentPane();
             if (__pane != null) 
             {
                 foreach (LayoutContent __layoutContent in __pane.Children)
                 {
                     if (__layoutContent.IsSelected) 
                     {
                         if (__layoutContent.Content is controles.Timeline) 
                         {
                             _result = (controles.Timeline)__layoutContent.Content;
                         }
                     }
                 }
             }
            return _result;
        }


        /// <summary>
        /// Closes without saving or validating anything.
        /// </summary>
        private void BuCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Checking the duration box makes the end pickers editable, and unchecking it below locks
        /// them again.
        /// </summary>
        private void hasDuration_Checked(object sender, RoutedEventArgs e)
        {
            this.timePickerMax.IsEnabled = true;
            this.datePickerMax.IsEnabled = true;
        }

        private void hasDuration_Unchecked(object sender, RoutedEventArgs e)
        {
            this.timePickerMax.IsEnabled = false;
            this.datePickerMax.IsEnabled = false;
        }

    }
}
