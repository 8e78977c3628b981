/*
 * Counts, through SMO, the rows of chosen tables in the context database where a column matches a
 * search value. The constructor loads the context once, then ChargerGrid sets the search criteria,
 * opens the SMO Database and starts a background thread. For every column of a listed table,
 * AsyncChargerGrid builds a count query that casts the column to varchar(max) and compares it
 * either for equality or as a substring. Only columns whose SQL type is listed are queried, and
 * each count is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer;
using Microsoft.SqlServer.Management.Common;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Threading;
using System.Security.Principal;
using System.Linq;
using KMO;
using System.Windows.Documents;
using ICSharpCode.AvalonEdit.Document;

namespace NorriNix.controles
{
    public partial class SearchData : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Guards ChargerContexte so that the context is read only once per instance.
        /// </summary>
        private bool _isContextLoaded = false;
        private String _contexteServer = String.Empty;
        private String _contexteInstance = String.Empty;
        private String _contexteDb = String.Empty;
        private String _recherche;
        /// <summary>
        /// Search criteria are set in ChargerGrid before the worker starts and are only read by
        /// AsyncChargerGrid.
        /// </summary>
        private List<string> _listTableRecherche;
        private string _modeRecherche;
        private List<SqlDataType> _listTypeRecherche;
        /// <summary>
        /// SMO database obtained from K_DataBase.maDb and shared with the worker thread.
        /// </summary>
        Database db;

        
        #region Constructeurs

        public SearchData()
        {
            InitializeComponent();
            ChargerContexte();
            ChargerGrid();
        }

        #endregion

        private void ChargerContexte()
        {
            if (!_isContextLoaded)
            {
                _contexteServer = MyContext.GetServer();
                _contexteInstance = MyContext.GetInstance();
                _contexteDb = MyContext.GetDatabase();
                _isContextLoaded = true;
            }
        }

        public void ChargerGrid()
        {
           _recherche = "0.0.5.0";
            _listTableRecherche = new List<string>();
            _listTableRecherche.Add("cds_product");
            _listTableRecherche.Add("test");
            _modeRecherche = "egal";
            _listTypeRecherche = new List<SqlDataType>();
            _listTypeRecherche.Add(SqlDataType.VarChar);
 
            K_DataBase d = new K_DataBase(_contexteDb, _contexteInstance, _contexteServer);
            db = d.maDb();

            Thread thread = new Thread(new ThreadStart(AsyncChargerGrid));
            
            thread.Start();
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, so a]b becomes [a]]b]; null
        /// becomes [].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private void AsyncChargerGrid()
        {
            foreach (Microsoft.SqlServer.Management.Smo.Table tab in db.Tables)
            {
                // Tables are matched by name only, so tables with the same name in different
                // schemas are all searched.
                if (_listTableRecherche.Contains(tab.Name))
                {
                    foreach(Column col in tab.Columns)
                    {
                        string req = string.Empty;
                        // "egal" gives an exact comparison, and any other mode gives LIKE
                        // '%value%'; single quotes in the value are doubled, so O'Neil becomes
                        // 'O''Neil'.
                        if (_modeRecherche == "egal")
                        {
                            req = "select count(*) as nb from " + QuoteName(tab.Schema) + "." + QuoteName(tab.Name) + " (nolock) where cast(" + QuoteName(col.Name) + " as varchar(max)) = '" + _recherche.Replace("'", "''") + "'";
                        }
                        else
                        {
                            req = "select count(*) as nb from " + QuoteName(tab.Schema) + "." + QuoteName(tab.Name) + " (nolock) where cast(" + QuoteName(col.Name) + " as varchar(max)) like '%" + _recherche.Replace("'", "''") + "%'";
                        }
                        
                        // The query text is built for every column, but it is executed only when
                        // the column's type is in the type list.
                        if (_listTypeRecherche.Contains(col.DataType.SqlDataType))
                        {
                            DataSet ds = db.ExecuteWithResults(req);
                            // A count is shown only when the first result table has an nb column.
                            if (ds.Tables[0] != null && ds.Tables[0].Columns["nb"] != null)
                            {
                                MessageBox.Show(tab.Name + " - " + col.Name + " : " + ds.Tables[0].Rows[0]["nb"].ToString());
                            }
                        }

                    }
                }
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
            delegate()
            {
            }));
        }

        private void buSearch_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
