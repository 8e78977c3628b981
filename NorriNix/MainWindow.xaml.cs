/*
 * Hosts the main ribbon window and its docking layout, and tracks background threads and timers. A
 * 2-second timer started in the constructor writes thread and timer counts from ActiveThreads and
 * ActiveDispatcherTimers to the status bar; other code fills those public lists. The loader
 * methods open document tabs in the pane returned by MyContext.GetDocumentPane, or rebuild the
 * server explorer. On unload every registered timer is stopped and every registered thread
 * aborted; closing a document aborts only the threads tagged with its ContentId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using NorriNix.controles;
using System.Windows.Controls.Ribbon;
using System.Threading;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;




namespace NorriNix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>   
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Not in ActiveDispatcherTimers, so KillAllDispatcherTimer does not stop this timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherDebug;
        /// <summary>
        /// Each entry pairs a thread with the ContentId of the tab that owns it, which lets
        /// document closing find it.
        /// </summary>
        public List<ThreadContext> ActiveThreads = new List<ThreadContext>();
        public List<DispatcherTimer> ActiveDispatcherTimers= new List<DispatcherTimer>();

        public MainWindow()
        {
            InitializeComponent();
            dispatcherDebug = new DispatcherTimer();
            dispatcherDebug.Tick += dispatcherDebug_Tick;
            dispatcherDebug.Interval = new TimeSpan(0, 0, 0, 2);
            dispatcherDebug.Start();
        }

       

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The title is a fixed prefix followed by the assembly version, e.g. "V.1.2.0.0" for
            // version 1.2.0.0.
            this.Title = "Kankuru V." + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        
            // Runs on Loaded because the window's HwndSource exists only once it has a handle.
            RenderWindowPatch();
        }     

        /// <summary>
        /// Permet d'eviter le bug de rendu en forçant le rendu logiciel de la fenetre
        /// </summary>
        private void RenderWindowPatch()
        {
            // Any exception, such as a null source, is swallowed and the window keeps its current
            // render mode.
            try
            {
                var hwndsource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                var rendertarget = hwndsource.CompositionTarget;
                rendertarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Carries the search filter across a reload. The old view's filter is saved and its items
        /// cleared, a new view replaces it, and a non-empty saved filter is reapplied and searched.
        /// </summary>
        public void ChargerServerExplorer()
        {
            var strf = string.Empty;
            if (TreeExplorer != null && TreeExplorer.Content is TreeviewServeur)
            {
                var view=TreeExplorer.Content as TreeviewServeur;
                if (view != null)
                {
                    strf = view.Filter;
                    view.treeView1.Items.Clear();
                }

            }

            TreeviewServeur newt = new TreeviewServeur();
            TreeExplorer.Content = newt;
            TreeExplorer.Show();
            if (!String.IsNullOrEmpty(strf))
            {
                newt.Filter = strf;
                newt.SearchServer();
            }
        }

        public void ChargerNews()
        {
            // Each tab loader does nothing when no document pane is found.
            LayoutDocumentPane ldp = MyContext.GetDocumentPane();
            if (ldp != null)
            {
                LayoutDocument ld = new LayoutDocument();
                ld.Title = "Kankuru news";
                ldp.Children.Add(ld);
                ld.IsActive = true;

                // The same GUID goes to the tab and to the control, so threads the control
                // registers under it are aborted when this tab closes.
                string contentID = Guid.NewGuid().ToString();
                ld.ContentId = contentID;

                Dalbelor_Browser navUC = new Dalbelor_Browser(contentID);
                ld.Content = navUC;


            }
        }

        public void ChargerAutoDashboard()
        {
            LayoutDocumentPane ldp = MyContext.GetDocumentPane();
            if (ldp != null)
            {
                LayoutDocument ld = new LayoutDocument();
                ld.Title = "Dashboard";
                ldp.Children.Add(ld);
                ld.IsActive = true;
                var contentID = Guid.NewGuid().ToString();
                Dashboard navUC = new Dashboard(contentID,true);
                ld.Content = navUC;
                ld.ContentId = contentID;              


            }
        }

        /// <summary>
        /// No ContentId is set here, so the closing handler skips this tab; Url is assigned before
        /// ChargerNews is called.
        /// </summary>
        public void ChargerComponentsLicence()
        {
            LayoutDocumentPane ldp = MyContext.GetDocumentPane();
            if (ldp != null)
            {
                LayoutDocument ld = new LayoutDocument();
                ld.Title = "Components Licence";
                ldp.Children.Add(ld);
                ld.IsActive = true;

                Kankuru_News navUC = new Kankuru_News();
                navUC.Url = "http://software.example/download/licence/";
                ld.Content = navUC;

                navUC.ChargerNews();
            }
        }

        /// <summary>
        /// Same steps as the licence tab, with a different address.
        /// </summary>
        public void ChargerContact()
        {
            LayoutDocumentPane ldp = MyContext.GetDocumentPane();
            if (ldp != null)
            {
                LayoutDocument ld = new LayoutDocument();
                ld.Title = "Kankuru Contact";
                ldp.Children.Add(ld);
                ld.IsActive = true;

                Kankuru_News navUC = new Kankuru_News();
                navUC.Url = "https://twitter.com/example_contact";
                ld.Content = navUC;

                navUC.ChargerNews();
            }
        }

        #region Scope

        private void MainWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Timers are stopped before threads are aborted; neither list is cleared afterwards.
            KillAllDispatcherTimer();

            KillAllThreads();


        }

        private void KillAllThreads()
        {
            foreach (var thread in ActiveThreads)
            {
                thread.ThreadInfo.Abort();
            }
        }

        private void KillAllDispatcherTimer()
        {
            foreach (var dt in ActiveDispatcherTimers)
            {
                // Skips null entries and timers that are already disabled.
                if (dt != null && dt.IsEnabled)
                {
                    dt.IsEnabled = false;
                    dt.Stop();
                }
            }
        }

        private void MyDockingManager_OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            if (e != null && e.Document != null && !string.IsNullOrEmpty(e.Document.ContentId))
            {
                var contentId = e.Document.ContentId;

                // ToList takes a snapshot, so the loop does not enumerate ActiveThreads directly
                // while UnregisterThread is called for each match.
                foreach (var tc in ActiveThreads.Where(tc => tc.ContentId == contentId).ToList())
                {
                    tc.ThreadInfo.Abort();
                    KankuruHelper.UnregisterThread(tc.ThreadInfo, contentId);
                }
            }

        }

        #endregion

        private void dispatcherDebug_Tick(object sender, EventArgs e)
        {
            // Example: 5 timers with 3 enabled and 4 threads with 2 running gives "Ti / Th : 5(3)
            // / 4(2)  ".
            StatusVersion.Content = String.Format("Ti / Th : {0}({1}) / {2}({3})  ",
                ActiveDispatcherTimers.Count, ActiveDispatcherTimers.Where(d => d.IsEnabled).Count(),
                ActiveThreads.Count, ActiveThreads.Where(t => t.ThreadInfo.ThreadState == ThreadState.Running).Count());
        }
    }
}
