using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Une ligne du dashboard AlwaysOn : un groupe de disponibilité, ses réplicas et ses bases.
    /// Les bases du groupe sont des lignes de même type (Type = AVAILABILITY_DATABASE).
    /// </summary>
    public class DashboardAlwaysOnLine
    {
        /// <summary>
        /// Image de la marque "quelque chose a changé", portée par la ligne du groupe
        /// </summary>
        private const string ImgChangement = @"/NorriNix;component/Resources/ko2.png";

        public string GroupId { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// État lu au dernier rafraîchissement, ou l'erreur qui l'a empêché
        /// </summary>
        public string ToolTipEtat { get; set; }
        public string SomethingChangedImg { get; set; }
        public string SomethingChangedToolTip { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool IsWindowsAuthentication { get; set; }
        public KDefault.ObjectType Type { get; set; }
        public DateTime MajDate { get; set; }
        public bool IsExpanded { get; set; }
        public List<K_AvailabilityGroupReplica> ListReplica { get; set; }
        public List<DashboardAlwaysOnLine> ListDatabase { get; set; }

        /// <summary>
        /// État comparé d'un rafraîchissement à l'autre (null avant la première lecture)
        /// </summary>
        private string _etat;

        /// <summary>
        /// Relit les réplicas du groupe ; ils reçoivent le login de la ligne
        /// </summary>
        public void SetListReplica(out Exception ex)
        {
            ex = null;
            try
            {
                DataTable dt = Interroger(r => r.GetListeReplica());
                if (dt.Rows.Count == 0)
                {
                    ex = new Exception("Availability group " + Name + " not found");
                    return;
                }
                List<K_AvailabilityGroupReplica> liste = new List<K_AvailabilityGroupReplica>();
                foreach (DataRow dr in dt.Rows)
                {
                    liste.Add(new K_AvailabilityGroupReplica
                    {
                        GroupId = GroupId,
                        Host = dr["replica_server_name"].ToString(),
                        IsPrimary = (int)dr["is_primary"] == 1,
                        IsWindowsAuthentication = IsWindowsAuthentication,
                        Login = Login,
                        Password = Password
                    });
                }
                ListReplica = liste;
            }
            catch (Exception e)
            {
                ex = e;
            }
        }

        /// <summary>
        /// Une ligne enfant par base du groupe
        /// </summary>
        public void SetListDatabase(out Exception ex)
        {
            ex = null;
            try
            {
                List<DashboardAlwaysOnLine> liste = new List<DashboardAlwaysOnLine>();
                foreach (DataRow dr in Interroger(r => r.GetListeDatabase()).Rows)
                {
                    liste.Add(new DashboardAlwaysOnLine
                    {
                        GroupId = GroupId,
                        Name = dr["database_name"].ToString(),
                        Host = string.Empty,
                        Type = KDefault.ObjectType.AVAILABILITY_DATABASE,
                        MajDate = DateTime.Now
                    });
                }
                ListDatabase = liste;
            }
            catch (Exception e)
            {
                ex = e;
            }
        }

        /// <summary>
        /// État du groupe (primaire, santé) et de chaque réplica
        /// </summary>
        public void RefreshInfo(out Exception ex)
        {
            ex = null;
            try
            {
                DataTable dt = Interroger(r => r.GetEtatReplica());
                List<string> lignes = new List<string>();
                if (dt.Rows.Count > 0)
                {
                    lignes.Add("Primary : " + dt.Rows[0]["primary_replica"] + " - Health : " + dt.Rows[0]["group_health"]);
                }
                foreach (DataRow dr in dt.Rows)
                {
                    lignes.Add(dr["replica_server_name"] + " : " + dr["role_desc"] + ", " + dr["connected_state_desc"] + ", " + dr["synchronization_health_desc"]
                        + " (" + dr["availability_mode_desc"] + ", " + dr["failover_mode_desc"] + ")");
                }
                NoterEtat(this, string.Join(Environment.NewLine, lignes));
                ToolTipEtat = _etat;
            }
            catch (Exception e)
            {
                ex = e;
            }
        }

        /// <summary>
        /// État de synchronisation de chaque base sur chaque réplica ; Host de la base le résume
        /// </summary>
        public void RefreshInfoDatabase(out Exception ex)
        {
            ex = null;
            try
            {
                DataTable dt = Interroger(r => r.GetEtatDatabase());
                foreach (DashboardAlwaysOnLine db in ListDatabase)
                {
                    List<DataRow> lignes = dt.Rows.Cast<DataRow>().Where(z => z["database_name"].ToString() == db.Name).ToList();
                    db.Host = string.Join(", ", lignes.Select(z => z["replica_server_name"] + " " + z["synchronization_state_desc"]));
                    // les files d'attente bougent sans cesse : elles ne comptent pas comme un changement
                    NoterEtat(db, string.Join(Environment.NewLine, lignes.Select(z => z["replica_server_name"] + " : " + z["synchronization_state_desc"] + ", " + z["synchronization_health_desc"])));
                    db.ToolTipEtat = string.Join(Environment.NewLine, lignes.Select(z => z["replica_server_name"] + " : " + z["synchronization_state_desc"] + ", "
                        + z["synchronization_health_desc"] + " - log send queue " + z["log_send_queue_size"] + " KB, redo queue " + z["redo_queue_size"] + " KB"));
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
        }

        /// <summary>
        /// Garde l'état lu pour la ligne ; s'il diffère du précédent, la ligne du groupe est marquée jusqu'à "Mark as read"
        /// </summary>
        private void NoterEtat(DashboardAlwaysOnLine ligne, string etat)
        {
            if (ligne._etat != null && ligne._etat != etat)
            {
                SomethingChangedImg = ImgChangement;
                SomethingChangedToolTip = DateTime.Now + " : " + ligne.Name + " changed" + Environment.NewLine + "Before :" + Environment.NewLine + ligne._etat
                    + Environment.NewLine + "Now :" + Environment.NewLine + etat;
            }
            ligne._etat = etat;
            ligne.MajDate = DateTime.Now;
        }

        /// <summary>
        /// Lit sur le primaire, ou à défaut sur le premier réplica qui répond ; l'erreur du dernier essayé remonte
        /// </summary>
        private DataTable Interroger(Func<K_AvailabilityGroupReplica, DataTable> lecture)
        {
            Exception derniere = null;
            foreach (K_AvailabilityGroupReplica r in ListReplica.OrderByDescending(z => z.IsPrimary))
            {
                try
                {
                    return lecture(r);
                }
                catch (Exception e)
                {
                    derniere = e;
                }
            }
            throw derniere;
        }
    }
}
