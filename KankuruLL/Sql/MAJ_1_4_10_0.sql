-- 1.4.10.0 : arrêts prévus des instances (downtime), pendant lesquels le dashboard ne les signale pas
CREATE TABLE dbo.k_dashboard_downtime (
    id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_k_dashboard_downtime PRIMARY KEY,
    k_instance_id int NOT NULL CONSTRAINT FK_k_dashboard_downtime_k_instances REFERENCES dbo.k_instances (id) ON DELETE CASCADE,
    datedebut datetime2 NOT NULL,
    datefin datetime2 NOT NULL,
    createdby nvarchar(128) NOT NULL,
    datecreation datetime2 NOT NULL CONSTRAINT DF_k_dashboard_downtime_datecreation DEFAULT (SYSDATETIME())
);
