/*
 * Compares the tables, views, stored procedures and user-defined functions of one database with a
 * second database through SQL Server Management Objects, and turns each comparison into an
 * ObjetCompare for display. Each first-pass method records the object's "schema.name" key in a
 * per-kind list. It then looks the object up in the second database and compares, in order, the
 * name case, the table columns and the normalized scripts. Each second-pass method takes an object
 * of the second database and reports it as missing from the first only when its key was never
 * recorded, so the first pass must run before the second. Exceptions raised inside the try blocks
 * are caught and come back as results.
 */
#region namespaces
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data.SqlClient;
using KankuruLL;
using KankuruChart;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Table = Microsoft.SqlServer.Management.Smo.Table;
using System.Collections.Specialized;
using System.Linq;
#endregion

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour KankuruCompare.xaml
    /// </summary>
    public partial class KankuruCompare : UserControl
    {
        #region fonctions
        private string SupprimerCommentaires(string _script)
        {
            _script.Replace(Environment.NewLine, "|||||");
            _script.Replace("\\n", Environment.NewLine);
            _script.Replace("\\r", Environment.NewLine);
            _script.Replace("|||||", Environment.NewLine);

            while (_script.IndexOf("/*") != -1)
            {
                int _debut = _script.IndexOf("/*");
                int _fin = _script.IndexOf("*/", _debut) + 2;
                if (_fin == 1)
                {
                    _fin = _script.Length;
                }
                _script = _script.Substring(0, _debut) + _script.Substring(_fin);

            }

            // Runs after block removal, so a "--" inside a removed block cannot cut the text that
            // follows that block.
            while (_script.IndexOf("--") != -1)
            {
                int _debut = _script.IndexOf("--");
                int _fin = _script.IndexOf(Environment.NewLine, _debut);
                if (_fin == -1)
                {
                    _fin = _script.Length;
                }
                _script = _script.Substring(0, _debut) + _script.Substring(_fin);

            }

            return _script;
        }

        /// <summary>
        /// Turns "[dbo].[T]" into "dbo.T" so that quoted and unquoted identifiers compare equal.
        /// </summary>
        private string SupprimerBracket(string _script)
        {
            return _script.Replace("[", "").Replace("]", "");
        }

        /// <summary>
        /// Builds a new collection in which every occurrence of the Guid's default string form
        /// (lowercase, hyphenated) is removed from each line. The input collection is left
        /// unchanged.
        /// </summary>
        private StringCollection SupprimerGUID(StringCollection _script, Guid toDel)
        {
            StringCollection _retour = new StringCollection();

            foreach (string _dep in _script)
            {
                string _ret = _dep;

                _ret = _ret.Replace(toDel.ToString(),"");

                _retour.Add(_ret);
            }


            return _retour;
        }

        /// <summary>
        /// Returns a new collection of lines in which, per line, only the first "PASSWORD=" is
        /// handled.
        /// </summary>
        private StringCollection SupprimerPassword(StringCollection _script)
        {
            StringCollection _retour = new StringCollection();

            foreach (string _dep in _script)
            {
                string _ret = _dep;

                int i = _ret.IndexOf("PASSWORD=");
                if (i != -1)
                {
                    // The cut runs from "PASSWORD=" up to, but not including, the first "'," after
                    // it, so the "'," stays in the line. A line with no "'," after "PASSWORD=" is
                    // kept whole.
                    int i2 = _ret.IndexOf("',", i);
                    if (i2 != -1)
                    {
                        _ret = _ret.Substring(0, i) + _ret.Substring(i2);
                    }
                }

                _retour.Add(_ret);
            }


            return _retour;
        }

        /// <summary>
        /// Called only when case is not ignored, so here String.Compare is case-sensitive: "Orders"
        /// against "orders" returns true.
        /// </summary>
        private bool HasDifferenceInName(string s1, string s2)
        {
            bool _retour = false;
            if (String.Compare(s1, s2, _ignoreCaseSensitive) != 0)
            {
                 _retour = true;
            }
            return _retour;
        }

        /// <summary>
        /// Joins the lines of each script into one string, then applies the optional
        /// normalizations, and reports whether the two results differ under the case flag.
        /// </summary>
        private bool HasDifferenceInScript(StringCollection s1, StringCollection s2)
        {
            bool _retour = false;
            string _content1 = string.Empty;
            string _content2;

            //on prend chaque ligne de s1 pour la metre dans _content
            foreach (string _st in s1)
            {
                // Lines are trimmed and concatenated with no separator, so the leading and
                // trailing whitespace of each line never counts toward a difference.
                _content1 += _st.Trim();
            }

            _content2 = string.Empty;

            foreach (string _st in s2)
            {
                _content2 += _st.Trim();
            }

            //test si on prend en compte les commentaires
            if (!_checkComment)
            {
                // This must run before the non-strict step below, because the "--" removal stops
                // at Environment.NewLine, which that step deletes.
                _content1 = SupprimerCommentaires(_content1);
                _content2 = SupprimerCommentaires(_content2);
            }

            //test si on prend en compte les brackets
            if(_ignoreBracket)
            {
                _content1 = SupprimerBracket(_content1);
                _content2 = SupprimerBracket(_content2);
            }

            //test si on prend en compte les equivalences 

            if (!_isStrictMode)
            {
                // Convert.ToChar(10) is the line-feed character and Convert.ToChar(13) is the
                // carriage return. Both are stripped on their own in addition to the full
                // Environment.NewLine pair.
                string _tabulation = Convert.ToChar(10).ToString();
                string _retourChariot = Convert.ToChar(13).ToString();
                // Tabs become spaces and then every space is removed. So "SELECT  a ,b" and
                // "SELECT a, b" both become "SELECTa,b", and "SELECT a" also equals "SELECTa".
                _content1 = _content1.Replace(Environment.NewLine, "").Replace(_tabulation, "").Replace(_retourChariot, "").Replace('\t', ' ').Replace(" ", "");
                _content2 = _content2.Replace(Environment.NewLine, "").Replace(_tabulation, "").Replace(_retourChariot, "").Replace('\t', ' ').Replace(" ", "");
            }

            // The third argument is ignoreCase, so with the flag set, "select" and "SELECT"
            // compare equal.
            if (String.Compare(_content1, _content2, _ignoreCaseSensitive) != 0)
            {
                _retour = true;
            }

            return _retour;
        }

        #endregion

        /// <summary>
        /// Returns the first difference found between a source table and its namesake in d2, in
        /// this order: name case, column count, each column's existence and type, then the script.
        /// It returns "OK" when none is found.
        /// </summary>
        private KankuruChart.ObjetCompare CheckTable(Table t1, Database d2)
        {

            // The key is recorded before scripting, so even a table whose scripting fails counts
            // as checked. CheckTable2 will then not report it again as missing from the first
            // database.
            _listeTableVerifie.Add(t1.Schema + "." + t1.Name);

            StringCollection _script1 = new StringCollection();
            StringCollection _script2 = new StringCollection();

            try
            {
            _script1 = t1.Script(_so);
            // The lookup is by name and schema. A null result takes the else branch, which reports
            // the table as missing from d2 and sets IsExists on the result.
            Table t2 = d2.Tables[t1.Name, t1.Schema];

            if (t2 != null)
            {
                _script2 = t2.Script(_so);
                if (!_ignoreCaseSensitive)
                {
                    if (HasDifferenceInName(t1.Name, t2.Name))
                    {
                        return new ObjetCompare() { HasDifference = true, MessageErreur = "Case difference", Objet1 = t1.Schema + "." + t1.Name, Objet2 = t2.Schema + "." + t2.Name, Script1 = _script1, Script2 = _script2 };
                    }
                }
                 // A column-count mismatch stops the comparison early. For example, 5 and 6
                 // columns give the message "5 columns in the first database vs 6 in the second."
                 if(t1.Columns.Count != t2.Columns.Count)
                {
                    return new ObjetCompare() { HasDifference = true, MessageErreur = t1.Columns.Count + " columns in the first database vs " + t2.Columns.Count +" in the second." , Objet1 = t1.Schema + "." + t1.Name, Objet2 = t2.Schema + "." + t2.Name, Script1 = _script1, Script2 = _script2 };
                }
                 // Only the first differing column is reported. The same counts with a missing
                 // name on the second side are caught by the null check.
                 foreach (Column c1 in t1.Columns)
                 {
                     Column c2 = t2.Columns[c1.Name];
                     if (c2 == null)
                     {
                         
                         return new ObjetCompare() { HasDifference = true, MessageErreur = "The column " + c1.Name + " doesn't exist on the second table", Objet1 = t1.Schema + "." + t1.Name, Objet2 = "", Script1 = _script1, Script2 = _script2 };
                     }
                     else
                     {
                         // Only the type name, precision and scale are compared here. So
                         // decimal(10,2) against decimal(10,3) stops at this step, while
                         // varchar(10) against varchar(20) passes it and is left to the script
                         // comparison.
                         if(c2.DataType.Name != c1.DataType.Name || c2.DataType.NumericPrecision != c1.DataType.NumericPrecision|| c2.DataType.NumericScale != c1.DataType.NumericScale)
                         {

                             return new ObjetCompare() { HasDifference = true, MessageErreur = "The column " + c1.Name + " doesn't have the same type", Objet1 = t1.Schema + "." + t1.Name, Objet2 = t2.Schema + "." +  t2.Name, Script1 = _script1, Script2 = _script2 };
                         }
                     }
                 }

                // This step runs last, so constraints, defaults and lengths that the column checks
                // skip can still show up as "Script Difference".
                if (HasDifferenceInScript(_script1, _script2))
                {
                    return new ObjetCompare() { HasDifference = true, MessageErreur = "Script Difference", Objet1 = t1.Schema + "." + t1.Name, Objet2 = t2.Schema + "." + t2.Name, Script1 = _script1, Script2 = _script2 };
                }

            }
            else 
            {
                //la table n'existe pas.
                return new ObjetCompare() { IsExists =true, HasDifference = true, MessageErreur = "The table doesn't exist in the second database", Objet1 = t1.Schema  + "." + t1.Name, Objet2 = "", Script1 = _script1, };
            }
             // Reached only when t2 exists and every check above passed. Both scripts are kept so
             // the display can show them.
             return new ObjetCompare() { HasDifference = false, MessageErreur = "OK", Objet1 = t1.Schema + "." + t1.Name, Objet2 = t2.Schema + "." + t2.Name, Script1 = _script1, Script2 = _script2 };
        
        }
            catch (Exception ex)
            {
        
                string _nomSchema = string.Empty;

                // The guards keep the error message from throwing again while building the name,
                // leaving Objet1 empty when the name or schema is null.
                if (t1 != null && t1.Name != null && t1.Schema != null)
                {
                    _nomSchema = t1.Schema + "." + t1.Name;
                }
                
                return new ObjetCompare() { HasException = true, HasDifference = true, MessageErreur = "Error : " + ex.Message, Objet1 = _nomSchema, Objet2 = "",Script1 = _script1 };

            }
        }

        /// <summary>
        /// Reports a table of the second database as missing from the first when CheckTable never
        /// recorded its key. It returns null when the key was recorded or the table is a system
        /// object.
        /// </summary>
        private KankuruChart.ObjetCompare CheckTable2(Table t2)
        {
            // Matching uses the comparer in _sc2, so whether "dbo.T" and "DBO.T" count as the same
            // key depends on that comparer.
            if (!t2.IsSystemObject && !_listeTableVerifie.Contains(t2.Schema + "." + t2.Name,_sc2))
            {
                StringCollection _script2 = new StringCollection();
                try
                {
                    _script2 = t2.Script(_so);
                }
                catch (Exception ex)
                {
                    // On a scripting failure, up to three levels of exception messages go into the
                    // script so that they appear where the table's script would.
                    _script2.Add(ex.Message);
                    if (ex.InnerException != null)
                    {
                        _script2.Add(ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                        {
                            _script2.Add(ex.InnerException.InnerException.Message);
                        }
                    }
                }
                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "The table doesn't exist in the first database", Objet1 = "", Objet2 = t2.Schema + "." + t2.Name, Script2 = _script2 };
            }
            // A null result means nothing is reported for this table.
            return null;
        }

        /// <summary>
        /// Same flow as CheckTable without any column checks. A view is compared only on name case
        /// and the normalized script.
        /// </summary>
        private KankuruChart.ObjetCompare CheckVue(View v1, Database d2)
        {
            // Recorded before the try for the same reason as for tables: CheckVue2 must skip every
            // view seen here, even one that failed to script.
            _listeVueVerifie.Add(v1.Schema  + "." + v1.Name);

            StringCollection _script1 = new StringCollection();
            StringCollection _script2 = new StringCollection(); 
            
            try
            {
            _script1 = v1.Script(_so);
            View v2 = d2.Views[v1.Name, v1.Schema];

            if (v2 != null)
            {
                _script2 = v2.Script(_so);

                if (!_ignoreCaseSensitive)
                {
                    if (HasDifferenceInName(v1.Name, v2.Name))
                    {
                        return new ObjetCompare() { HasDifference = true, MessageErreur = "Case difference", Objet1 = v1.Schema + "." + v1.Name, Objet2 = v2.Schema + "." + v2.Name, Script1 = _script1, Script2 = _script2 };
                    }
                }

                if (HasDifferenceInScript(_script1, _script2))
                {
                       return new ObjetCompare() { HasDifference = true, MessageErreur = "Script Difference", Objet1 = v1.Schema + "." + v1.Name, Objet2 = v2.Schema + "." + v2.Name, Script1 = _script1, Script2 = _script2 };
                }

            }
            else 
            {
                //la vue n'existe pas.
                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "The view doesn't exists in the second database", Objet1 = v1.Schema + "." + v1.Name, Objet2 = "", Script1 = _script1 };

            }
              // Reached only when v2 exists and both checks passed.
              return new ObjetCompare() { HasDifference = false, MessageErreur = "OK", Objet1 = v1.Schema + "." + v1.Name, Objet2 = v2.Schema + "." + v2.Name, Script1 = _script1, Script2 = _script2 };
        }
            catch (Exception ex)
            {
                string _nomSchema = string.Empty;

                if (v1 != null && v1.Name != null && v1.Schema != null)
                {
                    _nomSchema = v1.Schema + "." + v1.Name;
                }

                return new ObjetCompare() { HasException = true, HasDifference = true, MessageErreur = "Error : " + ex.Message, Objet1 = _nomSchema, Objet2 = "", Script1 = _script1 };

            }
        }

        /// <summary>
        /// Unlike CheckTable2, this has no system-object filter, so every view of the second
        /// database whose key CheckVue did not record is reported.
        /// </summary>
        private KankuruChart.ObjetCompare CheckVue2(View v2)
        {
            if (!_listeVueVerifie.Contains(v2.Schema  + "." + v2.Name,_sc2))
            {
                StringCollection _script2 = new StringCollection();
                try
                {
                    _script2 = v2.Script(_so);
                }
                catch (Exception ex)
                {
                    _script2.Add(ex.Message);
                    if (ex.InnerException != null)
                    {
                        _script2.Add(ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                        {
                            _script2.Add(ex.InnerException.InnerException.Message);
                        }
                    }
                }
                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "The view doesn't exists in the first database", Objet1 = "", Objet2 = v2.Schema + "." + v2.Name, Script2 = _script2 };
            }

            return null;
        }

        /// <summary>
        /// Compares a stored procedure with its namesake in d2 on name case and then on the
        /// normalized script, in the same way as CheckVue.
        /// </summary>
        private KankuruChart.ObjetCompare CheckSP(StoredProcedure sp1, Database d2)
        {

            StringCollection _script1 = new StringCollection();
            StringCollection _script2 = new StringCollection();
            // The key is added before scripting, so CheckSP2 skips this procedure even when
            // scripting below throws.
            _listeSPVerifie.Add(sp1.Schema + "." + sp1.Name);
            try
            {
            _script1 = sp1.Script(_so);

            StoredProcedure sp2 = d2.StoredProcedures[sp1.Name, sp1.Schema];

            if (sp2 != null)
            {
                _script2 = sp2.Script(_so);
                if (!_ignoreCaseSensitive)
                {
                    if (HasDifferenceInName(sp1.Name, sp2.Name))
                    {
                        return new ObjetCompare() { HasDifference = true, MessageErreur = "Case Difference", Objet1 = sp1.Schema + "." + sp1.Name, Objet2 = sp2.Schema + "." + sp2.Name, Script1 = _script1, Script2 = _script2 };
                    }
                }

                if (HasDifferenceInScript(_script1, _script2))
                {
                    return new ObjetCompare() { HasDifference = true, MessageErreur = "Script Difference", Objet1 = sp1.Schema + "." + sp1.Name, Objet2 = sp2.Schema + "." + sp2.Name, Script1 = _script1, Script2 = _script2 };
                }

            }
            else 
            {
                //le SP n'existe pas.
                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "The Stored Procedure doesn't exist in the second database", Objet1 = sp1.Schema + "." + sp1.Name, Objet2 = "", Script1 = _script1 };
            }
            // Reached only when sp2 exists and neither check found a difference.
            return new ObjetCompare() { HasDifference = false, MessageErreur = "OK", Objet1 = sp1.Schema  + "." + sp1.Name, Objet2 = sp2.Schema + "." + sp2.Name, Script1 = _script1, Script2 = _script2 };
        }
            catch (Exception ex)
            {
                string _nomSchema = string.Empty;

                if (sp1 != null && sp1.Name != null && sp1.Schema != null)
                {
                    _nomSchema = sp1.Schema + "." + sp1.Name;
                }

                return new ObjetCompare() { HasException = true, HasDifference = true, MessageErreur = "Error : " + ex.Message, Objet1 = _nomSchema, Objet2 = "", Script1 = _script1 };
            }
        }
        
        /// <summary>
        /// Reports a stored procedure of the second database as missing from the first unless
        /// CheckSP recorded its key. It returns null otherwise.
        /// </summary>
        private KankuruChart.ObjetCompare CheckSP2(StoredProcedure sp2)
        {
            if (!_listeSPVerifie.Contains(sp2.Schema  + "." + sp2.Name,_sc2))
            {
                StringCollection _script2 = new StringCollection();
                try
                {
                    _script2 = sp2.Script(_so);
                }
                catch (Exception ex)
                {
                    _script2.Add(ex.Message);
                    if (ex.InnerException != null)
                    {
                        _script2.Add(ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                        {
                            _script2.Add(ex.InnerException.InnerException.Message);
                        }
                    }
                }
                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "The Stored Procedure doesn't exist in the first database", Objet1 = "", Objet2 = sp2.Schema + "." + sp2.Name, Script2 = _script2 };
            }

            return null;
        }

        /// <summary>
        /// Compares a user-defined function with its namesake in d2 on name case and then on the
        /// normalized script. Its key is recorded for CheckFonction2 before any scripting.
        /// </summary>
        private KankuruChart.ObjetCompare CheckFonction(UserDefinedFunction udf1, Database d2)
        {
            _listeFonctionVerifie.Add(udf1.Schema + "." + udf1.Name);

            StringCollection _script1 = new StringCollection();
            StringCollection _script2 = new StringCollection();

            try
            {
            _script1 = udf1.Script(_so);
            UserDefinedFunction udf2 = d2.UserDefinedFunctions[udf1.Name, udf1.Schema];

            if (udf2 != null)
            {
                _script2 = udf2.Script(_so);
                if (!_ignoreCaseSensitive)
                {
                    if (HasDifferenceInName(udf1.Name, udf2.Name))
                    {
                        return new ObjetCompare() { HasDifference = true, MessageErreur = "Case difference", Objet1 = udf1.Schema + "." + udf1.Name, Objet2 = udf2.Schema + "." + udf2.Name, Script1 = _script1, Script2 = _script2 };
                    }
                }

                if (HasDifferenceInScript(_script1, _script2))
                {
                    return new ObjetCompare() { HasDifference = true, MessageErreur = "Script Difference", Objet1 = udf1.Schema + "." + udf1.Name, Objet2 = udf2.Schema + "." + udf2.Name, Script1 = _script1, Script2 = _script2 };
                }

            }
            else 
            {
                //la fonction n'existe pas
                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "This function doesn't exist in the second database", Objet1 = udf1.Schema + "." + udf1.Name, Objet2 = "", Script1 = _script1 };

            }
            // Reached only when udf2 exists and neither check found a difference.
            return new ObjetCompare() { HasDifference = false, MessageErreur = "OK", Objet1 = udf1.Schema + "." + udf1.Name, Objet2 = udf2.Schema + "." + udf2.Name, Script1 = _script1, Script2 = _script2 };
        }
            catch (Exception ex)
            {

                string _nomSchema = string.Empty;

                if (udf1 != null && udf1.Name != null && udf1.Schema != null)
                {
                    _nomSchema = udf1.Schema + "." + udf1.Name;
                }

                return new ObjetCompare() { HasException = true, HasDifference = true, MessageErreur = "Error : " + ex.Message, Objet1 = _nomSchema , Objet2 = "", Script1 = _script1 };


            }
        }

        /// <summary>
        /// Returns a result only for functions whose key CheckFonction never recorded. Any
        /// scripting error messages are returned in place of the script.
        /// </summary>
        private KankuruChart.ObjetCompare CheckFonction2(UserDefinedFunction udf2)
        {
            //on verifie pas si la fonction existe deja car dans le cas ou elle existe deja elle a deja ete comparé a l'étape précédente
            if (!_listeFonctionVerifie.Contains(udf2.Schema  + "." + udf2.Name,_sc2))
            {
                StringCollection _script2 = new StringCollection();
                try
                {
                    _script2 = udf2.Script(_so);
                }
                catch (Exception ex)
                {
                    _script2.Add(ex.Message);
                    if (ex.InnerException != null)
                    {
                        _script2.Add(ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                        {
                            _script2.Add(ex.InnerException.InnerException.Message);
                        }
                    }
                }
                // Objet1 stays empty and only Script2 is filled, since there is no first-side
                // object.
                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "This function doesn't exist in the first database", Objet1 = "", Objet2 = udf2.Schema + "." + udf2.Name, Script2 = _script2 };
            }
            // A null result means the function was already handled in the first pass.
            return null;
        }
    }
}
