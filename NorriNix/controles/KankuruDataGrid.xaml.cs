using System;
using System.Data;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorriNix.controles
{
    /// <summary>
    /// Grille d'affichage d'une DataTable : les colonnes "__x" sont cachées, la colonne
    /// "__rowColor" donne la couleur de la ligne.
    /// </summary>
    public partial class KankuruDataGrid : UserControl
    {
        private DataTable _dt;

        /// <summary>
        /// Levé quand l'utilisateur sélectionne une ligne ; sender est la KankuruDataGrid.
        /// </summary>
        public event EventHandler RowSelect;

        public KankuruDataGrid()
        {
            InitializeComponent();
        }

        public DataTable dt
        {
            get { return _dt; }
            set
            {
                _dt = value;
                dg.ItemsSource = (value != null) ? value.DefaultView : null;
            }
        }

        private void dg_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // colonnes techniques
            if (e.PropertyName.StartsWith("__")) { e.Cancel = true; }
            // un nom comme "Size (MB)" n'est pas un chemin de binding : la cellule lit la ligne par son indexeur
            DataGridBoundColumn colonne = e.Column as DataGridBoundColumn;
            if (colonne != null) { colonne.Binding = new System.Windows.Data.Binding("[" + e.PropertyName + "]"); }
        }

        private void dg_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            DataRowView dr = e.Row.Item as DataRowView;
            if (dr != null && dr.Row.Table.Columns.Contains("__rowColor") && dr["__rowColor"] != DBNull.Value)
            {
                e.Row.Background = (Brush)new BrushConverter().ConvertFromString(dr["__rowColor"].ToString());
            }
            else
            {
                e.Row.ClearValue(DataGridRow.BackgroundProperty);
            }
        }

        private void dg_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RowSelect?.Invoke(this, EventArgs.Empty);
        }
    }
}
