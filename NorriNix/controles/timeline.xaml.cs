/*
 * Loads the events of one server instance for a chosen date range and draws them on a timeline,
 * with buttons to add, update and delete events. Both constructors set the server and instance
 * context, from MyContext or from their arguments, and then call LoadTimeline, which fills the
 * pickers with a range of six days either side of now and calls ChargerTimeline. ChargerTimeline
 * copies the pickers, check boxes and row-count combo into fields on the UI thread. It then starts
 * a worker thread running AsyncChargerTimeline, which fetches K_Timeline items, turns them into
 * TimelineEvent objects and passes them back to the UI through the Dispatcher. Deleting events and
 * Refresh reload through the same path.
 */
#region USING *** -- ne pas modifier manuellement --
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Threading;
using KankuruLL;
using TimelineLibrary;
#endregion

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour timeline.xaml
    /// </summary>
    public partial class Timeline : UserControl
    {
        #region ATTRIBUTS ET PROPRIETAIRES *** -- ne pas modifier manuellement --
        string _contexteServer = string.Empty; // Serveur en cours d'analyse

        private string _contexteInstance = string.Empty; // Instance en cours d'analyse

        /// <summary>
        /// Guards ChargerContexte; the admin constructor sets it to true with its own values, so
        /// MyContext is not read over them.
        /// </summary>
        private bool _isContextLoaded = false;// Permet d'eviter la surcharge du formulaitre

        /// <summary>
        /// _dateDebut and _dateFin are written by CalculPlageDate on the UI thread and read by the
        /// worker thread in AsyncChargerTimeline.
        /// </summary>
        private DateTime _dateDebut; // Date limute inf

        private DateTime _dateFin; // Date limite sup

        private bool _isMyEvent; // Evenement perso

        private bool _isLogEvent; // Log MSSQL

        private bool _isJobEvent; // Job MSSQL

        /// <summary>
        /// Number of rows the events are spread over, taken from the Tag of the selected
        /// ComboRowCount item; if it stays 0, the row index in AsyncChargerTimeline stays 0 for
        /// every event because index &lt; -1 is false.
        /// </summary>
        private int _nbLignes;
        #endregion

        #region CONSTRUCTEURS
        /// <summary>
        /// Constructeur utilisé en mode analyse
        /// </summary>
        public Timeline()
        {
            InitializeComponent();
            // The context must be set before LoadTimeline, because the worker thread it starts
            // builds K_Serveur from _contexteServer.
            ChargerContexte();
            LoadTimeline();
        }

        /// <summary>
        /// Constructeur utilise en mode admin
        /// </summary>
        /// <param name="pServer"></param>
        /// <param name="pInstance"></param>
        public Timeline(string pServer, string pInstance)
        {
            InitializeComponent();
            _contexteServer = pServer;
            _contexteInstance = pInstance;
            _isContextLoaded = true;
            LoadTimeline();
        }
        #endregion

        #region MISE EN FORME FICHE *** -- L’utilisateur peut saisir ci-dessous le code personnalisé --
        /// <summary>
        /// Fonction qui charge la timeline
        /// </summary>
        private void LoadTimeline()
        {
            // Initial bounds of twelve days centred on now; ChargerTimeline replaces them with the
            // range from the pickers.
            timeline.MinDateTime = DateTime.Now.AddDays(-6);
            timeline.MaxDateTime = DateTime.Now.AddDays(6);
            timeline.CurrentDateTime = DateTime.Now;

            // The pickers must be filled first, because ChargerTimeline returns early if either
            // date picker has no date.
            FixerValeurDefaut();
            ChargerTimeline();
        }
        #endregion

        #region AUTRES FONCTIONS

        /// <summary>
        /// Charge le contexte si pas déjà effectué
        /// </summary>
        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                this._contexteServer = MyContext.GetServer();
                this._contexteInstance = MyContext.GetInstance();

                _isContextLoaded = true;
            }
        }

        private void FixerValeurDefaut()
        {
            // Calcul de la date minimal
            DateTime dateMini;
            dateMini = DateTime.Now.AddDays(-6);
            this.datePickerMin.SelectedDate = dateMini.Date;
            // Only the hour text is passed to the time picker, and the date picker keeps only the
            // day part, so the minutes of now are not carried over.
            timePickerMin.SetTime(dateMini.Hour.ToString());

            // Calcul de la date maximal
            DateTime dateMaxi;
            dateMaxi= DateTime.Now.AddDays(6);
            this.datePickerMax.SelectedDate = dateMaxi.Date;
            timePickerMax.SetTime(dateMaxi.Hour.ToString());
        }

        /// <summary>
        /// Builds each bound as the picker date at midnight plus the time picker's hours and
        /// minutes; SelectedDate.Value throws if a picker has no date, so callers check HasValue
        /// first, as ChargerTimeline does.
        /// </summary>
        private void CalculPlageDate()
        {
           this._dateDebut = this.datePickerMin.SelectedDate.Value
                    .AddHours(timePickerMin.getHeure())
                    .AddMinutes(timePickerMin.getMinute());
                
            this._dateFin = this.datePickerMax.SelectedDate.Value
                 .AddHours(timePickerMax.getHeure())
                 .AddMinutes(timePickerMax.getMinute());
        }


        /// <summary>
        /// Fonction qui charge la timeline
        /// </summary>
        private void ChargerTimeline()
        {
            // Récupération des parametres
            if (!datePickerMin.SelectedDate.HasValue || !datePickerMax.SelectedDate.HasValue)
                return;
            CalculPlageDate();
            // IsChecked is a nullable bool, so Value throws if a check box is in the indeterminate
            // state.
            this._isMyEvent = CBMyEvent.IsChecked.Value;
            this._isLogEvent = CBLogEvent.IsChecked.Value;
            this._isJobEvent = CBJobEvent.IsChecked.Value;
            
            ComboBoxItem comboItem = ComboRowCount.SelectedItem as ComboBoxItem;
            if( comboItem != null && comboItem.Tag != null)
            {
                // Int32.Parse throws if the Tag is not integer text; when no item with a Tag is
                // selected, the previous _nbLignes is kept.
                this._nbLignes = Int32.Parse(comboItem.Tag.ToString());
            }

            // MAJ des dates de la timeline
            timeline.MinDateTime = this._dateDebut;
            timeline.MaxDateTime = this._dateFin;
            // Chargement des données
            ThreadStart methodDelagateStart = new ThreadStart(AsyncChargerTimeline);
            Thread threadStart = new Thread(methodDelagateStart);
            threadStart.Start();

        }



        private void AsyncChargerTimeline()
        {
            // Affichage animation
            busyAnimation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));
            
            // Pause
            Thread.Sleep(500);
      
            // Chargement du serveur et de l'instance du contexte
            K_Serveur leServeurContexte = new K_Serveur(_contexteServer);
            // The instance is looked up with the Id of the server built from the context name, on
            // the worker thread.
            K_Instance lInstanceContexte = new K_Instance(_contexteInstance, leServeurContexte.Id);
            // On charge les événements de l'instance
            Exception myException = null;
            // Runs on the worker thread and reads the fields that ChargerTimeline filled before
            // starting the thread, so the range and filters must be set before Start().
            // myException holds the last source that failed; it is shown, and the events the other
            // sources gave are still drawn.
            List<K_Timeline> laListe = lInstanceContexte.GetTimeline(out myException, this._dateDebut, this._dateFin, this._isMyEvent, this._isLogEvent, this._isJobEvent);
            if (myException != null)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    FaireUneExceptionUtilisateur(myException, false);
                }));
            }

            // index is the row each event is forced onto and cycles from 0 to _nbLignes - 1; with
            // _nbLignes at 3, successive events get rows 0, 1, 2, 0, 1.
            List<TimelineEvent> maListe = new List<TimelineEvent>();
            int index = 0;

            foreach (K_Timeline item in laListe)
            {
                
                    TimelineEvent timeLineEvent = new TimelineEvent()
                    {
                        RowOverride = index,
                        Id = item.Id.ToString(),
                        StartDate = item.DateDebut,
                        EndDate = item.DateFin,
                        Title = item.Titre,
                        Description  = item.CreatedBy,
                        IsDuration = item.IsDuration,
                    };

                    // Description becomes the creator, then the updater in parentheses when it is
                    // non-empty and differs, then " : " and the event text, as in "A (B) : text".
                    if( item.UpdatedBy != string.Empty && item.UpdatedBy != item.CreatedBy )
                    {
                        timeLineEvent.Description += " (" + item.UpdatedBy +")";
                    }

                timeLineEvent.Description += " : " + item.Description ;

                // Types 1, 2 and 3 get Green, Red and Blue; any other value leaves EventColor at
                // its initial value.
                switch (item.EventType)
                    {
                        case 1: timeLineEvent.EventColor = "Green";
                            break;
                        case 2: timeLineEvent.EventColor = "Red";
                            break;
                        case 3: timeLineEvent.EventColor = "Blue";
                            break;
                    }

                    maListe.Add(timeLineEvent);

                if (index < _nbLignes - 1 )
                {
                    index ++;
                }
                else
                {
                    index = 0;
                }
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Hands the built list to the timeline control on the UI thread.
                timeline.ResetEvents(maListe, false);
            }));

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Queued after the ResetEvents call at the same priority, so the animation is
                // hidden after the events are handed over.
                busyAnimation.Visibility = Visibility.Hidden;
            }));
        }

        #endregion


        #region AFFICHAGE EXCEPTION
        /// <summary>
        /// Afficher une exception utilisateur
        /// </summary>
        /// <param name="myException">Exception à afficher</param>
        /// <param name="IsInformation">True - affichage avec l'image d'information; False - affichage sans image</param>
        private void FaireUneExceptionUtilisateur(Exception myException, bool IsInformation)
        {
            ExceptionBox myExceptionBox = new ExceptionBox(myException, IsInformation);
            // ShowDialog blocks until the box is closed.
            myExceptionBox.ShowDialog();
        }
        #endregion

        #region ACTIONS UTILISATEURS *** -- ne pas modifier manuellement --

        private void BuAddEvent_Click(object sender, RoutedEventArgs e)
        {
            // Chargement du serveur et de l'instance du contexte
            K_Serveur leServeurContexte = new K_Serveur(_contexteServer);
            // Same context lookup as the worker does, but here on the UI thread.
            K_Instance lInstanceContexte = new K_Instance(_contexteInstance, leServeurContexte.Id);

            TimelineAddEvent formAdd = new TimelineAddEvent("I", lInstanceContexte.Id, 1);
            // The form is opened non-modally and the timeline is not reloaded here, so a new event
            // shows only after a later refresh.
            formAdd.Show();
        }

        private void BuUpdateEvent_Click(object sender, RoutedEventArgs e)
        {
            if (timeline.SelectedTimelineEvents.Count > 0)
            {

                // Only the first selected event is edited; its Id string is parsed back to an int,
                // as AsyncChargerTimeline stored it from item.Id.
                int idEvent = Int32.Parse(timeline.SelectedTimelineEvents[0].Id);
                TimelineAddEvent formAdd = new TimelineAddEvent("U", idEvent);
                formAdd.Show();
            }
            else
            {
                FaireUneExceptionUtilisateur(new Exception("You must select an event to update it !"), true);
            }
            
        }

        private void BuDeleteEvent_Click(object sender, RoutedEventArgs e)
        {
            if (timeline.SelectedTimelineEvents.Count > 0)
            {
                string message;
                if (timeline.SelectedTimelineEvents.Count > 1)
                {
                    // With three events selected, the question reads "Do you want to delete 3
                    // Events ?".
                    message = timeline.SelectedTimelineEvents.Count + " Events ";
                }
                else
                {
                    message = "'" + timeline.SelectedTimelineEvents[0].Title + "' Event ";
                }

                if (MessageBox.Show("Do you want to delete " + message + "?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Exception myException = null;

                    // Events are deleted one by one; on the first failure the error is shown and
                    // the method returns without reloading, so events already deleted stay on
                    // screen until the next refresh.
                    foreach (TimelineEvent item in timeline.SelectedTimelineEvents)
                    {
                        string idTimeLine = item.Id;
                        K_Timeline leTimeline = new K_Timeline();
                        leTimeline.Supprimer(idTimeLine, out myException);

                        if (myException != null)
                        {
                            FaireUneExceptionUtilisateur(myException, false);
                            return;
                        }
                    }

                    // Reached only when every deletion succeeded.
                    ChargerTimeline();
                }
            }
            else
            {
                FaireUneExceptionUtilisateur(new Exception("You must select an event to delete it !"), true);
            }
        }
        #endregion

        #region GERE LES EVENTS

        private void BuLoader_Click(object sender, EventArgs e)
        {
            // Charger les données de la timeline
            this.Refresh();
        }

        public void Refresh()
        {
            // Charger les données de la timeline
            timeline.ClearEvents();
            ChargerTimeline();
        }



        #endregion
    }
}
