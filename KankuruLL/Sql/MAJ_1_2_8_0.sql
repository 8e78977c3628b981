-- 1.2.8.0 : photos de l'utilisation des index (Index Informations)
CREATE TABLE dbo.k_index_usage_history (
    servername nvarchar(128) NOT NULL,
    instancename nvarchar(128) NOT NULL,
    databasename nvarchar(128) NOT NULL,
    tablename nvarchar(256) NOT NULL,
    index_name nvarchar(128) NOT NULL,
    user_updates bigint NOT NULL,
    system_updates bigint NOT NULL,
    user_seeks bigint NOT NULL,
    user_scans bigint NOT NULL,
    user_lookups bigint NOT NULL,
    total_user_access bigint NOT NULL,
    statdate datetime2 NOT NULL CONSTRAINT DF_k_index_usage_history_statdate DEFAULT (SYSDATETIME())
);
CREATE CLUSTERED INDEX IX_k_index_usage_history ON dbo.k_index_usage_history (servername, instancename, databasename, tablename);
