/*
 * Lists file sizes for one SQL Server instance in two grids: data files in kdgData and log files
 * in kdgLog. ChargerGrid starts two registered worker threads that run independently. Each one
 * connects through K_Serveur and K_Instance, calls KServer.GetFileSize with its file type, and
 * hands the resulting DataTable back through the Dispatcher. Each side has its own busy indicator,
 * so one grid can finish or fail without affecting the other.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Threading;
using KankuruLL;
using KMO;
using System.Windows.Threading;

namespace NorriNix.controles
{
	/// <summary>
	/// Logique d'interaction pour GainDiskSpace.xaml
	/// </summary>
	public partial class GainDiskSpace : UserControl
	{

		#region private variables

		/// <summary>
		/// Prevents ChargerContexte from replacing a server and instance passed to the
		/// three-argument constructor.
		/// </summary>
		private bool _isContextLoaded = false;
		private string _contexteServer = String.Empty;
		private string _contexteInstance = String.Empty;
		private string _contentId = string.Empty;

		#endregion

		#region public variables
		#endregion

		#region construteurs
		/// <summary>
		/// Reads server and instance from MyContext before the XAML is initialized; the other
		/// overload uses the caller's values.
		/// </summary>
		public GainDiskSpace(string pContentId)
		{
			this.ChargerContexte();

			_contentId = pContentId;
			InitializeComponent();
		}

		public GainDiskSpace(string pServer, string pInstance, string pContentId)
		{
			_contentId = pContentId;
			_contexteServer = pServer;
			_contexteInstance = pInstance;
			_isContextLoaded = true;
			InitializeComponent();
		}

		#endregion

		#region membres

		public void ChargerGrid()
		{
			// Both threads are registered under the same _contentId and neither waits for the
			// other, so the two grids can fill in either order.
			Thread oThread = new Thread(this.AsyncChargerGrid);
			KankuruHelper.RegisterThread(oThread, _contentId);
			oThread.Start();

			Thread oThreadLog = new Thread(this.AsyncChargerGridLog);
			KankuruHelper.RegisterThread(oThreadLog, _contentId);
			oThreadLog.Start();
		}

		private void ChargerContexte()
		{
			if (!_isContextLoaded)
			{
				_contexteServer = MyContext.GetServer();
				_contexteInstance = MyContext.GetInstance();
				_isContextLoaded = true;
			}
		}

		#endregion

		private void BuLoader_Click(object sender, EventArgs e)
		{
			this.ChargerGrid();
		}

		#region async Data

		private void AsyncChargerGrid()
		{
			// Same-priority BeginInvoke calls run in queue order: the indicator shows first, then
			// any error dialog, and the final callback always hides it.
			busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate ()
			{
				this.busyAnimation.Visibility = Visibility.Visible;
			}));

			DataTable dt = null;
			try
			{
				dt = this._chargerGrid();
			}
			catch (System.Exception e)
			{
				this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
				{
					ExceptionBox oEx = new ExceptionBox(e, false);
					oEx.ShowDialog();
				}));
			}

			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate ()
			{
				// A failed query leaves the grid showing its previous table.
				if (dt != null)
				{
					this.kdgData.dt = dt;
				}
				busyAnimation.Visibility = Visibility.Collapsed;
			}));
		}

		private DataTable _chargerGrid()
		{
			// Any failure propagates to AsyncChargerGrid, which shows it in an ExceptionBox.
			try
			{
				K_Serveur oServeur = new K_Serveur(_contexteServer);

				Server s = new K_Instance(_contexteInstance, oServeur.Id).GetServer();
				return KServer.GetFileSize(s, Enums.FileType.DATA);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region async log

		/// <summary>
		/// Same sequence as AsyncChargerGrid, but for log files, driving busyAnimation2 and kdgLog.
		/// </summary>
		private void AsyncChargerGridLog()
		{
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate ()
			{
				this.busyAnimation2.Visibility = Visibility.Visible;
			}));

			DataTable dt = null;
			try
			{
				dt = this._chargerGridLog();
			}
			catch (System.Exception e)
			{
				this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
				{
					ExceptionBox oEx = new ExceptionBox(e, false);
					oEx.ShowDialog();
				}));
			}

			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate ()
			{
				if (dt != null)
				{
					this.kdgLog.dt = dt;
				}
				busyAnimation2.Visibility = Visibility.Collapsed;
			}));
		}

		private DataTable _chargerGridLog()
		{
			try
			{
				K_Serveur oServeur = new K_Serveur(_contexteServer);

				Server s = new K_Instance(_contexteInstance, oServeur.Id).GetServer();
				// Builds its own Server object, separate from the one used by the data query, so
				// the two threads share no connection object.
				return KServer.GetFileSize(s, Enums.FileType.LOG);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		#endregion
	}


}
