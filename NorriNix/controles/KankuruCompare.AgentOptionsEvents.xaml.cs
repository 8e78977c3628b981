/*
 * Compares SQL Server Agent alerts, operators and proxy accounts between two servers through their
 * SMO scripts, and handles the events of the compare control's result tree and option panels. Each
 * object type uses a pair of methods. The first looks up an object of the first server by name on
 * the second server and records that name in a checked list. The second reports an object of the
 * second server only when its name is missing from that list, so every first-server object must be
 * checked before the second-server pass. Every outcome, errors included, comes back as an
 * ObjetCompare rather than an exception. Selecting a result loads its two scripts and the current
 * compare options into the script comparer, and the check box handlers tick or clear whole groups
 * of options at once.
 */
using KankuruChart;
using KankuruLL;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Smo.Broker;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour KankuruCompare.xaml
    /// </summary>
    public partial class KankuruCompare : UserControl
    {

        //sqlagent


        private ObjetCompare CheckJobAlert(Alert a1, Server s2)
        {

            // Both collections start empty so the catch block can still return Script1 when the
            // failure comes before the first script is made. If the second lookup or script fails
            // instead, sc1 already holds the first server's script and is returned with the error.
            StringCollection sc1 = new StringCollection();
            StringCollection sc2 = new StringCollection();

            try
            {

                // The name is recorded before anything that can fail, so an alert whose scripting
                // throws still counts as checked and CheckJobAlert2 won't report it again as
                // missing from the first Agent. A null a1 throws here and ends in the catch with
                // an empty Objet1.
                _listeJobAlertVerifie.Add(a1.Name);

                // _so holds the scripting options shared by every Script call in this file, so
                // both sides are scripted the same way and their texts can be compared.
                sc1 = a1.Script(_so);

                // The second server is searched by the same name; a null result means its Agent
                // has no alert with that name.
                Alert a2 = s2.JobServer.Alerts[a1.Name];
                if (a2 == null)
                {
                    // Only the not-found results set IsExists, and Script2 is left unset, so the
                    // lower pane gets just one script for this row.
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This Alert doesn't exists in the second Agent",
                        Objet1 = a1.Name,
                        Objet2 = "",
                        IsTitre = false,
                        HasException = false,
                        Type = "",
                        Script1 = sc1
                    };
                }

                sc2 = a2.Script(_so);

                // HasDifferenceInScript alone decides whether the scripts match; the difference
                // and OK results both carry the two scripts so they can be viewed side by side.
                if (HasDifferenceInScript(sc1, sc2))
                {
                    return new ObjetCompare()
                    {
                        HasDifference = true,
                        MessageErreur = "Alert script difference",
                        Objet1 = a1.Name,
                        Objet2 = a2.Name,
                        IsTitre = false,
                        HasException = false,
                        Type = "",
                        Script1 = sc1,
                        Script2 = sc2
                    };
                }
                else
                {
                    return new ObjetCompare()
                    {
                        HasDifference = false,
                        MessageErreur = "OK",
                        Objet1 = a1.Name,
                        Objet2 = a2.Name,
                        Type = "",
                        HasException = false,
                        IsTitre = false,
                        Script1 = sc1,
                        Script2 = sc2
                    };
                }



            }
            catch (Exception ex)
            {
                // nomJob falls back to an empty string when a1 or its name is null, so the error
                // row can still be built.
                string nomJob = string.Empty;

                if (a1 != null && a1.Name != null)
                {
                    nomJob = a1.Name;
                }

                // The exception message becomes the row text and HasException marks it; nothing is
                // rethrown, so one failing alert does not stop the rest of the comparison.
                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + ex.Message,
                    Objet1 = nomJob,
                    Objet2 = "",
                    IsTitre = false,
                    Type = "",
                    Script1 = sc1
                };
            }

        }

        private ObjetCompare CheckJobAlert2(Alert a2)
        {

            // Membership is tested with the comparer held in _sc2, so a name matches whenever that
            // comparer treats it as equal to one recorded by CheckJobAlert. That list fills only
            // during the first pass, so calling this earlier would report every alert as missing.
            if (!_listeJobAlertVerifie.Contains(a2.Name, _sc2))
            {
                StringCollection sc2 = new StringCollection();

                try
                {
                    // Scripting can fail here on its own; the not-found result is still returned
                    // in that case.
                    sc2 = a2.Script(_so);
                }
                catch (Exception ex)
                {

                    // On failure the script pane shows the error instead: the messages of the
                    // exception and of up to two nested inner exceptions, one entry each in the
                    // collection.
                    sc2.Add(ex.Message);
                    if (ex.InnerException != null)
                    {
                        sc2.Add(ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                        {
                            sc2.Add(ex.InnerException.InnerException.Message);
                        }
                    }
                }

                // Mirrors the not-found row of CheckJobAlert: Objet1 is empty and only Script2 is
                // set.
                return new ObjetCompare()
                {
                    IsExists = true,
                    HasDifference = true,
                    MessageErreur = "This Alert doesn't exist in the first Agent",
                    Objet1 = "",
                    Objet2 = a2.Name,
                    Script2 = sc2
                };
            }

            // null means the alert was already compared from the first server, so callers have to
            // skip it rather than add it to the results.
            return null;

        }

        private ObjetCompare CheckJobOperator(Operator o1, Server s2)
        {

            StringCollection sc1 = new StringCollection();
            StringCollection sc2 = new StringCollection();

            try
            {

                // Same pattern as CheckJobAlert: recording the operator name first keeps
                // CheckJobOperator2 from reporting it again, even when scripting fails.
                _listeJobOperatorVerifie.Add(o1.Name);

                sc1 = o1.Script(_so);

                // A null lookup result means the second Agent has no operator with this name.
                Operator o2 = s2.JobServer.Operators[o1.Name];
                if (o2 == null)
                {
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This Operator doesn't exists in the second Agent",
                        Objet1 = o1.Name,
                        Objet2 = "",
                        IsTitre = false,
                        HasException = false,
                        Type = "",
                        Script1 = sc1
                    };
                }

                sc2 = o2.Script(_so);

                if (HasDifferenceInScript(sc1, sc2))
                {
                    return new ObjetCompare()
                    {
                        HasDifference = true,
                        MessageErreur = "Operator script difference",
                        Objet1 = o1.Name,
                        Objet2 = o2.Name,
                        IsTitre = false,
                        HasException = false,
                        Type = "",
                        Script1 = sc1,
                        Script2 = sc2
                    };
                }
                else
                {
                    return new ObjetCompare()
                    {
                        HasDifference = false,
                        MessageErreur = "OK",
                        Objet1 = o1.Name,
                        Objet2 = o2.Name,
                        Type = "",
                        HasException = false,
                        IsTitre = false,
                        Script1 = sc1,
                        Script2 = sc2
                    };
                }



            }
            catch (Exception ex)
            {
                // Falls back to an empty name when o1 or its name is null.
                string nomJob = string.Empty;

                if (o1 != null && o1.Name != null)
                {
                    nomJob = o1.Name;
                }
                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + ex.Message,
                    Objet1 = nomJob,
                    Objet2 = "",
                    IsTitre = false,
                    Type = "",
                    Script1 = sc1
                };
            }

        }

        private ObjetCompare CheckJobOperator2(Operator o2)
        {

            // Same rule as CheckJobAlert2: only operators whose name isn't in
            // _listeJobOperatorVerifie are reported, and null marks one already compared.
            if (!_listeJobOperatorVerifie.Contains(o2.Name, _sc2))
            {
                StringCollection sc2 = new StringCollection();

                try
                {
                    sc2 = o2.Script(_so);
                }
                catch (Exception ex)
                {

                    // Error messages down to the second inner exception take the place of the
                    // script.
                    sc2.Add(ex.Message);
                    if (ex.InnerException != null)
                    {
                        sc2.Add(ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                        {
                            sc2.Add(ex.InnerException.InnerException.Message);
                        }
                    }
                }

                return new ObjetCompare()
                {
                    IsExists = true,
                    HasDifference = true,
                    MessageErreur = "This Operator doesn't exist in the first Agent",
                    Objet1 = "",
                    Objet2 = o2.Name,
                    Script2 = sc2
                };
            }

            return null;

        }

        private ObjetCompare CheckJobProxy(ProxyAccount pa1, Server s2)
        {

            StringCollection sc1 = new StringCollection();
            StringCollection sc2 = new StringCollection();

            try
            {

                // The proxy name is recorded before scripting so CheckJobProxy2 skips it even when
                // the comparison below throws.
                _listeJobProxiesVerifie.Add(pa1.Name);

                sc1 = pa1.Script(_so);

                // A null lookup result means no proxy account with this name exists on the second
                // Agent.
                ProxyAccount pa2 = s2.JobServer.ProxyAccounts[pa1.Name];
                if (pa2 == null)
                {
                    return new ObjetCompare()
                    {
                        IsExists = true,
                        HasDifference = true,
                        MessageErreur = "This Proxy Accout doesn't exists in the second Agent",
                        Objet1 = pa1.Name,
                        Objet2 = "",
                        IsTitre = false,
                        HasException = false,
                        Type = "",
                        Script1 = sc1
                    };
                }

                sc2 = pa2.Script(_so);

                if (HasDifferenceInScript(sc1, sc2))
                {
                    return new ObjetCompare()
                    {
                        HasDifference = true,
                        MessageErreur = "Proxy Account script difference",
                        Objet1 = pa1.Name,
                        Objet2 = pa2.Name,
                        IsTitre = false,
                        HasException = false,
                        Type = "",
                        Script1 = sc1,
                        Script2 = sc2
                    };
                }
                else
                {
                    return new ObjetCompare()
                    {
                        HasDifference = false,
                        MessageErreur = "OK",
                        Objet1 = pa1.Name,
                        Objet2 = pa2.Name,
                        Type = "",
                        HasException = false,
                        IsTitre = false,
                        Script1 = sc1,
                        Script2 = sc2
                    };
                }



            }
            catch (Exception ex)
            {
                string nomJob = string.Empty;

                if (pa1 != null && pa1.Name != null)
                {
                    nomJob = pa1.Name;
                }

                return new ObjetCompare()
                {
                    HasException = true,
                    HasDifference = true,
                    MessageErreur = "Error : " + ex.Message,
                    Objet1 = nomJob,
                    Objet2 = "",
                    IsTitre = false,
                    Type = "",
                    Script1 = sc1
                };
            }

        }

        private ObjetCompare CheckJobProxy2(ProxyAccount pa2)
        {

            // Same rule as the other second-pass methods: reports only proxy accounts not recorded
            // by CheckJobProxy, and returns null for the rest.
            if (!_listeJobProxiesVerifie.Contains(pa2.Name, _sc2))
            {
                StringCollection sc2 = new StringCollection();

                try
                {
                    sc2 = pa2.Script(_so);
                }
                catch (Exception ex)
                {

                    // The error text, down to the second inner exception, replaces the script.
                    sc2.Add(ex.Message);
                    if (ex.InnerException != null)
                    {
                        sc2.Add(ex.InnerException.Message);
                        if (ex.InnerException.InnerException != null)
                        {
                            sc2.Add(ex.InnerException.InnerException.Message);
                        }
                    }
                }

                return new ObjetCompare()
                {
                    IsExists = true,
                    HasDifference = true,
                    MessageErreur = "This Proxy Account doesn't exist in the first Agent",
                    Objet1 = "",
                    Objet2 = pa2.Name,
                    Script2 = sc2
                };
            }

            return null;

        }

        private void TreeListViewResult_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem selectedItem = e.NewValue as TreeViewItem;
            // The selection can change to nothing or to something that isn't a TreeViewItem; the
            // comparer then keeps showing the previous result.
            if (selectedItem == null) return;

            ObjetCompare ob = selectedItem.Header as ObjetCompare;
            // Items whose Header is not an ObjetCompare leave the comparer unchanged as well.
            if (ob == null) return;

            // The options are copied from the control's fields on every selection, so option
            // changes apply to the next script shown.
            ScriptComparerBas.IgnoreCaseSensitive = _ignoreCaseSensitive;
            ScriptComparerBas.CheckComment = _checkComment;
            ScriptComparerBas.IsStrictMode = _isStrictMode;

            ScriptComparerBas.Script1 = ob.Script1;
            ScriptComparerBas.Script2 = ob.Script2;

            // These five calls run only after both scripts are assigned; for a one-sided row, one
            // of the two scripts is never set on the ObjetCompare.
            ScriptComparerBas.MiseANiveauTexte1();
            ScriptComparerBas.MiseANiveauTexte2();
            ScriptComparerBas.ColorierErreur();
            ScriptComparerBas.ColorierSyntaxe1();
            ScriptComparerBas.ColorierSyntaxe2();


        }

        private void BuConfig_Click(object sender, RoutedEventArgs e)
        {
            // modalPopup shows the option panel until BuOkConfig_Click hides it.
            modalPopup.ShowModalContent();
        }

        private void BuOkConfig_Click(object sender, RoutedEventArgs e)
        {
            modalPopup.HideModalContent();
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            Expander s = sender as Expander;
            // Only direct children of SPConfig are visited, so among those expanders only the one
            // that raised the event stays open.
            foreach (UIElement exp in SPConfig.Children)
            {
                if (exp is Expander && exp != s)
                {
                    ((Expander)exp).IsExpanded = false;
                }
            }
        }

        private void TreeListViewResult_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Column layout is recomputed on every size change of the result tree.
            ReorganiserColonnes();
        }

        private void CBData_Checked(object sender, RoutedEventArgs e)
        {
            // Reloads the table filter combo when data comparison is switched on.
            ChargerComboTableFiltre();
        }

        /// <summary>
        /// This edits the "checked" column of each row view behind the combo, so the change reaches
        /// the underlying table rather than only the display, and the filter list that the
        /// compare reads, whose item check boxes exist only once the drop-down has been opened.
        /// </summary>
        private void CBDataTableFiltreCheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (DataRowView drv in ComboBoxTableFiltre.Items)
            {
                drv["checked"] = true;
                // The Contains check keeps a name from being added twice when it was already in
                // the filter list.
                if (!_listeTableFiltre.Contains(drv["name"].ToString()))
                    _listeTableFiltre.Add(drv["name"].ToString());
            }
        }

        private void CBDataTableFiltreUncheckAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (DataRowView drv in ComboBoxTableFiltre.Items)
            {
                drv["checked"] = false;
                // Each table name the combo lists is taken out of the filter list as its row is
                // unchecked.
                _listeTableFiltre.Remove(drv["name"].ToString());
            }
        }

        private void CBStructure_Checked(object sender, RoutedEventArgs e)
        {
            // Each group handler sets its child check boxes to the group's state; WPF raises a
            // child's Checked or Unchecked event only when its value actually changes.
            CBTable.IsChecked = true;
            CBView.IsChecked = true;
            CBSP.IsChecked = true;
            CBUDF.IsChecked = true;
            CBSynonym.IsChecked = true;
            CBFK.IsChecked = true;
            CBTrigger.IsChecked = true;
            CBIndex.IsChecked = true;
        }

        private void CBStructure_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking the group clears all eight structure options, including ones that were
            // set one by one.
            CBTable.IsChecked = false;
            CBView.IsChecked = false;
            CBSP.IsChecked = false;
            CBUDF.IsChecked = false;
            CBSynonym.IsChecked = false;
            CBFK.IsChecked = false;
            CBTrigger.IsChecked = false;
            CBIndex.IsChecked = false;
        }

        private void CBConfiguration_Checked(object sender, RoutedEventArgs e)
        {
            // Drives the instance and database option boxes together.
            CBInstanceConfig.IsChecked = true;
            CBDatabaseOption.IsChecked = true;
        }

        private void CBConfiguration_Unchecked(object sender, RoutedEventArgs e)
        {
            CBInstanceConfig.IsChecked = false;
            CBDatabaseOption.IsChecked = false;
        }

        private void CBSecurity_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the security group selects all five security object types.
            CBLogin.IsChecked = true;
            CBUser.IsChecked = true;
            CBDatabaseRole.IsChecked = true;
            CBApplicationRole.IsChecked = true;
            CBSchema.IsChecked = true;
        }

        private void CBSecurity_Unchecked(object sender, RoutedEventArgs e)
        {
            CBLogin.IsChecked = false;
            CBUser.IsChecked = false;
            CBDatabaseRole.IsChecked = false;
            CBApplicationRole.IsChecked = false;
            CBSchema.IsChecked = false;
        }

        private void CBOthersObjects_Checked(object sender, RoutedEventArgs e)
        {
            // The three user-defined type options follow this group.
            CBUserDefinedDataType.IsChecked = true;
            CBUserDefinedTableType.IsChecked = true;
            CBUserDefinedAggregate.IsChecked = true;
        }

        private void CBOthersObjects_Unchecked(object sender, RoutedEventArgs e)
        {
            CBUserDefinedDataType.IsChecked = false;
            CBUserDefinedTableType.IsChecked = false;
            CBUserDefinedAggregate.IsChecked = false;
        }

        private void CBSQLAgent_Checked(object sender, RoutedEventArgs e)
        {
            // Selecting the Agent group turns on all six Agent comparisons, including the alert,
            // operator and proxy checks.
            CBJob.IsChecked = true;
            CBJobSchedule.IsChecked = true;
            CBJobNotification.IsChecked = true;
            CBAgentAlert.IsChecked = true;
            CBAgentOperator.IsChecked = true;
            CBAgentProxies.IsChecked = true;
        }

        private void CBSQLAgent_Unchecked(object sender, RoutedEventArgs e)
        {
            CBJob.IsChecked = false;
            CBJobSchedule.IsChecked = false;
            CBJobNotification.IsChecked = false;
            CBAgentAlert.IsChecked = false;
            CBAgentOperator.IsChecked = false;
            CBAgentProxies.IsChecked = false;
        }

        private void CBDataX_Checked(object sender, RoutedEventArgs e)
        {
            // CBDataX drives CBData, so the data compare option follows it both ways.
            CBData.IsChecked = true;
        }

        private void CBDataX_Unchecked(object sender, RoutedEventArgs e)
        {
            CBData.IsChecked = false;
        }
    }
}
