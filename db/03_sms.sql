-- SMS logs, stats, retry and the phone's queue (SmsService, SmsQueueService).
DELIMITER //

CREATE OR REPLACE PROCEDURE usp_Sms_GetLogs(IN p_CenterId INT, IN p_Status VARCHAR(20), IN p_FarmerId INT,
  IN p_DateFrom DATE, IN p_DateTo DATE, IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  DROP TEMPORARY TABLE IF EXISTS tmp_Sms;
  CREATE TEMPORARY TABLE tmp_Sms AS
  SELECT s.SmsId, IFNULL(s.FarmerId, 0) AS FarmerId, f.FarmerCode, CONCAT(f.FirstName, ' ', f.LastName) AS FarmerName,
         s.MobileNumber, s.SmsType, s.Message, s.Status, s.AttemptCount, s.GatewayMsgId, s.GatewayResponse,
         s.SentAt, s.CreatedAt
  FROM SmsLogs s
  LEFT JOIN Farmers f ON f.FarmerId = s.FarmerId
  WHERE s.CenterId = p_CenterId
    AND (IFNULL(p_Status, '') = '' OR s.Status = p_Status)
    AND (p_FarmerId IS NULL OR s.FarmerId = p_FarmerId)
    AND (p_DateFrom IS NULL OR s.CreatedAt >= p_DateFrom)
    AND (p_DateTo IS NULL OR s.CreatedAt < p_DateTo + INTERVAL 1 DAY);
  SELECT COUNT(*) AS TotalCount FROM tmp_Sms;
  SELECT * FROM tmp_Sms ORDER BY SmsId DESC LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_Sms_GetStats(IN p_CenterId INT, IN p_Date DATE)
BEGIN
  SELECT COUNT(*) AS Total,
         COUNT(CASE WHEN Status = 'PENDING' THEN 1 END) AS Pending,
         COUNT(CASE WHEN Status = 'SENT' THEN 1 END) AS Sent,
         COUNT(CASE WHEN Status = 'DELIVERED' THEN 1 END) AS Delivered,
         COUNT(CASE WHEN Status = 'FAILED' THEN 1 END) AS Failed
  FROM SmsLogs WHERE CenterId = p_CenterId AND (p_Date IS NULL OR DATE(CreatedAt) = p_Date);
END//

CREATE OR REPLACE PROCEDURE usp_Sms_GetPending(IN p_CenterId INT, IN p_MaxAttempts INT, IN p_BatchSize INT)
BEGIN
  SELECT SmsId, MobileNumber, SmsType, Message, IFNULL(FarmerId, 0) AS FarmerId, RefId, RefType, AttemptCount
  FROM SmsLogs
  WHERE CenterId = p_CenterId AND Status = 'PENDING' AND AttemptCount < p_MaxAttempts
  ORDER BY SmsId LIMIT p_BatchSize;
END//

-- p_CenterId NULL: any centre's SMS (the gateway's own updates); else only that centre's
CREATE OR REPLACE PROCEDURE usp_Sms_UpdateStatus(IN p_SmsId INT, IN p_Status VARCHAR(20), IN p_GatewayMsgId VARCHAR(100),
  IN p_GatewayResponse TEXT, IN p_CenterId INT)
BEGIN
  UPDATE SmsLogs SET Status = p_Status, GatewayMsgId = p_GatewayMsgId, GatewayResponse = p_GatewayResponse,
         AttemptCount = AttemptCount + 1, SentAt = IF(p_Status = 'SENT', NOW(), SentAt)
   WHERE SmsId = p_SmsId AND (p_CenterId IS NULL OR CenterId = p_CenterId);
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'SMS not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'SMS status updated.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Sms_ResetFailed(IN p_CenterId INT, IN p_SmsId INT)
BEGIN
  UPDATE SmsLogs SET Status = 'PENDING', AttemptCount = 0
   WHERE CenterId = p_CenterId AND Status = 'FAILED' AND (p_SmsId IS NULL OR SmsId = p_SmsId);
  SELECT 1 AS Success, '' AS ErrorCode, CONCAT(ROW_COUNT(), ' SMS reset to pending.') AS Message;
END//

DELIMITER ;
