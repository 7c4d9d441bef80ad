-- Rules store schema. Runs on every first open, so every statement must leave an existing store
-- as it is. [Rules].[ScheduledBackup] is added by RulesDB.Create.
CREATE TABLE IF NOT EXISTS [Directories] (
    [DirectoryID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [ParentDirectoryID] INTEGER NOT NULL DEFAULT (-1),
    [DirectoryName] TEXT NOT NULL,
    UNIQUE ([ParentDirectoryID], [DirectoryName])
);

CREATE TABLE IF NOT EXISTS [Users] (
    [UserID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT NOT NULL UNIQUE COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS [Rules] (
    [RuleID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [UserID] INTEGER NOT NULL,
    [SourceID] INTEGER NOT NULL,
    [SourcePathID] INTEGER NOT NULL,
    [SourceFile] TEXT NOT NULL ON CONFLICT REPLACE DEFAULT ('') COLLATE NOCASE,
    [DestinationID] INTEGER NOT NULL DEFAULT (-1),
    [TypeCategoryBackup] [bit] NOT NULL DEFAULT (0),
    [Include] [bit] NOT NULL DEFAULT (1),
    [IncludeSubDirectories] [bit] NOT NULL DEFAULT (1),
    [IgnoreBlacklist] [bit] NOT NULL DEFAULT (0),
    [IncludedCategories] INTEGER NOT NULL DEFAULT (0),
    [Enabled] [bit] NOT NULL DEFAULT (0),
    UNIQUE ([UserID], [SourcePathID], [SourceFile], [DestinationID], [TypeCategoryBackup])
);

CREATE TABLE IF NOT EXISTS [SessionConfigPath] (
    [SessionDirectoryID] INTEGER PRIMARY KEY,
    [ConfigPathDirectoryID] INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS [RetrieveContents] (
    [Directory_ID] INTEGER NOT NULL,
    [User_ID] INTEGER NOT NULL
);
