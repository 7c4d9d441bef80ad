-- Per-source manifest schema. Runs on every open, so every statement must leave an existing
-- manifest as it is. [FileDestinations].[Modified] and [Journal].[rescan] are added by
-- BackupManifest.Create.
CREATE TABLE IF NOT EXISTS [Directories] (
    [DirectoryID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [ParentDirectoryID] INTEGER NOT NULL DEFAULT (-1),
    [DirectoryName] TEXT NOT NULL,
    UNIQUE ([ParentDirectoryID], [DirectoryName])
);

CREATE TABLE IF NOT EXISTS [Files] (
    [FileID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [DirectoryID] INTEGER NOT NULL REFERENCES [Directories] ([DirectoryID]) ON DELETE CASCADE,
    [FileName] TEXT NOT NULL,
    UNIQUE ([DirectoryID], [FileName])
);

CREATE TABLE IF NOT EXISTS [Users] (
    [UserID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [UserName] TEXT NOT NULL UNIQUE
);

-- Per destination: the files copied there, the files that failed and the files waiting for a
-- snapshot copy. DirectoryID is the destination's row in [Directories].
CREATE TABLE IF NOT EXISTS [FileDestinations] (
    [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE,
    [DirectoryID] INTEGER NOT NULL,
    [Bytes] INTEGER NOT NULL DEFAULT (0),
    [Copied] DATETIME NOT NULL DEFAULT (CURRENT_TIMESTAMP),
    PRIMARY KEY ([FileID], [DirectoryID])
);

CREATE TABLE IF NOT EXISTS [ErrorFiles] (
    [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE,
    [DirectoryID] INTEGER NOT NULL,
    [Bytes] INTEGER NOT NULL DEFAULT (0),
    [HRESULT] INTEGER NOT NULL DEFAULT (0),
    [Failed] DATETIME NOT NULL DEFAULT (CURRENT_TIMESTAMP),
    PRIMARY KEY ([FileID], [DirectoryID])
);

CREATE TABLE IF NOT EXISTS [ShadowCopyFiles] (
    [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE,
    [DirectoryID] INTEGER NOT NULL,
    [InitialBackup] [bit] NOT NULL DEFAULT (0),
    PRIMARY KEY ([FileID], [DirectoryID])
);

-- Change-journal position per folder and destination.
CREATE TABLE IF NOT EXISTS [JournalDirectories] (
    [DirectoryID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [ParentDirectoryID] INTEGER NOT NULL DEFAULT (-1),
    [DirectoryName] TEXT NOT NULL,
    UNIQUE ([ParentDirectoryID], [DirectoryName])
);

CREATE TABLE IF NOT EXISTS [Journal] (
    [DirectoryID] INTEGER NOT NULL,
    [DestinationID] INTEGER NOT NULL,
    [Categories] INTEGER NOT NULL DEFAULT (0),
    [JournalID] TEXT NOT NULL DEFAULT (''),
    [NextUSN] TEXT NOT NULL DEFAULT (''),
    PRIMARY KEY ([DirectoryID], [DestinationID])
);

-- Category tallies.
CREATE TABLE IF NOT EXISTS [UserCategoryTally] (
    [UserID] INTEGER PRIMARY KEY,
    [DocumentFiles] INTEGER NOT NULL DEFAULT (0),
    [DocumentBytes] INTEGER NOT NULL DEFAULT (0),
    [MailFiles] INTEGER NOT NULL DEFAULT (0),
    [MailBytes] INTEGER NOT NULL DEFAULT (0),
    [MovieFiles] INTEGER NOT NULL DEFAULT (0),
    [MovieBytes] INTEGER NOT NULL DEFAULT (0),
    [MusicFiles] INTEGER NOT NULL DEFAULT (0),
    [MusicBytes] INTEGER NOT NULL DEFAULT (0),
    [OtherFiles] INTEGER NOT NULL DEFAULT (0),
    [OtherBytes] INTEGER NOT NULL DEFAULT (0),
    [PictureFiles] INTEGER NOT NULL DEFAULT (0),
    [PictureBytes] INTEGER NOT NULL DEFAULT (0)
);

CREATE TABLE IF NOT EXISTS [DestinationTally] (
    [DirectoryID] INTEGER PRIMARY KEY,
    [Categories] INTEGER NOT NULL DEFAULT (0)
);

-- Per-file statistics, one table per category, keyed by user, file and source or destination.
CREATE TABLE IF NOT EXISTS [FileFolder] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));
CREATE TABLE IF NOT EXISTS [FileFolderTally] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));
CREATE TABLE IF NOT EXISTS [Document] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));
CREATE TABLE IF NOT EXISTS [Mail] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));
CREATE TABLE IF NOT EXISTS [Movie] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));
CREATE TABLE IF NOT EXISTS [Music] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));
CREATE TABLE IF NOT EXISTS [Other] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));
CREATE TABLE IF NOT EXISTS [Picture] ([UserID] INTEGER NOT NULL, [FileID] INTEGER NOT NULL REFERENCES [Files] ([FileID]) ON DELETE CASCADE, [DirectoryID] INTEGER NOT NULL, [Bytes] INTEGER NOT NULL DEFAULT (0), PRIMARY KEY ([UserID], [FileID], [DirectoryID]));

-- Totals read by GetStatistics and GetBackupCounts: [Count] and [Bytes] per location.
CREATE VIEW IF NOT EXISTS [FileFolderTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [FileFolder] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [FileFolderTallyTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [FileFolderTally] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [DocumentTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [Document] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [MailTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [Mail] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [MovieTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [Movie] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [MusicTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [Music] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [OtherTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [Other] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [PictureTotals] AS SELECT [DirectoryID], [UserID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [Picture] GROUP BY [DirectoryID], [UserID];
CREATE VIEW IF NOT EXISTS [ErrorTotals] AS SELECT [DirectoryID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [ErrorFiles] GROUP BY [DirectoryID];
CREATE VIEW IF NOT EXISTS [BackupTotals] AS SELECT [DirectoryID], COUNT(*) AS [Count], SUM([Bytes]) AS [Bytes] FROM [FileDestinations] GROUP BY [DirectoryID];
