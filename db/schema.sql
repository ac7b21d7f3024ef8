-- The back end's database: every table, view and function that the commands' SQL names, in
-- PostgreSQL's dialect (stubs/dialect.sql is loaded first). The typed getters throw on a null, so
-- every column is NOT NULL with a default: flag is a bit, tiny a tinyint (0 to 255, read with
-- GetByte). Text compares without regard to case, as in SQL Server's default collation.
CREATE COLLATION nocase (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
CREATE DOMAIN flag AS boolean NOT NULL DEFAULT false;
CREATE DOMAIN num AS int NOT NULL DEFAULT 0;
CREATE DOMAIN tiny AS smallint NOT NULL DEFAULT 0 CHECK (VALUE BETWEEN 0 AND 255);
CREATE DOMAIN str AS text COLLATE nocase NOT NULL DEFAULT '';

CREATE TABLE MailMaxSettings (
	-- UserConnection.EncryptPassword of the initial admin password, admin
	Password str DEFAULT 'ISMvKXpXpadDiUoOSoAfww',
	Serial str, RegName str, VirusUpdateStatus str,
	ClusterName str, DNSOverride flag, Imap4Port num DEFAULT 143, SmtpPort num DEFAULT 25,
	Pop3Port num DEFAULT 110, RequireLocalEmailOnly flag, SMTPAuth tiny, PopBeforeSend flag,
	RemoteAdminFlag flag, HouseKeepingType tiny, HouseKeepingThresh num, TimeToLive num,
	EnableOpenRelayCheck flag, MaxQueSessions num, MaxRetrySessions num, QueMaxTimeout num,
	MinutesToRetry num, NumberOfRetries num, HoursToRetry num, LongRetries num, MaxHops num,
	QueDirectory str DEFAULT 'Queue', DataMaxTimeout num, MailMaxTimeout num, IMAPMaxTimeout num,
	PopMaxTimeout num, QuemaxDNSTimeout num, MailMaxDNSTimeout num, BounceToPostmaster flag,
	SmartHosting tiny, SmartHostAddress str, VRFYPermitted flag, PopMaxLogFlags num,
	PopMaxLogRate tiny, SMTPMaxLogFlags num, SMTPMaxLogRate tiny, IMAPMaxLogFlags num,
	IMAPMaxLogRate tiny, QueueMaxLogFlags num, QueueMaxLogRate tiny, SessionMessageLimit num,
	SessionByteLimit num, OverlimitNotice tiny, Overlimit num, BlankPasswordSetting tiny,
	ClearTextPasswords flag, UseReverseDNS flag, ValidateFromDomain flag, VirusScanEnabled flag,
	VirusScanner str, MessageByteLimit num, UseInternalScan flag, VirusAction num,
	VirusAlertAddress str, VirusQuarantineAddress str, TarPit flag, TarPitMinutes num DEFAULT 10,
	TarPitTrigger num DEFAULT 3, VirusFlags num, NamespaceSupport tiny, RecursionDepth tiny DEFAULT 16,
	SpamTrapBan flag);
INSERT INTO MailMaxSettings DEFAULT VALUES;

CREATE TABLE Users (
	ID serial PRIMARY KEY, DomainID num, UserName str, Password str, FirstName str, LastName str,
	Type tiny, DiskLimit num, RemoteAdminFlag flag, DiscardMailFlag flag, ForwardMailFlag flag,
	OverrideAuthFlag flag, OverrideSendLimit flag, SendLimitMessages num, SendLimitBytes num,
	HousekeepingType tiny, HousekeepingThresh num, LastIP num, LastConnectTime num, LastSend num,
	MessagesSent num, BytesSent num, SystemAdmin flag, MessageByteLimit num, EnableAutoRespond flag,
	RespondName str, RespondAddress str, RespondSubject str, RespondBody str,
	OverlimitWarningSent flag, UseInternalScan flag,
	UNIQUE (DomainID, UserName));

CREATE TABLE DomainRecords (
	ID serial PRIMARY KEY, DomainName str UNIQUE, Dir str, AccountLimit num, DomainType tiny,
	DeliveryAddress str, SmartHosting tiny, SmartHostAddress str, DefaultDiskLimit num,
	SendLimitMessages num, SendLimitBytes num, DisableSMTPFlag flag, DisablePop3Flag flag,
	DisableImap4Flag flag, HousekeepingType tiny, HousekeepingThresh num, CatchAll num,
	OverlimitNotice tiny, Overlimit num, BlankPasswordSetting tiny, BackupPriority num,
	MessageByteLimit num, MonitorID num, UseInternalScan flag);

-- A domain's record, with the catch-all and monitor users as user@domain.
CREATE VIEW Domains AS SELECT D.*,
	(SELECT U.UserName || '@' || C.DomainName FROM Users U JOIN DomainRecords C ON C.ID = U.DomainID
		WHERE U.ID = D.CatchAll) AS CatchAllAddress,
	(SELECT U.UserName || '@' || M.DomainName FROM Users U JOIN DomainRecords M ON M.ID = U.DomainID
		WHERE U.ID = D.MonitorID) AS MonitorAddress
	FROM DomainRecords D;

CREATE TABLE DomainAlias (DomainID num, AliasName str PRIMARY KEY);
CREATE TABLE UserAlias (UserID num, Alias str, DomainID num, PRIMARY KEY (DomainID, Alias));
CREATE TABLE Forwards (UserID num, EmailAddr str, PRIMARY KEY (UserID, EmailAddr));
CREATE TABLE AdminList (UserID num, DomainID num, PRIMARY KEY (UserID, DomainID));
CREATE TABLE HouseKeeping (Dir str, UserName str, Method num);

CREATE TABLE Connections (IP num PRIMARY KEY, DefaultDomainID num, DisplayDomain str);
CREATE TABLE ServicePorts (IP num, ServiceType num, Port num, LowWaterMark num, HighWaterMark num,
	StepRate num, PRIMARY KEY (IP, ServiceType, Port));
CREATE VIEW ServicePortQuery AS SELECT S.*, C.DefaultDomainID, C.DisplayDomain
	FROM ServicePorts S LEFT JOIN Connections C ON C.IP = S.IP;
-- The listening IPs whose default domain a domain is, with the cluster's name.
CREATE VIEW ClusterQuery AS SELECT M.ClusterName, C.IP, D.DomainName
	FROM DomainRecords D JOIN Connections C ON C.DefaultDomainID = D.ID CROSS JOIN MailMaxSettings M;
CREATE TABLE DNSOverride (IP num PRIMARY KEY);

CREATE TABLE GlobalBlocks (Sequence num PRIMARY KEY, IP1Lo num, IP1Hi num, IP2Lo num, IP2Hi num, IP3Lo num,
	IP3Hi num, IP4Lo num, IP4Hi num, Banned flag, NoOpenRelayCheck flag, AllowRelay flag,
	LocalOnly flag, KnownIP flag, NoAuth flag, Comment str);
CREATE TABLE Blocks (IP num, LIKE GlobalBlocks, PRIMARY KEY (IP, Sequence));
CREATE TABLE GlobalDomainBlocks (Ban str PRIMARY KEY);
CREATE TABLE GlobalUserBlocks (Email str PRIMARY KEY);
CREATE TABLE DomainBlocks (IP num REFERENCES Connections ON DELETE CASCADE, Ban str, PRIMARY KEY (IP, Ban));
CREATE TABLE UserBlocks (IP num REFERENCES Connections ON DELETE CASCADE, Email str, PRIMARY KEY (IP, Email));
CREATE TABLE OpenRelayList (RelayAddress str, Enabled flag);
CREATE TABLE SpamTrap (Address str PRIMARY KEY);

-- A rule's tests and actions go with it.
CREATE TABLE SystemRule (Sequence num PRIMARY KEY, Name str, Enable flag);
CREATE TABLE SystemRuleTest (Sequence num REFERENCES SystemRule ON DELETE CASCADE, TestItem tiny,
	HeaderName str, TestType tiny, TestValue str);
CREATE TABLE SystemRuleAction (Sequence num REFERENCES SystemRule ON DELETE CASCADE, ActionType tiny,
	ActionData str, ReplyAddress str, ReplyName str, ReplySubject str);
CREATE TABLE DomainRule (DomainID num, Sequence num, Name str, Enable flag, PRIMARY KEY (DomainID, Sequence));
CREATE TABLE DomainRuleTest (DomainID num, Sequence num, TestItem tiny, HeaderName str, TestType tiny,
	TestValue str, FOREIGN KEY (DomainID, Sequence) REFERENCES DomainRule ON DELETE CASCADE);
CREATE TABLE DomainRuleAction (DomainID num, Sequence num, ActionType tiny, ActionData str,
	ReplyAddress str, ReplyName str, ReplySubject str,
	FOREIGN KEY (DomainID, Sequence) REFERENCES DomainRule ON DELETE CASCADE);
CREATE TABLE UserRule (UserID num, Sequence num, Name str, Enable flag, PRIMARY KEY (UserID, Sequence));
CREATE TABLE UserRuleTest (UserID num, Sequence num, TestItem tiny, Header str, TestType tiny,
	TestValue str, FOREIGN KEY (UserID, Sequence) REFERENCES UserRule ON DELETE CASCADE);
CREATE TABLE UserRuleAction (UserID num, Sequence num, ActionType tiny, ActionData str,
	ReplyAddress str, ReplyName str, ReplySubject str,
	FOREIGN KEY (UserID, Sequence) REFERENCES UserRule ON DELETE CASCADE);

-- The user of a domain with that name or alias.
CREATE FUNCTION FindUserID(int, text) RETURNS int LANGUAGE sql STABLE AS $$
	SELECT ID FROM Users WHERE DomainID = $1 AND UserName = $2
	UNION ALL SELECT UserID FROM UserAlias WHERE DomainID = $1 AND Alias = $2 LIMIT 1 $$;

-- Users, users with internal scan, domains, domains with internal scan.
CREATE FUNCTION GetUserStats() RETURNS TABLE (UserCount int, ScannedUsers int, DomainCount int,
	ScannedDomains int) LANGUAGE sql STABLE AS $$
	SELECT (SELECT count(*) FROM Users)::int, (SELECT count(*) FROM Users WHERE UseInternalScan)::int,
		(SELECT count(*) FROM DomainRecords)::int,
		(SELECT count(*) FROM DomainRecords WHERE UseInternalScan)::int $$;

-- Turns internal scan on for a domain's users and returns 1 when the number of users scanned stays
-- within the limit (-1: none); else changes nothing and returns 0.
CREATE FUNCTION SafeSetUserVirusCheck(int, int) RETURNS int LANGUAGE plpgsql AS $$
BEGIN
	IF $2 <> -1 AND (SELECT count(*) FROM Users WHERE UseInternalScan OR DomainID = $1) > $2 THEN
		RETURN 0;
	END IF;
	UPDATE Users SET UseInternalScan = true WHERE DomainID = $1;
	RETURN 1;
END $$;

-- The enabled rules for delivery (CmdUserRules.SpewRules), from the tables <kind>Rule, <kind>RuleTest
-- and <kind>RuleAction, joined on keys and filtered by owner: their tests, then their actions,
-- each ordered by Sequence.
CREATE FUNCTION RuleCursors(kind text, header text, keys text, owner text, id int)
	RETURNS SETOF refcursor LANGUAGE plpgsql AS $$
DECLARE
	tests refcursor;
	actions refcursor;
	rules text := format(' JOIN %sRule USING (%s) WHERE Enable%s ORDER BY Sequence', kind, keys, owner);
BEGIN
	OPEN tests FOR EXECUTE 'SELECT Sequence, TestItem, ' || header || ', TestType, TestValue FROM '
		|| kind || 'RuleTest' || rules USING id;
	RETURN NEXT tests;
	OPEN actions FOR EXECUTE 'SELECT Sequence, ActionType, ActionData, ReplyAddress, ReplyName, ReplySubject FROM '
		|| kind || 'RuleAction' || rules USING id;
	RETURN NEXT actions;
END $$;
CREATE FUNCTION AllSystemRules() RETURNS SETOF refcursor LANGUAGE sql AS $$
	SELECT RuleCursors('System', 'HeaderName', 'Sequence', '', 0) $$;
CREATE FUNCTION SpecificDomainRules(int) RETURNS SETOF refcursor LANGUAGE sql AS $$
	SELECT RuleCursors('Domain', 'HeaderName', 'DomainID, Sequence', ' AND DomainID = $1', $1) $$;
CREATE FUNCTION SpecificUserRules(int) RETURNS SETOF refcursor LANGUAGE sql AS $$
	SELECT RuleCursors('User', 'Header', 'UserID, Sequence', ' AND UserID = $1', $1) $$;
