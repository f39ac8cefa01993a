-- 006 (AlmeZo.MileTia.RestfulServiceUtility): detection logs, their 3rd-party tagging, resolve
-- state, comments, ignore rules, smart-search criteria, column settings, product info and IP
-- geography, with the sp_DDM_* procedures the data providers call (see db/README.md).
-- Criteria (smart search, ignore rules) are plain text matched as a substring of a log's text
-- fields; empty criteria match every log. Resolve state: 0 unresolved, 1 resolved, 2 ignored,
-- 3 under investigation. Categories: 0 web (DDI), 1 mail (DDEI), 2 mail attachment, 3 mail URL.

CREATE TABLE tb_WebDetectionLog (
  ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  LogTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  LoggedBy VARCHAR(64),
  SLF_InterestedIP VARCHAR(40),
  SLF_PeerIP VARCHAR(40),
  URL LONGTEXT,
  DomainName VARCHAR(256),
  HttpReferer VARCHAR(2048),
  ThreatName VARCHAR(256),
  ThreatType VARCHAR(32),
  URLDetectionType INT,
  FileName LONGTEXT,
  SHA1 VARCHAR(40),
  FileDetectionType VARCHAR(64),
  AnalysisResult VARCHAR(256),
  NotableCharacteristic VARCHAR(256),
  ECE_SeverityCode INT
);

CREATE TABLE tb_MessageDetectionlog (
  ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  LogTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  LoggedBy VARCHAR(64),
  SLF_InstanceID VARCHAR(64),
  SLF_Sender VARCHAR(256),
  SLF_Recipient VARCHAR(1024),
  SLF_MailHeaderFrom VARCHAR(256),
  SLF_MailHeaderTo VARCHAR(1024),
  SLF_Subject VARCHAR(1024),
  SLF_RelayServerIP VARCHAR(40),
  SLF_SeverityLevel INT,
  SLF_RFCViolation INT NOT NULL DEFAULT 0,
  FileRating INT,
  URLRating INT
);

CREATE TABLE tb_MessageDetectionAttachment (
  ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  LogID BIGINT NOT NULL,
  SLF_FileName VARCHAR(1024),
  SLF_AttachmentSHA1 VARCHAR(40),
  SLF_SBXRiskLevel INT
);

CREATE TABLE tb_MessageDetectionURL (
  ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  LogID BIGINT NOT NULL,
  SLF_URL LONGTEXT,
  URLDetectionType INT,
  SLF_SBXRiskLevel INT
);

-- Written by SqlBulkCopy (WebDetectionViewDataProvider.updateTaggedInformation).
CREATE TABLE tb_DDM_3rdPartyTagging (
  SID BIGINT NOT NULL,
  Category SMALLINT NOT NULL,
  InterestedHost VARCHAR(256),
  HostOwner VARCHAR(256),
  Department VARCHAR(256),
  Service VARCHAR(256),
  DeviceType VARCHAR(64),
  MACAddress VARCHAR(17),
  ReverseDNS VARCHAR(1024),
  Destination VARCHAR(128),
  Registrar VARCHAR(256),
  Registrant VARCHAR(256),
  CreatedDate DATETIME(3),
  OverallScore INT,
  IPRating INT,
  URLRating INT,
  FileRating INT,
  TaggedTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  KEY IX_DDM_3rdPartyTagging (Category, SID)
);

CREATE TABLE tb_DDM_TaggingWatermark (
  Category INT NOT NULL PRIMARY KEY,
  Watermark BIGINT NOT NULL DEFAULT 0,
  UpdateTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tb_DDM_DetectionState (
  Category INT NOT NULL,
  LogID BIGINT NOT NULL,
  State INT NOT NULL,
  UpdateBy VARCHAR(36),
  UpdateTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (Category, LogID)
);

CREATE TABLE tb_DDM_Comment (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Category INT NOT NULL,
  LogID BIGINT NOT NULL,
  Creator VARCHAR(36),
  Comment LONGTEXT,
  CreateTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  KEY IX_DDM_Comment (Category, LogID)
);

CREATE TABLE tb_DDM_IgnoreRule (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Category INT NOT NULL,
  Enabled TINYINT(1) NOT NULL DEFAULT 1,
  Criteria LONGTEXT,
  Status INT NOT NULL DEFAULT 2,
  Creator VARCHAR(36),
  Comment VARCHAR(256),
  ApplyMode INT NOT NULL DEFAULT 0,
  Failed TINYINT(1) NOT NULL DEFAULT 0,
  CreateTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tb_DDM_SmartSearchCriteria (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Category INT NOT NULL,
  Name VARCHAR(256) NOT NULL,
  Criteria LONGTEXT,
  Creator VARCHAR(36),
  UpdateBy VARCHAR(36),
  UpdateTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

CREATE TABLE tb_DDM_CustomColumnSetting (
  UserGuid VARCHAR(64) NOT NULL,
  Category INT NOT NULL,
  Value LONGTEXT,
  UpdateTime DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
  PRIMARY KEY (UserGuid, Category)
);

CREATE TABLE tb_DDM_ProductInfo (
  LoggedBy VARCHAR(64) NOT NULL PRIMARY KEY,
  ProductName VARCHAR(128),
  ProductVersion VARCHAR(64),
  ServerAddress VARCHAR(256)
);

-- IPv4 ranges (as numbers, INET_ATON) to country names.
CREATE TABLE tb_DDM_IPCountry (
  IPFrom BIGINT NOT NULL,
  IPTo BIGINT NOT NULL,
  CountryName VARCHAR(128),
  PRIMARY KEY (IPFrom, IPTo)
);

CREATE VIEW v_DDM_WebDetection AS
SELECT l.ID, DATE_FORMAT(l.LogTime, '%Y-%m-%d %H:%i:%s') AS LogTime, l.LogTime AS LogDateTime, l.LoggedBy,
       l.SLF_InterestedIP AS InterestedIP, l.SLF_PeerIP AS PeerIP, l.URL, l.DomainName, l.HttpReferer,
       l.ThreatName, l.ThreatType, l.URLDetectionType, l.FileName, l.SHA1 AS FileSHA1, l.FileDetectionType,
       l.AnalysisResult, l.NotableCharacteristic, l.ECE_SeverityCode,
       t.InterestedHost, t.HostOwner, t.Department, t.Service, t.DeviceType, t.MACAddress, t.ReverseDNS,
       t.Destination, t.Registrar, t.Registrant, t.CreatedDate,
       IFNULL(t.OverallScore, l.ECE_SeverityCode) AS OverallScore, t.IPRating, t.URLRating, t.FileRating,
       IFNULL(s.State, 0) AS ResolvedState,
       CONCAT_WS(' ', l.LoggedBy, l.SLF_InterestedIP, l.SLF_PeerIP, l.URL, l.DomainName, l.ThreatName, l.ThreatType,
                 l.FileName, l.SHA1, t.InterestedHost, t.HostOwner, t.Service, t.ReverseDNS, t.Destination, t.Registrar,
                 t.Registrant) AS SearchText
FROM tb_WebDetectionLog l
LEFT JOIN tb_DDM_3rdPartyTagging t ON t.Category = 0 AND t.SID = l.ID
LEFT JOIN tb_DDM_DetectionState s ON s.Category = 0 AND s.LogID = l.ID;

CREATE VIEW v_DDM_MailDetection AS
SELECT l.ID, DATE_FORMAT(l.LogTime, '%Y-%m-%d %H:%i:%s') AS LogTime, l.LogTime AS LogDateTime, l.LoggedBy,
       l.SLF_InstanceID AS InstanceID, l.SLF_Sender AS Sender, l.SLF_Recipient AS Recipient,
       l.SLF_MailHeaderFrom AS HeaderFrom, l.SLF_MailHeaderTo AS HeaderTo, l.SLF_Subject AS Subject,
       l.SLF_RelayServerIP AS PeerIP, l.SLF_SeverityLevel AS MailRating, l.SLF_RFCViolation AS RFC,
       t.ReverseDNS, t.Destination, IFNULL(t.OverallScore, l.SLF_SeverityLevel) AS OverallScore,
       t.IPRating, IFNULL(t.URLRating, l.URLRating) AS URLRating, IFNULL(t.FileRating, l.FileRating) AS FileRating,
       IFNULL(s.State, 0) AS ResolvedState,
       CONCAT_WS(' ', l.LoggedBy, l.SLF_Sender, l.SLF_Recipient, l.SLF_MailHeaderFrom, l.SLF_MailHeaderTo,
                 l.SLF_Subject, l.SLF_RelayServerIP, t.ReverseDNS, t.Destination) AS SearchText
FROM tb_MessageDetectionlog l
LEFT JOIN tb_DDM_3rdPartyTagging t ON t.Category = 1 AND t.SID = l.ID
LEFT JOIN tb_DDM_DetectionState s ON s.Category = 1 AND s.LogID = l.ID;

DELIMITER //

-- Shared by the view procedures: the time window. A positive timeRange (hours) sets it back
-- from now; otherwise the given dates, each defaulting to the last 24 hours. A date that does
-- not convert raises error 241.
CREATE PROCEDURE sp_DDM_TimeWindow(IN timeRange INT, INOUT startDate LONGTEXT, INOUT endDate LONGTEXT,
                                   OUT serverLocalTime LONGTEXT)
BEGIN
  SET serverLocalTime = DATE_FORMAT(NOW(), '%Y-%m-%d %H:%i:%s');
  IF IFNULL(timeRange, 0) > 0 THEN
    SET endDate = serverLocalTime;
    SET startDate = DATE_FORMAT(NOW() - INTERVAL timeRange HOUR, '%Y-%m-%d %H:%i:%s');
  END IF;
  -- Like SQL Server's error 241 for a date that does not convert.
  IF (IFNULL(startDate, '') <> '' AND CAST(startDate AS DATETIME) IS NULL)
     OR (IFNULL(endDate, '') <> '' AND CAST(endDate AS DATETIME) IS NULL) THEN
    SIGNAL SQLSTATE '22007' SET MYSQL_ERRNO = 241,
      MESSAGE_TEXT = 'Conversion failed when converting date and/or time from character string.';
  END IF;
  SET endDate = IFNULL(NULLIF(endDate, ''), serverLocalTime);
  SET startDate = IFNULL(NULLIF(startDate, ''), DATE_FORMAT(CAST(endDate AS DATETIME) - INTERVAL 24 HOUR, '%Y-%m-%d %H:%i:%s'));
END //

-- Runs one view query: the shown columns of the page's rows (pageSize 0 = all) ordered by ID
-- descending, and the total count. whereText is built by the callers from fixed column names and parameters
-- already bound in the user variables @w_*.
CREATE PROCEDURE sp_DDM_RunView(IN viewName VARCHAR(64), IN whereText LONGTEXT, IN pageOffset INT, IN pageSize INT,
                                OUT totalCount INT)
BEGIN
  SET @v_sql = CONCAT('SELECT COUNT(*) INTO @v_count FROM ', viewName, ' WHERE ', whereText);
  PREPARE v_stmt FROM @v_sql;
  EXECUTE v_stmt;
  DEALLOCATE PREPARE v_stmt;
  SET totalCount = @v_count;
  SET @v_sql = CONCAT('SELECT ', IF(viewName = 'v_DDM_WebDetection',
    'ID, LogTime, LoggedBy, InterestedIP, PeerIP, URL, DomainName, HttpReferer, ThreatName, ThreatType, URLDetectionType, FileName, FileSHA1, FileDetectionType, AnalysisResult, NotableCharacteristic, InterestedHost, HostOwner, Department, Service, DeviceType, MACAddress, ReverseDNS, Destination, Registrar, Registrant, CreatedDate, OverallScore, IPRating, URLRating, FileRating, ResolvedState',
    'ID, LogTime, LoggedBy, InstanceID, Sender, Recipient, HeaderFrom, HeaderTo, Subject, PeerIP, MailRating, RFC, ReverseDNS, Destination, OverallScore, IPRating, URLRating, FileRating, ResolvedState'),
    ' FROM ', viewName, ' WHERE ', whereText, ' ORDER BY ID DESC');
  IF pageSize > 0 THEN
    SET @v_sql = CONCAT(@v_sql, ' LIMIT ', pageSize, ' OFFSET ', GREATEST(pageOffset, 0));
  END IF;
  PREPARE v_stmt FROM @v_sql;
  EXECUTE v_stmt;
  DEALLOCATE PREPARE v_stmt;
END //

-- The state and criteria part of a view's WHERE clause (values in @w_*).
CREATE FUNCTION fn_DDM_StateCriteria(unresolved TINYINT, resolved TINYINT, ignorance TINYINT, investigation TINYINT,
                                     criteria LONGTEXT) RETURNS LONGTEXT DETERMINISTIC
BEGIN
  DECLARE states VARCHAR(16) DEFAULT '-1';
  IF IFNULL(unresolved, 1) THEN SET states = CONCAT(states, ',0'); END IF;
  IF IFNULL(resolved, 1) THEN SET states = CONCAT(states, ',1'); END IF;
  IF IFNULL(ignorance, 1) THEN SET states = CONCAT(states, ',2'); END IF;
  IF IFNULL(investigation, 1) THEN SET states = CONCAT(states, ',3'); END IF;
  RETURN CONCAT(' AND ResolvedState IN (', states, ')',
                IF(IFNULL(criteria, '') = '', '', ' AND SearchText LIKE CONCAT(''%'', @w_criteria, ''%'')'));
END //

CREATE PROCEDURE sp_ddm_webdetectionview(IN timeRange INT, IN pageIndex INT, IN pageSize INT,
  IN overallScore VARCHAR(32), IN loggedBy VARCHAR(64), IN interestedHost LONGTEXT, IN hostOwner LONGTEXT,
  IN department LONGTEXT, IN service LONGTEXT, IN deviceType VARCHAR(64), IN macAddress VARCHAR(17),
  IN peerIpAddress LONGTEXT, IN reverseDNS LONGTEXT, IN destinationLocation LONGTEXT, IN threatName VARCHAR(256),
  IN threatType VARCHAR(32), IN url LONGTEXT, IN urlDetectionType LONGTEXT, IN fileName LONGTEXT,
  IN fileSha1 LONGTEXT, IN fileDetectionType LONGTEXT, IN analysisResult LONGTEXT, IN notableCharacteristic LONGTEXT,
  IN ipRating INT, IN urlRating INT, IN fileRating INT, IN httpReferer VARCHAR(2048),
  IN unresolved TINYINT(1), IN resolved TINYINT(1), IN ignorance TINYINT(1), IN investigation TINYINT(1),
  OUT totalCount INT, OUT serverLocalTime LONGTEXT, INOUT startDate LONGTEXT, INOUT endDate LONGTEXT)
BEGIN
  DECLARE w LONGTEXT;
  CALL sp_DDM_TimeWindow(timeRange, startDate, endDate, serverLocalTime);
  SET @w_start = startDate, @w_end = endDate;
  SET w = 'LogDateTime >= @w_start AND LogDateTime < CAST(@w_end AS DATETIME) + INTERVAL 1 SECOND';
  SET w = CONCAT(w, fn_DDM_StateCriteria(unresolved, resolved, ignorance, investigation, NULL));
  SET @w_overallScore = overallScore, @w_loggedBy = loggedBy, @w_interestedHost = interestedHost,
      @w_hostOwner = hostOwner, @w_department = department, @w_service = service, @w_deviceType = deviceType,
      @w_macAddress = macAddress, @w_peerIp = peerIpAddress, @w_reverseDNS = reverseDNS,
      @w_destination = destinationLocation, @w_threatName = threatName, @w_threatType = threatType, @w_url = url,
      @w_urlDetectionType = urlDetectionType, @w_fileName = fileName, @w_fileSha1 = fileSha1,
      @w_fileDetectionType = fileDetectionType, @w_analysisResult = analysisResult,
      @w_notable = notableCharacteristic, @w_ipRating = ipRating, @w_urlRating = urlRating,
      @w_fileRating = fileRating, @w_httpReferer = httpReferer;
  IF overallScore IS NOT NULL THEN SET w = CONCAT(w, ' AND FIND_IN_SET(OverallScore, @w_overallScore)'); END IF;
  IF loggedBy IS NOT NULL THEN SET w = CONCAT(w, ' AND LoggedBy LIKE CONCAT(''%'', @w_loggedBy, ''%'')'); END IF;
  IF interestedHost IS NOT NULL THEN SET w = CONCAT(w, ' AND InterestedHost LIKE CONCAT(''%'', @w_interestedHost, ''%'')'); END IF;
  IF hostOwner IS NOT NULL THEN SET w = CONCAT(w, ' AND HostOwner LIKE CONCAT(''%'', @w_hostOwner, ''%'')'); END IF;
  IF department IS NOT NULL THEN SET w = CONCAT(w, ' AND Department LIKE CONCAT(''%'', @w_department, ''%'')'); END IF;
  IF service IS NOT NULL THEN SET w = CONCAT(w, ' AND Service LIKE CONCAT(''%'', @w_service, ''%'')'); END IF;
  IF deviceType IS NOT NULL THEN SET w = CONCAT(w, ' AND DeviceType LIKE CONCAT(''%'', @w_deviceType, ''%'')'); END IF;
  IF macAddress IS NOT NULL THEN SET w = CONCAT(w, ' AND MACAddress LIKE CONCAT(''%'', @w_macAddress, ''%'')'); END IF;
  IF peerIpAddress IS NOT NULL THEN SET w = CONCAT(w, ' AND PeerIP LIKE CONCAT(''%'', @w_peerIp, ''%'')'); END IF;
  IF reverseDNS IS NOT NULL THEN SET w = CONCAT(w, ' AND ReverseDNS LIKE CONCAT(''%'', @w_reverseDNS, ''%'')'); END IF;
  IF destinationLocation IS NOT NULL THEN SET w = CONCAT(w, ' AND Destination LIKE CONCAT(''%'', @w_destination, ''%'')'); END IF;
  IF threatName IS NOT NULL THEN SET w = CONCAT(w, ' AND ThreatName LIKE CONCAT(''%'', @w_threatName, ''%'')'); END IF;
  IF threatType IS NOT NULL THEN SET w = CONCAT(w, ' AND ThreatType LIKE CONCAT(''%'', @w_threatType, ''%'')'); END IF;
  IF url IS NOT NULL THEN SET w = CONCAT(w, ' AND URL LIKE CONCAT(''%'', @w_url, ''%'')'); END IF;
  IF urlDetectionType IS NOT NULL THEN SET w = CONCAT(w, ' AND FIND_IN_SET(URLDetectionType, @w_urlDetectionType)'); END IF;
  IF fileName IS NOT NULL THEN SET w = CONCAT(w, ' AND FileName LIKE CONCAT(''%'', @w_fileName, ''%'')'); END IF;
  IF fileSha1 IS NOT NULL THEN SET w = CONCAT(w, ' AND FileSHA1 LIKE CONCAT(''%'', @w_fileSha1, ''%'')'); END IF;
  IF fileDetectionType IS NOT NULL THEN SET w = CONCAT(w, ' AND FileDetectionType LIKE CONCAT(''%'', @w_fileDetectionType, ''%'')'); END IF;
  IF analysisResult IS NOT NULL THEN SET w = CONCAT(w, ' AND AnalysisResult LIKE CONCAT(''%'', @w_analysisResult, ''%'')'); END IF;
  IF notableCharacteristic IS NOT NULL THEN SET w = CONCAT(w, ' AND NotableCharacteristic LIKE CONCAT(''%'', @w_notable, ''%'')'); END IF;
  IF ipRating IS NOT NULL THEN SET w = CONCAT(w, ' AND IPRating = @w_ipRating'); END IF;
  IF urlRating IS NOT NULL THEN SET w = CONCAT(w, ' AND URLRating = @w_urlRating'); END IF;
  IF fileRating IS NOT NULL THEN SET w = CONCAT(w, ' AND FileRating = @w_fileRating'); END IF;
  IF httpReferer IS NOT NULL THEN SET w = CONCAT(w, ' AND HttpReferer LIKE CONCAT(''%'', @w_httpReferer, ''%'')'); END IF;
  CALL sp_DDM_RunView('v_DDM_WebDetection', w, (GREATEST(IFNULL(pageIndex, 1), 1) - 1) * pageSize, pageSize, totalCount);
END //

CREATE PROCEDURE sp_DDM_WebDetectionView_SmartSearch(IN timeRange INT, IN pageIndex INT, IN pageSize INT,
  IN unresolved TINYINT(1), IN resolved TINYINT(1), IN ignorance TINYINT(1), IN investigation TINYINT(1),
  IN criteria LONGTEXT, IN queryMode INT,
  OUT totalCount INT, OUT serverLocalTime LONGTEXT, INOUT startDate LONGTEXT, INOUT endDate LONGTEXT)
BEGIN
  CALL sp_DDM_TimeWindow(timeRange, startDate, endDate, serverLocalTime);
  SET @w_start = startDate, @w_end = endDate, @w_criteria = criteria;
  CALL sp_DDM_RunView('v_DDM_WebDetection',
       CONCAT('LogDateTime >= @w_start AND LogDateTime < CAST(@w_end AS DATETIME) + INTERVAL 1 SECOND', fn_DDM_StateCriteria(unresolved, resolved, ignorance, investigation, criteria)),
       (GREATEST(IFNULL(pageIndex, 1), 1) - 1) * pageSize, pageSize, totalCount);
END //

-- Chunked search: rows with ID <= maxID (maxID defaults to the newest ID and is handed back);
-- queryMode 1 pages on from offset, queryMode 2 (export) with pageSize 0 returns every row.
CREATE PROCEDURE sp_DDM_WebDetectionView_SmartSearchV2(IN timeRange INT, IN pageSize INT,
  IN unresolved TINYINT(1), IN resolved TINYINT(1), IN ignorance TINYINT(1), IN investigation TINYINT(1),
  IN criteria LONGTEXT, IN queryMode INT, IN userGuid LONGTEXT, IN `offset` INT,
  OUT totalCount INT, OUT serverLocalTime LONGTEXT, INOUT startDate LONGTEXT, INOUT endDate LONGTEXT, INOUT maxID INT)
BEGIN
  CALL sp_DDM_TimeWindow(timeRange, startDate, endDate, serverLocalTime);
  IF maxID IS NULL THEN SELECT IFNULL(MAX(ID), 0) INTO maxID FROM tb_WebDetectionLog; END IF;
  SET @w_start = startDate, @w_end = endDate, @w_criteria = criteria, @w_maxID = maxID;
  CALL sp_DDM_RunView('v_DDM_WebDetection',
       CONCAT('ID <= @w_maxID AND LogDateTime >= @w_start AND LogDateTime < CAST(@w_end AS DATETIME) + INTERVAL 1 SECOND', fn_DDM_StateCriteria(unresolved, resolved, ignorance, investigation, criteria)),
       IF(queryMode = 1, IFNULL(`offset`, 0), 0), pageSize, totalCount);
END //

-- The extra result sets of the mail views: the tagging of the window's mail logs, when tagging last
-- ran, and the time granularity of the window.
CREATE PROCEDURE sp_DDM_MailCustomizedData(IN startDate LONGTEXT, IN endDate LONGTEXT, IN withGranularity INT)
BEGIN
  SELECT t.SID AS ID, t.ReverseDNS, t.Destination, t.IPRating, t.URLRating, t.FileRating, t.OverallScore
  FROM tb_DDM_3rdPartyTagging t JOIN tb_MessageDetectionlog l ON l.ID = t.SID
  WHERE t.Category = 1 AND l.LogTime >= startDate AND l.LogTime < CAST(endDate AS DATETIME) + INTERVAL 1 SECOND ORDER BY t.SID DESC;
  SELECT Category, Watermark, DATE_FORMAT(UpdateTime, '%Y-%m-%d %H:%i:%s') AS UpdateTime
  FROM tb_DDM_TaggingWatermark WHERE Category IN (1, 2, 3) ORDER BY Category;
  IF withGranularity = 1 THEN
    SELECT IF(TIMESTAMPDIFF(HOUR, startDate, endDate) <= 48, 'hour', 'day') AS Granularity;
  END IF;
END //

CREATE PROCEDURE sp_DDM_MailDetectionView(IN timeRange INT, IN pageIndex INT, IN pageSize INT,
  IN unresolved TINYINT(1), IN resolved TINYINT(1), IN ignorance TINYINT(1), IN investigation TINYINT(1),
  IN overallScore VARCHAR(32), IN loggedBy VARCHAR(64), IN sender LONGTEXT, IN headerFrom LONGTEXT,
  IN recipient LONGTEXT, IN headerTo LONGTEXT, IN subject LONGTEXT, IN peerIpAddress VARCHAR(40),
  IN reverseDNS VARCHAR(1024), IN destinationlocation VARCHAR(128), IN RFC INT, IN ipRating VARCHAR(32),
  IN urlRating VARCHAR(32), IN fileRating VARCHAR(32), IN mailRating INT,
  OUT totalCount INT, OUT serverLocalTime LONGTEXT, INOUT startDate LONGTEXT, INOUT endDate LONGTEXT)
BEGIN
  DECLARE w LONGTEXT;
  CALL sp_DDM_TimeWindow(timeRange, startDate, endDate, serverLocalTime);
  SET @w_start = startDate, @w_end = endDate;
  SET w = CONCAT('LogDateTime >= @w_start AND LogDateTime < CAST(@w_end AS DATETIME) + INTERVAL 1 SECOND', fn_DDM_StateCriteria(unresolved, resolved, ignorance, investigation, NULL));
  SET @w_overallScore = overallScore, @w_loggedBy = loggedBy, @w_sender = sender, @w_headerFrom = headerFrom,
      @w_recipient = recipient, @w_headerTo = headerTo, @w_subject = subject, @w_peerIp = peerIpAddress,
      @w_reverseDNS = reverseDNS, @w_destination = destinationlocation, @w_rfc = RFC, @w_ipRating = ipRating,
      @w_urlRating = urlRating, @w_fileRating = fileRating, @w_mailRating = mailRating;
  IF overallScore IS NOT NULL THEN SET w = CONCAT(w, ' AND FIND_IN_SET(OverallScore, @w_overallScore)'); END IF;
  IF loggedBy IS NOT NULL THEN SET w = CONCAT(w, ' AND LoggedBy LIKE CONCAT(''%'', @w_loggedBy, ''%'')'); END IF;
  IF sender IS NOT NULL THEN SET w = CONCAT(w, ' AND Sender LIKE CONCAT(''%'', @w_sender, ''%'')'); END IF;
  IF headerFrom IS NOT NULL THEN SET w = CONCAT(w, ' AND HeaderFrom LIKE CONCAT(''%'', @w_headerFrom, ''%'')'); END IF;
  IF recipient IS NOT NULL THEN SET w = CONCAT(w, ' AND Recipient LIKE CONCAT(''%'', @w_recipient, ''%'')'); END IF;
  IF headerTo IS NOT NULL THEN SET w = CONCAT(w, ' AND HeaderTo LIKE CONCAT(''%'', @w_headerTo, ''%'')'); END IF;
  IF subject IS NOT NULL THEN SET w = CONCAT(w, ' AND Subject LIKE CONCAT(''%'', @w_subject, ''%'')'); END IF;
  IF peerIpAddress IS NOT NULL THEN SET w = CONCAT(w, ' AND PeerIP LIKE CONCAT(''%'', @w_peerIp, ''%'')'); END IF;
  IF reverseDNS IS NOT NULL THEN SET w = CONCAT(w, ' AND ReverseDNS LIKE CONCAT(''%'', @w_reverseDNS, ''%'')'); END IF;
  IF destinationlocation IS NOT NULL THEN SET w = CONCAT(w, ' AND Destination LIKE CONCAT(''%'', @w_destination, ''%'')'); END IF;
  IF RFC IS NOT NULL THEN SET w = CONCAT(w, ' AND RFC = @w_rfc'); END IF;
  IF ipRating IS NOT NULL THEN SET w = CONCAT(w, ' AND FIND_IN_SET(IPRating, @w_ipRating)'); END IF;
  IF urlRating IS NOT NULL THEN SET w = CONCAT(w, ' AND FIND_IN_SET(URLRating, @w_urlRating)'); END IF;
  IF fileRating IS NOT NULL THEN SET w = CONCAT(w, ' AND FIND_IN_SET(FileRating, @w_fileRating)'); END IF;
  IF mailRating IS NOT NULL THEN SET w = CONCAT(w, ' AND MailRating = @w_mailRating'); END IF;
  CALL sp_DDM_RunView('v_DDM_MailDetection', w, (GREATEST(IFNULL(pageIndex, 1), 1) - 1) * pageSize, pageSize, totalCount);
  CALL sp_DDM_MailCustomizedData(startDate, endDate, 0);
END //

CREATE PROCEDURE sp_DDM_MailDetectionView_SmartSearch(IN timeRange INT, IN pageIndex INT, IN pageSize INT,
  IN unresolved TINYINT(1), IN resolved TINYINT(1), IN ignorance TINYINT(1), IN investigation TINYINT(1),
  IN criteria LONGTEXT, IN queryMode INT,
  OUT totalCount INT, OUT serverLocalTime LONGTEXT, INOUT startDate LONGTEXT, INOUT endDate LONGTEXT)
BEGIN
  CALL sp_DDM_TimeWindow(timeRange, startDate, endDate, serverLocalTime);
  SET @w_start = startDate, @w_end = endDate, @w_criteria = criteria;
  CALL sp_DDM_RunView('v_DDM_MailDetection',
       CONCAT('LogDateTime >= @w_start AND LogDateTime < CAST(@w_end AS DATETIME) + INTERVAL 1 SECOND', fn_DDM_StateCriteria(unresolved, resolved, ignorance, investigation, criteria)),
       (GREATEST(IFNULL(pageIndex, 1), 1) - 1) * pageSize, pageSize, totalCount);
END //

CREATE PROCEDURE sp_DDM_MailDetectionView_SmartSearchV2(IN timeRange INT, IN pageSize INT,
  IN unresolved TINYINT(1), IN resolved TINYINT(1), IN ignorance TINYINT(1), IN investigation TINYINT(1),
  IN criteria LONGTEXT, IN queryMode INT, IN userGuid LONGTEXT, IN `offset` INT,
  OUT totalCount INT, OUT serverLocalTime LONGTEXT, INOUT startDate LONGTEXT, INOUT endDate LONGTEXT, INOUT maxID INT)
BEGIN
  CALL sp_DDM_TimeWindow(timeRange, startDate, endDate, serverLocalTime);
  IF maxID IS NULL THEN SELECT IFNULL(MAX(ID), 0) INTO maxID FROM tb_MessageDetectionlog; END IF;
  SET @w_start = startDate, @w_end = endDate, @w_criteria = criteria, @w_maxID = maxID;
  CALL sp_DDM_RunView('v_DDM_MailDetection',
       CONCAT('ID <= @w_maxID AND LogDateTime >= @w_start AND LogDateTime < CAST(@w_end AS DATETIME) + INTERVAL 1 SECOND', fn_DDM_StateCriteria(unresolved, resolved, ignorance, investigation, criteria)),
       IF(queryMode = 1, IFNULL(`offset`, 0), 0), pageSize, totalCount);
  IF IFNULL(queryMode, 0) <> 2 THEN
    CALL sp_DDM_MailCustomizedData(startDate, endDate, 1);
  END IF;
END //

-- type 2: the mail's attachments, type 3: its URLs, otherwise the mail itself.
CREATE PROCEDURE sp_DDM_MailDetectionViewDetail(IN instanceID LONGTEXT, IN type INT)
BEGIN
  IF type = 2 THEN
    SELECT a.ID, a.LogID, a.SLF_FileName AS FileName, a.SLF_AttachmentSHA1 AS SHA1, a.SLF_SBXRiskLevel AS RiskLevel
    FROM tb_MessageDetectionAttachment a JOIN tb_MessageDetectionlog l ON l.ID = a.LogID
    WHERE l.SLF_InstanceID = instanceID ORDER BY a.ID;
  ELSEIF type = 3 THEN
    SELECT u.ID, u.LogID, u.SLF_URL AS URL, u.URLDetectionType, u.SLF_SBXRiskLevel AS RiskLevel
    FROM tb_MessageDetectionURL u JOIN tb_MessageDetectionlog l ON l.ID = u.LogID
    WHERE l.SLF_InstanceID = instanceID ORDER BY u.ID;
  ELSE
    SELECT v.ID, v.LogTime, v.LoggedBy, v.InstanceID, v.Sender, v.Recipient, v.HeaderFrom, v.HeaderTo, v.Subject,
           v.PeerIP, v.ReverseDNS, v.Destination, v.OverallScore, v.IPRating, v.URLRating, v.FileRating, v.ResolvedState
    FROM v_DDM_MailDetection v WHERE v.InstanceID = instanceID ORDER BY v.ID;
  END IF;
END //

CREATE PROCEDURE sp_DDM_QueryCommentList(IN ID BIGINT, IN category INT)
BEGIN
  SELECT c.ID, c.LogID, c.Comment, c.Creator, DATE_FORMAT(c.CreateTime, '%Y-%m-%d %H:%i:%s') AS CreateTime
  FROM tb_DDM_Comment c WHERE c.LogID = ID AND c.Category = category ORDER BY c.ID;
END //

CREATE PROCEDURE sp_DDM_AddComment(IN IDs LONGTEXT, IN category INT, IN `user` CHAR(36), IN comment LONGTEXT)
BEGIN
  INSERT INTO tb_DDM_Comment (Category, LogID, Creator, Comment)
  SELECT category, j.id, `user`, comment
  FROM JSON_TABLE(CONCAT('[', IDs, ']'), '$[*]' COLUMNS (id BIGINT PATH '$')) j;
END //

CREATE PROCEDURE sp_DDM_UpdateResolvedState(IN IDs LONGTEXT, IN category INT, IN status INT, IN `user` VARCHAR(36))
BEGIN
  INSERT INTO tb_DDM_DetectionState (Category, LogID, State, UpdateBy)
  SELECT category, j.id, status, `user`
  FROM JSON_TABLE(CONCAT('[', IDs, ']'), '$[*]' COLUMNS (id BIGINT PATH '$')) j
  ON DUPLICATE KEY UPDATE State = VALUES(State), UpdateBy = VALUES(UpdateBy), UpdateTime = CURRENT_TIMESTAMP(3);
END //

-- Sets the state of every log of the category that matches the criteria, within the window and
-- the selected states (values in @w_*).
CREATE PROCEDURE sp_DDM_MarkMatching(IN category INT, IN whereText LONGTEXT, IN markAs INT, IN userGuid VARCHAR(64))
BEGIN
  SET @m_sql = CONCAT('INSERT INTO tb_DDM_DetectionState (Category, LogID, State, UpdateBy) SELECT ', category,
                      ', ID, ', markAs, ', @w_user FROM ',
                      IF(category = 0, 'v_DDM_WebDetection', 'v_DDM_MailDetection'), ' WHERE ', whereText,
                      ' ON DUPLICATE KEY UPDATE State = VALUES(State), UpdateBy = VALUES(UpdateBy), UpdateTime = CURRENT_TIMESTAMP(3)');
  SET @w_user = userGuid;
  PREPARE m_stmt FROM @m_sql;
  EXECUTE m_stmt;
  DEALLOCATE PREPARE m_stmt;
END //

-- applyMode 2: a one-off state change (markAs) for the logs matching onceCriteria in the window.
-- Any other mode applies every enabled rule of the category to the unresolved logs; a rule with
-- no criteria would match everything, so it is reported as a failure row and marked failed.
CREATE PROCEDURE sp_DDM_ApplyIgnoreRule(IN applyCategory INT, IN applyMode INT, IN startDate LONGTEXT, IN endDate LONGTEXT,
  IN unresolved TINYINT(1), IN resolved TINYINT(1), IN ignorance TINYINT(1), IN investigation TINYINT(1),
  IN onceCriteria LONGTEXT, IN markAs INT, IN userGuid VARCHAR(64))
BEGIN
  DECLARE done INT DEFAULT 0;
  DECLARE ruleId INT;
  DECLARE ruleCriteria LONGTEXT;
  DECLARE ruleStatus INT;
  DECLARE rules CURSOR FOR SELECT r.ID, r.Criteria, r.Status FROM tb_DDM_IgnoreRule r
                           WHERE r.Category = applyCategory AND r.Enabled = 1 ORDER BY r.ID;
  DECLARE CONTINUE HANDLER FOR NOT FOUND SET done = 1;
  DROP TEMPORARY TABLE IF EXISTS tmp_DDM_RuleFailure;
  CREATE TEMPORARY TABLE tmp_DDM_RuleFailure (RuleID INT, Reason VARCHAR(256));
  IF applyMode = 2 THEN
    CALL sp_DDM_TimeWindow(NULL, startDate, endDate, @w_now);
    SET @w_start = startDate, @w_end = endDate, @w_criteria = onceCriteria;
    CALL sp_DDM_MarkMatching(applyCategory,
         CONCAT('LogDateTime >= @w_start AND LogDateTime < CAST(@w_end AS DATETIME) + INTERVAL 1 SECOND', fn_DDM_StateCriteria(unresolved, resolved, ignorance, investigation, onceCriteria)),
         markAs, userGuid);
  ELSE
    OPEN rules;
    read_loop: LOOP
      FETCH rules INTO ruleId, ruleCriteria, ruleStatus;
      IF done THEN LEAVE read_loop; END IF;
      IF IFNULL(ruleCriteria, '') = '' THEN
        INSERT INTO tmp_DDM_RuleFailure VALUES (ruleId, 'The rule has no criteria.');
        UPDATE tb_DDM_IgnoreRule SET Failed = 1 WHERE tb_DDM_IgnoreRule.ID = ruleId;
      ELSE
        SET @w_criteria = ruleCriteria;
        CALL sp_DDM_MarkMatching(applyCategory, 'ResolvedState = 0 AND SearchText LIKE CONCAT(''%'', @w_criteria, ''%'')',
                                 ruleStatus, 'ignore-rule');
      END IF;
    END LOOP;
    CLOSE rules;
  END IF;
  SELECT RuleID, Reason FROM tmp_DDM_RuleFailure;
END //

CREATE PROCEDURE sp_DDM_DisableFailedIgnoreRule(IN category INT)
BEGIN
  UPDATE tb_DDM_IgnoreRule r SET r.Enabled = 0 WHERE r.Category = category AND r.Failed = 1;
END //

CREATE PROCEDURE sp_DDM_QueryIgnoreRule(IN category INT, IN userGuid LONGTEXT)
BEGIN
  SELECT r.ID, r.Category, r.Enabled, r.Criteria, r.Status, r.Creator, r.Comment, r.ApplyMode, r.Failed,
         DATE_FORMAT(r.CreateTime, '%Y-%m-%d %H:%i:%s') AS CreateTime
  FROM tb_DDM_IgnoreRule r WHERE r.Category = category AND r.Creator = userGuid ORDER BY r.ID;
END //

CREATE PROCEDURE sp_DDM_CreateIgnoreRule(IN category INT, IN enabled TINYINT(1), IN criteria LONGTEXT, IN status INT,
  IN creator VARCHAR(64), IN comment VARCHAR(256), IN applyMode INT)
BEGIN
  DECLARE newId INT;
  INSERT INTO tb_DDM_IgnoreRule (Category, Enabled, Criteria, Status, Creator, Comment, ApplyMode)
  VALUES (category, enabled, criteria, status, creator, comment, applyMode);
  SET newId = LAST_INSERT_ID();
  SELECT newId AS ID, DATE_FORMAT(r.CreateTime, '%Y-%m-%d %H:%i:%s') AS createLocalTime
  FROM tb_DDM_IgnoreRule r WHERE r.ID = newId;
END //

CREATE PROCEDURE sp_DDM_DeleteIgnoreRule(IN IDs LONGTEXT)
BEGIN
  DELETE FROM tb_DDM_IgnoreRule
  WHERE ID IN (SELECT j.id FROM JSON_TABLE(CONCAT('[', IDs, ']'), '$[*]' COLUMNS (id INT PATH '$')) j);
END //

CREATE PROCEDURE sp_DDM_UpdateIgnoreRule(IN IDs LONGTEXT, IN enable TINYINT(1), IN applyCategory INT, IN applyMode INT)
BEGIN
  UPDATE tb_DDM_IgnoreRule r SET r.Enabled = enable, r.Category = applyCategory, r.ApplyMode = applyMode,
         r.Failed = IF(enable, 0, r.Failed)
  WHERE r.ID IN (SELECT j.id FROM JSON_TABLE(CONCAT('[', IDs, ']'), '$[*]' COLUMNS (id INT PATH '$')) j);
END //

CREATE PROCEDURE sp_DDM_QuerySmartSearchCriteria(IN category INT)
BEGIN
  SELECT c.ID, c.Category, c.Name, c.Criteria, c.Creator, c.UpdateBy,
         DATE_FORMAT(c.UpdateTime, '%Y-%m-%d %H:%i:%s') AS UpdateTime
  FROM tb_DDM_SmartSearchCriteria c WHERE c.Category = category ORDER BY c.ID;
END //

CREATE PROCEDURE sp_DDM_CreateSmartSearchCriteria(IN category INT, IN name VARCHAR(256), IN criteria LONGTEXT,
  IN creator VARCHAR(36))
BEGIN
  DECLARE newId INT;
  INSERT INTO tb_DDM_SmartSearchCriteria (Category, Name, Criteria, Creator, UpdateBy)
  VALUES (category, name, criteria, creator, creator);
  SET newId = LAST_INSERT_ID();
  SELECT newId AS ID;
END //

CREATE PROCEDURE sp_DDM_UpdateSmartSearchCriteria(IN ID BIGINT, IN name VARCHAR(256), IN criteria LONGTEXT,
  IN updateBy VARCHAR(36))
BEGIN
  DECLARE n INT;
  UPDATE tb_DDM_SmartSearchCriteria c SET c.Name = name, c.Criteria = criteria, c.UpdateBy = updateBy,
         c.UpdateTime = CURRENT_TIMESTAMP(3)
  WHERE c.ID = ID;
  SET n = ROW_COUNT();
  SELECT n AS `COUNT`;
END //

CREATE PROCEDURE sp_DDM_DeleteSmartSearchCriteria(IN ID BIGINT)
BEGIN
  DELETE FROM tb_DDM_SmartSearchCriteria WHERE tb_DDM_SmartSearchCriteria.ID = ID;
END //

-- A user's column setting (a JSON object); with insertDefaultSettings 1 a missing one is stored
-- first as the default, every column shown.
CREATE PROCEDURE sp_DDM_QueryCustomizeColumnsSetting(IN userGUID LONGTEXT, IN Category INT, IN insertDefaultSettings INT)
BEGIN
  IF insertDefaultSettings = 1 THEN
    INSERT IGNORE INTO tb_DDM_CustomColumnSetting (UserGuid, Category, Value)
    VALUES (userGUID, Category, '{"hiddenColumns":[]}');
  END IF;
  SELECT s.Value, DATE_FORMAT(s.UpdateTime, '%Y-%m-%d %H:%i:%s') AS UpdateTime
  FROM tb_DDM_CustomColumnSetting s WHERE s.UserGuid = userGUID AND s.Category = Category;
END //

CREATE PROCEDURE sp_DDM_SetCustomColumnSetting(IN userGUID LONGTEXT, IN Category INT, IN Value LONGTEXT)
BEGIN
  DECLARE rc INT DEFAULT 0;
  INSERT INTO tb_DDM_CustomColumnSetting (UserGuid, Category, Value) VALUES (userGUID, Category, Value)
  ON DUPLICATE KEY UPDATE Value = VALUES(Value), UpdateTime = CURRENT_TIMESTAMP(3);
  SELECT rc AS ReturnCode;
END //

CREATE PROCEDURE sp_DDM_QueryProductInfo(IN ID BIGINT, IN Category INT, IN UserGuid LONGTEXT)
BEGIN
  SELECT p.LoggedBy, p.ProductName, p.ProductVersion, p.ServerAddress
  FROM tb_DDM_ProductInfo p
  WHERE p.LoggedBy = (SELECT IF(Category = 0, (SELECT w.LoggedBy FROM tb_WebDetectionLog w WHERE w.ID = ID),
                                              (SELECT m.LoggedBy FROM tb_MessageDetectionlog m WHERE m.ID = ID)));
END //

CREATE PROCEDURE sp_DDM_InitialTaggingWatermark()
BEGIN
  INSERT IGNORE INTO tb_DDM_TaggingWatermark (Category, Watermark) VALUES (0, 0), (1, 0), (2, 0), (3, 0);
END //

CREATE PROCEDURE sp_DDM_UpdateTaggedLogWatermark(IN category INT, IN watermark BIGINT)
BEGIN
  INSERT INTO tb_DDM_TaggingWatermark (Category, Watermark) VALUES (category, watermark)
  ON DUPLICATE KEY UPDATE Watermark = VALUES(Watermark), UpdateTime = CURRENT_TIMESTAMP(3);
END //

-- The next batch (at most divide rows, oldest first) of logs of the category that are past the
-- category's watermark, not tagged yet and, with maxID, not newer than maxID. For attachments
-- and URLs maxID bounds the mail they belong to.
CREATE PROCEDURE sp_DDM_QueryUntaggedLogByBatch(IN category INT, IN divide INT, IN maxID BIGINT)
BEGIN
  DECLARE mark BIGINT;
  SELECT IFNULL(MAX(w.Watermark), 0) INTO mark FROM tb_DDM_TaggingWatermark w WHERE w.Category = category;
  IF category = 0 THEN
    SELECT l.ID AS id, l.SLF_InterestedIP, l.SLF_PeerIP, l.URL, l.DomainName, l.SHA1, l.ECE_SeverityCode, l.URLDetectionType
    FROM tb_WebDetectionLog l
    WHERE l.ID > mark AND (maxID IS NULL OR l.ID <= maxID)
      AND NOT EXISTS (SELECT 1 FROM tb_DDM_3rdPartyTagging t WHERE t.Category = 0 AND t.SID = l.ID)
    ORDER BY l.ID LIMIT divide;
  ELSEIF category = 1 THEN
    SELECT l.ID AS id, l.SLF_Sender, l.SLF_Recipient, l.SLF_MailHeaderFrom, l.SLF_MailHeaderTo, l.SLF_RelayServerIP,
           l.FileRating, l.URLRating, l.SLF_SeverityLevel
    FROM tb_MessageDetectionlog l
    WHERE l.ID > mark AND (maxID IS NULL OR l.ID <= maxID)
      AND NOT EXISTS (SELECT 1 FROM tb_DDM_3rdPartyTagging t WHERE t.Category = 1 AND t.SID = l.ID)
    ORDER BY l.ID LIMIT divide;
  ELSEIF category = 2 THEN
    SELECT a.ID AS id, a.SLF_AttachmentSHA1, a.SLF_SBXRiskLevel
    FROM tb_MessageDetectionAttachment a
    WHERE a.ID > mark AND (maxID IS NULL OR a.LogID <= maxID)
      AND NOT EXISTS (SELECT 1 FROM tb_DDM_3rdPartyTagging t WHERE t.Category = 2 AND t.SID = a.ID)
    ORDER BY a.ID LIMIT divide;
  ELSE
    SELECT u.ID AS id, u.SLF_URL, u.URLDetectionType, u.SLF_SBXRiskLevel
    FROM tb_MessageDetectionURL u
    WHERE u.ID > mark AND (maxID IS NULL OR u.LogID <= maxID)
      AND NOT EXISTS (SELECT 1 FROM tb_DDM_3rdPartyTagging t WHERE t.Category = 3 AND t.SID = u.ID)
    ORDER BY u.ID LIMIT divide;
  END IF;
END //

-- Country of each IPv4 address in the comma-separated list (CountryName NULL when unknown).
CREATE PROCEDURE sp_DDM_QueryIPCountries(IN IPs LONGTEXT)
BEGIN
  SELECT j.ip AS IP, (SELECT c.CountryName FROM tb_DDM_IPCountry c
                      WHERE INET_ATON(j.ip) BETWEEN c.IPFrom AND c.IPTo LIMIT 1) AS CountryName
  FROM JSON_TABLE(CONCAT('["', REPLACE(IFNULL(IPs, ''), ',', '","'), '"]'), '$[*]' COLUMNS (ip VARCHAR(64) PATH '$')) j
  WHERE j.ip <> '';
END //

DELIMITER ;
