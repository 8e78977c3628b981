/*
 * Holds shared helpers for the WPF shell. KankuruHelper converts object lists to a DataTable and
 * GDI bitmaps to WPF images. It also tracks worker threads and DispatcherTimers on the main window
 * so they can be stopped, and checks whether a docked document with a given content id is still
 * open. MyContext stores the current explorer selection (group, server, instance, database, table,
 * view, column, index, stored procedure) as string entries in Application.Current.Properties. Its
 * getters return an empty string or 0 when an entry is unset. It also finds the main window and
 * its docking panes by scanning the open windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xceed.Wpf.AvalonDock.Layout;
using ICSharpCode.AvalonEdit;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock.Layout.Serialization;
using NorriNix.controles;
using Xceed.Wpf.Toolkit;
using System.ServiceModel.Security;

namespace NorriNix
{
    public static class KankuruHelper
    {
        /// <summary>
        /// Builds one column per public instance property of T and one row per item, reading values
        /// by reflection in the same property order as the columns. For example, a class with Name
        /// (string) and Age (int?) yields columns Name:String and Age:Int32.
        /// </summary>
        public static System.Data.DataTable ToDataTable<T>(this IEnumerable<T> items)
        {
            System.Data.DataTable tb = new System.Data.DataTable(typeof(T).Name);

            PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo prop in props)
            {
                // DataColumn does not accept Nullable<T> as a column type, so nullable property
                // types are unwrapped to their underlying type; other types are used as they are.
                System.Data.DataColumn dc = new System.Data.DataColumn(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                tb.Columns.Add(dc);
            }
            foreach (T item in items)
            {
                var values = new object[props.Length];
                for (int i = 0; i < props.Length; i++)
                {
                    //inserting property values to datatable rows
                    values[i] = props[i].GetValue(item, null);
                }
                // Rows.Add maps values by position, which matches because the values array and the
                // columns both come from the same props array.
                tb.Rows.Add(values);
            }

            return tb;
        }

        /// <summary>
        /// GetHbitmap returns an unmanaged GDI handle that the garbage collector does not free;
        /// gdi32's DeleteObject releases it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Copies a System.Drawing bitmap into a WPF BitmapSource through a temporary GDI handle.
        /// On any error it logs the exception and returns null, so callers must handle a null
        /// result.
        /// </summary>
        public static BitmapSource loadBitmap(System.Drawing.Bitmap source)
        {
            BitmapSource result = null;
            try
            {
                IntPtr hBitmap = source.GetHbitmap();
                try
                {
                    result = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
                                                                                          IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    // In a finally block the handle is released whether or not the conversion
                    // succeeds; CreateBitmapSourceFromHBitmap copies the pixels, so the handle is
                    // no longer needed afterwards.
                    DeleteObject(hBitmap);
                }
            }
            catch (Exception e)
            {
                KankuruLL.ToolBox.LogErreur(e);
            }
            return result;
        }

        /// <summary>
        /// Records a worker thread against a document content id on the main window so it can later
        /// be found and aborted. Dead entries are pruned first, so the list does not keep growing
        /// with finished threads.
        /// </summary>
        public static void RegisterThread(Thread t, string contentId)
        {
            MainWindow mw = MyContext.GetMainWindow();
            RemoveDeadThreads();

            mw.ActiveThreads.Add(new ThreadContext { ContentId = contentId, ThreadInfo = t });
        }

        /// <summary>
        /// Stops the thread before removing its entry, so the list and the running threads stay in
        /// step. An entry is removed only when both the thread and the content id match.
        /// </summary>
        public static void UnregisterThread(Thread t, string contentId)
        {
            MainWindow mw = MyContext.GetMainWindow();
            // Thread.Abort raises a ThreadAbortException inside the target thread, which can
            // interrupt it at any point in its work.
            t.Abort();
            mw.ActiveThreads.Remove(mw.ActiveThreads.SingleOrDefault(tt => tt.ThreadInfo == t && tt.ContentId == contentId));
        }

        private static void RemoveDeadThreads()
        {
            MainWindow mw = MyContext.GetMainWindow();

            // Only threads that are stopped or aborted count as dead; blocked, sleeping, waiting
            // or background threads are kept. ToList takes a snapshot so the list can be
            // changed inside the loop.
            foreach (ThreadContext thread in mw.ActiveThreads.Where(a => (a.ThreadInfo.ThreadState & (ThreadState.Stopped | ThreadState.Aborted)) != 0).ToList())
            {
                mw.ActiveThreads.Remove(thread);
            }
        }

        /// <summary>
        /// Timers are kept on the main window so that UnregisterDispatcherTimer, or any other code
        /// with access to ActiveDispatcherTimers, can stop them.
        /// </summary>
        public static void RegisterDispatcherTimer(DispatcherTimer d)
        {
            MainWindow mw = MyContext.GetMainWindow();
            mw.ActiveDispatcherTimers.Add(d);
        }
        public static void UnregisterDispatcherTimer(DispatcherTimer d)
        {
            MainWindow mw = MyContext.GetMainWindow();
            // The timer is turned off before it leaves the list, so no further Tick events fire
            // once it is unregistered.
            d.IsEnabled = false;
            d.Stop();
            mw.ActiveDispatcherTimers.Remove(d);
        }

        /// <summary>
        /// Returns whether any document pane of the main window holds a document with this content
        /// id. The scan goes through every pane and document without stopping early.
        /// </summary>
        public static bool SheetStillOpen(string contentId)
        {
            // A null or empty id is treated as still open, so work that has no document tied to it
            // is never cancelled by this check.
            if (string.IsNullOrEmpty(contentId))
            {
                return true;
            }

            bool trouve = false;
            foreach (var d in MyContext.GetDocumentPanes())
            {
                if (d != null)
                {
                    foreach (LayoutContent doc in d.Children)
                    {
                        if (doc.ContentId != null)
                        {
                            if (doc.ContentId == contentId)
                            {
                                trouve = true;
                            }
                        }
                    }
                }
            }

            return trouve;
        }
    }

    public class ThreadContext
    {
        public Thread ThreadInfo { get; set; }
        public string ContentId { get; set; }
    }


    /// <summary>
    /// A single, application-wide store for the current selection, kept in
    /// Application.Current.Properties. Every getter reads those string keys, so the key spelled in
    /// Set must match the one read back.
    /// </summary>
    public static class MyContext
    {
        // *** Kankuru Server ***

        public static void SetKankuruServer(string cnx)
        {
            Application.Current.Properties["KankuruServer"] = cnx;
        }
        public static string GetKankuruServer(string cnx)
        {
            return Application.Current.Properties["KankuruServer"].ToString();
        }

        /// <summary>
        /// Scans all open windows and returns the last MainWindow found, or null when there is
        /// none. Callers that use the result directly fail while the splash is the only window.
        /// </summary>
        public static MainWindow GetMainWindow()
        {
            MainWindow mainWindow = null;
            // During shutdown or before any window exists, Application.Current or its window list
            // can be empty, so these checks let the method return null instead of iterating.
            if (Application.Current != null && Application.Current.Windows != null && Application.Current.Windows.Count > 0)
            {
                foreach (Window window in Application.Current.Windows)
                {
                    if (window is MainWindow)
                    {
                        mainWindow = window as MainWindow;
                    }
                }
            }
            return mainWindow;
        }

        public static LayoutDocumentPane GetDocumentPane()
        {

            // Returns only the first document pane found in the layout tree; GetDocumentPanes
            // returns all of them.
            return (GetMainWindow().FindName("MyDockingManager") as DockingManager).Layout.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
        }

        /// <summary>
        /// Copies every LayoutDocumentPane in the docking layout into a new list, so callers get a
        /// snapshot that does not change if the layout changes later.
        /// </summary>
        public static List<LayoutDocumentPane> GetDocumentPanes()
        {
            var recap = new List<LayoutDocumentPane>();

            var dmag = GetMainWindow().FindName("MyDockingManager") as DockingManager;
            var lay = dmag.Layout;
            var des = lay.Descendents();
            var desDoc = des.OfType<LayoutDocumentPane>();
            foreach (var d in desDoc)
            {
                recap.Add(d);
            }

            return recap;
        }

        /// <summary>
        /// Looks up the anchorable pane by name on the docking manager; the result is null if that
        /// name is not registered there.
        /// </summary>
        public static LayoutAnchorablePane GetLayoutAnchorablePaneTree()
        {
            return (GetMainWindow().FindName("MyDockingManager") as DockingManager).FindName("LayoutAnchorablePaneTreeRight") as LayoutAnchorablePane;
        }


        /// <summary>
        /// Replaces all nine selection values at once, so any level passed as null or empty clears
        /// that level. The toolbar is then refreshed so it reflects the new selection.
        /// </summary>
        public static void Set(string _groupe, string _serveur, string _instance, string _database, string _table, string _vue, string _colonne, string _index, string _sp)
        {
            Application.Current.Properties["groupe"] = _groupe;
            Application.Current.Properties["serveur"] = _serveur;
            Application.Current.Properties["instance"] = _instance;
            Application.Current.Properties["database"] = _database;
            Application.Current.Properties["table"] = _table;
            Application.Current.Properties["vue"] = _vue;
            Application.Current.Properties["colonne"] = _colonne;
            Application.Current.Properties["index"] = _index;
            Application.Current.Properties["sp"] = _sp;

            ((ToolBar2)GetMainWindow().FindName("KankuruBar")).Refresh();
        }

        /// <summary>
        /// Returns 0 when no group is stored or the stored text is not a whole number.
        /// </summary>
        public static int GetGroup()
        {
            int result = 0;
            if (Application.Current.Properties["groupe"] != null)
            {
                Int32.TryParse(Application.Current.Properties["groupe"].ToString(), out result);
            }
            return result;
        }

        public static string GetServer()
        {
            string result = string.Empty;
            if (Application.Current.Properties["serveur"] != null)
            {
                result = Application.Current.Properties["serveur"].ToString();
            }
            return result;
        }

        public static string GetInstance()
        {
            string result = string.Empty;
            if (Application.Current.Properties["instance"] != null)
            {
                result = Application.Current.Properties["instance"].ToString();
            }
            return result;
        }

        /// <summary>
        /// Joins server and instance with a slash, e.g. "SRV1" and "SQL2019" give "SRV1/SQL2019".
        /// Only the instance entry is checked before the join.
        /// </summary>
        public static string GetInstanceLong()
        {
            string result = string.Empty;
            if (Application.Current.Properties["instance"] != null)
            {
                result = Application.Current.Properties["serveur"].ToString() + "/" + Application.Current.Properties["instance"].ToString();
            }
            return result;
        }

        public static string GetDatabase()
        {
            string result = string.Empty;
            if (Application.Current.Properties["database"] != null)
            {
                result = Application.Current.Properties["database"].ToString();
            }
            return result;
        }

        public static string GetTable()
        {
            string result = string.Empty;
            if (Application.Current.Properties["table"] != null)
            {
                result = Application.Current.Properties["table"].ToString();
            }
            return result;
        }

        /// <summary>
        /// Keeps the text after the last dot: "dbo.Orders" gives "Orders", and a name with no dot
        /// is returned whole, because LastIndexOf returns -1 and the start becomes 0.
        /// </summary>
        public static string GetTableWithoutSchema()
        {
            string result = string.Empty;
            if (Application.Current.Properties["table"] != null)
            {
                result = Application.Current.Properties["table"].ToString();
                result = result.Substring(result.LastIndexOf(".")+1);
            }
            return result;
        }

        /// <summary>
        /// Keeps the text before the last dot: "sales.dbo.Orders" gives "sales.dbo".
        /// </summary>
        public static string GetSchemaTable()
        {
            string result = string.Empty;
            if (Application.Current.Properties["table"] != null)
            {
                result = Application.Current.Properties["table"].ToString();
                result = result.Substring(0, result.LastIndexOf("."));
            }
            return result;
        }

        public static string GetView()
        {
            string result = string.Empty;
            if (Application.Current.Properties["vue"] != null)
            {
                result = Application.Current.Properties["vue"].ToString();
            }
            return result;
        }

        public static string GetViewWithoutSchema()
        {
            string result = string.Empty;
            if (Application.Current.Properties["vue"] != null)
            {
                result = Application.Current.Properties["vue"].ToString();
                result = result.Substring(result.LastIndexOf(".") + 1);
            }
            return result;
        }

        public static string GetSP()
        {
            string result = string.Empty;
            if (Application.Current.Properties["sp"] != null)
            {
                result = Application.Current.Properties["sp"].ToString();
            }
            return result;
        }

        public static string GetSpWithoutSchema()
        {
            string result = string.Empty;
            if (Application.Current.Properties["sp"] != null)
            {
                result = Application.Current.Properties["sp"].ToString();
                result = result.Substring(result.LastIndexOf(".") + 1);
            }
            return result;
        }

        public static string GetColumn()
        {
            string result = string.Empty;
            if (Application.Current.Properties["colonne"] != null)
            {
                result = Application.Current.Properties["colonne"].ToString();
            }
            return result;
        }

        public static string GetIndex()
        {
            string result = string.Empty;
            if (Application.Current.Properties["index"] != null)
            {
                result = Application.Current.Properties["index"].ToString();
            }
            return result;
        }

        /// <summary>
        /// Works out which explorer level is selected from the stored values. The checks run in
        /// order and each match overwrites the previous one, so the last matching rule wins. For
        /// example, with a database and table set and no column or index, "Database" is skipped and
        /// "Table" is returned.
        /// </summary>
        public static string JeSuisOu()
        {
            string result = string.Empty;

            if (GetServer() != string.Empty && GetDatabase() == string.Empty)
            {
                result = "Serveur";
            }
            if (GetInstance() != string.Empty && GetDatabase() == string.Empty)
            {
                result = "Instance";
            }
            if (GetDatabase() != string.Empty && GetTable() == string.Empty)
            {
                result = "Database";
            }
            if (GetTable() != string.Empty && GetColumn() == string.Empty && GetIndex() == string.Empty)
            {
                result = "Table";
            }
            // An index selection beats a table, but a view or stored procedure checked later can
            // still override it when column and index are empty.
            if (GetIndex() != string.Empty)
            {
                result = "Index";
            }
            if (GetView() != string.Empty && GetColumn() == string.Empty && GetIndex() == string.Empty)
            {
                result = "Vue";
            }
            // The stored procedure rule is checked last, so it takes priority over all the others
            // whenever it matches. An empty string is returned when no rule matches.
            if (GetSP() != string.Empty && GetColumn() == string.Empty && GetIndex() == string.Empty)
            {
                result = "sp";
            }

            return result;
        }

        /// <summary>
        /// Builds a small colour swatch for the current group from the group's Couleur string,
        /// using BrushConverter, which accepts named colours and hex values such as "#FF0000".
        /// </summary>
        public static ImageSource GetImageGroupe()
        {
            KankuruLL.K_Groupe myG = new KankuruLL.K_Groupe(MyContext.GetGroup());
            // The 1×2 rectangle sets the swatch's aspect ratio; a DrawingImage scales to the size
            // of whatever control displays it.
            return new DrawingImage(new GeometryDrawing(
                (Brush)(new BrushConverter()).ConvertFromString(myG.Couleur), null, new RectangleGeometry(new Rect(0, 0, 1, 2))));
        }

        public static ImageSource GetImageGroupe(int pGroupe)
        {
            KankuruLL.K_Groupe myG = new KankuruLL.K_Groupe(pGroupe);
            return new DrawingImage(new GeometryDrawing(
                (Brush)(new BrushConverter()).ConvertFromString(myG.Couleur), null, new RectangleGeometry(new Rect(0, 0, 1, 2))));
        }
    }
}
