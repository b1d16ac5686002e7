-- The FEANOR database: tables and stored procedures used by Alveren.Feanor.Biz.
-- Run in the FEANOR database. Columns stand in the order that the library reads them by
-- position. A running project is stored with a Stop before 2000-01-01.

CREATE TABLE Chambers (
    PK int IDENTITY(1,1) PRIMARY KEY,
    MIDS int NOT NULL,
    Description nvarchar(255) NOT NULL,
    Interval int NOT NULL,
    Network nvarchar(255) NOT NULL,
    ServerType int NOT NULL,
    Active bit NOT NULL,
    RS485 bit NOT NULL,
    HumidityChamber bit NOT NULL
);
GO

CREATE TABLE Sensors (
    PK int IDENTITY(1,1) PRIMARY KEY,
    ID int NOT NULL,
    ChamberPK int NOT NULL,
    Description nvarchar(255) NOT NULL,
    Type int NOT NULL,
    Enabled bit NOT NULL,
    ApplyCalibration bit NOT NULL
);
GO

CREATE TABLE Calibrations (
    PK int IDENTITY(1,1) PRIMARY KEY,
    SensorPK int NOT NULL,
    Release datetime NOT NULL,
    Expiry datetime NOT NULL,
    Creation datetime NOT NULL,
    c0 real NOT NULL,
    c1 real NOT NULL,
    c2 real NOT NULL,
    c3 real NOT NULL,
    U real NOT NULL,
    X1 real NOT NULL,
    X2 real NOT NULL,
    X3 real NOT NULL,
    X4 real NOT NULL
);
GO

CREATE TABLE Projects (
    PK int IDENTITY(1,1) PRIMARY KEY,
    Chamber int NOT NULL,
    Start datetime NOT NULL,
    Stop datetime NOT NULL,
    Project int NOT NULL,
    ProjectDescription nvarchar(255) NOT NULL,
    SubProject int NOT NULL,
    SubProjectDescription nvarchar(255) NOT NULL,
    Step int NOT NULL,
    StepDescription nvarchar(255) NOT NULL,
    Customer nvarchar(255) NOT NULL
);
GO

CREATE TABLE Results (
    PK int IDENTITY(1,1) PRIMARY KEY,
    SensorPK int NOT NULL,
    Value real NOT NULL,
    Timestamp datetime NOT NULL,
    CalibrationPK int NOT NULL
);
GO

CREATE TABLE ResultsOudeHal (
    PK int IDENTITY(1,1) PRIMARY KEY,
    SensorPK int NOT NULL,
    Value real NOT NULL,
    Timestamp datetime NOT NULL,
    CalibrationPK int NOT NULL
);
GO

-- The readings of every sensor in the project's chamber (Projects.Chamber is the chamber's
-- MIDS) from Start to Stop; a running project's window has no end.
CREATE PROCEDURE Results_GetByProject @Project_PK int AS
SELECT r.PK, r.SensorPK, r.Value, r.Timestamp, r.CalibrationPK
FROM Results r
JOIN Sensors s ON s.PK = r.SensorPK
JOIN Chambers c ON c.PK = s.ChamberPK
JOIN Projects p ON p.Chamber = c.MIDS
WHERE p.PK = @Project_PK AND r.Timestamp >= p.Start
  AND (p.Stop < '2000-01-01' OR r.Timestamp <= p.Stop)
ORDER BY r.Timestamp
GO

-- One sensor's readings within the project's window.
CREATE PROCEDURE Results_GetByProjectWindow @ProjectPK int, @SensorPK int AS
SELECT r.PK, r.SensorPK, r.Value, r.Timestamp, r.CalibrationPK
FROM Results r
JOIN Projects p ON p.PK = @ProjectPK
WHERE r.SensorPK = @SensorPK AND r.Timestamp >= p.Start
  AND (p.Stop < '2000-01-01' OR r.Timestamp <= p.Stop)
ORDER BY r.Timestamp
GO

-- The same from the old hall's table.
CREATE PROCEDURE ResultsOudeHal_GetByProjectWindow @ProjectPK int, @SensorPK int AS
SELECT r.PK, r.SensorPK, r.Value, r.Timestamp, r.CalibrationPK
FROM ResultsOudeHal r
JOIN Projects p ON p.PK = @ProjectPK
WHERE r.SensorPK = @SensorPK AND r.Timestamp >= p.Start
  AND (p.Stop < '2000-01-01' OR r.Timestamp <= p.Stop)
ORDER BY r.Timestamp
GO

-- The newest reading of a sensor; with @LimitedSearch = 1 only those of the last day count.
CREATE PROCEDURE Results_GetLatestBySensorPK @PK int, @LimitedSearch bit AS
SELECT TOP 1 PK, SensorPK, Value, Timestamp, CalibrationPK
FROM Results
WHERE SensorPK = @PK
  AND (@LimitedSearch = 0 OR Timestamp > DATEADD(DAY, -1, GETDATE()))
ORDER BY Timestamp DESC
GO
