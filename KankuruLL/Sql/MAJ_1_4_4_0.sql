-- 1.4.4.0 : traces enregistrées du dashboard d'instance (une liste XML de TempsEntier par compteur)
CREATE TABLE dbo.k_instance_dashboard (
    id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_k_instance_dashboard PRIMARY KEY,
    k_instance_id int NOT NULL CONSTRAINT FK_k_instance_dashboard_k_instances REFERENCES dbo.k_instances (id) ON DELETE CASCADE,
    dateSauvegarde datetime2 NOT NULL,
    buffercachehitratio nvarchar(max) NOT NULL,
    plelazy nvarchar(max) NOT NULL,
    batchrequests nvarchar(max) NOT NULL,
    compilations nvarchar(max) NOT NULL,
    recompilations nvarchar(max) NOT NULL,
    userconnections nvarchar(max) NOT NULL,
    lockwaits nvarchar(max) NOT NULL,
    pagesplits nvarchar(max) NOT NULL,
    processesblocked nvarchar(max) NOT NULL,
    checkpointpages nvarchar(max) NOT NULL,
    transactions nvarchar(max) NOT NULL,
    lazywrites nvarchar(max) NOT NULL,
    iostallread nvarchar(max) NOT NULL,
    iostallwrite nvarchar(max) NOT NULL
);
