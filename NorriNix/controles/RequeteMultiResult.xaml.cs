/*
 * Shows each table of a DataSet stacked vertically in MyGrid, one DataGrid per table, with a
 * draggable splitter between neighbours. AfficherDataSet first rebuilds the row layout, then makes
 * a second pass that places grids and splitters into those rows in the same order. Each grid
 * numbers its rows through the LoadingRow handler.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KankuruLL;

namespace NorriNix.controles
{
    public partial class RequeteMultiResult: UserControl
    {
        public RequeteMultiResult()
        {
            InitializeComponent();
        }



        public void AfficherDataSet(DataSet ds)
        {
            MyGrid.Children.Clear();
            MyGrid.RowDefinitions.Clear();
            // Always 0 here because the rows were just cleared; nb then serves as the next free
            // row index for the second pass.
            int nb = MyGrid.RowDefinitions.Count;
            int n=0;
            foreach (DataTable dt in ds.Tables)
            {
                RowDefinition r = new RowDefinition();
                r.Height = new GridLength(1, GridUnitType.Star);
                MyGrid.RowDefinitions.Add(r);
                // The last table gets no splitter row, so N tables give 2N-1 rows. For 3 tables,
                // grids go in rows 0, 2 and 4 and splitters in rows 1 and 3. An empty DataSet
                // leaves the grid empty.
                if (n < ds.Tables.Count - 1)
                {
                    RowDefinition r2 = new RowDefinition();
                    r2.Height = new GridLength(4);
                    MyGrid.RowDefinitions.Add(r2);
                }
                n++;
            }
            n = 0;
            foreach (DataTable dt in ds.Tables)
            {
                DataGrid dataGridReponse = new DataGrid();
                dataGridReponse.LoadingRow += new EventHandler<DataGridRowEventArgs>(dataGridReponse_LoadingRow);
                dataGridReponse.ItemsSource = dt.DefaultView;
                dataGridReponse.Margin = new Thickness(0, 0, 0, 0);
                dataGridReponse.GridLinesVisibility = DataGridGridLinesVisibility.None;


                // Grid lines are turned off above, so this cell style draws the borders instead.
                Style style = new Style();
                Setter sborder = new Setter();
                sborder.Property = DataGridCell.BorderBrushProperty;
                sborder.Value = Brushes.AntiqueWhite;
                style.Setters.Add(sborder);

                Setter sbordarea = new Setter();
                sbordarea.Property = DataGridCell.BorderThicknessProperty;
                sbordarea.Value = new Thickness(1);
                style.Setters.Add(sbordarea);

                dataGridReponse.CellStyle = style;

                Grid.SetRow(dataGridReponse, nb);
                MyGrid.Children.Add(dataGridReponse);


                nb++;

                // This must match the condition in the first pass, or nb drifts away from the row
                // definitions.
                if (n < ds.Tables.Count - 1)
                {

                    GridSplitter gridSplitter1 = new GridSplitter();
                    gridSplitter1.Margin = new Thickness(0, 0, 0, 0);
                    gridSplitter1.Background = new SolidColorBrush(Colors.DarkGray);
                    gridSplitter1.HorizontalAlignment = HorizontalAlignment.Stretch;
                    Grid.SetRow(gridSplitter1, nb);
                    MyGrid.Children.Add(gridSplitter1);
                    nb++;
                }
                n++;


            }

        }
        private void dataGridReponse_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            
                // GetIndex is zero-based, so the first row's header shows "1".
                e.Row.Header = (e.Row.GetIndex() + 1).ToString();
          
        }
    }
}
