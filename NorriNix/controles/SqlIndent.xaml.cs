/*
 * Reformats the SQL in TxtEditSql on a background thread through KankuruLL, and for indenting also
 * lists the tables and procedures it finds. Each button handler first stores the editor text in
 * _sql, and for indenting also the property grid's generator options in options. It then starts a
 * thread registered under _contentId. The worker overwrites _sql and returns to the UI thread
 * through the Dispatcher to set the editor text and lists, hide the busy animation and show any
 * error in an ExceptionBox. Both fields are shared between the UI thread and the worker, so they
 * are set before Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using KankuruLL;
using Xceed.Wpf.AvalonDock.Layout;
using System.Linq;
using System.Text;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour SqlIndent.xaml
    /// </summary>
    public partial class SqlIndent : UserControl
    {
        private string _sql = string.Empty;
        private string _contentId = string.Empty;
        /// <summary>
        /// Null until the first indent click; only ReorganiserSql reads it.
        /// </summary>
        Microsoft.SqlServer.TransactSql.ScriptDom.SqlScriptGeneratorOptions options;

        /// <summary>
        /// pContentId is the key under which this control's worker threads are registered with
        /// KankuruHelper.
        /// </summary>
        public SqlIndent(string pContentId)
        {
            _contentId = pContentId;
            InitializeComponent();
            InsererTexteDefaut();
            Highlighter();

            TxtEditSql.TextArea.TextEntered += textEditor_TextArea_TextEntered;
            TxtEditSql.Focus();

            //load options
            OptionsPropertyGrid.SelectedObject = new Microsoft.SqlServer.TransactSql.ScriptDom.Sql130ScriptGenerator().Options;
        }

        /// <summary>
        /// Five newlines give the user empty lines to type into.
        /// </summary>
        private void InsererTexteDefaut()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            TxtEditSql.Text = sb.ToString();
        }

        private void ReorganiserSql()
        {
            string error = string.Empty;
            // GO only separates batches when it stands on its own line, so "SELECT 1 GO SELECT 2"
            // becomes three lines before reformatting. GO next to tabs or line breaks, or at the
            // very start or end, is left as it is.
            _sql = _sql.Replace(" GO ", Environment.NewLine + "GO" + Environment.NewLine);
            _sql = KankuruLL.KQuery.ReformatQuery(_sql, options, out error);
            // Tables and procedures are taken from the reformatted text, not from what the user
            // typed.
            List<string> listTable = KankuruLL.KQuery.GetTableList(_sql);
            List<string> listProcedure = KankuruLL.KQuery.GetProcedureList(_sql);
           
            // Controls can only be touched on the UI thread. The editor text is replaced even when
            // error is set, and the error dialog appears afterwards.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                TxtEditSql.Text = _sql;
                ListTables.ItemsSource = listTable;
                ListProcedure.ItemsSource = listProcedure;

                busyAnimation.Visibility = Visibility.Hidden;

                if (!string.IsNullOrEmpty(error))
                {
                    ExceptionBox ExceptBox = new ExceptionBox(new Exception(error), true);
                    ExceptBox.ShowDialog();
                }
            }
            ));
        }

        private void buIndent_Click(object sender, RoutedEventArgs e)
        {
            // Showing the spinner is queued, not run at once. The worker's hide is queued later on
            // the same dispatcher at the same priority, so it can't run before the show.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    busyAnimation.Visibility = Visibility.Visible;
                }
            ));
            
            // The grid edits this object in place, so whatever the user changed since startup or
            // the last reset applies to this run.
            options = (Microsoft.SqlServer.TransactSql.ScriptDom.SqlScriptGeneratorOptions)OptionsPropertyGrid.SelectedObject;
           
            _sql = TxtEditSql.Text;
            // A new thread is made on each click. It is registered before Start so it is tracked
            // under this tab's id while running.
            System.Threading.Thread thre = new System.Threading.Thread(ReorganiserSql);
            KankuruHelper.RegisterThread(thre, _contentId);
            thre.Start();
        }

        private void buOneLine_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }
            ));

            _sql = TxtEditSql.Text;
            System.Threading.Thread thre = new System.Threading.Thread(ReorganiserSqlOneLine);
            KankuruHelper.RegisterThread(thre, _contentId);
            thre.Start();
        }

        /// <summary>
        /// The one-line format takes no generator options and leaves the table and procedure lists
        /// as they were.
        /// </summary>
        private void ReorganiserSqlOneLine()
        {
            string error = string.Empty;
            _sql = KankuruLL.KQuery.ReformatQueryOneLine(_sql, out error);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                TxtEditSql.Text = _sql;
                busyAnimation.Visibility = Visibility.Hidden;
                if (!string.IsNullOrEmpty(error))
                {
                    ExceptionBox ExceptBox = new ExceptionBox(new Exception(error), true);
                    ExceptBox.ShowDialog();
                }
            }));
        }

        /// <summary>
        /// Loads the "NorriNix.SQL.xshd" embedded resource and registers it as "SQL" for the
        /// ".cool" extension. If the resource is missing, the exception escapes the constructor.
        /// </summary>
        private void Highlighter()
        {

            IHighlightingDefinition customHighlighting;
            using (System.IO.Stream s = typeof(MainWindow).Assembly.GetManifestResourceStream("NorriNix.SQL.xshd"))
            {
                if (s == null)
                    throw new InvalidOperationException("Could not find embedded resource");
                using (XmlReader reader = new XmlTextReader(s))
                {
                    customHighlighting = ICSharpCode.AvalonEdit.Highlighting.Xshd.
                        HighlightingLoader.Load(reader, ICSharpCode.AvalonEdit.Highlighting.
                        HighlightingManager.Instance);
                }
            }

            ICSharpCode.AvalonEdit.Highlighting.
                HighlightingManager.Instance.RegisterHighlighting("SQL",
                new string[] { ".cool" }, customHighlighting);

            TxtEditSql.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("SQL");
        }

        /// <summary>
        /// Handles the TextEntered event of the textEditor control.
        /// </summary>
        void textEditor_TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            // Only an entry of exactly one space is marked as handled; any other typed text passes
            // through unchanged.
            if (e.Text == " ")
            {
                e.Handled = true;
            }
        }
        private void BuReset_OnClick(object sender, RoutedEventArgs e)
        {
            // Replaces the grid's object with fresh Sql130 default options, which the next indent
            // click will read.
            OptionsPropertyGrid.SelectedObject = new Microsoft.SqlServer.TransactSql.ScriptDom.Sql130ScriptGenerator().Options;
        }
    }
}
