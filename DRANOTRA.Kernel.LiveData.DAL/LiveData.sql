-- LiveData schema for MariaDB (stands in for SQL Server). Safe to apply again.
-- Tables sit in database `dbo`, so LINQ to SQL's "dbo.Table" names map as they are.
CREATE DATABASE IF NOT EXISTS dbo CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS dbo.UserPhoto (
  SipUri varchar(256) NOT NULL PRIMARY KEY,
  Picture longblob NOT NULL,
  LargePicture longblob NULL
);

CREATE TABLE IF NOT EXISTS dbo.SignInInfo (
  Id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SipUri varchar(256) NOT NULL,
  DeviceId varchar(256) NOT NULL,
  DeviceType varchar(50) NOT NULL,
  Ticket varchar(256) NOT NULL,
  CallbackUri varchar(1024) NULL,
  DeviceVersion varchar(50) NULL
);

CREATE TABLE IF NOT EXISTS dbo.UserStat (
  Id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  WP7 int NOT NULL,
  IPhone int NOT NULL,
  Ipad int NOT NULL,
  Android int NOT NULL,
  TimeStamp datetime(6) NOT NULL
);

CREATE TABLE IF NOT EXISTS dbo.MessageStat (
  Id int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Timestamp datetime(6) NOT NULL,
  MessagesSent int NOT NULL,
  MessagesReceived int NOT NULL,
  NumberOfCallViaWork int NOT NULL
);

CREATE USER IF NOT EXISTS 'livedata'@'localhost' IDENTIFIED BY 'livedata';
CREATE USER IF NOT EXISTS 'livedata'@'127.0.0.1' IDENTIFIED BY 'livedata';
GRANT SELECT, INSERT, UPDATE, DELETE ON dbo.* TO 'livedata'@'localhost';
GRANT SELECT, INSERT, UPDATE, DELETE ON dbo.* TO 'livedata'@'127.0.0.1';
