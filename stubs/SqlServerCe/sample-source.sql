-- Sample source database for the migrator (004): the tables and rows that the migration reads, in the
-- SQLite file that stands in for a SQL Server Compact .sdf (see SqlCeConnection.cs). Make it with
--   sqlite3 <data-dir>/ManicTime.sdf < stubs/SqlServerCe/sample-source.sql
-- Keyed groups and folders carry the key hashes of ComputerUsageKeys and DocumentFolderKeys.
CREATE TABLE settings (id TEXT PRIMARY KEY, value TEXT);
INSERT INTO settings VALUES
 ('1', '{"databaseId":"5d9c2b1e-0d3a-4c55-9a51-3f1f2a0c7e11","instanceName":"Sample","isDefaultInstanceName":true,"UserName":"sample-user","IsPersonal":false,"DatabaseVersion":42}'),
 ('pinboard', '{"pinnedTags":[{"groups":["Project A","Design"],"isBillable":true,"notes":"Mockups","isApproved":false,"pinIndex":0},{"groups":["Project B"],"isBillable":false,"notes":null,"isApproved":true,"pinIndex":1}]}'),
 ('clock_control_setting', '{"ControllerName":"Stopwatch"}'),
 ('stopwatch_control_setting', '{"LastTags":["Project A","Meeting"],"LastNotes":"Weekly sync"}'),
 ('timer_list', '{"LastTimerDurationList":[{"Key":"Short","Value":"00:15:00"},{"Key":"Long","Value":"01:00:00"}]}'),
 ('pomodoro_control_setting', '{"LastWorkTags":["Project B"],"LastWorkNotes":"Focus","LastBreakTags":["Break"],"LastBreakNotes":"Coffee"}'),
 ('recent_searches', '{"RecentSearches":[{"SearchText":"invoice","TimelineId":2},{"SearchText":"report","TimelineId":1}]}'),
 ('quickbooks_export', '{"AppId":"qb-app","AppName":"Time export","CompanyFilePath":"C:\\Books\\Company.qbw","ServiceItemId":"80000001","ClassId":"4"}');

CREATE TABLE TIMELINEBASE (ID INT, COID TEXT, TIMEZONE TEXT, ATTRIBUTES TEXT, DATADICT TEXT);
INSERT INTO TIMELINEBASE VALUES (1, 'ComputerUsage_1', 'UTC', NULL, NULL), (2, 'Document_2', 'UTC', NULL, NULL);
CREATE TABLE TIMELINEVIEW (T INT, NAME TEXT, ISSELECTED INT);
INSERT INTO TIMELINEVIEW VALUES (1, 'Computer usage', 1), (2, 'Documents', 1);

CREATE TABLE ACTIVITYTAGS (ID INT, COID TEXT, ATTRIBUTES INT, DATA TEXT, TYPE INT, STATUS INT);
INSERT INTO ACTIVITYTAGS VALUES
 (10, 'ad6c5c4a', 255, 'Web sites', 1, 0),
 (11, '2b183663', 65280, 'Files', 1, 0),
 (12, 'reports', 0, 'Reports', 1, 0),
 (90, 'a', 0, 'Project A,Design' || char(9) || 'Mockups', 99, 0),
 (91, 'b', 0, 'Project B' || char(9) || 'Focus', 99, 0);

CREATE TABLE GROUPBASE (ID INT, KEY TEXT, ATTRIBUTES INT, CLASSCONFIG TEXT, PLUGIN TEXT, TABLENAME TEXT);
INSERT INTO GROUPBASE VALUES
 (1, '5e734c91', 65280, 'Active', NULL, NULL),
 (2, '5ee63bd1', 16776960, 'Away', NULL, NULL),
 (3, 'dbdb8ab7', 8421504, 'Session locked', NULL, NULL),
 (4, '64af4ce5', 0, 'Power off', NULL, NULL),
 (20, 'https://example.org/', 255, 'example.org', NULL, NULL),
 (21, '/home/me/report.odt', 65280, 'report.odt', NULL, NULL),
 (22, '/home/me/notes.txt', 16711680, 'notes.txt', NULL, NULL);
CREATE TABLE GROUPITEMS (T INT, T1 INT, GROUPID INT, GROUPSORDER INT);
-- The document timeline's folder tree: a keyed folder and a folder of two groups.
INSERT INTO GROUPITEMS VALUES (10, 2, 20, 0), (12, 2, 21, 0), (12, 2, 22, 1);
CREATE TABLE GROUPLISTBASE (ID INT, KEY TEXT, ATTRIBUTES INT, CLASSCONFIG TEXT);
INSERT INTO GROUPLISTBASE VALUES (30, '20,21', NULL, NULL), (31, '1,3', NULL, NULL);

CREATE TABLE ACTIVITY_TL1 (ID INT, NAME TEXT, GROUPID INT, GROUPLISTID INT, STARTLOCAL DATETIME, STARTUTC DATETIME, ENDLOCAL DATETIME, ENDUTC DATETIME, TEXTDATA TEXT);
INSERT INTO ACTIVITY_TL1 VALUES
 (1, NULL, 1, NULL, '2026-12-01 09:00:00', '2026-12-01 08:00:00', '2026-12-01 12:00:00', '2026-12-01 11:00:00', NULL),
 (2, NULL, 2, NULL, '2026-12-01 12:00:00', '2026-12-01 11:00:00', '2026-12-01 13:00:00', '2026-12-01 12:00:00', NULL),
 (3, NULL, 1, NULL, '2026-12-01 13:00:00', '2026-12-01 12:00:00', '2026-12-01 17:30:00', '2026-12-01 16:30:00', NULL),
 (4, 'Locked while active', NULL, 31, '2026-12-01 17:30:00', '2026-12-01 16:30:00', '2026-12-01 17:45:00', '2026-12-01 16:45:00', NULL);
CREATE TABLE ACTIVITY_TL2 (ID INT, NAME TEXT, GROUPID INT, GROUPLISTID INT, STARTLOCAL DATETIME, STARTUTC DATETIME, ENDLOCAL DATETIME, ENDUTC DATETIME, TEXTDATA TEXT);
INSERT INTO ACTIVITY_TL2 VALUES
 (1, 'example.org', 20, NULL, '2026-12-01 09:10:00', '2026-12-01 08:10:00', '2026-12-01 09:40:00', '2026-12-01 08:40:00', NULL),
 (2, 'report.odt', 21, NULL, '2026-12-01 10:00:00', '2026-12-01 09:00:00', '2026-12-01 11:15:00', '2026-12-01 10:15:00', '<Data><Pages>3</Pages></Data>'),
 (3, 'Reading', NULL, 30, '2026-12-01 11:15:00', '2026-12-01 10:15:00', '2026-12-01 11:45:00', '2026-12-01 10:45:00', NULL),
 (4, 'notes.txt', 22, NULL, '2026-12-01 14:00:00', '2026-12-01 13:00:00', '2026-12-01 14:20:00', '2026-12-01 13:20:00', NULL);

CREATE TABLE Servers (Id INT, IpAddress TEXT, Port INT, UserId INT);
INSERT INTO Servers VALUES (1, 'localhost', 8080, 1), (2, 'localhost', 8081, 2);
CREATE TABLE ServerDocuments (ServerId INT, FriendlyName TEXT, Username TEXT, InitVector TEXT, Password TEXT);
INSERT INTO ServerDocuments VALUES (1, 'Office', 'me', '', 'c2FtcGxl'), (2, 'Home', 'me.at.home', '', NULL);
-- The local server documents ([dbo].[Server]): each server's id and tag approval, under its friendly name.
CREATE TABLE [dbo.Server] (Uuid TEXT, Name TEXT, SecretKey TEXT, EncryptionKey TEXT, MachineIdentity TEXT, IdentityCreation DATETIME, ApproveServerTags INT);
INSERT INTO [dbo.Server] VALUES ('3f2b8c1e-5a4d-4e7f-9b6a-1c2d3e4f5a6b', 'Office', NULL, NULL, NULL, NULL, 3),
 ('9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d', 'Home', NULL, NULL, NULL, NULL, 0);
CREATE TABLE TimelineShares (ServerId INT, TimelineId INT, ServerUri TEXT, TimelineKey TEXT, Username TEXT);
INSERT INTO TimelineShares VALUES (1, 1, 'http://localhost:8080/', 'ComputerUsage_1', 'me'), (2, 2, 'http://localhost:8081/', 'Document_2', 'me.at.home');

CREATE TABLE TagSourceInstances (Id INT, ServerId INT, IsApproved INT, ServiceProviderId TEXT, DisplayOrder INT, Document TEXT);
INSERT INTO TagSourceInstances VALUES
 (1, 1, 1, 'Jira', 0, '{"Name":"Jira issues","StartingTags":["Jira"],"SerializedSettings":"{\"project\":\"ABC\"}"}'),
 (2, 0, 0, 'Csv', 1, '{"Name":"CSV tags","StartingTags":[],"SerializedSettings":null}');
CREATE TABLE TagSourceCaches (Id INT, TagSourceInstanceId INT, Timestamp TEXT, Document TEXT);
INSERT INTO TagSourceCaches VALUES
 (1, 1, '2026-12-01T08:00:00Z', '{"Tags":[{"Tags":["Jira","ABC-1"],"Notes":"Fix login"},{"Tags":["Jira","ABC-2"],"Notes":"Docs"}]}'),
 (2, 2, '2026-12-01T08:00:00Z', '{"Tags":[{"Tags":["Client X"],"Notes":null},{"Tags":["Client Y"],"Notes":"Support"}]}');

CREATE TABLE Sequences (Name TEXT, Value INT);
