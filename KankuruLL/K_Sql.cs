/*
 * Runs SQL Server queries for the tool and returns the results as DataTables, scalars or affected
 * row counts, either against the Kankuru repository or against a database of a monitored instance.
 * An instance holds one SqlConnection in MaConn, so an OuvreConnection overload must run before
 * Lire, Scalaire, Executer and the public k_ methods built on them, and FermeConnection closes it
 * afterwards. The static LireRepository, LireInstance, ScalaireRepository and ExecuterRepository
 * helpers each create their own K_Sql, open it, run one command and close it in a finally block.
 * The audit and index-usage methods are fixed queries over the catalog views and DMVs of whatever
 * database the connection points to, and their values are passed as SqlParameters.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace KankuruLL
{
    /// <summary>
    /// Connexion SQL au repository Kankuru ou à une base d'une instance surveillée.
    /// </summary>
    public class K_Sql
    {
        /// <summary>
        /// Connexion ouverte par OuvreConnection
        /// </summary>
        public SqlConnection MaConn { get; private set; }

        #region connexion
        /// <summary>
        /// Ouvre la connexion au repository Kankuru
        /// </summary>
        public void OuvreConnection()
        {
            // Uses the repository connection string from K_Configuration. This overload and the
            // instance overloads all end in the string overload, so each call replaces MaConn with
            // a new connection.
            OuvreConnection(K_Configuration.ConnectionString());
        }

        public void OuvreConnection(string chaineConnexion)
        {
            // If Open throws because the server cannot be reached or the login fails, MaConn still
            // holds the new connection, left unopened.
            MaConn = new SqlConnection(chaineConnexion);
            MaConn.Open();
        }

        /// <summary>
        /// Ouvre la connexion à l'instance, sur la base par défaut du login
        /// </summary>
        public void OuvreConnection(K_Instance instance)
        {
            OuvreConnection(instance.ChaineConnexion());
        }

        /// <summary>
        /// Ouvre la connexion à une base de l'instance
        /// </summary>
        public void OuvreConnection(K_Instance instance, string database)
        {
            // The builder keeps every setting of the instance connection string and replaces only
            // the initial catalog with the requested database.
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(instance.ChaineConnexion());
            csb.InitialCatalog = database;
            OuvreConnection(csb.ConnectionString);
        }

        public void FermeConnection()
        {
            // Closing leaves MaConn set. The next OuvreConnection call replaces it with a new
            // object.
            MaConn.Close();
        }
        #endregion

        #region requetes
        /// <summary>
        /// Lève une exception si le serveur ne répond pas
        /// </summary>
        public void k_TestConnection()
        {
            // Any reply is accepted. A broken connection or an unreachable server makes
            // ExecuteScalar throw, and that exception is the test result.
            Scalaire("SELECT @@VERSION");
        }

        /// <summary>
        /// Exécute un texte SQL libre sur la connexion ouverte (même session) et rend le premier jeu de résultats
        /// </summary>
        public DataTable k_SqlLibre(string sql)
        {
            return Lire(sql);
        }

        /// <summary>
        /// Liste de complétion de l'éditeur : tables, vues et procédures de la base connectée (type_desc de
        /// sys.objects) puis leurs colonnes (type_desc COLUMNS) ; more donne le schéma ou la table et le type
        /// </summary>
        public DataTable k_Intelli()
        {
            // Both halves return the same three columns so UNION ALL can stack them. The final
            // ORDER BY name then sorts objects and columns together, so a table Client sits next
            // to a column ClientId. U, V and P select user tables, views and SQL procedures, and
            // is_ms_shipped = 0 drops system objects. Columns are taken only from tables and
            // views.
            return Lire("SELECT o.name, o.type_desc, SCHEMA_NAME(o.schema_id) + N'.' + o.name AS more "
                + "FROM sys.objects o WHERE o.type IN ('U', 'V', 'P') AND o.is_ms_shipped = 0 "
                + "UNION ALL "
                + "SELECT c.name, N'COLUMNS', SCHEMA_NAME(o.schema_id) + N'.' + o.name + N' (' + TYPE_NAME(c.user_type_id) + N')' "
                + "FROM sys.columns c INNER JOIN sys.objects o ON o.object_id = c.object_id WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 "
                + "ORDER BY name");
        }

        /// <summary>
        /// Every query method goes through here, and it needs MaConn opened by an OuvreConnection
        /// overload. The adapter loads only the first result set into a fresh DataTable. When no
        /// parameters are passed the params array is empty and AddRange adds nothing.
        /// </summary>
        internal DataTable Lire(string sql, params SqlParameter[] parametres)
        {
            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, MaConn))
            {
                cmd.Parameters.AddRange(parametres);
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns the first column of the first row. It returns null when the query yields no rows
        /// and DBNull.Value when that cell is NULL; k_IndexUsageHistoryLastStat relies on the
        /// second case.
        /// </summary>
        internal object Scalaire(string sql, params SqlParameter[] parametres)
        {
            using (SqlCommand cmd = new SqlCommand(sql, MaConn))
            {
                cmd.Parameters.AddRange(parametres);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns the rows affected as ExecuteNonQuery reports them, such as the number of history
        /// rows removed by K_IndexUsageHistory_Delete. If the batch contains SET NOCOUNT ON, the
        /// result is -1.
        /// </summary>
        internal int Executer(string sql, params SqlParameter[] parametres)
        {
            using (SqlCommand cmd = new SqlCommand(sql, MaConn))
            {
                cmd.Parameters.AddRange(parametres);
                return cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region connexions courtes
        // Chaque appel ouvre et ferme sa propre connexion (au repository ou à une base d'une instance).
        internal static DataTable LireRepository(string sql, params SqlParameter[] parametres)
        {
            // A new K_Sql per call keeps these helpers independent of any connection held by a
            // caller's instance. The finally closes the connection even when the query throws, and
            // the exception still reaches the caller.
            K_Sql k = new K_Sql();
            k.OuvreConnection();
            try { return k.Lire(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        internal static DataTable LireInstance(K_Instance instance, string database, string sql, params SqlParameter[] parametres)
        {
            K_Sql k = new K_Sql();
            // Opens on the named database of the instance, so the same query text can run against
            // any monitored database.
            k.OuvreConnection(instance, database);
            try { return k.Lire(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        /// <summary>
        /// Same open, run and close pattern as LireRepository. It returns ExecuteScalar's value,
        /// which is null for no row and DBNull.Value for a NULL cell.
        /// </summary>
        internal static object ScalaireRepository(string sql, params SqlParameter[] parametres)
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection();
            try { return k.Scalaire(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        /// <summary>
        /// Same pattern again, returning the number of affected rows.
        /// </summary>
        internal static int ExecuterRepository(string sql, params SqlParameter[] parametres)
        {
            K_Sql k = new K_Sql();
            k.OuvreConnection();
            try { return k.Executer(sql, parametres); }
            finally { k.FermeConnection(); }
        }

        /// <summary>
        /// Paramètre d'une valeur (le type objet évite que 0 soit pris pour un SqlDbType)
        /// </summary>
        internal static SqlParameter Param(string nom, object valeur)
        {
            return new SqlParameter(nom, valeur);
        }

        /// <summary>
        /// Paramètre datetime2, qui accepte aussi DateTime.MinValue
        /// </summary>
        internal static SqlParameter ParamDate(string nom, DateTime valeur)
        {
            // Setting SqlDbType explicitly stops the provider from inferring the datetime type
            // from a DateTime value, whose range would reject MinValue.
            return new SqlParameter(nom, SqlDbType.DateTime2) { Value = valeur };
        }
                #endregion

        #region utilisation des index (Index Informations)
        /// <summary>
        /// Compteurs d'utilisation des index de la table ("schema.nom") depuis le dernier démarrage de l'instance
        /// </summary>
        public DataTable k_IndexUsage(string table)
        {
            // The "schema.nom" text is split so each part can go through QUOTENAME. OBJECT_ID then
            // receives, for example, [dbo].[Client], and returns NULL for an unknown table, which
            // gives an empty result.
            ToolBox.SeparerSchema(table, out string schema, out string nom);
            // sys.dm_db_index_usage_stats covers every database of the instance, hence the DB_ID()
            // filter. The LEFT JOIN keeps indexes with no usage row, and ISNULL turns their
            // counters into 0. index_id > 0 leaves out the heap. totread is seeks + scans +
            // lookups and readwrite adds user_updates, so 10 + 2 + 3 gives 15 reads, and 4 updates
            // make readwrite 19. statdate is the moment of this reading.
            return Lire("SELECT i.name AS indexname, ISNULL(u.user_updates, 0) AS user_updates, ISNULL(u.system_updates, 0) AS system_updates, "
                + "ISNULL(u.user_seeks, 0) AS user_seeks, ISNULL(u.user_scans, 0) AS user_scans, ISNULL(u.user_lookups, 0) AS user_lookups, "
                + "ISNULL(u.user_seeks + u.user_scans + u.user_lookups, 0) AS totread, "
                + "ISNULL(u.user_seeks + u.user_scans + u.user_lookups + u.user_updates, 0) AS readwrite, GETDATE() AS statdate "
                + "FROM sys.indexes i "
                + "LEFT JOIN sys.dm_db_index_usage_stats u ON u.database_id = DB_ID() AND u.object_id = i.object_id AND u.index_id = i.index_id "
                + "WHERE i.object_id = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@nom)) AND i.index_id > 0 AND i.is_hypothetical = 0 "
                + "ORDER BY i.name",
                Param("@schema", schema), Param("@nom", nom));
        }

        /// <summary>
        /// Dernière photo de l'utilisation des index de la table, gardée dans le repository
        /// </summary>
        public DataTable k_IndexUsageHistory(string serveur, string instance, string database, string table)
        {
            // Reads dbo.k_index_usage_history, so MaConn must be open on the repository rather
            // than on the monitored database. The four values together identify one table of one
            // database.
            return Lire("SELECT index_name, user_updates, system_updates, user_seeks, user_scans, user_lookups, total_user_access, statdate "
                + "FROM dbo.k_index_usage_history WHERE servername = @serveur AND instancename = @instance AND databasename = @database AND tablename = @table", ParamsHistorique(serveur, instance, database, table));
        }

        /// <summary>
        /// Date de la dernière photo, DateTime.MinValue s'il n'y en a pas
        /// </summary>
        public DateTime k_IndexUsageHistoryLastStat(string serveur, string instance, string database, string table)
        {
            // MAX over no matching rows still returns one row holding NULL, which comes back as
            // DBNull.Value.
            object date = Scalaire("SELECT MAX(statdate) FROM dbo.k_index_usage_history WHERE servername = @serveur AND instancename = @instance AND databasename = @database AND tablename = @table", ParamsHistorique(serveur, instance, database, table));
            return date == DBNull.Value ? DateTime.MinValue : (DateTime)date;
        }

        /// <summary>
        /// Removes all rows matching the four identifiers, whatever their statdate.
        /// </summary>
        public void K_IndexUsageHistory_Delete(string serveur, string instance, string database, string table)
        {
            Executer("DELETE FROM dbo.k_index_usage_history WHERE servername = @serveur AND instancename = @instance AND databasename = @database AND tablename = @table", ParamsHistorique(serveur, instance, database, table));
        }

        /// <summary>
        /// Ajoute une ligne à la photo (date du jour) ; totRead est gardé dans total_user_access
        /// </summary>
        public void K_IndexUsageHistory_Insert(string serveur, string instance, string database, string table, string index,
            string userUpdates, string systemUpdates, string userSeeks, string userScans, string userLookups, string totRead)
        {
            // Starts from the four identifying parameters and appends the counters.
            // Convert.ToInt64 turns "42" into 42 and a null string into 0. It throws
            // FormatException on "" or "4.2" before anything is written.
            System.Collections.Generic.List<SqlParameter> parametres = new System.Collections.Generic.List<SqlParameter>(ParamsHistorique(serveur, instance, database, table));
            parametres.Add(Param("@index", index));
            parametres.Add(Param("@user_updates", Convert.ToInt64(userUpdates)));
            parametres.Add(Param("@system_updates", Convert.ToInt64(systemUpdates)));
            parametres.Add(Param("@user_seeks", Convert.ToInt64(userSeeks)));
            parametres.Add(Param("@user_scans", Convert.ToInt64(userScans)));
            parametres.Add(Param("@user_lookups", Convert.ToInt64(userLookups)));
            parametres.Add(Param("@total_user_access", Convert.ToInt64(totRead)));
            // The column list and the VALUES list follow the same order. Each call inserts one
            // row, so it takes one call per index of the table.
            Executer("INSERT INTO dbo.k_index_usage_history (servername, instancename, databasename, tablename, index_name, "
                + "user_updates, system_updates, user_seeks, user_scans, user_lookups, total_user_access) "
                + "VALUES (@serveur, @instance, @database, @table, @index, @user_updates, @system_updates, @user_seeks, @user_scans, @user_lookups, @total_user_access)",
                parametres.ToArray());
        }

        /// <summary>
        /// Builds new parameter objects on every call, because a SqlParameter can belong to only
        /// one command's parameter collection at a time.
        /// </summary>
        private static SqlParameter[] ParamsHistorique(string serveur, string instance, string database, string table)
        {
            return new SqlParameter[] { Param("@serveur", serveur), Param("@instance", instance), Param("@database", database), Param("@table", table) };
        }
        #endregion

        #region audits de la base connectée
        /// <summary>
        /// Index cluster qui font une mauvaise clé : non unique, large (plus de 16 octets), uniqueidentifier,
        /// colonne nullable ou de longueur variable
        /// </summary>
        public DataTable k_Audit_BadClusterIndex()
        {
            // cles aggregates the key columns of each clustered index; key_ordinal > 0 skips
            // included columns. key_width sums max_length in bytes and counts (max) columns as
            // 8000, and each flag is 1 when any key column has that trait. For example, int plus
            // datetime is 4 + 8 = 12 bytes and is not wide, while nvarchar(20) alone is 40 bytes
            // and is both wide and variable-length. reason joins one phrase per problem, indexes
            // with an empty reason are filtered out, and STUFF(...,1,2,'') strips the leading ', '
            // from the column list.
            return Lire(@"WITH cles AS (
    SELECT i.object_id, i.index_id, COUNT(*) AS nb_columns,
        SUM(CASE WHEN c.max_length = -1 THEN 8000 ELSE c.max_length END) AS key_width,
        MAX(CASE WHEN t.name = N'uniqueidentifier' THEN 1 ELSE 0 END) AS has_guid,
        MAX(CASE WHEN c.is_nullable = 1 THEN 1 ELSE 0 END) AS has_nullable,
        MAX(CASE WHEN t.name IN (N'varchar', N'nvarchar', N'varbinary', N'sql_variant', N'xml') THEN 1 ELSE 0 END) AS has_variable,
        STUFF((SELECT N', ' + c2.name FROM sys.index_columns ic2
            INNER JOIN sys.columns c2 ON c2.object_id = ic2.object_id AND c2.column_id = ic2.column_id
            WHERE ic2.object_id = i.object_id AND ic2.index_id = i.index_id AND ic2.key_ordinal > 0
            ORDER BY ic2.key_ordinal FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, N'') AS key_columns
    FROM sys.indexes i
    INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal > 0
    INNER JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
    LEFT JOIN sys.types t ON t.user_type_id = c.system_type_id
    WHERE i.type = 1
    GROUP BY i.object_id, i.index_id
), audit AS (
    SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename, i.name AS indexname, k.key_columns, k.nb_columns, k.key_width, i.is_unique,
        CASE WHEN i.is_unique = 0 THEN N'Not unique. ' ELSE N'' END
        + CASE WHEN k.key_width > 16 THEN N'Wide key. ' ELSE N'' END
        + CASE WHEN k.has_guid = 1 THEN N'Uniqueidentifier key. ' ELSE N'' END
        + CASE WHEN k.has_nullable = 1 THEN N'Nullable column. ' ELSE N'' END
        + CASE WHEN k.has_variable = 1 THEN N'Variable-length column. ' ELSE N'' END AS reason
    FROM cles k
    INNER JOIN sys.indexes i ON i.object_id = k.object_id AND i.index_id = k.index_id
    INNER JOIN sys.objects o ON o.object_id = k.object_id
    WHERE o.is_ms_shipped = 0 AND o.type = 'U'
)
SELECT schemaname, tablename, indexname, key_columns, nb_columns, key_width, is_unique, reason
FROM audit WHERE reason <> N'' ORDER BY schemaname, tablename");
        }

        /// <summary>
        /// Colonnes de type douteux : types dépréciés, numériques approchés, sql_variant, (max),
        /// char larges, longueur variable pour un caractère, dates gardées en texte
        /// </summary>
        public DataTable k_Audit_BadType()
        {
            // The CASE stops at the first matching branch, so each column gets a single reason; a
            // varchar(max) named EndDate is reported as Unbounded (max) type, not as a date stored
            // as string. max_length is in bytes, so nvarchar(1) has 2 and varchar(1) has 1, which
            // the one-character branch checks, and nchar(60) at 120 bytes counts as wide. Columns
            // matching no branch get NULL and the outer WHERE drops them.
            return Lire(@"SELECT schemaname, tablename, columnname, type, max_length, precision, scale, is_nullable, reason
FROM (
    SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename, c.name AS columnname, t.name AS type,
        c.max_length, c.precision, c.scale, c.is_nullable,
        CASE
            WHEN t.name IN (N'text', N'ntext', N'image') THEN N'Deprecated type'
            WHEN t.name IN (N'float', N'real') THEN N'Approximate numeric'
            WHEN t.name = N'sql_variant' THEN N'sql_variant'
            WHEN c.max_length = -1 AND t.name IN (N'varchar', N'nvarchar', N'varbinary') THEN N'Unbounded (max) type'
            WHEN t.name IN (N'char', N'nchar') AND c.max_length > 100 THEN N'Wide fixed-length string'
            WHEN t.name IN (N'varchar', N'nvarchar') AND c.max_length = CASE WHEN t.name = N'nvarchar' THEN 2 ELSE 1 END THEN N'Variable length for one character'
            WHEN t.name IN (N'char', N'nchar', N'varchar', N'nvarchar') AND c.name LIKE N'%date%' THEN N'Date stored as string'
        END AS reason
    FROM sys.columns c
    INNER JOIN sys.objects o ON o.object_id = c.object_id
    INNER JOIN sys.types t ON t.user_type_id = c.system_type_id
    WHERE o.type = 'U' AND o.is_ms_shipped = 0
) a
WHERE reason IS NOT NULL
ORDER BY schemaname, tablename, columnname");
        }

        /// <summary>
        /// Tables sans index cluster (tas)
        /// </summary>
        public DataTable k_Audit_Heap()
        {
            // index_id 0 marks a heap, so only tables without a clustered index are listed. Pages
            // are 8 KB, so 100 reserved pages show as 800 KB. reserved_kb sums every index of the
            // table, while row_count reads only the heap's partitions. nonclustered_indexes counts
            // index_id above 1, which is every index other than the heap.
            return Lire(@"SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename,
    (SELECT SUM(p.row_count) FROM sys.dm_db_partition_stats p WHERE p.object_id = i.object_id AND p.index_id = 0) AS row_count,
    (SELECT SUM(p.reserved_page_count) * 8 FROM sys.dm_db_partition_stats p WHERE p.object_id = i.object_id) AS reserved_kb,
    (SELECT COUNT(*) FROM sys.indexes n WHERE n.object_id = i.object_id AND n.index_id > 1 AND n.is_hypothetical = 0) AS nonclustered_indexes
FROM sys.indexes i
INNER JOIN sys.objects o ON o.object_id = i.object_id
WHERE i.index_id = 0 AND o.type = 'U' AND o.is_ms_shipped = 0
ORDER BY schemaname, tablename");
        }

        /// <summary>
        /// Paires d'index d'une table dont les clés sont les mêmes (Duplicate) ou dont l'une commence par l'autre (Overlapping)
        /// </summary>
        public DataTable k_Audit_IndexDoublon()
        {
            // ix builds, for each clustered or nonclustered index, its key list in key order (such
            // as [A],[B] DESC) and its included columns sorted by name. Equal key lists are
            // Duplicate, and a.index_id < b.index_id reports each such pair once. Otherwise b
            // overlaps a when b's keys start with a's keys plus a comma. DATALENGTH counts bytes,
            // two per character, so for a = [A] (6 bytes) LEFT takes 6/2 + 1 = 4 characters of
            // [A],[B], giving [A],. The comma stops [A] matching [AB]. Included columns are shown
            // but not compared.
            return Lire(@"WITH ix AS (
    SELECT i.object_id, i.index_id, i.name,
        STUFF((SELECT N',' + QUOTENAME(c.name) + CASE WHEN ic.is_descending_key = 1 THEN N' DESC' ELSE N'' END
            FROM sys.index_columns ic INNER JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
            WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal > 0
            ORDER BY ic.key_ordinal FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, N'') AS keycols,
        STUFF((SELECT N',' + QUOTENAME(c.name)
            FROM sys.index_columns ic INNER JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
            WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 1
            ORDER BY c.name FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, N'') AS includecols
    FROM sys.indexes i
    INNER JOIN sys.objects o ON o.object_id = i.object_id
    WHERE i.type IN (1, 2) AND i.is_hypothetical = 0 AND o.type = 'U' AND o.is_ms_shipped = 0
)
SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename,
    CASE WHEN a.keycols = b.keycols THEN N'Duplicate' ELSE N'Overlapping' END AS kind,
    a.name AS index1, a.keycols AS keys1, a.includecols AS include1,
    b.name AS index2, b.keycols AS keys2, b.includecols AS include2
FROM ix a
INNER JOIN ix b ON b.object_id = a.object_id AND b.index_id <> a.index_id
INNER JOIN sys.objects o ON o.object_id = a.object_id
WHERE (a.keycols = b.keycols AND a.index_id < b.index_id)
    OR LEFT(b.keycols, DATALENGTH(a.keycols) / 2 + 1) = a.keycols + N','
ORDER BY schemaname, tablename, index1");
        }

        /// <summary>
        /// Clés étrangères dont les colonnes ne sont pas les premières clés d'un index de la table
        /// </summary>
        public DataTable k_Audit_FKWithoutIndex()
        {
            // A foreign key is listed when no index of its table has all the key's columns among
            // its first N key positions, where N is the number of foreign key columns. Order
            // inside those positions is not checked. For a key on (A, B), an index on (B, A, C)
            // counts, but one on (A, C, B) does not because B is third. The columns come out in
            // constraint_column_id order.
            return Lire(@"SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename, fk.name AS fkname,
    STUFF((SELECT N', ' + c.name FROM sys.foreign_key_columns fc
        INNER JOIN sys.columns c ON c.object_id = fc.parent_object_id AND c.column_id = fc.parent_column_id
        WHERE fc.constraint_object_id = fk.object_id ORDER BY fc.constraint_column_id FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, N'') AS columns,
    OBJECT_SCHEMA_NAME(fk.referenced_object_id) + N'.' + OBJECT_NAME(fk.referenced_object_id) AS referenced_table
FROM sys.foreign_keys fk
INNER JOIN sys.objects o ON o.object_id = fk.parent_object_id
WHERE o.is_ms_shipped = 0
    AND NOT EXISTS (
        SELECT 1 FROM sys.indexes i
        WHERE i.object_id = fk.parent_object_id AND i.is_hypothetical = 0
            AND NOT EXISTS (
                SELECT 1 FROM sys.foreign_key_columns fc
                WHERE fc.constraint_object_id = fk.object_id
                    AND NOT EXISTS (
                        SELECT 1 FROM sys.index_columns ic
                        WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.column_id = fc.parent_column_id
                            AND ic.key_ordinal BETWEEN 1 AND (SELECT COUNT(*) FROM sys.foreign_key_columns n WHERE n.constraint_object_id = fk.object_id))))
ORDER BY schemaname, tablename, fkname");
        }

        /// <summary>
        /// Tables sans clé primaire ou sans index cluster
        /// </summary>
        public DataTable k_Audit_TableWithoutPK()
        {
            // A table is listed if either property is 0, and both flags are returned to show which
            // one is missing. index_id < 2 reads rows from the heap or the clustered index only,
            // so rows are not counted again for each nonclustered index.
            return Lire(@"SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename,
    CAST(OBJECTPROPERTY(o.object_id, 'TableHasPrimaryKey') AS bit) AS has_pk,
    CAST(OBJECTPROPERTY(o.object_id, 'TableHasClustIndex') AS bit) AS has_clustered,
    (SELECT SUM(p.row_count) FROM sys.dm_db_partition_stats p WHERE p.object_id = o.object_id AND p.index_id < 2) AS row_count
FROM sys.objects o
WHERE o.type = 'U' AND o.is_ms_shipped = 0
    AND (OBJECTPROPERTY(o.object_id, 'TableHasPrimaryKey') = 0 OR OBJECTPROPERTY(o.object_id, 'TableHasClustIndex') = 0)
ORDER BY schemaname, tablename");
        }

        /// <summary>
        /// Dernières lectures et écritures de chaque table depuis le démarrage de l'instance (counters_since) ;
        /// NULL = pas d'accès depuis
        /// </summary>
        public DataTable k_Audit_LastTableAccess()
        {
            // Usage rows exist only for indexes used since the instance started, and DB_ID()
            // limits them to the current database. For each usage row, VALUES picks the latest of
            // the seek, scan and lookup times, and MAX across the table's indexes gives last_read.
            // Tables with no usage row still appear through the LEFT JOIN, with NULL dates and
            // sums. An ascending sort puts NULL last_read first, so tables never read since
            // startup come at the top.
            return Lire(@"SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename,
    MAX(v.last_read) AS last_read, MAX(u.last_user_update) AS last_write,
    SUM(u.user_seeks) AS user_seeks, SUM(u.user_scans) AS user_scans, SUM(u.user_lookups) AS user_lookups, SUM(u.user_updates) AS user_updates,
    (SELECT SUM(p.row_count) FROM sys.dm_db_partition_stats p WHERE p.object_id = o.object_id AND p.index_id < 2) AS row_count,
    (SELECT sqlserver_start_time FROM sys.dm_os_sys_info) AS counters_since
FROM sys.objects o
LEFT JOIN sys.dm_db_index_usage_stats u ON u.database_id = DB_ID() AND u.object_id = o.object_id
OUTER APPLY (SELECT MAX(d) AS last_read FROM (VALUES (u.last_user_seek), (u.last_user_scan), (u.last_user_lookup)) AS l(d)) v
WHERE o.type = 'U' AND o.is_ms_shipped = 0
GROUP BY o.object_id, o.schema_id, o.name
ORDER BY last_read, schemaname, tablename");
        }

        /// <summary>
        /// Dernière exécution des procédures depuis leur mise en cache ; NULL = pas exécutée depuis
        /// </summary>
        public DataTable k_Audit_LastProceduresExecution()
        {
            // The procedure stats report times in microseconds, so dividing by 1000 gives
            // milliseconds: 5,000,000 over 10 executions gives 5000 ms in total and 500 ms on
            // average, with fractions of a millisecond dropped by integer division. NULLIF turns a
            // zero execution count into NULL instead of raising a division error. Procedures not
            // in the cache keep a row with NULL stats through the LEFT JOIN.
            return Lire(@"SELECT SCHEMA_NAME(p.schema_id) AS schemaname, p.name AS procedurename,
    MAX(s.last_execution_time) AS last_execution_time, SUM(s.execution_count) AS execution_count, MIN(s.cached_time) AS cached_time,
    SUM(s.total_worker_time) / 1000 AS total_worker_time_ms, SUM(s.total_elapsed_time) / 1000 AS total_elapsed_time_ms,
    SUM(s.total_elapsed_time) / 1000 / NULLIF(SUM(s.execution_count), 0) AS avg_elapsed_time_ms,
    p.create_date, p.modify_date
FROM sys.procedures p
LEFT JOIN sys.dm_exec_procedure_stats s ON s.database_id = DB_ID() AND s.object_id = p.object_id
WHERE p.is_ms_shipped = 0
GROUP BY p.object_id, p.schema_id, p.name, p.create_date, p.modify_date
ORDER BY last_execution_time, schemaname, procedurename");
        }

        /// <summary>
        /// Modules (procédures, vues, fonctions, triggers) qui nomment une base ou un serveur lié en dur,
        /// ou qui passent par OPENQUERY / OPENROWSET / OPENDATASOURCE
        /// </summary>
        public DataTable k_Audit_HardCoded()
        {
            // Module text and names are upper-cased so the search ignores case, and a leading
            // space gives a name at the very start of the text a preceding character. pos1 finds
            // the name after a character that cannot belong to an identifier and before a dot;
            // escaping [, _ and % makes PATINDEX read them literally. pos2 finds the bracketed
            // form. tempdb is skipped. extract shows 100 characters starting 40 before the hit, so
            // a hit at 250 starts at 210.
            return Lire(@"WITH modules AS (
    SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS objectname, o.type_desc, N' ' + UPPER(m.definition) AS def
    FROM sys.sql_modules m INNER JOIN sys.objects o ON o.object_id = m.object_id
    WHERE o.is_ms_shipped = 0
), noms AS (
    SELECT N'Database' AS kind, UPPER(name) COLLATE DATABASE_DEFAULT AS name FROM sys.databases WHERE name <> N'tempdb'
    UNION ALL
    SELECT N'Linked server', UPPER(name) COLLATE DATABASE_DEFAULT FROM sys.servers WHERE is_linked = 1
), trouves AS (
    SELECT md.schemaname, md.objectname, md.type_desc, n.kind, n.name AS found, md.def,
        CASE WHEN p.pos1 > 0 THEN p.pos1 ELSE p.pos2 END AS pos
    FROM modules md CROSS JOIN noms n
    CROSS APPLY (SELECT PATINDEX(N'%[^A-Z0-9_@#$]' + REPLACE(REPLACE(REPLACE(n.name, N'[', N'[[]'), N'_', N'[_]'), N'%', N'[%]') + N'.%', md.def) AS pos1,
        CHARINDEX(QUOTENAME(n.name) + N'.', md.def) AS pos2) p
    UNION ALL
    SELECT md.schemaname, md.objectname, md.type_desc, N'Remote query', k.name, md.def, CHARINDEX(k.name, md.def)
    FROM modules md CROSS JOIN (VALUES (N'OPENQUERY'), (N'OPENROWSET'), (N'OPENDATASOURCE')) AS k(name)
)
SELECT schemaname, objectname, type_desc, kind, found,
    SUBSTRING(def, CASE WHEN pos > 40 THEN pos - 40 ELSE 1 END, 100) AS extract
FROM trouves
WHERE pos > 0
ORDER BY schemaname, objectname, kind, found");
        }

        /// <summary>
        /// Index désactivés
        /// </summary>
        public DataTable k_Audit_DisabledIndex()
        {
            // Only rows with is_disabled = 1 are listed. is_primary_key and is_unique show whether
            // a key or uniqueness rule rests on the disabled index.
            return Lire(@"SELECT SCHEMA_NAME(o.schema_id) AS schemaname, o.name AS tablename, i.name AS indexname, i.type_desc, i.is_primary_key, i.is_unique
FROM sys.indexes i
INNER JOIN sys.objects o ON o.object_id = i.object_id
WHERE i.is_disabled = 1 AND o.is_ms_shipped = 0
ORDER BY schemaname, tablename, indexname");
        }
        #endregion
    }
}
