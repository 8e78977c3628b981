/*
 * Manages discard messages in a modal popup: a grid lists the stored messages, and a form with an
 * instance combo and a text box adds or edits one. ShowDiscardMessagePopup should run first,
 * because it resets the form, fills the grid and builds the combo list that BuUpdate_Click
 * searches. HiddenDiscard holds the id being edited. When it is empty, the next save adds a
 * message; otherwise the save updates that id. Each successful change reloads the grid from the
 * configuration store, and failures are shown in an ExceptionBox.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace NorriNix.controles.Common
{
    /// <summary>
    /// Interaction logic for DiscardMessageManagement.xaml
    /// </summary>
    public partial class DiscardMessageManagement : UserControl
    {
        public DiscardMessageManagement()
        {
            InitializeComponent();
        }
        
        #region DiscardMessage methodes declaration

        public void ShowDiscardMessagePopup()
        {
            LoadDataGridDiscard();

            // This puts the form in add mode, because an empty hidden id makes
            // BuAddDiscard_OnClick add instead of update.
            BuAddDiscard.Content = "Add";
            HiddenDiscard.Text = string.Empty;
            
            DataTable dt = KankuruLL.ToolBox.GetInstanceListWithServerName();

            // A row with id 0 is inserted at the top so a message can target all servers. Saving
            // with this row selected passes instance id 0.
            DataRow dr = dt.NewRow();
            dr["id"] = 0;
            dr["Name"] = "All servers";
            dt.Rows.InsertAt(dr, 0);
            ComboDiscardInstances.ItemsSource = dt.DefaultView;

            modalPopupDiscard.ShowModalContent();
        }

        void LoadDataGridDiscard()
        {
            DataGridDiscard.ItemsSource = KankuruLL.K_Configuration.LoadDiscardMessage().DefaultView;
        }

        #endregion

        #region DiscardMessage event declaration

        private void BuCloseDiscard_OnClick(object sender, RoutedEventArgs e)
        {
            modalPopupDiscard.HideModalContent();
        }

        private void BuDelete_Click(object sender, RoutedEventArgs e)
        {
            Button b = e.Source as Button;
            // The message id comes from the button's Tag, and a button with no tag does nothing.
            if (b.Tag != null)
            {
                Int32 Id = int.Parse(b.Tag.ToString());
                if (MessageBox.Show("Are you sure to delete this message ? ", "Alert !", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        KankuruLL.K_Configuration.DeleteDiscardMessage(Id);
                        LoadDataGridDiscard();
                    }
                    catch (Exception exc)
                    {
                        ExceptionBox eb = new ExceptionBox(exc, false);
                        eb.ShowDialog();
                    }
                }
            }
        }

        private void BuUpdate_Click(object sender, RoutedEventArgs e)
        {
            Button b = e.Source as Button;
            if (b.Tag != null)
            {
                Int32 Id = int.Parse(b.Tag.ToString());
                try
                {
                    DataTable dt = KankuruLL.K_Configuration.SelectDiscardMessage(Id);
                    // Storing the id here switches the next save to an update of this message.
                    // Only the first returned row is read.
                    HiddenDiscard.Text = Id.ToString();
                    TxtDiscardMessage.Text = dt.Rows[0]["discardmessage"].ToString();
                    Int32 InstanceId = int.Parse(dt.Rows[0]["instanceid"].ToString());

                    // Selects the combo entry whose id matches the stored instance id, compared as
                    // strings. For example, instance 3 selects the row with id 3, and 0 selects
                    // All servers. If nothing matches, the previous selection stays.
                    foreach (DataRowView drv in ComboDiscardInstances.Items)
                    {
                        if (drv.Row["id"].ToString() == InstanceId.ToString())
                        {
                            ComboDiscardInstances.SelectedItem = drv;
                            break;
                        }
                    }

                    BuAddDiscard.Content = "Update";
                }
                catch (Exception exc)
                {
                    ExceptionBox eb = new ExceptionBox(exc, false);
                    eb.ShowDialog();
                }
            }
        }

        private void BuAddDiscard_OnClick(object sender, RoutedEventArgs e)
        {
            // A SelectedIndex of -1 means no instance is picked. Both an instance and a non-empty
            // message are required before anything is saved.
            if (ComboDiscardInstances.SelectedIndex == -1 || String.IsNullOrEmpty(TxtDiscardMessage.Text))
            {
                ExceptionBox eb = new ExceptionBox(new Exception("You must select an instance and a message"), true);
                eb.ShowDialog();
            }
            else if (TxtDiscardMessage.Text.Contains("'"))
            {
                // The text is rejected rather than changed, so the user must edit it before
                // saving.
                ExceptionBox eb = new ExceptionBox(new Exception("You can't use single quote : '" + Environment.NewLine + "Replace it by percent : %"), true);
                eb.ShowDialog();
            }
            else
            {
                try
                {
                    // The id is read from the selected DataRowView, so All servers yields 0.
                    Int32 InstanceId = int.Parse(((DataRowView)ComboDiscardInstances.SelectedItem)["id"].ToString());
                    if (string.IsNullOrEmpty(HiddenDiscard.Text))
                    {
                        KankuruLL.K_Configuration.AddDiscardMessage(InstanceId, TxtDiscardMessage.Text);
                    }
                    else
                    {
                        KankuruLL.K_Configuration.UpdateDiscardMessage(int.Parse(HiddenDiscard.Text), InstanceId, TxtDiscardMessage.Text);
                    }

                    LoadDataGridDiscard();
                }
                catch (Exception exc)
                {
                    ExceptionBox eb = new ExceptionBox(exc, false);
                    eb.ShowDialog();
                }

                // The form goes back to add mode after the attempt whether the save succeeded or
                // failed, so text typed for a failed save is cleared too.
                BuAddDiscard.Content = "Add";
                HiddenDiscard.Text = string.Empty;
                ComboDiscardInstances.SelectedIndex = -1;
                TxtDiscardMessage.Text = string.Empty;
            }
        }

        #endregion
    }
}
