/*
 * Gives access to one database of a monitored instance, identified only by the names of the
 * database, instance and server. Each operation finds the repository instance again through
 * Instance(). It then either runs SQL against this database, or against master, through
 * K_Sql.LireInstance, or opens an SMO Database. SMO work goes through SurBase, which always
 * disconnects afterwards. The class lists objects and schemas, switches the user-access mode,
 * starts SSMS, scripts users, roles and permissions, and reports the space used per table or
 * indexed view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;

namespace KankuruLL
{
    /// <summary>
    /// Base de données d'une instance.
    /// </summary>
    public class K_DataBase
    {
        public string Nom { get; set; }
        /// <summary>
        /// Texte affiché à côté du nom (état de la base), vide si rien à signaler
        /// </summary>
        public string InfoComplementaire { get; set; } = string.Empty;
        public string InstanceName { get; set; }
        public string ServeurName { get; set; }

        public K_DataBase(string db, string instance, string server)
        {
            Nom = db;
            InstanceName = instance;
            ServeurName = server;
        }

        #region connexion
        /// <summary>
        /// Instance du repository qui porte la base (retrouvée par les noms du serveur et de l'instance)
        /// </summary>
        internal K_Instance Instance()
        {
            // Each call builds a new K_Instance, which reads the repository row matching this
            // instance name and the server's id. If no row matches, its fields keep their
            // defaults.
            return new K_Instance(InstanceName, new K_Serveur(ServeurName).Id);
        }

        /// <summary>
        /// Base SMO connectée (l'appelant fait Parent.ConnectionContext.Disconnect())
        /// </summary>
        public Database maDb()
        {
            return Instance().GetServer().Databases[Nom];
        }

        /// <summary>
        /// Exécute l'action sur la base SMO puis ferme la connexion
        /// </summary>
        internal T SurBase<T>(Func<Database, T> action)
        {
            // If maDb throws, no connection is left to close. Once it succeeds, the finally block
            // disconnects even when the action throws.
            Database d = maDb();
            try
            {
                return action(d);
            }
            finally
            {
                d.Parent.ConnectionContext.Disconnect();
            }
        }

        internal DataTable Lire(string sql, params SqlParameter[] parametres)
        {
            return K_Sql.LireInstance(Instance(), Nom, sql, parametres);
        }
        #endregion

        #region objets de la base
        public List<K_Table> GetListeTable(out Exception ex)
        {
            return ListeObjets("sys.tables", n => new K_Table(n, Nom, InstanceName, ServeurName), out ex);
        }

        public List<K_Vue> GetListeVue(out Exception ex)
        {
            return ListeObjets("sys.views", n => new K_Vue(n, Nom, InstanceName, ServeurName), out ex);
        }

        public List<K_SP> GetListeSP(out Exception ex)
        {
            return ListeObjets("sys.procedures", n => new K_SP(n, Nom, InstanceName, ServeurName), out ex);
        }

        /// <summary>
        /// Objets utilisateur d'une vue système, créés à partir de "schema.nom", rangés par schéma puis nom
        /// </summary>
        private List<T> ListeObjets<T>(string vueSysteme, Func<string, T> creer, out Exception ex)
        {
            ex = null;
            List<T> liste = new List<T>();
            try
            {
                // vueSysteme is concatenated into the query, but the callers only pass fixed
                // catalog view names. On failure the caught exception goes to ex and the list
                // built so far is returned, so callers must check ex rather than rely on an empty
                // list.
                foreach (DataRow r in Lire("SELECT SCHEMA_NAME(schema_id) AS schema_name, name FROM " + vueSysteme
                    + " WHERE is_ms_shipped = 0 ORDER BY schema_name, name").Rows)
                {
                    liste.Add(creer(r["schema_name"] + "." + r["name"]));
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            return liste;
        }

        public List<K_Shema> GetListeShema()
        {
            List<K_Shema> liste = new List<K_Shema>();
            // Unlike ListeObjets, errors propagate to the caller, and system schemas are included
            // because there is no filter.
            foreach (DataRow r in Lire("SELECT name FROM sys.schemas ORDER BY name").Rows)
            {
                liste.Add(new K_Shema(r["name"].ToString()));
            }
            return liste;
        }

        /// <summary>
        /// Tables utilisateur ("schema.nom") du filtre de la comparaison des données, toutes cochées (checked modifiable)
        /// </summary>
        public DataTable GetListeTableChecked()
        {
            // The constant bit column gives each row a checked value of 1. Ordering by the
            // concatenated name sorts by schema and then by table.
            return Lire("SELECT SCHEMA_NAME(schema_id) + N'.' + name AS name, CAST(1 AS bit) AS checked FROM sys.tables "
                + "WHERE is_ms_shipped = 0 ORDER BY name");
        }
        #endregion

        #region mode d'accès
        public void SetSingleUserImmediate()
        {
            ChangerAcces("SINGLE_USER WITH ROLLBACK IMMEDIATE");
        }

        public void SetSingleUserNoWait()
        {
            ChangerAcces("SINGLE_USER WITH NO_WAIT");
        }

        public void SetMultiUser()
        {
            ChangerAcces("MULTI_USER");
        }

        /// <summary>
        /// ALTER DATABASE depuis master ; le nom de la base passe en paramètre
        /// </summary>
        private void ChangerAcces(string acces)
        {
            // ALTER DATABASE cannot take a variable as the database name, so the statement is
            // built as dynamic SQL with QUOTENAME(@db). acces only comes from the three fixed mode
            // strings above. The statement runs from master, so the connection is not a session of
            // the target database.
            K_Sql.LireInstance(Instance(), "master", "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET " + acces + "'; EXEC (@sql);",
                K_Sql.Param("@db", Nom));
        }
        #endregion

        /// <summary>
        /// Ouvre SQL Server Management Studio sur l'instance et la base (login Windows ou login SQL à compléter)
        /// </summary>
        public void OpenInSSMS()
        {
            K_Instance instance = Instance();
            // Example: host srv, instance SQL01, port 1433 and database Ventes give -S
            // "srv\SQL01,1433" -d "Ventes". AuthMode 1 adds -E; any other value passes only the
            // stored login with -U.
            string arguments = "-S \"" + instance.ServerInstance() + "\" -d \"" + Nom + "\"";
            arguments += instance.AuthMode == 1 ? " -E" : " -U \"" + instance.AuthUser + "\"";
            Process.Start(new ProcessStartInfo("ssms.exe", arguments) { UseShellExecute = true });
        }

        #region droits
        /// <summary>
        /// Script des utilisateurs, des rôles et de leurs membres, et des permissions de la base ;
        /// log donne ce qui manque au script (vide si complet)
        /// </summary>
        public string GenererDroits(out string log)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder manques = new StringBuilder();
            try
            {
                // The lambda returns true only to satisfy SurBase's Func signature. The script
                // order matters: users, then roles, then memberships, then permissions, so that
                // every role or grantee exists before it is referenced. An exception stops the
                // script where it is, and its message goes to the log.
                SurBase(d =>
                {
                    sb.AppendLine("USE " + ToolBox.Crochets(Nom));
                    sb.AppendLine("GO");
                    ScriptingOptions options = new ScriptingOptions { IncludeIfNotExists = true };
                    // IncludeIfNotExists makes each CREATE conditional, so the script can be rerun
                    // on a database where some principals already exist.
                    foreach (User u in d.Users)
                    {
                        if (!u.IsSystemObject)
                            sb.Append(ToolBox.ConstructeurScript(u.Script(options)));
                    }
                    foreach (DatabaseRole r in d.Roles)
                    {
                        // Fixed roles and public already exist in every database, so they are not
                        // created. The membership loop below still covers every role, so
                        // memberships of fixed roles are scripted.
                        if (!r.IsFixedRole && r.Name != "public")
                            sb.Append(ToolBox.ConstructeurScript(r.Script(options)));
                    }
                    foreach (DatabaseRole r in d.Roles)
                    {
                        foreach (string membre in r.EnumMembers())
                        {
                            // dbo est toujours propriétaire de la base
                            if (membre != "dbo")
                                sb.AppendLine("ALTER ROLE " + ToolBox.Crochets(r.Name) + " ADD MEMBER " + ToolBox.Crochets(membre));
                        }
                    }
                    sb.AppendLine("GO");
                    // Database-level and object-level permissions are merged into one list, so
                    // TypePermission only ever sees these two PermissionInfo subtypes.
                    List<PermissionInfo> permissions = new List<PermissionInfo>(d.EnumDatabasePermissions());
                    permissions.AddRange(d.EnumObjectPermissions());
                    foreach (PermissionInfo p in permissions)
                    {
                        if (p.Grantee == "dbo")
                            continue;
                        string texte = TextePermission(p.PermissionState, TypePermission(p), p.ObjectClass, p.ObjectSchema, p.ObjectName, p.ColumnName, p.Grantee);
                        // A null text means the securable class has no syntax in TextePermission.
                        // The permission is written to the log instead, so what the script leaves
                        // out is reported.
                        if (texte == null)
                            manques.AppendLine(p.PermissionState + " " + TypePermission(p) + " on " + p.ObjectClass + " " + p.ObjectName + " to " + p.Grantee);
                        else
                            sb.AppendLine(texte);
                    }
                    sb.AppendLine("GO");
                    return true;
                });
            }
            catch (Exception ex)
            {
                manques.AppendLine(ex.Message);
            }
            log = manques.ToString();
            return sb.ToString();
        }

        private static string TypePermission(PermissionInfo p)
        {
            // Anything that is not a DatabasePermissionInfo is cast to ObjectPermissionInfo. This
            // holds for the list built in GenererDroits.
            return p is DatabasePermissionInfo ? ((DatabasePermissionInfo)p).PermissionType.ToString() : ((ObjectPermissionInfo)p).PermissionType.ToString();
        }

        /// <summary>
        /// GRANT / DENY d'une permission ; null si la classe de l'objet n'est pas scriptée ici
        /// </summary>
        internal static string TextePermission(PermissionState etat, string permission, ObjectClass classe, string schema, string nom, string colonne, string beneficiaire)
        {
            string cible;
            switch (classe)
            {
                case ObjectClass.Database:
                    cible = string.Empty;
                    break;
                case ObjectClass.ObjectOrColumn:
                    cible = " ON " + ToolBox.Crochets(schema) + "." + ToolBox.Crochets(nom) + (string.IsNullOrEmpty(colonne) ? string.Empty : " (" + ToolBox.Crochets(colonne) + ")");
                    break;
                case ObjectClass.UserDefinedType:
                    cible = " ON TYPE::" + ToolBox.Crochets(schema) + "." + ToolBox.Crochets(nom);
                    break;
                case ObjectClass.XmlNamespace:
                    cible = " ON XML SCHEMA COLLECTION::" + ToolBox.Crochets(schema) + "." + ToolBox.Crochets(nom);
                    break;
                default:
                    string type = TypeSecurable(classe);
                    // Classes that are not listed in TypeSecurable return null here, and the
                    // caller logs them.
                    if (type == null)
                        return null;
                    cible = " ON " + type + "::" + ToolBox.Crochets(nom);
                    break;
            }
            // Only Deny and Revoke change the verb, so GrantWithGrant starts with GRANT and gets
            // WITH GRANT OPTION below. Example: state Grant, permission CONNECT, class Database
            // gives "GRANT CONNECT TO " followed by the grantee, with no ON clause.
            string texte = (etat == PermissionState.Deny ? "DENY " : etat == PermissionState.Revoke ? "REVOKE " : "GRANT ")
                + permission + cible + " TO " + ToolBox.Crochets(beneficiaire);
            return etat == PermissionState.GrantWithGrant ? texte + " WITH GRANT OPTION" : texte;
        }

        /// <summary>
        /// Maps each securable class to the keyword used in the ON class:: clause. Any other class
        /// gives null.
        /// </summary>
        private static string TypeSecurable(ObjectClass classe)
        {
            switch (classe)
            {
                case ObjectClass.Schema: return "SCHEMA";
                case ObjectClass.SqlAssembly: return "ASSEMBLY";
                case ObjectClass.MessageType: return "MESSAGE TYPE";
                case ObjectClass.ServiceContract: return "CONTRACT";
                case ObjectClass.Service: return "SERVICE";
                case ObjectClass.RemoteServiceBinding: return "REMOTE SERVICE BINDING";
                case ObjectClass.ServiceRoute: return "ROUTE";
                case ObjectClass.FullTextCatalog: return "FULLTEXT CATALOG";
                case ObjectClass.FullTextStopList: return "FULLTEXT STOPLIST";
                case ObjectClass.SearchPropertyList: return "SEARCH PROPERTY LIST";
                case ObjectClass.SymmetricKey: return "SYMMETRIC KEY";
                case ObjectClass.AsymmetricKey: return "ASYMMETRIC KEY";
                case ObjectClass.Certificate: return "CERTIFICATE";
                case ObjectClass.User: return "USER";
                case ObjectClass.DatabaseRole: return "ROLE";
                case ObjectClass.ApplicationRole: return "APPLICATION ROLE";
                default: return null;
            }
        }
        #endregion

        #region carte des tables
        /// <summary>
        /// Place occupée par chaque table (U) ou vue indexée (V) en Ko (reserved, data, index_size, unused),
        /// avec le nombre de lignes et la part des index (IndexPercent) ; seulement l'espace réservé entre mini et maxi Ko
        /// </summary>
        public DataTable GetTableTreeMaps(int mini, int maxi, bool isTable, bool isView)
        {
            // Rows and data pages are counted only for index_id 0 (heap) or 1 (clustered), so
            // nonclustered indexes add to used but not to data. Page counts times 8 give KB;
            // index_size = used − data and unused = reserved − used. Example: reserved 1000, used
            // 800, data 600 gives index_size 200 and IndexPercent 20.00. A reserved value of 0
            // gives 0 instead of a division error. Views appear only when they have partition
            // stats, and BETWEEN keeps both the mini and maxi bounds.
            return Lire(@"WITH tailles AS (
    SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename, o.type, o.type_desc,
        SUM(CASE WHEN p.index_id < 2 THEN p.row_count ELSE 0 END) AS row_count,
        SUM(p.reserved_page_count) * 8 AS reserved,
        SUM(CASE WHEN p.index_id < 2 THEN p.in_row_data_page_count + p.lob_used_page_count + p.row_overflow_used_page_count ELSE 0 END) * 8 AS data,
        SUM(p.used_page_count) * 8 AS used
    FROM sys.dm_db_partition_stats p
    INNER JOIN sys.objects o ON o.object_id = p.object_id
    WHERE o.is_ms_shipped = 0 AND ((o.type = 'U' AND @isTable = 1) OR (o.type = 'V' AND @isView = 1))
    GROUP BY o.schema_id, o.name, o.type, o.type_desc
)
SELECT schemaname, tablename, row_count,
    CAST(reserved AS decimal(19, 0)) AS reserved, CAST(data AS decimal(19, 0)) AS data,
    CAST(used - data AS decimal(19, 0)) AS index_size, CAST(reserved - used AS decimal(19, 0)) AS unused,
    CAST(CASE WHEN reserved = 0 THEN 0 ELSE (used - data) * 100.0 / reserved END AS decimal(5, 2)) AS IndexPercent,
    RTRIM(type) AS type, type_desc
FROM tailles
WHERE reserved BETWEEN @mini AND @maxi
ORDER BY reserved DESC",
                K_Sql.Param("@mini", mini), K_Sql.Param("@maxi", maxi), K_Sql.Param("@isTable", isTable), K_Sql.Param("@isView", isView));
        }
        #endregion
    }
}
