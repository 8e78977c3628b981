/*
 * Charts the recorded history of one instance. The constructor reads server and instance from
 * MyContext once and adds a date axis and a value axis to each of the four plots, then starts a
 * load. The load runs on a thread registered under the content id and fetches every saved point of
 * the instance in one list. It hands that list to the dispatcher, which splits it by type letter
 * into the four plots. The loader button reruns the same load, still with the instance fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Historique de l'instance sélectionnée : les points CPU (C), disques (D), fichiers (F) et page life
    /// expectancy (P) que le dashboard enregistre, une courbe par libellé.
    /// </summary>
    public partial class DashboardHistory : UserControl
    {
        /// <summary>
        /// Identifier under which each loading thread is registered with KankuruHelper.
        /// </summary>
        private string _contentId;
        private string _contexteServer = string.Empty;
        private string _contexteInstance = string.Empty;

        /// <summary>
        /// L'instance est prise dans le contexte à l'ouverture ; le chargement démarre aussitôt
        /// </summary>
        public DashboardHistory(string pContentId)
        {
            InitializeComponent();
            _contentId = pContentId;
            _contexteServer = MyContext.GetServer();
            _contexteInstance = MyContext.GetInstance();
            // Axes are added only here. Reloads replace only the series, so repeated loads do not
            // stack axes.
            InitGraph(chartCpu);
            InitGraph(chartPle);
            InitGraph(chartDisk);
            InitGraph(chartFile);
            ChargerGraph();
        }

        private void InitGraph(OxyPlot.Wpf.Plot chart)
        {
            chart.Axes.Add(new OxyPlot.Wpf.DateTimeAxis { MajorGridlineStyle = OxyPlot.LineStyle.Solid, Position = OxyPlot.AxisPosition.Bottom, IntervalType = OxyPlot.DateTimeIntervalType.Days, FontSize = 10 });
            chart.Axes.Add(new OxyPlot.Wpf.LinearAxis { FontSize = 10 });
        }

        private void ChargerGraph()
        {
            System.Threading.Thread t = new System.Threading.Thread(AsyncChargerGraph);
            KankuruHelper.RegisterThread(t, _contentId);
            t.Start();
        }

        private void BuLoader_Click(object sender, EventArgs e)
        {
            ChargerGraph();
        }

        /// <summary>
        /// Sur un thread : les contrôles ne sont touchés que par le Dispatcher
        /// </summary>
        private void AsyncChargerGraph()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Visible;
            }));

            // Either points or myException ends up set. A failure reported by ListeDesPoints comes
            // back through the out parameter, and any other throw comes through the catch.
            List<K_Dashboard_SauvegardeHistorique> points;
            Exception myException;
            try
            {
                K_Serveur serveur = new K_Serveur(_contexteServer);
                K_Instance instance = new K_Instance(_contexteInstance, serveur.Id);
                points = K_Dashboard_SauvegardeHistorique.ListeDesPoints(instance.Id, out myException);
            }
            catch (Exception ex)
            {
                myException = ex;
                points = null;
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                busyAnimation.Visibility = Visibility.Hidden;
                // On error no plot is touched, so each keeps whatever series a previous load left.
                if (myException != null)
                {
                    ExceptionBox exb = new ExceptionBox(myException, false);
                    exb.ShowDialog();
                    return;
                }
                AfficherSeries(chartCpu, points, "C");
                AfficherSeries(chartPle, points, "P");
                AfficherSeries(chartDisk, points, "D");
                AfficherSeries(chartFile, points, "F");
            }));
        }

        /// <summary>
        /// Une courbe par libellé des points du type
        /// </summary>
        private void AfficherSeries(OxyPlot.Wpf.Plot chart, List<K_Dashboard_SauvegardeHistorique> points, string type)
        {
            // Cleared first so that a reload replaces the curves instead of adding to them.
            chart.Series.Clear();
            // Points are filtered on their type letter, then grouped by label. For example, points
            // C/"a", C/"b" and C/"a" give two curves on the CPU plot, and curve "a" has two
            // points.
            foreach (IGrouping<string, K_Dashboard_SauvegardeHistorique> serie in points.Where(p => p.TypeSauvegarde == type).GroupBy(p => p.Libelle))
            {
                // The series reads each tuple by property name: Item1 is the timestamp on the date
                // axis and Item2 is the value.
                chart.Series.Add(new OxyPlot.Wpf.LineSeries
                {
                    Title = serie.Key,
                    DataFieldX = "Item1",
                    DataFieldY = "Item2",
                    ItemsSource = serie.Select(p => new Tuple<DateTime, long>(p.Horodatage, p.Valeur)).ToList()
                });
            }
        }
    }
}
