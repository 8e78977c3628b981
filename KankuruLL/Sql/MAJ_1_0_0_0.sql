-- 1.0.0.0 : bases SSRS (ReportServer) enregistrées pour chaque instance
CREATE TABLE dbo.k_ssrs_databases (
    k_instance_id int NOT NULL CONSTRAINT FK_k_ssrs_databases_k_instances REFERENCES dbo.k_instances (id) ON DELETE CASCADE,
    dbname nvarchar(128) NOT NULL,
    CONSTRAINT PK_k_ssrs_databases PRIMARY KEY (k_instance_id, dbname)
);
