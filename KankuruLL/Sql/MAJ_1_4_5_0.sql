-- 1.4.5.0 : messages du journal SQL à ignorer (instanceid 0 = toutes les instances)
CREATE TABLE dbo.k_discard_messages (
    id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_k_discard_messages PRIMARY KEY,
    instanceid int NOT NULL,
    discardmessage nvarchar(1024) NOT NULL
);
