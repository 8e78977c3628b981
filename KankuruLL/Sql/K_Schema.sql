-- Schéma de base du repository Kankuru (version 0.7.3.0).
-- Les étapes MAJ_x_y_z_w.sql ajoutent le reste; le groupe 0 (groupe par défaut) n'est pas stocké.
CREATE TABLE dbo.k_version (
    version varchar(20) NOT NULL
);
CREATE TABLE dbo.k_groupes (
    id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_k_groupes PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    couleur varchar(20) NOT NULL
);
CREATE TABLE dbo.k_serveurs (
    id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_k_serveurs PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    description nvarchar(512) NOT NULL CONSTRAINT DF_k_serveurs_description DEFAULT (N''),
    ipname nvarchar(256) NOT NULL,
    groupe int NOT NULL CONSTRAINT DF_k_serveurs_groupe DEFAULT (0)
);
-- authmode : 1 = Windows, 2 = login SQL
CREATE TABLE dbo.k_instances (
    id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_k_instances PRIMARY KEY,
    name nvarchar(128) NOT NULL,
    description nvarchar(512) NOT NULL CONSTRAINT DF_k_instances_description DEFAULT (N''),
    ipport varchar(10) NOT NULL CONSTRAINT DF_k_instances_ipport DEFAULT (''),
    k_serveur_id int NOT NULL CONSTRAINT FK_k_instances_k_serveurs REFERENCES dbo.k_serveurs (id) ON DELETE CASCADE,
    authmode int NOT NULL,
    authuser nvarchar(128) NOT NULL CONSTRAINT DF_k_instances_authuser DEFAULT (N''),
    authpsw nvarchar(128) NOT NULL CONSTRAINT DF_k_instances_authpsw DEFAULT (N'')
);
INSERT INTO dbo.k_version (version) VALUES ('0.7.3.0');
