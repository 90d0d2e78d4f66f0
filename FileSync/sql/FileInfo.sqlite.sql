-- The FileInfo table for dbType ACCESS: the OLE DB stand-in opens the Jet Data Source as a SQLite file.
--   sqlite3 fileinfo.db < FileInfo.sqlite.sql
CREATE TABLE FileInfo (
    ID         INTEGER PRIMARY KEY AUTOINCREMENT,
    [Group]    VARCHAR(100) NOT NULL,
    Path       VARCHAR(350) NOT NULL,
    LastUpload DATETIME,
    Size       INTEGER,
    CheckIn    INTEGER NOT NULL DEFAULT 0
);
