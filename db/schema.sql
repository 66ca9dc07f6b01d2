-- The database that Updatephoto reads and writes, for EShop and for GB alike.
-- T-SQL for SQL Server (sqlcmd -i db/schema.sql); the SQL Server stand-in in stubs/ runs the same file.

-- Images: type 999 is the shop image, type 1 the GB copy.
CREATE TABLE mfimge (
    imiden uniqueidentifier NOT NULL,
    imtype int NOT NULL,
    imname varchar(50) NOT NULL,
    impath varchar(255) NOT NULL,
    imextd varchar(5) NOT NULL,
    imdata image NULL,
    PRIMARY KEY (imiden, imtype)
)
GO

-- Style, colour and view of each image.
CREATE TABLE mfstyi (
    sistyl varchar(11) NOT NULL,
    sicolr varchar(2) NOT NULL,
    siview varchar(50) NOT NULL,
    simage uniqueidentifier NOT NULL,
    PRIMARY KEY (sistyl, sicolr, siview)
)
GO

-- Before/after packages, whose photos lie in the folder "pak" + phtxnt.
CREATE TABLE BeforeAfterPackage (
    phtxnt varchar(20) NOT NULL PRIMARY KEY,
    phtpps varchar(50) NULL,
    tpathr uniqueidentifier NOT NULL,
    tpcdat datetime NOT NULL,
    tptype uniqueidentifier NOT NULL,
    tptopi nvarchar(100) NULL
)
GO

-- Before/after photos saved, named as SaveBeforeAfterImage looks them up.
CREATE TABLE BeforeAfterPicture (
    pptxnt varchar(20) NOT NULL,
    ppname varchar(50) NOT NULL,
    ppseqn int NOT NULL,
    ppauth uniqueidentifier NOT NULL,
    ppcrdt smalldatetime NOT NULL,
    pptype uniqueidentifier NOT NULL,
    pptitl nvarchar(100) NULL
)
GO

CREATE TABLE PhotoLog (
    lgmesg varchar(4000) NULL,
    lgkind nvarchar(50) NULL,
    lgtime datetime NOT NULL
)
GO

CREATE PROCEDURE aspx_SaveTalmetraImage @pnId uniqueidentifier, @pcType int, @pcName varchar(50), @pcPath varchar(255), @pcExtd varchar(5), @pcPhotoData image
AS
DELETE FROM mfimge WHERE imiden = @pnId AND imtype = @pcType;
INSERT INTO mfimge (imiden, imtype, imname, impath, imextd, imdata) VALUES (@pnId, @pcType, @pcName, @pcPath, @pcExtd, @pcPhotoData);
GO

CREATE PROCEDURE aspx_saveMfstyi @pcstyl varchar(11), @pccolr varchar(2), @pcView varchar(50), @imgeId uniqueidentifier
AS
DELETE FROM mfstyi WHERE sistyl = @pcstyl AND sicolr = @pccolr AND siview = @pcView;
INSERT INTO mfstyi (sistyl, sicolr, siview, simage) VALUES (@pcstyl, @pccolr, @pcView, @imgeId);
GO

CREATE PROCEDURE aspx_LoadBeforeAfterPhoto
AS
SELECT phtxnt, phtpps, tpathr, tpcdat, tptype, tptopi FROM BeforeAfterPackage;
SELECT pptxnt, ppname, ppseqn FROM BeforeAfterPicture;
GO

-- The name is "pak1?" and the last five characters of the package folder "pak" + id.
CREATE PROCEDURE aspx_SaveBeforeAfterPhoto @pcpack varchar(20), @pnseqn int, @pcauth uniqueidentifier, @pdcrdt smalldatetime, @pctype uniqueidentifier, @pctitl nvarchar(100)
AS
INSERT INTO BeforeAfterPicture (pptxnt, ppname, ppseqn, ppauth, ppcrdt, pptype, pptitl)
VALUES (@pcpack, CONCAT('pak1?', SUBSTRING(CONCAT('pak', @pcpack), LEN(@pcpack) - 1, 5)), @pnseqn, @pcauth, @pdcrdt, @pctype, @pctitl);
GO

CREATE PROCEDURE photoSaveLog @message varchar(4000), @kind nvarchar(50)
AS
INSERT INTO PhotoLog (lgmesg, lgkind, lgtime) VALUES (@message, @kind, CURRENT_TIMESTAMP);
GO
