-- The repository schema. GlobalCache.Upgrade runs this script: it creates what is missing and
-- adds the built-in rows, so it can run again on an existing repository.
CREATE EXTENSION IF NOT EXISTS citext;

CREATE TABLE IF NOT EXISTS SchemaInfo (Version integer NOT NULL);

CREATE TABLE IF NOT EXISTS Languages (
    LangId integer PRIMARY KEY, Code citext NOT NULL, LocaleId integer NOT NULL, LangName citext NOT NULL);

CREATE TABLE IF NOT EXISTS Companies (
    CompanyId integer PRIMARY KEY, CompanyName citext NOT NULL DEFAULT '', Description citext NOT NULL DEFAULT '',
    ConcurrentUserLimit integer NOT NULL DEFAULT 0, AdminEmail citext NOT NULL DEFAULT '', Threshold integer NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS Profiles (
    UserId integer PRIMARY KEY, UserName citext NOT NULL UNIQUE, EMailAddr citext NOT NULL DEFAULT '',
    PerferedLanguage integer NOT NULL DEFAULT 0, RowsPerPage integer NOT NULL DEFAULT 15,
    SeperationType integer NOT NULL DEFAULT 0, RefreshRate integer NOT NULL DEFAULT -1,
    DefaultHomePage integer NOT NULL DEFAULT 0, SendMessage varchar(1) NOT NULL DEFAULT 'N',
    CurrentFormat integer NOT NULL DEFAULT 0, CompanyId integer NOT NULL DEFAULT 0,
    DefaultReportId integer NOT NULL DEFAULT -1, SwitchTopBanner varchar(1) NOT NULL DEFAULT 'N',
    Description citext NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS Roles (
    RoleId integer PRIMARY KEY, RoleName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    PreferedLanguage integer NOT NULL DEFAULT 0, CompanyId integer NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS RoleMembers (
    RoleId integer NOT NULL, MemberId integer NOT NULL, MemberType integer NOT NULL,
    PRIMARY KEY (RoleId, MemberId, MemberType));

CREATE TABLE IF NOT EXISTS Folders (
    FolderId integer PRIMARY KEY, FolderName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    ParentFolderId integer NOT NULL, CreateDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    LastModifiedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, OwnerId integer NOT NULL,
    ModifiedId integer NOT NULL DEFAULT 0, CompanyId integer NOT NULL DEFAULT 0,
    Inherited varchar(1) NOT NULL DEFAULT 'Y');

CREATE TABLE IF NOT EXISTS Reports (
    ReportId integer PRIMARY KEY, ReportName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    FolderId integer NOT NULL, CreateDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    LastModifiedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, OwnerId integer NOT NULL,
    ModifiedId integer NOT NULL DEFAULT 0, CompanyId integer NOT NULL DEFAULT 0,
    Inherited varchar(1) NOT NULL DEFAULT 'Y', MobileAccessible varchar(1) NOT NULL DEFAULT 'N', Definition bytea);

CREATE TABLE IF NOT EXISTS DataSources (
    DataSrcId integer PRIMARY KEY, DataSrcName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    SourceType integer NOT NULL DEFAULT 0, ServerName citext NOT NULL DEFAULT '', InitialCatalog citext NOT NULL DEFAULT '',
    CertType integer NOT NULL DEFAULT 0, UserId citext NOT NULL DEFAULT '', Password text NOT NULL DEFAULT '',
    FolderId integer NOT NULL, Inherited varchar(1) NOT NULL DEFAULT 'Y',
    CreateDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, OwnerId integer NOT NULL,
    LastModifiedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, ModifiedId integer NOT NULL DEFAULT 0,
    CompanyId integer NOT NULL DEFAULT 0, RefreshToken text NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS Shortcuts (
    ShortcutId integer PRIMARY KEY, ShortcutName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    FolderId integer NOT NULL, ReportId integer NOT NULL, CreateDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    LastModifiedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, OwnerId integer NOT NULL,
    ModifiedId integer NOT NULL DEFAULT 0, Inherited varchar(1) NOT NULL DEFAULT 'Y');

CREATE TABLE IF NOT EXISTS FolderShortcuts (
    FolderShortcutId integer PRIMARY KEY, FolderShortcutName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    ParentFolderId integer NOT NULL, FolderId integer NOT NULL, CreateDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    LastModifiedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, OwnerId integer NOT NULL,
    ModifiedId integer NOT NULL DEFAULT 0, Inherited varchar(1) NOT NULL DEFAULT 'Y');

CREATE TABLE IF NOT EXISTS ObjectPolicies (
    ObjectId integer NOT NULL, ObjectType citext NOT NULL, MemberId integer NOT NULL, MemberType integer NOT NULL,
    Permission integer NOT NULL, PRIMARY KEY (ObjectId, ObjectType, MemberId, MemberType));

CREATE TABLE IF NOT EXISTS Logs (
    LogId integer PRIMARY KEY, ObjectId integer NOT NULL, ObjectName citext NOT NULL DEFAULT '',
    ObjectType citext NOT NULL DEFAULT '', Action integer NOT NULL, UserId integer NOT NULL,
    UserName citext NOT NULL DEFAULT '', UserHost citext NOT NULL DEFAULT '', LogTime timestamp NOT NULL DEFAULT LOCALTIMESTAMP);

CREATE TABLE IF NOT EXISTS StepList (StepId integer PRIMARY KEY, Description citext NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS log_servers (
    Id varchar(64) NOT NULL, modifieddate timestamp NOT NULL, DotNetMemory bigint NOT NULL,
    UserCount integer NOT NULL, ReportCount integer NOT NULL);

CREATE TABLE IF NOT EXISTS log_users (
    Id uuid NOT NULL, modifieddate timestamp NOT NULL, ProfileId integer NOT NULL, ProfileName citext,
    Ip citext, ServerId varchar(64) NOT NULL, Logon timestamp, StayTime integer, Device citext,
    Browser citext, CompanyId integer, Company citext, ReportCount integer);

CREATE TABLE IF NOT EXISTS log_reports (
    Id uuid NOT NULL, modifieddate timestamp NOT NULL, UserId uuid NOT NULL, ServerId varchar(64) NOT NULL,
    ReportId integer, ReportName citext, ComponentCount integer, OpenReport timestamp, StayTime integer,
    OpenTime integer, ExportReport timestamp NULL, ExportTime integer, ExportSize integer);

CREATE TABLE IF NOT EXISTS log_components (
    ReportId uuid NOT NULL, modifieddate timestamp NOT NULL, ServerId varchar(64) NOT NULL, Name citext,
    RenderTime integer, QueryTime integer, CellCount integer, Type citext);

CREATE TABLE IF NOT EXISTS Licenses (
    ServerName citext NOT NULL, Port citext NOT NULL DEFAULT '', VirtualDir citext NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS Subscriptions (
    SubscriptionId integer PRIMARY KEY, Description citext NOT NULL DEFAULT '', SubscriptionType integer NOT NULL DEFAULT 0,
    Enabled varchar(1) NOT NULL DEFAULT 'Y', ReportId integer NOT NULL, LastRun timestamp NOT NULL DEFAULT '1900-01-01',
    LastStatus citext NOT NULL DEFAULT '', CreateDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    LastModifiedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, OwnerId integer NOT NULL,
    ModifiedId integer NOT NULL DEFAULT 0, Definition text NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS Credentials (UserId integer PRIMARY KEY, Definition text NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS UserFavorites (OwnerId integer NOT NULL, ReportId integer NOT NULL, PRIMARY KEY (OwnerId, ReportId));

CREATE TABLE IF NOT EXISTS AnalyticalPatterns (
    PatternId integer PRIMARY KEY, PatternName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    DataSourceId integer NOT NULL DEFAULT 0, DatabaseName citext NOT NULL DEFAULT '', CubeName citext NOT NULL DEFAULT '',
    OwnerId integer NOT NULL, CompanyId integer NOT NULL DEFAULT 0, Individual varchar(1) NOT NULL DEFAULT 'N',
    IsMeasure varchar(1) NOT NULL DEFAULT 'N', IsPublic varchar(1) NOT NULL DEFAULT 'N', FolderId integer NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS DisplayFolders (
    FolderId integer PRIMARY KEY, FolderName citext NOT NULL, ParentId integer NOT NULL DEFAULT 0,
    OwnerId integer NOT NULL, CompanyId integer NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS Bookmarks (
    BookmarkId integer NOT NULL, BookmarkName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    ReportId integer NOT NULL, OwnerId integer NOT NULL, IsPublic varchar(1) NOT NULL DEFAULT 'N',
    LastExecute timestamp NOT NULL DEFAULT LOCALTIMESTAMP, Definition bytea, PRIMARY KEY (BookmarkId, ReportId));

CREATE TABLE IF NOT EXISTS DataPackages (
    PackageId integer PRIMARY KEY, PackageName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    PackageType integer NOT NULL DEFAULT 0, StorageType integer NOT NULL DEFAULT 0, RealtimeMode integer NOT NULL DEFAULT 0,
    LastProcessedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, CreateDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    LastModifiedDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP, OwnerId integer NOT NULL, ModifiedId integer NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS UserObjects (
    ObjectId integer PRIMARY KEY, ObjectName citext NOT NULL, Description citext NOT NULL DEFAULT '',
    DataSourceId integer NOT NULL DEFAULT 0, DatabaseName citext NOT NULL DEFAULT '', CubeName citext NOT NULL DEFAULT '',
    ObjectType integer NOT NULL DEFAULT 0, Definition text NOT NULL DEFAULT '', OwnerId integer NOT NULL);

ALTER TABLE Reports ADD COLUMN IF NOT EXISTS LastAccessDate timestamp NOT NULL DEFAULT LOCALTIMESTAMP;

CREATE TABLE IF NOT EXISTS ReportCDSInfos (
    ReportId integer NOT NULL, BookmarkId integer NOT NULL, DataSourceId integer NOT NULL,
    DatabaseName citext NOT NULL DEFAULT '', CubeName citext NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS SecurityMembers (
    MemberId integer NOT NULL, MemberType integer NOT NULL, MemberName citext NOT NULL DEFAULT '', PRIMARY KEY (MemberId, MemberType));

ALTER TABLE AnalyticalPatterns ADD COLUMN IF NOT EXISTS Definition bytea;
CREATE TABLE IF NOT EXISTS FavoritePatterns (UserId integer NOT NULL, PatternId integer NOT NULL, PRIMARY KEY (UserId, PatternId));
CREATE TABLE IF NOT EXISTS ExportLogs (
    LogDate timestamp NOT NULL, Duration double precision NOT NULL, ReportId integer NOT NULL,
    ReportName citext NOT NULL DEFAULT '', OwnerId integer NOT NULL, OwnerName citext NOT NULL DEFAULT '',
    Type citext NOT NULL DEFAULT '', Server citext NOT NULL DEFAULT '', Message citext NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS JobLogs (
    SubscriptionId integer NOT NULL, Description citext NOT NULL DEFAULT '', ReportId integer NOT NULL,
    OwnerId integer NOT NULL, ReportName citext NOT NULL DEFAULT '', OwnerName citext NOT NULL DEFAULT '',
    LogDate timestamp NOT NULL, Duration double precision NOT NULL, Message citext NOT NULL DEFAULT '');
ALTER TABLE DataPackages ADD COLUMN IF NOT EXISTS Version integer NOT NULL DEFAULT 0;
ALTER TABLE DataPackages ADD COLUMN IF NOT EXISTS PrimaryAdapter integer;
ALTER TABLE DataPackages ADD COLUMN IF NOT EXISTS PackageDef bytea;

CREATE TABLE IF NOT EXISTS ProcessLog (
    PackageId integer NOT NULL, Date timestamp NOT NULL DEFAULT LOCALTIMESTAMP, Message citext NOT NULL DEFAULT '',
    Duration double precision NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS ChartTemplateFolders (
    FolderId integer PRIMARY KEY, FolderName citext NOT NULL, ParentId integer NOT NULL DEFAULT -1,
    OwnerId integer NOT NULL, CompanyId integer NOT NULL DEFAULT 0);
ALTER TABLE Profiles ADD COLUMN IF NOT EXISTS ChartDefaultFont citext NOT NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS ReportFontSize integer NOT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS MobileSwitchSheet integer NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ExportOptions text NOT NULL DEFAULT '', ADD COLUMN IF NOT EXISTS AutoSaveRepeat integer NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CsvDelimeter varchar(4) NOT NULL DEFAULT ',', ADD COLUMN IF NOT EXISTS CsvQualifier varchar(4) NOT NULL DEFAULT '"',
    ADD COLUMN IF NOT EXISTS CsvColumnHeader varchar(1) NOT NULL DEFAULT 'Y', ADD COLUMN IF NOT EXISTS CsvColumnHierarchy varchar(1) NOT NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS CsvRowHierarchy varchar(1) NOT NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS CsvCellHierarchy varchar(1) NOT NULL DEFAULT 'N';

CREATE TABLE IF NOT EXISTS ReportHistory (
    ReportId integer NOT NULL, UserId integer NOT NULL, AccessDate timestamp NOT NULL DEFAULT now());

-- Built-in rows.
INSERT INTO Languages VALUES (0, 'en-US', 1033, 'English'), (1, 'zh-TW', 1028, 'Chinese (Traditional)'),
    (2, 'zh-CN', 2052, 'Chinese (Simplified)'), (3, 'ja-JP', 1041, 'Japanese'), (4, 'fr-FR', 1036, 'French'),
    (5, 'de-DE', 1031, 'German') ON CONFLICT DO NOTHING;
INSERT INTO Companies (CompanyId, CompanyName) VALUES (0, 'Master') ON CONFLICT DO NOTHING;
INSERT INTO Roles (RoleId, RoleName) VALUES (1, 'IT Users'), (2, 'Power Users'), (3, 'End Users'),
    (4, 'Mobile Users'), (5, 'Master Company Managers') ON CONFLICT DO NOTHING;
INSERT INTO Profiles (UserId, UserName) VALUES (1, 'administrator') ON CONFLICT DO NOTHING;
INSERT INTO RoleMembers VALUES (1, 1, 0), (2, 1, 0) ON CONFLICT DO NOTHING;
INSERT INTO Folders (FolderId, FolderName, ParentFolderId, OwnerId, Inherited) VALUES (1, 'Root', -1, 1, 'N'),
    (2, 'Public Folders', 1, 1, 'N'), (3, 'My Reports', 1, 1, 'N'), (4, 'Recycle Bin', 1, 1, 'N'),
    (5, 'Data Sources', 1, 1, 'N') ON CONFLICT DO NOTHING;

DELETE FROM SchemaInfo;
INSERT INTO SchemaInfo VALUES (5);
