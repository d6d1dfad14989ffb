/*
 * Builds the PICSWorkstation database at version 1.00. PICSDatabase.BuildInitialDatabase runs it
 * against master as sa; its columns are the ones PICSDatabase inserts and reads. A request is a
 * Request row pointing to one PatientData and one CardData row. The lookup rows' ids are the
 * values of EnumRequestStatus and EnumAuditLogType/Severity/Category.
 */
CREATE DATABASE PICSWorkstation
    ON PRIMARY (NAME = PICSWorkstation, FILENAME = 'C:\PICSDB\PICSWorkstation.mdf')
    LOG ON (NAME = PICSWorkstation_log, FILENAME = 'C:\PICSDB\PICSWorkstation_log.ldf');
GO

USE PICSWorkstation;
GO

CREATE TABLE Version (
    DatabaseVersion nvarchar(10) NOT NULL
);

CREATE TABLE EnumRequestStatus (
    StatusID int NOT NULL PRIMARY KEY,
    StatusName nvarchar(50) NOT NULL
);

CREATE TABLE PatientData (
    PatientDataID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Pat_LeafPath nvarchar(255) NULL,
    NameOfPatient nvarchar(255) NULL,
    FullName nvarchar(255) NULL,
    NamePrefix nvarchar(50) NULL,
    GivenName nvarchar(100) NULL,
    MiddleName nvarchar(100) NULL,
    FamilyName nvarchar(100) NULL,
    NameSuffix nvarchar(50) NULL,
    SSN nvarchar(20) NULL,
    DateOfBirth datetime NULL,
    Pat_ICN nvarchar(50) NULL,
    PicturePath nvarchar(255) NULL,
    City nvarchar(100) NULL,
    State nvarchar(50) NULL,
    Email nvarchar(100) NULL,
    Address1 nvarchar(255) NULL,
    Address2 nvarchar(255) NULL,
    Address3 nvarchar(255) NULL,
    Zip nvarchar(20) NULL,
    ServiceConnect nvarchar(50) NULL,
    ImageTrackingID nvarchar(100) NULL
);

CREATE TABLE CardData (
    CardDataID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Card_LeafPath nvarchar(255) NULL,
    NameOfCard nvarchar(255) NULL,
    Location nvarchar(100) NULL,
    LocationNumber nvarchar(50) NULL,
    Station nvarchar(100) NULL,
    IssuerVistA nvarchar(100) NULL,
    IssuerNT nvarchar(100) NULL,
    Card_Status nvarchar(50) NULL,
    Card_ICN nvarchar(50) NULL,
    StatusChangeDate datetime NULL,
    StatusChangeBy nvarchar(100) NULL,
    PrintReleaseStatus nvarchar(50) NULL,
    WorkstationRequestDate datetime NULL,
    VetDFN nvarchar(50) NULL,
    VISN nvarchar(50) NULL,
    POW nvarchar(50) NULL,
    PurpleHeart nvarchar(50) NULL,
    ClientVersion nvarchar(50) NULL,
    Version nvarchar(50) NULL,
    Type nvarchar(50) NULL,
    Manufacturer nvarchar(100) NULL,
    ExpirationDate datetime NULL,
    RequestFileDate datetime NULL,
    RequestFilename nvarchar(255) NULL,
    AckReceiptDate datetime NULL,
    AckFilename nvarchar(255) NULL,
    AcceptRejectCode nvarchar(50) NULL,
    CompletedDate datetime NULL,
    CompletedFilename nvarchar(255) NULL,
    TransmitAttempts int NULL
);

CREATE TABLE Request (
    RequestID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RequestStatus int NOT NULL REFERENCES EnumRequestStatus (StatusID),
    PatientDataID int NOT NULL REFERENCES PatientData (PatientDataID),
    CardDataID int NOT NULL REFERENCES CardData (CardDataID),
    RequestDate datetime NOT NULL,
    LastAttemptDate datetime NOT NULL,
    PatientDataError bigint NULL,
    CardDataError bigint NULL,
    AttemptCount int NOT NULL,
    LastAttemptByUserNT nvarchar(100) NULL
);

CREATE TABLE RequestCount (
    RequestDate datetime NOT NULL PRIMARY KEY,
    NumberOfRequests int NOT NULL
);

CREATE TABLE EnumAuditLogType (
    LogTypeID int NOT NULL PRIMARY KEY,
    LogTypeName nvarchar(50) NOT NULL
);

CREATE TABLE EnumAuditLogSeverity (
    SeverityID int NOT NULL PRIMARY KEY,
    SeverityName nvarchar(50) NOT NULL
);

CREATE TABLE EnumAuditLogCategory (
    CategoryID int NOT NULL PRIMARY KEY,
    CategoryName nvarchar(50) NOT NULL
);

CREATE TABLE AuditLog (
    AuditLogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Type int NOT NULL REFERENCES EnumAuditLogType (LogTypeID),
    Severity int NOT NULL REFERENCES EnumAuditLogSeverity (SeverityID),
    Category int NOT NULL REFERENCES EnumAuditLogCategory (CategoryID),
    CreateDate datetime NOT NULL DEFAULT (GETDATE()),
    Description nvarchar(1000) NULL,
    Details nvarchar(4000) NULL,
    UserNT nvarchar(100) NULL,
    UserVistA nvarchar(100) NULL
);
GO

INSERT INTO EnumRequestStatus (StatusID, StatusName) VALUES (1, 'Pending');
INSERT INTO EnumRequestStatus (StatusID, StatusName) VALUES (2, 'Submitted');
INSERT INTO EnumRequestStatus (StatusID, StatusName) VALUES (3, 'Deleted');

INSERT INTO EnumAuditLogType (LogTypeID, LogTypeName) VALUES (1, 'INFO');
INSERT INTO EnumAuditLogType (LogTypeID, LogTypeName) VALUES (2, 'WARNING');
INSERT INTO EnumAuditLogType (LogTypeID, LogTypeName) VALUES (3, 'ERROR');

INSERT INTO EnumAuditLogSeverity (SeverityID, SeverityName) VALUES (1, 'LOW');
INSERT INTO EnumAuditLogSeverity (SeverityID, SeverityName) VALUES (2, 'MEDIUM');
INSERT INTO EnumAuditLogSeverity (SeverityID, SeverityName) VALUES (3, 'HIGH');

INSERT INTO EnumAuditLogCategory (CategoryID, CategoryName) VALUES (1, 'APPLICATION');
INSERT INTO EnumAuditLogCategory (CategoryID, CategoryName) VALUES (2, 'DATABASE');
INSERT INTO EnumAuditLogCategory (CategoryID, CategoryName) VALUES (3, 'NCMD');
INSERT INTO EnumAuditLogCategory (CategoryID, CategoryName) VALUES (4, 'PIMS');
INSERT INTO EnumAuditLogCategory (CategoryID, CategoryName) VALUES (5, 'REQUEST');

INSERT INTO Version (DatabaseVersion) VALUES ('1.00');
GO
