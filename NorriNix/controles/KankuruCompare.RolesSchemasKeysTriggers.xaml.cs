/*
 * Compares database roles, application roles, schemas, and table foreign keys and triggers between
 * two SMO databases, producing one KankuruChart.ObjetCompare result per object. Each kind has a
 * pair of methods. The first takes an object from the first database, records its name in a shared
 * "verified" list, looks up the same name in the second database, and reports the first difference
 * it finds. The second, suffixed 2, takes an object from the second database and reports it only
 * when its name was never recorded, which flags objects that exist only on that side. So all
 * first-database checks of a kind must run before its second-database checks.
 */
#pragma warning disable 1591

using System.Linq;

namespace NorriNix.controles {
    
    
    /// <summary>
    /// KankuruCompare
    /// </summary>
    public partial class KankuruCompare : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        /// <summary>
            /// Check the existence of a Database Role
            /// </summary>
        private KankuruChart.ObjetCompare CheckDatabaseRole(Microsoft.SqlServer.Management.Smo.DatabaseRole r1, Microsoft.SqlServer.Management.Smo.Database d2)
        {
            
            // The name is recorded before anything can throw, so even a role whose scripting fails
            // counts as seen and is not reported again by CheckDatabaseRole2 as missing from the
            // first database.
            _listeDatabaseRoleVerifie.Add(r1.Name);

            // Both collections start empty rather than null, so the catch block can always hand
            // back non-null Script1/Script2 even when scripting throws before they are assigned.
            System.Collections.Specialized.StringCollection script1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
            try
            {
                // Scripting uses the shared _so options for both sides, so both scripts are
                // produced under the same settings and can be compared.
                script1 = r1.Script(_so);

                // The role is looked up in the second database by the first role's name; a null
                // result means no match and leads to the "doesn't exist in the second database"
                // branch.
                Microsoft.SqlServer.Management.Smo.DatabaseRole r2 = d2.Roles[r1.Name];
                if (r2 != null)
                {
                    script2 = r2.Script(_so);

                    // The lookup by name succeeded, yet the stored names may still differ in text
                    // (for example only in letter case); this is reported only when
                    // _ignoreCaseSensitive is false, and it returns before any other check.
                    if (!_ignoreCaseSensitive && HasDifferenceInName(r1.Name, r2.Name))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Case Difference", Objet1 = r1.Name, Objet2 = r2.Name, IsTitre = false, HasException = false, Type = "DatabaseRole", Script1 = script1, Script2 = script2 };
                    }
                    
                    // The checks run in a fixed order and the first failing one returns: case,
                    // then the roles each role belongs to, then its members, then the full script.
                    // For a role whose members differ, the result carries the two member lists
                    // instead of the scripts so the display shows what differs.
                    System.Collections.Specialized.StringCollection roles1 = r1.EnumRoles();
                    System.Collections.Specialized.StringCollection roles2 = r2.EnumRoles();
                    if (HasDifferenceInScript(roles1, roles2))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Roles Difference", Objet1 = r1.Name, Objet2 = r2.Name, IsTitre = false, HasException = false, Type = "DatabaseRole", Script1 = roles1, Script2 = roles2 };
                    }
                    

                    System.Collections.Specialized.StringCollection members1 = r1.EnumMembers();
                    System.Collections.Specialized.StringCollection members2 = r2.EnumMembers();
                    if (HasDifferenceInScript(members1, members2))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Members Difference", Objet1 = r1.Name, Objet2 = r2.Name, IsTitre = false, HasException = false, Type = "DatabaseRole", Script1 = members1, Script2 = members2 };
                    }
                    

                    // Both roles are scripted again here for the comparison, while the result
                    // still carries script1 and script2 captured earlier.
                    if (HasDifferenceInScript(r1.Script(_so), r2.Script(_so)))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Script Difference", Objet1 = r1.Name, Objet2 = r2.Name, IsTitre = false, HasException = false, Type = "DatabaseRole", Script1 = script1, Script2 = script2 };
                    }
                }
                else
                {
                    // IsExists is set on results where the object is missing on one side; Objet2
                    // is left empty and only Script1 is filled.
                    return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This Database Role doesn't exist in the second database", Objet1 = r1.Name, Objet2 = "", IsTitre = false, HasException = false, Type = "DatabaseRole", Script1 = script1 };
                }

                // Reached only when every check above passed; HasDifference is false and the
                // message is "OK".
                return new KankuruChart.ObjetCompare { HasDifference = false, MessageErreur = "OK", Objet1 = r1.Name, Objet2 = r2.Name, Script1 = script1, Script2 = script2 };
            }
            catch(System.Exception e)
            {
                // The name is rebuilt defensively so the error result can be built even when r1 or
                // its Name is null; otherwise Objet1 stays empty.
                string r1Name = string.Empty;
                if(r1 != null)
                {
                    if (r1.Name != null)
                        r1Name = r1.Name;
                }
                // Any failure in scripting, lookup or enumeration becomes a result with
                // HasException and HasDifference both true and the exception message prefixed by
                // "Error : ".
                return new KankuruChart.ObjetCompare { HasException=true, HasDifference = true, MessageErreur = "Error : " + e.Message, Objet1 = r1Name, Objet2 = "", Script1 = script1, Script2 = script2 };
            }
                    
                
             
        }

        /// <summary>
        /// Check the non existence of a Database Role
        /// </summary>
        private KankuruChart.ObjetCompare CheckDatabaseRole2(Microsoft.SqlServer.Management.Smo.DatabaseRole r2)
        {
            // Membership is tested with the comparer _sc2, so whether names differing only in case
            // count as already verified depends on that comparer. A role already checked from the
            // first database yields null, and callers must skip null results.
            if (!_listeDatabaseRoleVerifie.Contains(r2.Name, _sc2))
            {
                System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
                try
                {
                    script2 = r2.Script(_so);
                }
                catch (System.Exception e)
                {
                    // When scripting fails, the messages of the exception and of up to two nested
                    // inner exceptions are stored in place of the script, so the error text
                    // appears where the script would be shown.
                    script2.Add(e.Message);
                    if(e.InnerException != null)
                    {
                        script2.Add(e.InnerException.Message);
                        if(e.InnerException.InnerException != null)
                        {
                            script2.Add(e.InnerException.InnerException.Message);
                        }
                    }
                }
                // The role has no counterpart recorded from the first database, so Objet1 is empty
                // and only Script2 is filled.
                return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This Database Role doesn't exist in the first database", Objet1 = "", Objet2 = r2.Name, Script2 = script2 };
            }
            // Null means "already covered by CheckDatabaseRole" rather than "no difference".
            return null;
        }

        /// <summary>
        /// Check the existence of an Application Role
        /// </summary>
        private KankuruChart.ObjetCompare CheckApplicationRole(Microsoft.SqlServer.Management.Smo.ApplicationRole r1, Microsoft.SqlServer.Management.Smo.Database d2)
        {
            
            // Recorded before the try block for the same reason as for database roles, so a
            // failing application role is not later reported by CheckApplicationRole2 as missing
            // from the first database.
            _listeApplicationRoleVerifie.Add(r1.Name);

            System.Collections.Specialized.StringCollection script1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
            try
            {
                script1 = r1.Script(_so);
                // The lookup uses the second database's ApplicationRoles collection, keyed by the
                // first role's name.
                Microsoft.SqlServer.Management.Smo.ApplicationRole r2 = d2.ApplicationRoles[r1.Name];
                if (r2 != null)
                {
                    script2 = r2.Script(_so);

                    // The case check comes first and returns early, so a role differing both in
                    // case and in script is reported only as "Case Difference".
                    if (!_ignoreCaseSensitive && HasDifferenceInName(r1.Name, r2.Name))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Case Difference", Objet1 = r1.Name, Objet2 = r2.Name, IsTitre = false, HasException = false, Type = "ApplicationRole", Script1 = script1, Script2 = script2 };
                    }

                    // Unlike database roles, application roles are compared only by their full
                    // scripts; membership is not enumerated.
                    if (HasDifferenceInScript(script1, script2))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Script DIfference", Objet1 = r1.Name, Objet2 = r2.Name, IsTitre = false, HasException = false, Type = "ApplicationRole", Script1 = script1, Script2 = script2};
                    }
                }
                else
                {
                    return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This Application Role doesn't exist in the second database", Objet1 = r1.Name, Objet2 = "", IsTitre = false, HasException = false, Type = "ApplicationRole", Script1 = script1 };
                }

                return new KankuruChart.ObjetCompare { HasDifference = false, MessageErreur = "OK", Objet1 = r1.Name, Objet2 = r2.Name, Script1 = script1, Script2 = script2 };
            }
            catch(System.Exception e)
            {
                // If r1 or its Name is null, the error result has an empty Objet1.
                string r1Name = string.Empty;
                if (r1 != null)
                {
                    if (r1.Name != null)
                        r1Name = r1.Name;
                }
                return new KankuruChart.ObjetCompare { HasException = true, HasDifference = true, MessageErreur = "Error : " + e.Message, Objet1 = r1Name, Objet2 = "", Script1 = script1, Script2 = script2 };
            }
            
        }

        /// <summary>
        /// Check the non existence of an Application Role
        /// </summary>
        private KankuruChart.ObjetCompare CheckApplicationRole2(Microsoft.SqlServer.Management.Smo.ApplicationRole r2)
        {
            // This follows the same rule as CheckDatabaseRole2 against the application role list.
            // A null return means the role was already compared from the first database.
            if (!_listeApplicationRoleVerifie.Contains(r2.Name, _sc2))
            {
                System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
                try
                {
                    script2 = r2.Script(_so);
                }
                catch (System.Exception e)
                {
                    // Up to three exception messages, the outer one plus two levels of inner
                    // exceptions, replace the script text.
                    script2.Add(e.Message);
                    if (e.InnerException != null)
                    {
                        script2.Add(e.InnerException.Message);
                        if (e.InnerException.InnerException != null)
                        {
                            script2.Add(e.InnerException.InnerException.Message);
                        }
                    }
                }
                // The role appears only in the second database, so it is reported with Objet1
                // empty.
                return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This Application Role doesn't exist in the first database", Objet1 = "", Objet2 = r2.Name , Script2 = script2 };
            }
            return null;
        }

        /// <summary>
        /// Check the existence of a Schema
        /// </summary>
        private KankuruChart.ObjetCompare CheckSchema(Microsoft.SqlServer.Management.Smo.Schema s1, Microsoft.SqlServer.Management.Smo.Database d2)
        {
            // Schemas follow the same record-then-compare pattern as roles, using
            // _listeSchemaVerifie as the shared list.
            _listeSchemaVerifie.Add(s1.Name);

            System.Collections.Specialized.StringCollection script1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
            try
            {
                script1 = s1.Script(_so);
                // The schema is looked up by name in the second database's Schemas collection.
                Microsoft.SqlServer.Management.Smo.Schema s2 = d2.Schemas[s1.Name];
                if (s2 != null)
                {
                    script2 = s2.Script(_so);

                    // A name match that differs in text is reported before the script comparison
                    // and only when _ignoreCaseSensitive is false.
                    if (!_ignoreCaseSensitive && HasDifferenceInName(s1.Name, s2.Name))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Case Difference", Objet1 = s1.Name, Objet2 = s2.Name, IsTitre = false, HasException = false, Type = "Schema", Script1 = script1, Script2 = script2 };
                    }

                    // Any other difference is detected only through the full scripts produced with
                    // _so.
                    if (HasDifferenceInScript(script1, script2))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Script Difference", Objet1 = s1.Name, Objet2 = s2.Name, IsTitre = false, HasException = false, Type = "Schema", Script1 = script1, Script2 = script2 };
                    }
                }
                else
                {
                    return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This Schema doesn't exist in the second database", Objet1 = s1.Name, Objet2 = "", IsTitre = false, HasException = false, Type = "Schema", Script1 = script1 };
                }

                return new KankuruChart.ObjetCompare { HasDifference = false, MessageErreur = "OK", Objet1 = s1.Name, Objet2 = s2.Name, Script1 = script1, Script2 = script2 };
            }
            catch(System.Exception e)
            {
                // The error result falls back to an empty Objet1 when s1 or its name is null.
                string s1Name = string.Empty;
                if (s1 != null)
                {
                    if (s1.Name != null)
                        s1Name = s1.Name;
                }
                return new KankuruChart.ObjetCompare { HasException = true, HasDifference = true, MessageErreur = "Error : " + e.Message, Objet1 = s1Name, Objet2 = "", Script1 = script1, Script2 = script2 };
            }
            
        }

        /// <summary>
        /// Check the non existence of a Schema
        /// </summary>
        private KankuruChart.ObjetCompare CheckSchema2(Microsoft.SqlServer.Management.Smo.Schema s2)
        {
            // A schema already compared through CheckSchema is skipped and yields null; otherwise
            // it exists only in the second database.
            if (!_listeSchemaVerifie.Contains(s2.Name, _sc2))
            {
                System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
                try
                {
                    script2 = s2.Script(_so);
                }
                catch (System.Exception e)
                {
                    // The exception chain's messages stand in for the script when scripting fails.
                    script2.Add(e.Message);
                    if (e.InnerException != null)
                    {
                        script2.Add(e.InnerException.Message);
                        if (e.InnerException.InnerException != null)
                        {
                            script2.Add(e.InnerException.InnerException.Message);
                        }
                    }
                }
                return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This Schema doesn't exist in the first database", Objet1 = "", Objet2 = s2.Name , Script2 = script2 };
            }
            return null;
        }

        /// <summary>
        /// Check existence of a foreign key
        /// </summary>
        private KankuruChart.ObjetCompare CheckFK(Microsoft.SqlServer.Management.Smo.Table t1, Microsoft.SqlServer.Management.Smo.ForeignKey fk1, Microsoft.SqlServer.Management.Smo.Database d2)
        {
            
            // Foreign keys are identified by a composite key "schema.table/key". For example, key
            // FK_A on table dbo.Orders is recorded as "dbo.Orders/FK_A", and CheckFK2 must build
            // the same string to match it.
            _listeFKVerifie.Add(t1.Schema + "." + t1.Name + "/" + fk1.Name);

            System.Collections.Specialized.StringCollection script1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
            try
            {
                script1 = fk1.Script(_so);
                // The table is looked up by name and schema, so a table with the same name in
                // another schema does not count as a match.
                Microsoft.SqlServer.Management.Smo.Table t2 = d2.Tables[t1.Name, t1.Schema];
                if (t2 == null)
                {
                    // A missing table is reported with this key-level identifier in Objet1, so
                    // each foreign key of that table gives its own result.
                    return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This Table doesn't exists in the second database", Objet1 = t1.Schema + "." + t1.Name + "/" + fk1.Name, Objet2 = "", Script1 = script1} ;
                }

                // The key is looked up by name within the matching table of the second database.
                Microsoft.SqlServer.Management.Smo.ForeignKey fk2 = t2.ForeignKeys[fk1.Name];
                if (fk2 == null)
                {
                    return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This FK doesn't exists in the second Table", Objet1 = t1.Schema + "." + t1.Name + "/" + fk1.Name, Objet2 = "", Script1 = script1 };
                }
                script2 = fk2.Script(_so);
                // The column count is checked before the per-column loop. For example, 2 columns
                // against 3 gives the message "2 columns in the first FK vs 3 in the second."
                if (fk1.Columns.Count != fk2.Columns.Count)
                {
                    return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = fk1.Columns.Count.ToString() + " columns in the first FK vs " + fk2.Columns.Count.ToString() + " in the second.", Objet1 = t1.Schema + "." + t1.Name + "/" + fk1.Name, Objet2 = t2.Schema + "." + t2.Name + "/" + fk2.Name, Script1 = script1, Script2 = script2 };
                }

                if (fk2 != null)
                {
                    // Each column of the first key is looked up by name in the second key. If it
                    // is not found, or its stored name differs from the first key's column name by
                    // ordinal string comparison, the result is reported with the message "Case
                    // Difference".
                    foreach (Microsoft.SqlServer.Management.Smo.ForeignKeyColumn c1 in fk1.Columns)
                    {
                        Microsoft.SqlServer.Management.Smo.ForeignKeyColumn c2 = fk2.Columns[c1.Name];
                        if (c2 == null || c2.Name != c1.Name)
                        {
                            return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Case Difference", Objet1 = t1.Schema + "." + t1.Name + "/" + fk1.Name, Objet2 = t2.Schema + "." + t2.Name + "/" + fk2.Name, Script1 = script1, Script2 = script2 };
                        }
                    }

                    // The full script comparison runs only after the counts and column names
                    // match.
                    if (HasDifferenceInScript(script1, script2))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Script difference", Objet1 = t1.Schema + "." + t1.Name + "/" + fk1.Name, Objet2 = t2.Schema + "." + t2.Name + "/" + fk2.Name, Script1 = script1, Script2 = script2 };
                    }  
                }

                // Reached only when table, key, column count, column names and script all matched.
                return new KankuruChart.ObjetCompare { HasDifference = false, MessageErreur = "OK", Objet1 = t1.Schema + "." + t1.Name + "/" + fk1.Name, Objet2 = t2.Schema + "." + t2.Name + "/" + fk2.Name, Script1 = script1, Script2 = script2 };
            }
            catch(System.Exception e)
            {
                // The error name covers only "schema.table", without the key name, and is left
                // empty if the table or its names are null; Script2 is not included in this
                // result.
                string name = string.Empty;
                if(t1 != null)
                {
                    if(t1.Name != null && t1.Schema != null)
                        name = t1.Schema + "." + t1.Name;
                }
                return new KankuruChart.ObjetCompare { HasException = true, HasDifference = true, MessageErreur = "Error : " + e.Message, Objet1 = name, Objet2 = "", Script1 = script1 };
            }
        }

        /// <summary>
        /// Check non existence of a foreign key
        /// </summary>
        private KankuruChart.ObjetCompare CheckFK2(Microsoft.SqlServer.Management.Smo.Table t2, Microsoft.SqlServer.Management.Smo.ForeignKey fk2)
        {
            // Keys on system tables are never reported. Otherwise the same "schema.table/key"
            // string as in CheckFK is built and tested with _sc2, so a key compared earlier
            // returns null.
            if (!t2.IsSystemObject && !_listeFKVerifie.Contains(t2.Schema + "." + t2.Name + "/" + fk2.Name, _sc2))
            {
                System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
                try
                {
                    script2 = fk2.Script(_so);
                }
                catch (System.Exception e)
                {
                    // When scripting fails, the exception and up to two inner exception messages
                    // fill the script collection instead.
                    script2.Add(e.Message);
                    if (e.InnerException != null)
                    {
                        script2.Add(e.InnerException.Message);
                        if (e.InnerException.InnerException != null)
                        {
                            script2.Add(e.InnerException.InnerException.Message);
                        }
                    }
                }
                // Objet1 is empty because this key appears only in the second database's table.
                return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This FK doesn't exist in the first table", Objet1 = "", Objet2 = t2.Schema + "." + t2.Name + "/" + fk2.Name, Script2 = script2 };
            }
            return null;
        }

        /// <summary>
        /// Check existence of a trigger
        /// </summary>
        private KankuruChart.ObjetCompare CheckTrigger(Microsoft.SqlServer.Management.Smo.Table t1, Microsoft.SqlServer.Management.Smo.Trigger tr1, Microsoft.SqlServer.Management.Smo.Database d2)
        {

            // Triggers use the same composite "schema.table/trigger" key as foreign keys. It is
            // recorded before the try block, so a failing trigger is not reported later by
            // CheckTrigger2.
            _listeTriggerVerifie.Add(t1.Schema + "." + t1.Name + "/" + tr1.Name);

            System.Collections.Specialized.StringCollection script1 = new System.Collections.Specialized.StringCollection();
            System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
            try
            {
                script1 = tr1.Script(_so);
                // The table is looked up by name and schema in the second database; if it is
                // missing, the result is reported at trigger level with Objet2 empty.
                Microsoft.SqlServer.Management.Smo.Table t2 = d2.Tables[t1.Name, t1.Schema];
                if (t2 == null)
                {
                    return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This table doesn't exist in the second database", Objet1 = t1.Schema + "." + t1.Name + "/" + tr1.Name, Objet2 = "", Script1 = script1 };
                }

                // The trigger is looked up by name in the matching table. Triggers are compared
                // only by script, with no separate case check.
                Microsoft.SqlServer.Management.Smo.Trigger tr2 = t2.Triggers[tr1.Name];
                if (tr2 != null)
                {
                    script2 = tr2.Script(_so);
                    if (HasDifferenceInScript(script1, script2))
                    {
                        return new KankuruChart.ObjetCompare { HasDifference = true, MessageErreur = "Script Difference", Objet1 = t1.Schema + "." + t1.Name + "/" + tr1.Name, Objet2 = t2.Schema + "." + t2.Name + "/" + tr2.Name, Script1 = script1, Script2 = script2 };
                    }
                }
                else
                {
                    return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This trigger doesn't exist in the second table", Objet1 = t1.Schema + "." + t1.Name + "/" + tr1.Name, Objet2 = "", Script1 = script1 };
                }

                // Reached when the trigger exists on both sides and the scripts match.
                return new KankuruChart.ObjetCompare { HasDifference = false, MessageErreur = "OK", Objet1 = t1.Schema + "." + t1.Name + "/" + tr1.Name, Objet2 = t2.Schema + "." + t2.Name + "/" + tr2.Name, Script1 = script1, Script2 = script2 };
            }
            catch (System.Exception e)
            {
                // The name is built from whatever is non-null: "schema.table" when the table names
                // exist, then the trigger name appended directly after it when available.
                string s1Name = string.Empty;
                if (t1 != null)
                {
                    if (t1.Name != null && t1.Schema != null)
                    {
                        s1Name = t1.Schema + "." + t1.Name;
                        if (tr1 != null)
                        {
                            if (tr1.Name != null)
                                s1Name = s1Name + tr1.Name;
                        }

                    }
                }
                return new KankuruChart.ObjetCompare { HasException = true, HasDifference = true, MessageErreur = "Error : " + e.Message, Objet1 = s1Name, Objet2 = "", Script1 = script1 };
            }
        }

        /// <summary>
        /// Check non existence of a trigger
        /// </summary>
        private KankuruChart.ObjetCompare CheckTrigger2(Microsoft.SqlServer.Management.Smo.Table t2, Microsoft.SqlServer.Management.Smo.Trigger tr2)
        {
            // Triggers on system tables are ignored. Other triggers whose "schema.table/trigger"
            // string was recorded by CheckTrigger return null.
            if (!t2.IsSystemObject && !_listeTriggerVerifie.Contains(t2.Schema + "." + t2.Name + "/" + tr2.Name, _sc2))
            {
                System.Collections.Specialized.StringCollection script2 = new System.Collections.Specialized.StringCollection();
                try
                {
                    script2 = tr2.Script(_so);
                }
                catch (System.Exception e)
                {
                    // The exception message chain, up to two inner levels deep, replaces the
                    // trigger script.
                    script2.Add(e.Message);
                    if (e.InnerException != null)
                    {
                        script2.Add(e.InnerException.Message);
                        if (e.InnerException.InnerException != null)
                        {
                            script2.Add(e.InnerException.InnerException.Message);
                        }
                    }
                }
                // Reported with only Objet2 and Script2, since the trigger was not found on the
                // first side.
                return new KankuruChart.ObjetCompare { IsExists = true, HasDifference = true, MessageErreur = "This trigger doesn't exist in the first table", Objet1 = "", Objet2 = t2.Schema + "." + t2.Name + "/" + tr2.Name, Script2 = script2 };
            }
            // Null marks a trigger already handled from the first database or one on a system
            // table.
            return null;
        }
    }
}

#pragma warning restore 1591
