-- 1.4.3.0 : réglages du dashboard propres à une instance (valeur vide = 0)
CREATE TABLE dbo.k_dashboard_config_instance (
    k_instance_id int NOT NULL CONSTRAINT FK_k_dashboard_config_instance_k_instances REFERENCES dbo.k_instances (id) ON DELETE CASCADE,
    id int NOT NULL,
    valeur nvarchar(256) NULL,
    CONSTRAINT PK_k_dashboard_config_instance PRIMARY KEY (k_instance_id, id)
);
