-- 1.4.1.0 : marques "déjà lu" du dashboard ('statutErrorLog', 'statutJobError', 'statutSSRSError')
CREATE TABLE dbo.k_dashboard_dejalu (
    k_instance_id int NOT NULL CONSTRAINT FK_k_dashboard_dejalu_k_instances REFERENCES dbo.k_instances (id) ON DELETE CASCADE,
    cle varchar(50) NOT NULL,
    datelu datetime2 NOT NULL,
    CONSTRAINT PK_k_dashboard_dejalu PRIMARY KEY (k_instance_id, cle)
);
