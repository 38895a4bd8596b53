-- The tables CacheService writes to (SQL Server).
CREATE TABLE tbl_Cache_Queue
(
    ID INT IDENTITY(1,1) PRIMARY KEY,
    StoreId INT NOT NULL,
    CacheTypeId INT NOT NULL,
    CreationDate DATETIME NOT NULL
);
-- One row per store and cache type: CacheService swallows the duplicate-key error (2601).
CREATE UNIQUE INDEX IX_tbl_Cache_Queue_StoreId_CacheTypeId ON tbl_Cache_Queue (StoreId, CacheTypeId);

CREATE TABLE tbl_Cache_Update_Request
(
    ID INT IDENTITY(1,1) PRIMARY KEY,
    StoreId INT NOT NULL,
    UpdatedObject INT NOT NULL,
    RequestDateUTC DATETIME NOT NULL
);
