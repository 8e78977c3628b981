/*
 * Builds three T-SQL scripts for the table chosen in the shared context and shows them in three
 * text boxes. The constructor reads server, instance, database and table from MyContext and
 * scripts at once, over a single SMO connection that is closed at the end. The three passes share
 * one StringBuilder and are told apart only by their ScriptingOptions.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using KankuruLL;
using Microsoft.SqlServer.Management.Smo;
using System.Collections.Specialized;

namespace NorriNix.controles
{
    /// <summary>
    /// Interaction logic for Scripter.xaml
    /// </summary>
    public partial class Scripter : UserControl
    {
        string _server;
        string _instance;
        string _database;
        string _tableSS;
        
        public Scripter()
        {
            InitializeComponent();

            _server = MyContext.GetServer();
            _instance = MyContext.GetInstance();
            _database = MyContext.GetDatabase();
            _tableSS = MyContext.GetTableWithoutSchema();
            this.ChargerScriptTable();

            
        }

        /// <summary>
        /// Each StringCollection entry is followed by an extra newline, so statements appear
        /// separated by a blank line. The builder is cleared between passes so each box holds only
        /// its own script.
        /// </summary>
        void ChargerScriptTable()
        {
            StringBuilder strB = new StringBuilder();

            K_Serveur serv = new K_Serveur(_server);
            K_Instance inst = new K_Instance(_instance, serv.Id);

            SMOConnection cnx = new SMOConnection(inst);
            Server server = new Server(cnx.MaConnection);

            // without drop
            Table MaTable = server.Databases[_database].Tables[_tableSS, MyContext.GetSchemaTable()];
            StringCollection sTable = MaTable.Script();
            for (int i = 0; i < sTable.Count; i++)
            {
                strB.AppendLine(sTable[i].ToString() + Environment.NewLine);
            }
            TxtSimple.Text = strB.ToString();
            strB.Clear();

            // with drop
            ScriptingOptions opts = new ScriptingOptions();
            // With ScriptDrops set, this pass produces DROP statements guarded by an existence
            // check rather than CREATE statements.
            opts.IncludeIfNotExists = true;
            opts.ScriptDrops = true;
            StringCollection sTable2 = MaTable.Script(opts);
            for (int i = 0; i < sTable2.Count; i++)
            {
                strB.AppendLine(sTable2[i].ToString() + Environment.NewLine);
            }
            TxtDrop.Text = strB.ToString();
            strB.Clear();

            // complexe avec DRI      
            opts = new ScriptingOptions();
            opts.IncludeIfNotExists = true;
            // The third pass adds all keys and indexes to the CREATE script, still guarded by an
            // existence check.
            opts.DriAllKeys = true;
            opts.DriIndexes = true;
            sTable = MaTable.Script(opts);
            for (int i = 0; i < sTable.Count; i++)
            {
                strB.AppendLine(sTable[i].ToString() + Environment.NewLine);
            }
            TxtComplex.Text = strB.ToString();
            // Closed only after all three passes, since each Script call uses the same connection.
            cnx.Deconnecter();
        }
    }
}
