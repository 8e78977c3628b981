using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Broker;
using Microsoft.SqlServer.Management.Common;
using System.ComponentModel;
using KankuruChart;
using Microsoft.SqlServer.Management.Smo.Agent;
using System.Linq;
using Microsoft.Win32;
using System.Xaml;
using System.Windows.Markup;
using System.Collections.Specialized;
using Trigger = Microsoft.SqlServer.Management.Smo.Trigger;

namespace NorriNix.controles
{
    public partial class KankuruCompare : UserControl
    {
        #region Fonctions
        /// <summary>
        /// Compares trigger tr1 of view v1 with the trigger of the same name on the view of the
        /// same name and schema in d2. The outcomes are tested in order: view missing, trigger
        /// missing, script difference, then OK.
        /// </summary>
        private ObjetCompare CheckTriggerVue(View v1, Trigger tr1, Database d2)
        {
            // Recorded first, before anything can throw, so CheckTriggerVue2 skips this trigger
            // even when scripting fails. The key is "schema.view/trigger", e.g. dbo.V with trigger
            // T gives "dbo.V/T", and must stay identical to the string CheckTriggerVue2 builds.
            _listeTriggerVerifie.Add(v1.Schema + "." + v1.Name + "/" + tr1.Name);

            // Both collections start empty so the catch block can always return them; if Script
            // throws, the error row carries an empty Script1.
            System.Collections.Specialized.StringCollection col1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();

            try
            {
                // Scripted before the second view is looked up, so the missing-view and
                // missing-trigger rows still show the first side's script.
                col1 = tr1.Script(_so);
                View v2;
                // The view is searched by name and schema; a null result means it is absent from
                // d2, and the row is flagged IsExists with an empty Objet2.
                if ((v2 = d2.Views[v1.Name, v1.Schema]) == null)
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This view doesn't exist in the second database",
                        Objet1 = v1.Schema + "." + v1.Name + "/" + tr1.Name,
                        Objet2 = "",
                        Script1 = col1
                    };

                Trigger tr2;
                // The trigger is searched by name only, inside the view found in d2.
                if ((tr2 = v2.Triggers[tr1.Name]) == null)
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This trigger doesn't exist in the second view",
                        Objet1 = v1.Schema + "." + v1.Name + "/" + tr1.Name,
                        Objet2 = "",
                        Script1 = col1
                    };
                col2 = tr2.Script(_so);

                // Reached only when both triggers exist; their full scripts are compared by
                // HasDifferenceInScript, and both scripts go into the row for display.
                if (HasDifferenceInScript(col1, col2))
                    return new ObjetCompare()
                    {
                        HasDifference = true,
                        MessageErreur = "Script Difference",
                        Objet1 = v1.Schema + "." + v1.Name + "/" + tr1.Name,
                        Objet2 = v2.Schema + "." + v2.Name + "/" + tr2.Name,
                        Script1 = col1,
                        Script2 = col2
                    };
                
                return new ObjetCompare()
                {
                    HasDifference = false,
                    MessageErreur = "OK",
                    Objet1 = v1.Schema + "." + v1.Name + "/" + tr1.Name,
                    Objet2 = v2.Schema + "." + v2.Name + "/" + tr2.Name,
                    Script1 = col1,
                    Script2 = col2
                };
            }
            catch (Exception ee)
            {
                // Builds the object name only from parts that are not null, so building the error
                // row cannot itself throw a second exception.
                string objet = string.Empty;
                if (v1 != null && v1.Name != null && v1.Schema != null)
                {
                    objet = v1.Schema + '.' + v1.Name;
                    if (tr1!=null && tr1.Name!=null)
                        objet += tr1.Name;
                }
                // Objet2 stays empty in the error row even when the second view was found, and
                // Script1 holds whatever was scripted before the failure.
                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + ee.Message,
                    Objet1 = objet,
                    Objet2 = "",
                    Script1 = col1
                };
            }
        }

        /// <summary>
        /// Second pass over the second database: returns a "doesn't exist in the first view" row
        /// for trigger tr2 of view v2 when CheckTriggerVue never recorded its key, and null
        /// otherwise, so the caller must skip null results. It gives a correct answer only after
        /// CheckTriggerVue has run for every trigger of the first database.
        /// </summary>
        private ObjetCompare CheckTriggerVue2(View v2, Trigger tr2)
        {
            // Triggers of system views always give null, whether or not they were recorded.
            if (!v2.IsSystemObject)
                if (!_listeTriggerVerifie.Contains(v2.Schema + "." + v2.Name + "/" + tr2.Name, _sc2))
                {
                    System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();

                    try
                    {
                        // When scripting fails, the catch fills col2 with the exception messages
                        // instead, up to two inner levels. The row is still returned and shows why
                        // no script is available.
                        col2 = tr2.Script(_so);
                    }
                    catch (Exception exc)
                    {
                        col2.Add(exc.Message);
                        if (exc.InnerException != null)
                        {
                            col2.Add(exc.InnerException.Message);
                            if (exc.InnerException.InnerException != null)
                                col2.Add(exc.InnerException.InnerException.Message);
                        }
                    }

                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This trigger doesn't exist in the first view",
                        Objet1 = "",
                        Objet2 = v2.Schema + "." + v2.Name + "/" + tr2.Name,
                        Script2 = col2
                    };
                }

            return null;
        }

        /// <summary>
        /// Compares index i1 of table t1 with the index of the same name on the table of the same
        /// name and schema in d2. The checks run in order: table missing, index missing, column
        /// count, each column name, then script text; the first failure decides the message.
        /// </summary>
        private ObjetCompare CheckIndex(Table t1, Index i1, Database d2)
        {
            // Key "schema.table/index", recorded before scripting so CheckIndex2 skips this index
            // even when the steps below throw; it must match the string CheckIndex2 builds.
            _listeIndexVerifie.Add(t1.Schema + "." + t1.Name + "/" + i1.Name);

            // Kept empty until scripted, so the error row can return them with whatever was
            // produced before the failure.
            System.Collections.Specialized.StringCollection col1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();

            try
            {
                col1 = i1.Script(_so);
                Table t2;
                if ((t2 = d2.Tables[t1.Name, t1.Schema]) == null)
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This Table doesn't exist in the second DataBase",
                        Objet1 = t1.Schema + "." + t1.Name + "/" + i1.Name,
                        Objet2 = "",
                        Script1 = col1
                    };

                Index i2;
                if ((i2 = t2.Indexes[i1.Name]) == null)
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This Index doesn't exist in the second Table",
                        Objet1 = t1.Schema + "." + t1.Name + "/" + i1.Name,
                        Objet2 = "",
                        Script1 = col1
                    };

                col2 = i2.Script(_so);

                // A differing count returns at once without looking at names or scripts. For
                // example, 2 columns against 3 gives "2 columns in the first database vs 3 in the
                // second."
                if (i1.IndexedColumns.Count != i2.IndexedColumns.Count)
                    return new ObjetCompare()
                    {
                        HasDifference = true,
                        MessageErreur = i1.IndexedColumns.Count + " columns in the first database vs " + i2.IndexedColumns.Count + " in the second.",
                        Objet1 = t1.Schema + "." + t1.Name + "/" + i1.Name,
                        Objet2 = t2.Schema + "." + t2.Name + "/" + i2.Name,
                        Script1 = col1,
                        Script2 = col2
                    };

                if (i2 != null)
                    foreach (IndexedColumn ic1 in i1.IndexedColumns)
                    {
                        IndexedColumn ic2;
                        // Each column of the first index is looked up by name in the second; a
                        // null result or a name that differs under ordinal comparison both give
                        // "Case Difference". So a column missing from the second index is reported
                        // with that same message.
                        if ((ic2 = i2.IndexedColumns[ic1.Name]) == null || ic2.Name != ic1.Name)
                            return new ObjetCompare()
                            {
                                HasDifference = true,
                                MessageErreur = "Case Difference",
                                Objet1 = t1.Schema + "." + t1.Name + "/" + i1.Name,
                                Objet2 = t2.Schema + "." + t2.Name + "/" + i2.Name,
                                Script1 = col1,
                                Script2 = col2
                            };

                    }

                // Reached only when both indexes have the same columns by exact name; the script
                // comparison then catches other differences such as column order or index options.
                if (HasDifferenceInScript(col1, col2))
                    return new ObjetCompare()
                    {
                        HasDifference = true,
                        MessageErreur = "Script Difference",
                        Objet1 = t1.Schema + "." + t1.Name + "/" + i1.Name,
                        Objet2 = t2.Schema + "." + t2.Name + "/" + i2.Name,
                        Script1 = col1,
                        Script2 = col2
                    };
                
                return new ObjetCompare()
                {
                    HasDifference = false,
                    MessageErreur = "OK",
                    Objet1 = t1.Schema + "." + t1.Name + "/" + i1.Name,
                    Objet2 = t2.Schema + "." + t2.Name + "/" + i2.Name,
                    Script1 = col1,
                    Script2 = col2
                };
            }
            catch (Exception ee)
            {
                // The name is built only from non-null parts so the catch block cannot throw;
                // unlike the trigger version, this error row returns both scripts.
                string objet = string.Empty;
                if (t1 != null && t1.Name != null && t1.Schema != null)
                {
                    objet = t1.Schema + '.' + t1.Name;
                    if (i1 != null && i1.Name != null)
                        objet += i1.Name;
                }
                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + ee.Message,
                    Objet1 = objet,
                    Objet2 = "",
                    Script1 = col1,
                    Script2 = col2
                };
            }
        }

        /// <summary>
        /// Second pass for indexes: returns a "doesn't exist in the first Table" row for index i2
        /// of table t2 when CheckIndex never recorded its key. It returns null for recorded indexes
        /// and for indexes of system tables, and must run after CheckIndex has covered every index
        /// of the first database.
        /// </summary>
        private ObjetCompare CheckIndex2(Table t2, Index i2)
        {
            if (!t2.IsSystemObject)
                if (!_listeIndexVerifie.Contains(t2.Schema + "." + t2.Name + "/" + i2.Name, _sc2))
                {
                    System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();
                    try
                    {
                        // If scripting throws, the exception message and up to two inner messages
                        // take the place of the script in col2.
                        col2 = i2.Script(_so);
                    }
                    catch (Exception exc)
                    {
                        col2.Add(exc.Message);
                        if (exc.InnerException != null)
                        {
                            col2.Add(exc.InnerException.Message);
                            if (exc.InnerException.InnerException != null)
                                col2.Add(exc.InnerException.InnerException.Message);
                        }
                    }

                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This Index doesn't exist in the first Table",
                        Objet1 = "",
                        Objet2 = t2.Schema + "." + t2.Name + "/" + i2.Name,
                        Script2 = col2
                    };
                }

            return null;
        }

        /// <summary>
        /// Compares the rows of table t1 with those of the table of the same name and schema in d2
        /// through KMO.KTable.CompareDataLight, where true means the same data. Only existence and
        /// that result are checked; no script is produced.
        /// </summary>
        private ObjetCompare CheckData(Database d1, Table t1, Database d2)
        {
            // These stay empty: the "Datas Difference" row passes them as Script1 and Script2 only
            // so it has script collections, with no content.
            System.Collections.Specialized.StringCollection col1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();

            try
            {
                Table t2;
                // A missing table gives the IsExists row; otherwise the result of CompareDataLight
                // alone picks between "Same data" and "Datas Difference".
                if ((t2 = d2.Tables[t1.Name, t1.Schema]) != null)
                    if (KMO.KTable.CompareDataLight(t1, t2))
                        return new ObjetCompare()
                        {
                            HasDifference = false,
                            MessageErreur = "Same data",
                            Objet1 = t1.Schema + "." + t1.Name,
                            Objet2 = t2.Schema + "." + t2.Name
                        };
                    else
                        return new ObjetCompare()
                        {
                            HasDifference = true,
                            MessageErreur = "Datas Difference",
                            Objet1 = t1.Schema + "." + t1.Name,
                            Objet2 = t2.Schema + "." + t2.Name,
                            Script1 = col1,
                            Script2 = col2
                        };
                else
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This Table doesn't exist in the second Database",
                        Objet1 = t1.Schema + "." + t1.Name,
                        Objet2 = ""
                    };

            }
            catch (Exception exc1)
            {
                string objet = string.Empty;
                if (t1 != null && t1.Name != null && t1.Schema != null)
                    objet = t1.Schema + '.' + t1.Name;

                // Joins the exception message with up to two inner messages on separate lines.
                // Failures while reading table data often carry the useful detail in an inner
                // exception.
                string message = exc1.Message;
                if (exc1.InnerException != null)
                    message += System.Environment.NewLine + exc1.InnerException.Message;
                if (exc1.InnerException != null && exc1.InnerException.InnerException != null)
                    message += System.Environment.NewLine + exc1.InnerException.InnerException.Message;

                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + message,
                    Objet1 = objet,
                    Objet2 = ""
                };
            }
        }

        /// <summary>
        /// Compares one configuration property of the first server with the property of s2 that has
        /// the same Number. The run value is checked before the configured value, so when both
        /// differ the row says "Run Value Difference". For example, run 0 and config 1 against run
        /// 0 and config 0 gives "Config Value Difference".
        /// </summary>
        private ObjetCompare CheckInstance(Microsoft.SqlServer.Management.Smo.ConfigProperty cp1, Microsoft.SqlServer.Management.Smo.Server s2)
        {
            System.Collections.Specialized.StringCollection col1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();

            try 
            {
                Microsoft.SqlServer.Management.Smo.ConfigProperty cp2 = null;
                    // The whole collection is walked with no break, so if several properties
                    // shared a Number the last one would be kept.
                    foreach (ConfigProperty cp in s2.Configuration.Properties)
                    {
                        if (cp1.Number == cp.Number)
                        {
                            cp2 = cp;
                        }
                    }
                    if (cp2 != null)
                    {
                        // The two values are shown as text lines in place of a script; the first
                        // line of each side ends with a newline so the displayed values sit on
                        // separate lines.
                        col1.Add("Config Value : " + cp1.ConfigValue.ToString() + System.Environment.NewLine);
                        col1.Add("Run Value : " + cp1.RunValue.ToString());
                        col2.Add("Config Value : " + cp2.ConfigValue.ToString() + System.Environment.NewLine);
                        col2.Add("Run Value : " + cp2.RunValue.ToString());
                        if (cp1.RunValue != cp2.RunValue)
                            return new ObjetCompare()
                            {
                                HasDifference = true,
                                MessageErreur = "Run Value Difference",
                                Objet1 = cp1.DisplayName,
                                Objet2 = cp2.DisplayName,
                                Script1 = col1,
                                Script2 = col2
                            };
                        else if (cp1.ConfigValue != cp2.ConfigValue)
                            return new ObjetCompare()
                            {
                                HasDifference = true,
                                MessageErreur = "Config Value Difference",
                                Objet1 = cp1.DisplayName,
                                Objet2 = cp2.DisplayName,
                                Script1 = col1,
                                Script2 = col2
                            };
                    }
                    else
                        return new ObjetCompare()
                        {
                            IsExists = true,
                            HasDifference = true,
                            MessageErreur = "This property doesn't exist in the second server",
                            Objet1 = cp1.DisplayName,
                            Objet2 = "",
                            IsTitre = false,
                            HasException = false,
                            Type = "",
                            Script1 = col1
                        };
                
                // Reached only when cp2 was found and both the run and configured values are
                // equal, because the not-found case returns in the else branch.
                return new ObjetCompare()
                {
                    HasDifference = false,
                    MessageErreur = "OK",
                    Objet1 = cp1.DisplayName,
                    Objet2 = cp2.DisplayName,
                    Type = "",
                    HasException = false,
                    IsTitre = false,
                    Script1 = col1,
                    Script2 = col2
                };
            }
            catch (Exception exc1)
            {
                // Uses DisplayName only when it is available, so the error row can be built even
                // if cp1 is incomplete.
                string objet = string.Empty;
                if (cp1!=null && cp1.DisplayName!=null)
                    objet = cp1.DisplayName;

                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + exc1.Message,
                    Objet1 = objet,
                    Objet2 = "",
                    IsTitre = false,
                    Type = "",
                    Script1 = col1
                };
            }

        }

        /// <summary>
        /// Compares an object of the first side with o2, the object of the same name (and schema)
        /// that the caller found on the second side, or null: synonyms, user-defined types and
        /// aggregates, users and logins. Name case, then the script, with passwords taken out
        /// because a login is scripted with a new random one each time. lieu is "database" or
        /// "server".
        /// </summary>
        private ObjetCompare CheckObjet(ScriptNameObjectBase o1, ScriptNameObjectBase o2, List<string> listeVerifie, string type, string lieu)
        {
            // Recorded before scripting, so CheckObjet2 skips this object even when scripting it
            // throws.
            string nom1 = NomObjet(o1);
            listeVerifie.Add(nom1);

            // Start empty so the catch row can return whatever was scripted before the failure.
            StringCollection col1 = new StringCollection();
            StringCollection col2 = new StringCollection();

            try
            {
                col1 = SupprimerPassword(((IScriptable)o1).Script(_so));
                // The first object is scripted before this test, so the missing-object row still
                // carries its script.
                if (o2 == null)
                    return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "This " + type + " doesn't exist in the second " + lieu, Objet1 = nom1, Objet2 = "", Type = type, Script1 = col1 };

                col2 = SupprimerPassword(((IScriptable)o2).Script(_so));
                // The name case is checked before the scripts and only when _ignoreCaseSensitive
                // is false. Two objects whose names differ only in case are therefore reported as
                // "Case Difference" even if their scripts also differ.
                if (!_ignoreCaseSensitive && HasDifferenceInName(o1.Name, o2.Name))
                    return new ObjetCompare() { HasDifference = true, MessageErreur = "Case Difference", Objet1 = nom1, Objet2 = NomObjet(o2), Type = type, Script1 = col1, Script2 = col2 };

                if (HasDifferenceInScript(col1, col2))
                    return new ObjetCompare() { HasDifference = true, MessageErreur = "Script Difference", Objet1 = nom1, Objet2 = NomObjet(o2), Type = type, Script1 = col1, Script2 = col2 };

                return new ObjetCompare() { HasDifference = false, MessageErreur = "OK", Objet1 = nom1, Objet2 = NomObjet(o2), Type = type, Script1 = col1, Script2 = col2 };
            }
            catch (Exception ee)
            {
                // nom1 is set before the try, so the error row always names the first object;
                // Objet2 stays empty even when o2 was given.
                return new ObjetCompare() { HasException = true, HasDifference = true, MessageErreur = "Error : " + ee.Message, Objet1 = nom1, Objet2 = "", Script1 = col1, Script2 = col2 };
            }
        }

        /// <summary>
        /// Returns a row only for an object of the second side that CheckObjet never recorded,
        /// null otherwise.
        /// </summary>
        private ObjetCompare CheckObjet2(ScriptNameObjectBase o2, List<string> listeVerifie, string type, string lieu)
        {
            // The key comes from NomObjet, as in CheckObjet, and is looked up with _sc2. The same
            // list must be passed to both methods, and CheckObjet must have run over the whole
            // first side first.
            if (!listeVerifie.Contains(NomObjet(o2), _sc2))
            {
                StringCollection col2 = new StringCollection();
                try
                {
                    // Passwords are removed here as in CheckObjet, so the displayed script of a
                    // second-side-only login does not carry the random password from scripting.
                    col2 = SupprimerPassword(((IScriptable)o2).Script(_so));
                }
                catch (Exception exc)
                {
                    // If scripting fails, the exception message and up to two inner messages stand
                    // in for the script.
                    col2.Add(exc.Message);
                    if (exc.InnerException != null)
                    {
                        col2.Add(exc.InnerException.Message);
                        if (exc.InnerException.InnerException != null)
                            col2.Add(exc.InnerException.InnerException.Message);
                    }
                }

                return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "This " + type + " doesn't exist in the first " + lieu, Objet1 = "", Objet2 = NomObjet(o2), Script2 = col2 };
            }

            return null;
        }

        /// <summary>
        /// "schema.name" for an object of a schema, the name alone otherwise.
        /// </summary>
        private static string NomObjet(ScriptNameObjectBase o)
        {
            // A schema object such as a synonym S in schema dbo gives "dbo.S"; a login L, which
            // has no schema, gives "L".
            ScriptSchemaObjectBase oSchema = o as ScriptSchemaObjectBase;
            return oSchema != null ? oSchema.Schema + "." + oSchema.Name : o.Name;
        }

        /// <summary>
        /// Compares one option of the first database with the option of the same name of the
        /// second, as CheckInstance compares the configuration values.
        /// </summary>
        private ObjetCompare CheckDatabaseOption(Property p1, Database d2)
        {
            StringCollection col1 = new StringCollection();
            StringCollection col2 = new StringCollection();

            try
            {
                // Convert.ToString turns a null option value into an empty string, so a null value
                // does not throw here.
                col1.Add(p1.Name + " : " + Convert.ToString(p1.Value));
                PropertyCollection options2 = d2.DatabaseOptions.Properties;
                // A missing option name on the second side gives an IsExists row holding only the
                // first value.
                if (!options2.Contains(p1.Name))
                    return new ObjetCompare() { IsExists = true, HasDifference = true, MessageErreur = "This option doesn't exist in the second database", Objet1 = p1.Name, Objet2 = "", Script1 = col1 };

                Property p2 = options2[p1.Name];
                col2.Add(p2.Name + " : " + Convert.ToString(p2.Value));
                // The values are compared with the static object.Equals, so two nulls count as
                // equal, while boxed values must match in both type and value.
                if (!Equals(p1.Value, p2.Value))
                    return new ObjetCompare() { HasDifference = true, MessageErreur = "Value Difference", Objet1 = p1.Name, Objet2 = p2.Name, Script1 = col1, Script2 = col2 };

                return new ObjetCompare() { HasDifference = false, MessageErreur = "OK", Objet1 = p1.Name, Objet2 = p2.Name, Script1 = col1, Script2 = col2 };
            }
            catch (Exception exc1)
            {
                // The error row names the option but drops any value already read for the second
                // side.
                return new ObjetCompare() { HasException = true, HasDifference = true, MessageErreur = "Error : " + exc1.Message, Objet1 = p1.Name, Objet2 = "", Script1 = col1 };
            }
        }

        /// <summary>
        /// Compares Agent job j1 with the job of s2 that has the same name and category id. The
        /// checks run in order: job missing, then each step of j1 by name and script. Schedules
        /// follow when _isJobSchedule is set, and the three notification operators when
        /// _isJobNotification is set. The first difference found names the row.
        /// </summary>
        private ObjetCompare CheckJob(Job j1, Server s2)
        {
            System.Collections.Specialized.StringCollection col1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();

            try
            {
                // Key "name (category)", e.g. job Backup in category Maintenance gives "Backup
                // (Maintenance)". It is recorded before scripting so CheckJob2 skips this job even
                // when the steps below throw.
                _listeJobVerifie.Add(j1.Name + " (" + j1.Category + ")");

                col1 = j1.Script(_so);

                Job j2;
                // Looked up by name and CategoryID, so a job of the same name in another category
                // counts as missing.
                if ((j2 = s2.JobServer.Jobs[j1.Name, j1.CategoryID]) == null)
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "The Job doesn't exists in the second Agent",
                        Objet1 = j1.Name + " (" + j1.Category + ")",
                        Objet2 = "",
                        IsTitre = false,
                        HasException = false,
                        Type = "",
                        Script1 = col1
                    };

                col2 = j2.Script(_so);
                
                foreach (JobStep js1 in j1.JobSteps)
                {
                    JobStep js2 = null;
                    // Step names are matched with ordinal ==, so a step renamed only in case is
                    // reported as missing; if several steps shared a name, the last would be used.
                    foreach (JobStep js in j2.JobSteps)
                        if (js1.Name == js.Name)
                            js2 = js;

                    if (js2 == null)
                        return new ObjetCompare()
                        {
                            HasDifference = true,
                            MessageErreur = "The Step doesn't exists in the Job (" + js1.Name + ")",
                            Objet1 = j1.Name + " (" + j1.Category + ")",
                            Objet2 = j2.Name + " (" + j2.Category + ")",
                            IsTitre = false,
                            HasException = false,
                            Type = "",
                            Script1 = col1,
                            Script2 = col2
                        };

                    // Only the two steps' scripts are compared, but the row shows the whole jobs'
                    // scripts col1 and col2.
                    if (HasDifferenceInScript(js1.Script(_so), js2.Script(_so)))
                        return new ObjetCompare()
                        {
                            HasDifference = true,
                            MessageErreur = "Job steps script difference (" + js1.Name + ")",
                            Objet1 = j1.Name + " (" + j1.Category + ")",
                            Objet2 = j2.Name + " (" + j2.Category + ")",
                            IsTitre = false,
                            HasException = false,
                            Type = "",
                            Script1 = col1,
                            Script2 = col2
                        };
                }

                if (_isJobSchedule)
                    foreach (JobSchedule ds1 in j1.JobSchedules)
                    {
                        JobSchedule ds2 = null;
                        foreach (JobSchedule ds in j2.JobSchedules)
                            if (ds1.Name == ds.Name)
                                ds2 = ds;

                        // A schedule missing from the second job gives an IsExists row with Objet2
                        // empty, even though the second job exists and its script is included.
                        if (ds2 == null)
                            return new ObjetCompare()
                            {
                                IsExists = true,
                                HasDifference = true,
                                MessageErreur = "The Schedule doesn't exists in the Job (" + ds1.Name + ")",
                                Objet1 = j1.Name + " (" + j1.Category + ")",
                                Objet2 = "",
                                IsTitre = false,
                                HasException = false,
                                Type = "",
                                Script1 = col1,
                                Script2 = col2
                            };

                        // Each schedule's script is passed through SupprimerGUID together with
                        // that schedule's own ScheduleUid before the two are compared.
                        System.Collections.Specialized.StringCollection c3 = SupprimerGUID(ds1.Script(_so), ds1.ScheduleUid);
                        System.Collections.Specialized.StringCollection c4 = SupprimerGUID(ds2.Script(_so), ds2.ScheduleUid);
                        if (HasDifferenceInScript(c3, c4))
                            return new ObjetCompare()
                            {
                                HasDifference = true,
                                MessageErreur = "Job Schedule script difference (" + ds1.Name + ")",
                                Objet1 = j1.Name + " (" + j1.Category + ")",
                                Objet2 = j2.Name + " (" + j2.Category + ")",
                                IsTitre = false,
                                HasException = false,
                                Type = "",
                                Script1 = col1,
                                Script2 = col2
                            };
                    }

                if (_isJobNotification)
                {
                    // Operator names are compared with ordinal string equality in the order email,
                    // net send, page, and the first one that differs is reported.
                    if (j1.OperatorToEmail != j2.OperatorToEmail)
                        return new ObjetCompare()
                        {
                            HasDifference = true,
                            MessageErreur = "Operator to Email difference",
                            Objet1 = j1.Name + " (" + j1.Category + ")",
                            Objet2 = j2.Name + " (" + j2.Category + ")",
                            IsTitre = false,
                            HasException = false,
                            Type = "",
                            Script1 = col1,
                            Script2 = col2
                        };

                    if (j1.OperatorToNetSend != j2.OperatorToNetSend)
                        return new ObjetCompare()
                        {
                            HasDifference = true,
                            MessageErreur = "Operator to NetSend difference",
                            Objet1 = j1.Name + " (" + j1.Category + ")",
                            Objet2 = j2.Name + " (" + j2.Category + ")",
                            IsTitre = false,
                            HasException = false,
                            Type = "",
                            Script1 = col1,
                            Script2 = col2
                        };

                    if (j1.OperatorToPage != j2.OperatorToPage)
                        return new ObjetCompare()
                        {
                            HasDifference = true,
                            MessageErreur = "Operator to Page difference",
                            Objet1 = j1.Name + " (" + j1.Category + ")",
                            Objet2 = j2.Name + " (" + j2.Category + ")",
                            IsTitre = false,
                            HasException = false,
                            Type = "",
                            Script1 = col1,
                            Script2 = col2
                        };
                }

                return new ObjetCompare()
                {
                    HasDifference = false,
                    MessageErreur = "OK",
                    Objet1 = j1.Name + " (" + j1.Category + ")",
                    Objet2 = j2.Name + " (" + j2.Category + ")",
                    Type = "",
                    HasException = false,
                    IsTitre = false,
                    Script1 = col1,
                    Script2 = col2
                };
            }
            catch (Exception exc1)
            {
                // The error row names the job without its category, so it does not follow the
                // "name (category)" key format.
                string objet = string.Empty;
                if (j1 != null && j1.Name != null)
                    objet = j1.Name;

                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + exc1.Message,
                    Objet1 = objet,
                    Objet2 = "",
                    IsTitre = false,
                    Type = "",
                    Script1 = col1
                };
            }

        }

        /// <summary>
        /// Second pass for jobs: returns a "doesn't exist in the first Agent" row for job j2 when
        /// CheckJob never recorded its "name (category)" key, compared with _sc2, and null
        /// otherwise. Unlike the trigger and index versions, no object is skipped as a system
        /// object.
        /// </summary>
        private ObjetCompare CheckJob2(Job j2)
        {
            if (!_listeJobVerifie.Contains(j2.Name + " (" + j2.Category + ")", _sc2))
            {
                System.Collections.Specialized.StringCollection col2 = new System.Collections.Specialized.StringCollection();
                try
                {
                    // If scripting fails, the exception messages, up to two inner levels, take the
                    // place of the script so the row still explains itself.
                    col2 = j2.Script(_so);
                }
                catch (Exception exc)
                {
                    col2.Add(exc.Message);
                    if (exc.InnerException != null)
                    {
                        col2.Add(exc.InnerException.Message);
                        if (exc.InnerException.InnerException != null)
                            col2.Add(exc.InnerException.InnerException.Message);
                    }
                }

                return new ObjetCompare()
                {
                    IsExists = true,
                    HasDifference = true,
                    MessageErreur = "The job doesn't exist in the first Agent",
                    Objet1 = "",
                    Objet2 = j2.Name + " (" + j2.Category + ")",
                    Script2 = col2
                };
            }

            return null;
        }

        #endregion
    }
}
