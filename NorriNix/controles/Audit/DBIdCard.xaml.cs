/*
 * Shows an identity card for one SQL Server database. On request it reads the server, instance and
 * database names from MyContext once, then loads SMO data on a background thread registered with
 * KankuruHelper under the control's content id. The worker builds a table comparing each database
 * property with the same property of the model database, and fills private fields with name,
 * owner, backup dates, space usage, object counts and high-availability state. A single dispatcher
 * callback then hands the table to kdg, copies those fields into the text boxes and hides the busy
 * animation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace NorriNix.controles.Audit
{
	/// <summary>
	/// Logique d'interaction pour DBIdCard.xaml
	/// </summary>
	public partial class DBIdCard : UserControl
	{
		#region Variables

		/// <summary>
		/// Set after the first context read, so later loads reuse the same server, instance and
		/// database even if MyContext has changed since.
		/// </summary>
		private bool _isContextLoaded = false;
		private string _contexteServer = String.Empty;
		private string _contexteInstance = String.Empty;
		private string _contexteDb = String.Empty;
		private string _contentId = String.Empty;

		/// <summary>
		/// These fields are written by _chargerGrid on the worker thread and read only in the
		/// dispatcher callback queued after that work ends.
		/// </summary>
		private String name;
		private String owner;
		private String status;
		private String collation;
		/// <summary>
		/// mirror and availabilityGroup are left unchanged when their property value is null, so
		/// they keep whatever an earlier load stored.
		/// </summary>
		private String mirror;
		private String isDistributor;
		private String availabilityGroup;
		private String replication;
		private DateTime creationDate;
		private DateTime lastBackupFull;
		private DateTime lastBackupDiff;
		private DateTime lastBackupLog;
		private double dataSpace;
		private double indexSpace;
		private double availableSpace;
		private int tableCount;
		private int viewCount;
		private int procedureCount;
		private int functionCount;
		
		#endregion
		
		// Constructeur //
		public DBIdCard(String pContentId)
		{
			InitializeComponent();
			// The content id is the key under which each loader thread is registered with
			// KankuruHelper.
			this._contentId = pContentId;
		}
		
		// Méthodes statiques privées //
		private static int SortList(Property p1, Property p2)
		{
			// Orders properties by name with string CompareTo, which uses the current culture, so
			// grid rows come out alphabetically.
			return p1.Name.CompareTo(p2.Name);
		}

		// Charge le grid de Propriétés //
		public void ChargerGrid()
		{
			// Charge le contexte //
			ChargerContexte();

			// Lance le thread //
			Thread thread = new Thread(new ThreadStart(AsyncChargerGrid));
            KankuruHelper.RegisterThread(thread, this._contentId);
            // ChargerContexte has already run on the calling thread, so the worker reads context
            // fields that are set.
            thread.Start();
		}

		// Charge le contexte //
		private void ChargerContexte()
		{
			// Only the first call reads MyContext.
			if (!this._isContextLoaded)
			{
				this._contexteServer = MyContext.GetServer();
				this._contexteInstance = MyContext.GetInstance();
				this._contexteDb = MyContext.GetDatabase();

				this._isContextLoaded = true;
			}
		}

		// Event //
		private void BuLoader_Click(object sender, EventArgs e)
		{
			ChargerGrid();
		}

		// Thread Async //
		private void AsyncChargerGrid()
		{
			// Lance l'animation //
			busyAnimation.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
			          new Action(
			          	() =>
			          	{
			          		busyAnimation.Visibility = System.Windows.Visibility.Visible;
			          	}
			          ));

			// dt stays null when loading throws; the grid then keeps its previous table while the
			// text boxes are still refreshed from the fields.
			DataTable dt = null;

			try{
			    dt = this._chargerGrid();
			}catch(Exception ex){
				// The error dialog goes through the dispatcher because only the UI thread may
				// create WPF windows.
				this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					(Action)(
						() =>{
							ExceptionBox exceptionDlg = new ExceptionBox(ex, false);
                        	exceptionDlg.ShowDialog();
						}
					)
				);	
			}
			
			// Queued at the same priority after any error callback, so it runs after the dialog is
			// shown.
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
			          new Action(
			          	() =>
			          	{
			          		if (dt != null){
			          			kdg.dt = dt;
			          		}
			          		
			          		TxtName.Text = name;
							TxtOwner.Text = owner;
							TxtCreationDate.Text = creationDate.ToString();
							TxtBackupFull.Text = lastBackupFull.ToString();
							TxtBackupDiff.Text = lastBackupDiff.ToString();
							TxtBackupLog.Text = lastBackupLog.ToString();
							TxtMirroring.Text = mirror;
							TxtDistributor.Text = isDistributor;
							TxtAvailability.Text = availabilityGroup;
							TxtReplication.Text = replication;
							TxtStatus.Text = status;
							TxtCollation.Text = collation;
							TxtDataSpace.Text = dataSpace.ToString();
							TxtIndexSpace.Text = indexSpace.ToString();
							TxtAvailableSpace.Text = availableSpace.ToString();
							TxtTables.Text = tableCount.ToString();
							TxtViews.Text = viewCount.ToString();
							TxtProcedures.Text = procedureCount.ToString();
							TxtFunctions.Text = functionCount.ToString();
							// Arrete l'animation //
							busyAnimation.Visibility = System.Windows.Visibility.Hidden;
			          	}
			          ));

		}

		// Charge le grid de propriétés //
		private DataTable _chargerGrid()
		{
			try
			{
				K_Serveur server = new K_Serveur(this._contexteServer);
				K_Instance instance = new K_Instance(this._contexteInstance, server.Id);
				
				Server smoServer = instance.GetServer();

				// Asks SMO to fetch IsSystemObject when it loads these collections, so the
				// user-object counts below can filter on it.
				smoServer.SetDefaultInitFields(typeof(Table), "IsSystemObject");
				smoServer.SetDefaultInitFields(typeof(View), "IsSystemObject");
				smoServer.SetDefaultInitFields(typeof(StoredProcedure), "IsSystemObject");
				smoServer.SetDefaultInitFields(typeof(UserDefinedFunction), "IsSystemObject");

				Database smoDatabase = smoServer.Databases[this._contexteDb];
				// model is the template for new databases; its values fill the comparison column.
				Database modelDatabase = smoServer.Databases["model"];

				List<Property> properties = new List<Property>();
				List<Property> modelProperties = new List<Property>();
				
				DataTable vTable = new DataTable();
				vTable.Columns.Add("Name");
				vTable.Columns.Add("Value");
				vTable.Columns.Add("Value in model");
				// Holds an ARGB hex colour for rows that differ from model; other rows leave it
				// empty.
				vTable.Columns.Add("__rowColor");
				
				foreach (Property p in smoDatabase.Properties)
				{
					properties.Add(p);
				}
				
				foreach (Property p in modelDatabase.Properties)
				{
					modelProperties.Add(p);
				}

				properties.Sort(SortList);
				
				foreach (Property property in properties)
				{
					DataRow dr = vTable.NewRow();

					dr["Name"] = property.Name;
					dr["Value"] = property.Value;
					// Takes the value of the model property with the same name.
					object modelValue = modelProperties.Where(p => p.Name == property.Name).SingleOrDefault().Value;
					dr["Value in model"] = modelValue;

					// A row is coloured only when the database value is not null and differs from
					// model as text, e.g. "1" against "0". Writable properties get the first
					// colour, read-only ones the second. A null database value is never coloured,
					// whatever model holds.
					if (property.Value != null && (modelValue == null || property.Value.ToString() != modelValue.ToString()))
					{
						if (property.Writable)
						{
							dr["__rowColor"] = "#33FF4477";
						}
						else
						{
							dr["__rowColor"] = "#33FFF38C";
						}
					}

					vTable.Rows.Add(dr);
				}

				this.name = smoDatabase.Name;
				this.status = smoDatabase.Status.ToString();

				//mirror
				Object mirroringPartner = properties.Where(p => p.Name == "MirroringPartnerInstance").SingleOrDefault().Value;
				// Builds the partner, role and safety level joined by " - ", so partner P, role R
				// and level S give "P - R - S". An empty partner gives "No mirroring".
				if (mirroringPartner != null){
					if (!String.IsNullOrEmpty(mirroringPartner.ToString())){
					    this.mirror = mirroringPartner.ToString();
					    Object mirroringRole = properties.Where(p => p.Name == "MirroringRole").SingleOrDefault().Value;
					    if (mirroringRole != null){
					        this.mirror += " - " + mirroringRole.ToString();
					    }
					    Object mirroringSafetyLevel = properties.Where(p => p.Name == "MirroringSafetyLevel").SingleOrDefault().Value;
					    if (mirroringSafetyLevel != null){
					        this.mirror += " - " + mirroringSafetyLevel.ToString();
					    }
					} else {
						this.mirror = "No mirroring";
					}
				}	
				
				//availability
				Object availabilityGroupName = properties.Where(p => p.Name == "AvailabilityGroupName").SingleOrDefault().Value;
				// An empty group name becomes "No availability group".
				if (availabilityGroupName != null){
					if (String.IsNullOrEmpty(availabilityGroupName.ToString())){
						this.availabilityGroup = "No availability group";
					} else {
						this.availabilityGroup = availabilityGroupName.ToString();
					}
				}
				
				this.replication = smoDatabase.ReplicationOptions.ToString();
				this.owner = smoDatabase.Owner;
				this.creationDate = smoDatabase.CreateDate;
				this.lastBackupFull = smoDatabase.LastBackupDate;
				this.lastBackupDiff = smoDatabase.LastDifferentialBackupDate;
				this.lastBackupLog = smoDatabase.LastLogBackupDate;
				this.collation = smoDatabase.Collation;
				this.dataSpace = smoDatabase.DataSpaceUsage;
				this.indexSpace = smoDatabase.IndexSpaceUsage;
				this.availableSpace = smoDatabase.SpaceAvailable;
				// Counts user objects only, using the IsSystemObject values preloaded above.
				this.tableCount = smoDatabase.Tables.Cast<Table>().Where(x => x.IsSystemObject == false).Count();
				this.viewCount = smoDatabase.Views.Cast<View>().Where(x => x.IsSystemObject == false).Count();
				this.procedureCount = smoDatabase.StoredProcedures.Cast<StoredProcedure>().Where(x => x.IsSystemObject == false).Count();
				this.functionCount = smoDatabase.UserDefinedFunctions.Cast<UserDefinedFunction>().Where(x => x.IsSystemObject == false).Count();
				this.isDistributor = KMO.KDatabase.IsDistributor(smoDatabase).ToString();
				
				// Disconnects after the last SMO read.
				smoServer.ConnectionContext.Disconnect();

				return vTable;
				
			}catch (Exception ex){
				// The exception reaches AsyncChargerGrid, which shows it in an ExceptionBox.
				throw ex;
			}
		}
    }
}
