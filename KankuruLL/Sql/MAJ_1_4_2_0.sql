-- 1.4.2.0 : historique du dashboard (type C = CPU, D = disques, F = fichiers, P = page life expectancy)
CREATE TABLE dbo.k_dashboard_historique (
    type char(1) NOT NULL,
    k_instance_id int NOT NULL CONSTRAINT FK_k_dashboard_historique_k_instances REFERENCES dbo.k_instances (id) ON DELETE CASCADE,
    horodatage datetime2 NOT NULL,
    libelle nvarchar(256) NOT NULL,
    valeur bigint NOT NULL
);
CREATE CLUSTERED INDEX IX_k_dashboard_historique ON dbo.k_dashboard_historique (type, horodatage);
