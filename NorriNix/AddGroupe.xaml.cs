/*
 * Creates a group or edits an existing one, taking a name and a colour chosen from a combo box
 * built from every static brush of Brushes. The colour is stored as the brush's hex text. The same
 * text preselects the combo when editing and is what GetCouleurTexte reads back on Apply. Apply
 * checks the name, the colour and name uniqueness in that order, writes the group, then clears the
 * cache and reloads the main window's server explorer before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using KankuruLL;
using System.Reflection;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for AddGroupe.xaml
    /// </summary>
    public partial class AddGroupe : Window
    {
        #region Variables

        /// <summary>
        /// contient le groupe que l'on souhaite modifier
        /// </summary>
        K_Groupe myGroupe;

        #endregion

        #region constructeurs
        /// <summary>
        /// Constructeur par défaut
        /// </summary>
        public AddGroupe()
        {
            InitializeComponent();

            //charger la combobox
            ChargerComboCouleur(string.Empty);
            // Creation preselects the first colour, so a new group starts with a colour already
            // picked.
            comboBoxCouleur.SelectedIndex = 0;
        }

        /// <summary>
        /// Constructeur si on souhaite modifier le groupe
        /// </summary>
        /// <param name="param"></param>
        public AddGroupe(K_Groupe param)
        {
            // Set before the combo is filled, and before Window_Loaded reads it to fill the name
            // box.
            myGroupe = param;
            InitializeComponent();
            // Only the stored colour is preselected; if it matches no brush's text, nothing is
            // selected and Apply then asks for a colour.
            ChargerComboCouleur(myGroupe.Couleur);
        }
        #endregion

        #region fonctions

        /// <summary>
        /// Charge la liste des couleurs disponibles dans le systeme
        /// </summary>
        /// <param name="selection">Couleur selectionnée</param>
        private void ChargerComboCouleur(string selection)
        {
            // Each static property of Brushes is a named colour, and its name is passed back
            // through BrushConverter to get the brush that is shown.
            PropertyInfo[] properties = typeof(Brushes).GetProperties();

            foreach (PropertyInfo property in properties)
            {
                //Construire le stackpanel
                StackPanel itemGrid = new StackPanel();
                itemGrid.Width = comboBoxCouleur.Width;
                itemGrid.Orientation = Orientation.Horizontal;

                TextBlock maText = new TextBlock();
                maText.Text = property.Name;
                maText.Width = 130;
                maText.Height = 20;

                Rectangle maRec = new Rectangle();    
                // For example, "Red" converts to a SolidColorBrush whose ToString is "#FFFF0000",
                // which is the form both saved and compared with selection.
                Brush myBrush = new BrushConverter().ConvertFromString(property.Name) as SolidColorBrush;
                                
                maRec.StrokeThickness = 6;
                maRec.Fill = myBrush;
                maRec.Width = 60;

                itemGrid.Children.Add(maText);
                itemGrid.Children.Add(maRec);

                ComboBoxItem monItem = new ComboBoxItem();
                monItem.Content = itemGrid;
                // An empty selection, as in creation, skips the match entirely.
                if (selection != string.Empty && myBrush.ToString() == selection)
                {
                    monItem.IsSelected = true;
                }
                comboBoxCouleur.Items.Add(monItem);
            }
        }

        /// <summary>
        /// remplir les controles lors du chargement
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (myGroupe != null)
            {
                TxtName.Text = myGroupe.Name;         
            }
        }

        /// <summary>
        /// Fonction qui retoune le code hexa de la couleur sélectionnée
        /// </summary>
        /// <returns>string</returns>
        private string GetCouleurTexte()
        {
            string strReturn = string.Empty;
            ComboBoxItem item = (ComboBoxItem)comboBoxCouleur.SelectedItem;
            if (item != null)
            {
                // The colour text comes from the Rectangle inside the item's StackPanel, and the
                // TextBlock holding the name is skipped; when nothing is selected, an empty string
                // is returned.
                foreach (UIElement unElem in (item.Content as StackPanel).Children)
                {
                    if (unElem.GetType() == typeof(Rectangle))
                    {
                        strReturn = (unElem as Rectangle).Fill.ToString();
                    }
                }
            }
            
            return strReturn;
        }

        #endregion

        #region event

        private void BuCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Each failed check shows its message and returns, leaving the window open so the user can
        /// correct the input.
        /// </summary>
        private void BuApply_Click(object sender, RoutedEventArgs e)
        {

            //si nom null
            if (TxtName.Text == string.Empty)
            {
                ExceptionBox eb = new ExceptionBox(new Exception("You must select a name"), true);
                eb.ShowDialog();
                return;
            }

            if (GetCouleurTexte() == string.Empty)
            {
                ExceptionBox eb = new ExceptionBox(new Exception("You must select a color"), true);
                eb.ShowDialog();
                return;
            }

            // si creation
            if (myGroupe == null)
            {
                // When creating, the duplicate check is called with 0 as its second argument,
                // while the edit branch passes the group's own Id instead.
                K_Groupe monNewGroupe = new K_Groupe();                
                // si ce nom existe déjà
                if (monNewGroupe.ExisteDeja(TxtName.Text,0))
                {
                    ExceptionBox eb = new ExceptionBox(new Exception("This Group already exists"), true);
                    eb.ShowDialog();
                    return;
                }
                // on peut écrire en base
                monNewGroupe.Creer(TxtName.Text, GetCouleurTexte());
            }
            else
            {
                if(myGroupe.ExisteDeja(TxtName.Text, myGroupe.Id))
                {
                    ExceptionBox eb = new ExceptionBox(new Exception("This Group already exists"), true);
                    eb.ShowDialog();
                    return;
                }
                // The existing group is updated with the new name and the selected colour text.
                myGroupe.MettreAJour(TxtName.Text, GetCouleurTexte());
            }

            //vider les caches
            K_Configuration.ViderCache();

            //rafraichir l'explorer
            MyContext.GetMainWindow().ChargerServerExplorer();

            // Reached only after the write, the cache clear and the explorer reload; any failed
            // check returns earlier and keeps the window open.
            this.Close();

        }
        #endregion
    }
}
