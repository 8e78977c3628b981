/*
 * Keeps per-user settings under a current-user registry key and runs the repository database work
 * that depends on them. Registry reads produce a connection string that is cached in a static
 * field until ModifierRegistreConfig or ViderCache clears it. ExecuterEtape opens its own
 * connection with that string, and the other repository calls go through the K_Sql repository
 * helpers. The schema and upgrade scripts are read from embedded resources, and each upgrade step
 * runs its script and records its version in one transaction. The other regions read and write
 * dashboard settings, ignored log messages, default instance options and saved instance dashboard
 * traces.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace KankuruLL
{
    /// <summary>
    /// Réglages du poste (registre HKCU\Software\Kankuru) et gestion du repository Kankuru :
    /// schéma, version et étapes de mise à jour.
    /// </summary>
    public static class K_Configuration
    {
        /// <summary>
        /// The subkey sits under HKEY_CURRENT_USER, so each Windows user has separate settings.
        /// Both the general settings and the procedure headers are stored under it.
        /// </summary>
        private const string CleRegistre = "Software\\Kankuru";

        /// <summary>
        /// Chaîne de connexion au repository gardée en cache (null = à relire)
        /// </summary>
        private static string _connectionString;

        #region registre
        /// <summary>
        /// Lit les réglages dans le registre (seulement le registre : appelé avant le contrôle de licence)
        /// </summary>
        public static ConfigurationData GetRegistreConfig()
        {
            ConfigurationData data = new ConfigurationData();
            // OpenSubKey returns null when the key does not exist yet. LireValeur accepts a null
            // key, so on a fresh profile every field comes back as "" instead of throwing.
            using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleRegistre))
            {
                // A value that is missing gives "" rather than null, so callers can test for "" or
                // "1" without null checks.
                data.Instance = LireValeur(cle, "Instance");
                data.Catalog = LireValeur(cle, "Catalog");
                data.AuthMode = LireValeur(cle, "AuthMode");
                data.Uid = LireValeur(cle, "Uid");
                data.Psw = LireValeur(cle, "Psw");
                // First lit directement cette valeur pour la mise à jour automatique
                data.AutoUpdate = LireValeur(cle, "UpdateAuto");
                data.Theme = LireValeur(cle, "Theme");
                data.AutoStartDashboard = LireValeur(cle, "AutoStartDashboard");
                data.AutoCollapseDashboard = LireValeur(cle, "AutoCollapseDashboard");
                data.EnableHistory = LireValeur(cle, "EnableHistory");
            }
            return data;
        }

        public static void ModifierRegistreConfig(ConfigurationData data)
        {
            // CreateSubKey opens the key for writing, or creates it on first save. That is why
            // GetRegistreConfig can treat a missing key as "nothing saved yet".
            using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(CleRegistre))
            {
                cle.SetValue("Instance", data.Instance);
                cle.SetValue("Catalog", data.Catalog);
                cle.SetValue("AuthMode", data.AuthMode);
                cle.SetValue("Uid", data.Uid);
                cle.SetValue("Psw", data.Psw);
                cle.SetValue("UpdateAuto", data.AutoUpdate);
                cle.SetValue("Theme", data.Theme);
                cle.SetValue("AutoStartDashboard", data.AutoStartDashboard);
                cle.SetValue("AutoCollapseDashboard", data.AutoCollapseDashboard);
                cle.SetValue("EnableHistory", data.EnableHistory);
            }
            // This makes the next ConnectionString() call rebuild from the values just written.
            // Without it, the old instance and credentials would stay in use for the rest of the
            // process.
            _connectionString = null;
        }

        public static bool IsAutoStartDashboard()
        {
            // This reads the registry on every call. Only the exact text "1" returns true, so a
            // missing value ("") means off.
            return GetRegistreConfig().AutoStartDashboard == "1";
        }

        /// <summary>
        /// Entêtes des procédures générées par ScriptProcedures ({0} = table, {1} = date)
        /// </summary>
        public static void ChargerHeader(out string list, out string select, out string insert, out string update, out string delete, out string selectTVP)
        {
            // The headers use the same null-safe reading as GetRegistreConfig. If the key is
            // missing, all six headers come back as "".
            using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleRegistre))
            {
                list = LireValeur(cle, "HeaderList");
                select = LireValeur(cle, "HeaderSelect");
                insert = LireValeur(cle, "HeaderInsert");
                update = LireValeur(cle, "HeaderUpdate");
                delete = LireValeur(cle, "HeaderDelete");
                selectTVP = LireValeur(cle, "HeaderSelectTVP");
            }
        }

        public static void SauvegarderHeader(string list, string select, string insert, string update, string delete, string selectTVP)
        {
            using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(CleRegistre))
            {
                cle.SetValue("HeaderList", list);
                cle.SetValue("HeaderSelect", select);
                cle.SetValue("HeaderInsert", insert);
                cle.SetValue("HeaderUpdate", update);
                cle.SetValue("HeaderDelete", delete);
                cle.SetValue("HeaderSelectTVP", selectTVP);
            }
        }

        private static string LireValeur(RegistryKey cle, string nom)
        {
            // The ?. operator turns a missing key into null, which becomes "". Non-string values
            // come back through ToString, so a DWORD 1 reads as "1".
            object valeur = cle?.GetValue(nom);
            return valeur == null ? string.Empty : valeur.ToString();
        }
        #endregion

        #region repository
        /// <summary>
        /// Chaîne de connexion au repository, "" tant que l'instance ou la base n'est pas configurée
        /// </summary>
        public static string ConnectionString()
        {
            // The result is cached even when it is "" because nothing is configured. After the
            // registry changes by any route other than ModifierRegistreConfig, ViderCache must be
            // called or the stale value stays.
            if (_connectionString == null)
            {
                _connectionString = ConnectionString(GetRegistreConfig());
            }
            return _connectionString;
        }

        internal static string ConnectionString(ConfigurationData data)
        {
            // Both the instance and the database are required. If either is missing, "" is
            // returned so callers can detect an unconfigured setup before opening a connection.
            if (string.IsNullOrEmpty(data.Instance) || string.IsNullOrEmpty(data.Catalog))
            {
                return string.Empty;
            }
            // SqlClient chiffre par défaut : le certificat auto-signé des serveurs internes est accepté
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = data.Instance;
            csb.InitialCatalog = data.Catalog;
            csb.TrustServerCertificate = true;
            // AuthMode "1" selects Windows integrated authentication. Any other text, including
            // "", falls through to a SQL login with Uid and Psw.
            if (data.AuthMode == "1")
            {
                csb.IntegratedSecurity = true;
            }
            else
            {
                csb.UserID = data.Uid;
                csb.Password = data.Psw;
            }
            return csb.ConnectionString;
        }

        /// <summary>
        /// Vide les données gardées en cache
        /// </summary>
        public static void ViderCache()
        {
            // The next ConnectionString() call reads the registry again.
            _connectionString = null;
        }

        /// <summary>
        /// Vérifie que le repository répond et qu'il contient les tables Kankuru
        /// </summary>
        public static bool TesterBaseKankuru(out string msg)
        {
            msg = string.Empty;
            try
            {
                // OBJECT_ID yields SQL NULL when the table is absent, and ADO.NET represents that
                // as DBNull.Value. A reachable database without dbo.k_instances returns false with
                // the fixed message. A connection or query failure returns false with the
                // exception text.
                if (K_Sql.ScalaireRepository("SELECT OBJECT_ID(N'dbo.k_instances')") == DBNull.Value)
                {
                    msg = "The database is not a valid Kankuru Database";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Version du repository, "" si elle ne peut pas être lue (First l'appelle sans try)
        /// </summary>
        public static string GetVersion()
        {
            try
            {
                // Convert.ToString turns both null (no row) and DBNull into "". Any exception also
                // gives "", so a caller sees the same result for an empty table and for an
                // unreachable repository.
                return Convert.ToString(K_Sql.ScalaireRepository("SELECT TOP (1) version FROM dbo.k_version"));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Script du schéma de base (version 0.7.3.0), exécuté dans une base neuve
        /// </summary>
        public static string GetKankuruSchema()
        {
            // This loads the embedded resource KankuruLL.Sql.K_Schema.sql through LireScript.
            return LireScript("K_Schema");
        }
        #endregion

        #region mises à jour du repository
        /// <summary>
        /// Each step maps to one embedded script. Nothing here compares the step with the stored
        /// version, so the caller chooses which steps run and in what order. Each run overwrites
        /// the stored version with that step's own number.
        /// </summary>
        public static void ExecuteMAJ_1_0_0_0() { ExecuterEtape("1.0.0.0"); }
        public static void ExecuteMAJ_1_2_1_0() { ExecuterEtape("1.2.1.0"); }
        public static void ExecuteMAJ_1_2_8_0() { ExecuterEtape("1.2.8.0"); }
        public static void ExecuteMAJ_1_3_6_0() { ExecuterEtape("1.3.6.0"); }
        public static void ExecuteMAJ_1_4_0_0() { ExecuterEtape("1.4.0.0"); }
        public static void ExecuteMAJ_1_4_1_0() { ExecuterEtape("1.4.1.0"); }
        public static void ExecuteMAJ_1_4_2_0() { ExecuterEtape("1.4.2.0"); }
        public static void ExecuteMAJ_1_4_3_0() { ExecuterEtape("1.4.3.0"); }
        public static void ExecuteMAJ_1_4_4_0() { ExecuterEtape("1.4.4.0"); }
        public static void ExecuteMAJ_1_4_5_0() { ExecuterEtape("1.4.5.0"); }
        public static void ExecuteMAJ_1_4_10_0() { ExecuterEtape("1.4.10.0"); }

        /// <summary>
        /// Script de l'étape (fichier Sql/MAJ_a_b_c_d.sql)
        /// </summary>
        internal static string ScriptEtape(string version)
        {
            return LireScript("MAJ_" + version.Replace('.', '_'));
        }

        /// <summary>
        /// Applique l'étape et enregistre sa version, dans une même transaction
        /// </summary>
        private static void ExecuterEtape(string version)
        {
            // The connection string comes from the cache, so it reflects the registry as of the
            // last rebuild.
            using (SqlConnection conn = new SqlConnection(ConnectionString()))
            {
                conn.Open();
                using (SqlTransaction tr = conn.BeginTransaction())
                {
                    // The whole script goes out as one command text, so it has to run as a single
                    // batch with no client-side separators.
                    using (SqlCommand cmd = new SqlCommand(ScriptEtape(version), conn, tr))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // This UPDATE has no WHERE clause, so every row of dbo.k_version receives the
                    // version. If the table has no row, nothing is recorded.
                    using (SqlCommand cmd = new SqlCommand("UPDATE dbo.k_version SET version = @version", conn, tr))
                    {
                        cmd.Parameters.Add(K_Sql.Param("@version", version));
                        cmd.ExecuteNonQuery();
                    }
                    // Commit is reached only if both commands succeed. If either throws, disposing
                    // the uncommitted transaction rolls it back, so the schema change and the
                    // version number always move together.
                    tr.Commit();
                }
            }
        }

        private static string LireScript(string nom)
        {
            // An unknown resource name gives a null stream, and the StreamReader constructor then
            // throws ArgumentNullException. A step whose script is missing therefore fails before
            // any SQL is sent.
            using (Stream flux = typeof(K_Configuration).Assembly.GetManifestResourceStream("KankuruLL.Sql." + nom + ".sql"))
            using (StreamReader lecteur = new StreamReader(flux))
            {
                return lecteur.ReadToEnd();
            }
        }
        #endregion

        #region dashboard
        /// <summary>
        /// Ids des réglages du dashboard (table k_dashboard_config) : négatifs = checks actifs,
        /// centaines = un check (1xx journal SQL, 2xx jobs, … 10xx fichiers, 11xx jours d'historique)
        /// </summary>
        public enum dashboardEnum
        {
            /// <summary>
            /// These numbers are the stored ids in k_dashboard_config, so renumbering a member
            /// would detach it from rows already saved.
            /// </summary>
            StatutActif = -1, ErrorActif = -2, JobActif = -3, LockActif = -4, PleActif = -5,
            CpuActif = -6, DiskActif = -7, SSRSActif = -8, BackupActif = -9, FileActif = -10,
            StatutHeure = 1, StatutMinute = 2, StatutSeconde = 3,
            ErrorHeure = 101, ErrorMinute = 102, ErrorSeconde = 103,
            ErrorFromJours = 104, ErrorFromHeures = 105, ErrorFromMinutes = 106, ErrorFromSeconds = 107,
            ErrorInformational = 110, ErrorDatabaseMail = 111, ErrorReplication = 112,
            JobHeure = 201, JobMinute = 202, JobSeconde = 203,
            LockHeure = 301, LockMinute = 302, LockSeconde = 303, SessionDuration = 304,
            PLEHeure = 401, PLEMinute = 402, PLESeconde = 403, PLESeuil = 404, PLESmart = 405,
            CPUHeure = 501, CPUMinute = 502, CPUSeconde = 503, CPUSeuil = 504,
            DiskHeure = 601, DiskMinute = 602, DiskSeconde = 603, DiskSeuil = 604, DiskSeuilPer = 605,
            SSRSHeure = 701, SSRSMinute = 702, SSRSSeconde = 703, SSRSFromDays = 704, SSRSFromHeure = 705, SSRSFromMinute = 706,
            BackupHeure = 801, BackupMinute = 802, BackupSeconde = 803,
            BackupFromJour = 804, BackupFromHeure = 805, BackupFromMinute = 806, BackupIsSystemDB = 807,
            PastilleLook = 901,
            // le seuil des fichiers (en %) est relu sous l'id 1005
            FileHeure = 1001, FileMinute = 1002, FileSeconde = 1003, FileSeuil = 1005,
            CpuHistoryDays = 1101, DiskHistoryDays = 1102, FilesHistoryDays = 1103, PleHistoryDays = 1104
        }

        /// <summary>
        /// Réglages globaux du dashboard : colonnes id et valeur (texte)
        /// </summary>
        public static DataTable DashboardGetConfig()
        {
            // Ordering by id returns the negative on/off flags first, then each check's block of
            // hundreds.
            return K_Sql.LireRepository("SELECT id, valeur FROM dbo.k_dashboard_config ORDER BY id");
        }

        /// <summary>
        /// Réglages propres à une instance : colonnes id et valeur (vide si NULL)
        /// </summary>
        public static DataTable DashboardGetConfigSpec(int instanceId, out string msgError)
        {
            msgError = string.Empty;
            try
            {
                // ISNULL turns a NULL valeur into "", so callers can parse it without DBNull
                // checks. On any failure, msgError holds the message and the returned DataTable
                // has no columns, so msgError must be checked before reading "id" or "valeur".
                return K_Sql.LireRepository("SELECT id, ISNULL(valeur, N'') AS valeur FROM dbo.k_dashboard_config_instance WHERE k_instance_id = @instance ORDER BY id",
                    K_Sql.Param("@instance", instanceId));
            }
            catch (Exception ex)
            {
                msgError = ex.Message;
                return new DataTable();
            }
        }

        /// <summary>
        /// Enregistre (ajoute ou remplace) un réglage global du dashboard
        /// </summary>
        public static void SauvegarderConfigurationDashboard(int id, int valeur)
        {
            // This runs an update, then an insert when @@ROWCOUNT is 0 because no row had that id.
            // The number is stored as text. For example, id -3 with valeur 1 leaves a single row
            // (-3, "1").
            K_Sql.ExecuterRepository("UPDATE dbo.k_dashboard_config SET valeur = @valeur WHERE id = @id; "
                + "IF @@ROWCOUNT = 0 INSERT INTO dbo.k_dashboard_config (id, valeur) VALUES (@id, @valeur);",
                K_Sql.Param("@id", id), K_Sql.Param("@valeur", valeur.ToString()));
        }
        #endregion

        #region messages ignorés du journal SQL
        /// <summary>
        /// Messages à ignorer : id, instanceid (0 = toutes les instances), discardmessage
        /// </summary>
        public static DataTable LoadDiscardMessage()
        {
            return K_Sql.LireRepository("SELECT id, instanceid, discardmessage FROM dbo.k_discard_messages ORDER BY discardmessage");
        }

        public static DataTable SelectDiscardMessage(int id)
        {
            // This returns at most the one row with that id, or an empty table if it was deleted.
            return K_Sql.LireRepository("SELECT id, instanceid, discardmessage FROM dbo.k_discard_messages WHERE id = @id", K_Sql.Param("@id", id));
        }

        public static void AddDiscardMessage(int instanceId, string message)
        {
            K_Sql.ExecuterRepository("INSERT INTO dbo.k_discard_messages (instanceid, discardmessage) VALUES (@instance, @message)",
                K_Sql.Param("@instance", instanceId), K_Sql.Param("@message", message));
        }

        public static void UpdateDiscardMessage(int id, int instanceId, string message)
        {
            // If no row has the given id, nothing changes and no error is raised.
            K_Sql.ExecuterRepository("UPDATE dbo.k_discard_messages SET instanceid = @instance, discardmessage = @message WHERE id = @id",
                K_Sql.Param("@instance", instanceId), K_Sql.Param("@message", message), K_Sql.Param("@id", id));
        }

        public static void DeleteDiscardMessage(int id)
        {
            K_Sql.ExecuterRepository("DELETE FROM dbo.k_discard_messages WHERE id = @id", K_Sql.Param("@id", id));
        }
        #endregion

        #region valeurs par défaut des options de l'instance
        /// <summary>
        /// Option sp_configure → "valeurdéfaut|valeurstratégique" (lu par ConfigPropriete)
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> InstanceConfigDefaultValue()
        {
            // This builds the dictionary from the same rows that the grid version shows.
            return DictionnaireConfig(InstanceConfigDefaultValueDt());
        }

        internal static System.Collections.Generic.Dictionary<string, string> DictionnaireConfig(System.Data.DataTable dt)
        {
            System.Collections.Generic.Dictionary<string, string> liste = new System.Collections.Generic.Dictionary<string, string>();
            foreach (System.Data.DataRow r in dt.Rows)
            {
                // A later row with the same name overwrites an earlier one. DBNull columns
                // concatenate as "". For example, a row (X, "0", "8") gives "0|8", and a NULL
                // default gives "|8". Readers split on '|'.
                liste[r[0].ToString()] = r[1] + "|" + r[2];
            }
            return liste;
        }

        /// <summary>
        /// Colonnes Name, Default Value et Strategic Value (seule la troisième est enregistrée)
        /// </summary>
        public static System.Data.DataTable InstanceConfigDefaultValueDt()
        {
            return K_Sql.LireRepository("SELECT name AS [Name], valeurdefaut AS [Default Value], valeurstrategique AS [Strategic Value] "
                + "FROM dbo.k_instance_config_default ORDER BY name");
        }

        public static void SauvegarderInstanceConfigDefaultValue(string name, long valeur)
        {
            // Only the strategic value is written, and the default value stays as loaded. A name
            // that matches no row updates nothing and raises no error.
            K_Sql.ExecuterRepository("UPDATE dbo.k_instance_config_default SET valeurstrategique = @valeur WHERE name = @name",
                K_Sql.Param("@valeur", valeur), K_Sql.Param("@name", name));
        }
        #endregion

        #region dashboard d'instance
        /// <summary>
        /// Enregistre une trace du dashboard d'instance (une liste XML de TempsEntier par compteur)
        /// </summary>
        public static void SauvegarderInstanceDashboard(int instanceId, DateTime dateSauvegarde, string bufferCacheHitRatio, string pleLazy, string batchRequests, string compilations,
            string recompilations, string userConnections, string lockWaits, string pageSplits, string processesBlocked, string checkpointPages, string transactions,
            string lazyWrites, string ioStallRead, string ioStallWrite)
        {
            // The date goes through ParamDate, and every counter is passed as text, one parameter
            // per column in the same order as the column list.
            K_Sql.ExecuterRepository("INSERT INTO dbo.k_instance_dashboard (k_instance_id, dateSauvegarde, buffercachehitratio, plelazy, batchrequests, compilations, recompilations, "
                + "userconnections, lockwaits, pagesplits, processesblocked, checkpointpages, transactions, lazywrites, iostallread, iostallwrite) "
                + "VALUES (@instance, @date, @buffercachehitratio, @plelazy, @batchrequests, @compilations, @recompilations, @userconnections, @lockwaits, @pagesplits, "
                + "@processesblocked, @checkpointpages, @transactions, @lazywrites, @iostallread, @iostallwrite)",
                K_Sql.Param("@instance", instanceId), K_Sql.ParamDate("@date", dateSauvegarde), K_Sql.Param("@buffercachehitratio", bufferCacheHitRatio),
                K_Sql.Param("@plelazy", pleLazy), K_Sql.Param("@batchrequests", batchRequests), K_Sql.Param("@compilations", compilations),
                K_Sql.Param("@recompilations", recompilations), K_Sql.Param("@userconnections", userConnections), K_Sql.Param("@lockwaits", lockWaits),
                K_Sql.Param("@pagesplits", pageSplits), K_Sql.Param("@processesblocked", processesBlocked), K_Sql.Param("@checkpointpages", checkpointPages),
                K_Sql.Param("@transactions", transactions), K_Sql.Param("@lazywrites", lazyWrites), K_Sql.Param("@iostallread", ioStallRead),
                K_Sql.Param("@iostallwrite", ioStallWrite));
        }

        /// <summary>
        /// Relit une trace enregistrée, dans l'ordre de SauvegarderInstanceDashboard (textes vides si elle n'existe plus)
        /// </summary>
        public static void ChargerInstanceDashboard(int id, out string bufferCacheHitRatio, out string pleLazy, out string batchRequests, out string compilations,
            out string recompilations, out string userConnections, out string lockWaits, out string pageSplits, out string processesBlocked, out string checkpointPages,
            out string transactions, out string lazyWrites, out string ioStallRead, out string ioStallWrite)
        {
            // The columns are read by position below, so this SELECT order must match the
            // assignments to the out parameters.
            System.Data.DataTable dt = K_Sql.LireRepository("SELECT buffercachehitratio, plelazy, batchrequests, compilations, recompilations, userconnections, lockwaits, pagesplits, "
                + "processesblocked, checkpointpages, transactions, lazywrites, iostallread, iostallwrite FROM dbo.k_instance_dashboard WHERE id = @id", K_Sql.Param("@id", id));
            string[] traces = new string[14];
            for (int i = 0; i < traces.Length; i++)
            {
                // When no row has that id, the table is empty and every output becomes "". A NULL
                // column also becomes "" through ToString.
                traces[i] = dt.Rows.Count > 0 ? dt.Rows[0][i].ToString() : string.Empty;
            }
            // Index 0 to 13 follows the column list above. For example, traces[12] is iostallread.
            bufferCacheHitRatio = traces[0];
            pleLazy = traces[1];
            batchRequests = traces[2];
            compilations = traces[3];
            recompilations = traces[4];
            userConnections = traces[5];
            lockWaits = traces[6];
            pageSplits = traces[7];
            processesBlocked = traces[8];
            checkpointPages = traces[9];
            transactions = traces[10];
            lazyWrites = traces[11];
            ioStallRead = traces[12];
            ioStallWrite = traces[13];
        }
        #endregion
    }
}
