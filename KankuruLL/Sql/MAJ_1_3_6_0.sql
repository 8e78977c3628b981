-- 1.3.6.0 : événements de la timeline des instances
CREATE TABLE dbo.k_timeline (
    id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_k_timeline PRIMARY KEY,
    k_instance_id int NOT NULL CONSTRAINT FK_k_timeline_k_instances REFERENCES dbo.k_instances (id) ON DELETE CASCADE,
    eventtype int NOT NULL,
    datedebut datetime2 NOT NULL,
    datefin datetime2 NOT NULL,
    isduration bit NOT NULL,
    titre nvarchar(256) NOT NULL,
    description nvarchar(max) NOT NULL,
    createdby nvarchar(128) NOT NULL,
    datecreation datetime2 NOT NULL CONSTRAINT DF_k_timeline_datecreation DEFAULT (SYSDATETIME()),
    updatedby nvarchar(128) NOT NULL CONSTRAINT DF_k_timeline_updatedby DEFAULT (N''),
    datemaj datetime2 NULL
);
