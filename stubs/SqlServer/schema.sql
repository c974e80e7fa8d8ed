-- The part of ELREDOR's database that NorraDex writes, loaded by the SQL Server stand-in into a new database.
CREATE TABLE tb_ServerComponentInfo (
    CompType INT NOT NULL,
    CompID INT NOT NULL,
    CompVersion VARCHAR(19),
    UpdateDate DATETIME,
    CompVersionNum DECIMAL(18, 5)
);
-- The server's row: client packages are component 620.
INSERT INTO tb_ServerComponentInfo (CompType, CompID) VALUES (1, 620);
