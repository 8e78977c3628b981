-- 1.4.0.0 : réglages globaux du dashboard (id = valeur de K_Configuration.dashboardEnum)
CREATE TABLE dbo.k_dashboard_config (
    id int NOT NULL CONSTRAINT PK_k_dashboard_config PRIMARY KEY,
    valeur nvarchar(256) NOT NULL
);
