-- Farmers, milk collection, rate charts and the SMS queue that a collection fills.
DELIMITER //

CREATE TABLE IF NOT EXISTS Farmers (
  FarmerId      INT AUTO_INCREMENT PRIMARY KEY,
  CenterId      INT NOT NULL,
  FarmerCode    VARCHAR(20) NOT NULL,
  FirstName     VARCHAR(100) NOT NULL,
  LastName      VARCHAR(100) NOT NULL,
  NameEnglish   VARCHAR(200),
  PhoneNumber   VARCHAR(20),
  MobileNumber  VARCHAR(20),
  MilkTypeId    INT NOT NULL DEFAULT 1,
  BankName      VARCHAR(100),
  BankBranch    VARCHAR(100),
  AccountNumber VARCHAR(30),
  IFSCCode      VARCHAR(20),
  IsActive      TINYINT NOT NULL DEFAULT 1,
  IsDeleted     TINYINT NOT NULL DEFAULT 0,
  CreatedBy     INT,
  UpdatedBy     INT,
  CreatedAt     DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (CenterId, FarmerCode)
)//

CREATE TABLE IF NOT EXISTS Collections (
  CollectionId   INT AUTO_INCREMENT PRIMARY KEY,
  CenterId       INT NOT NULL,
  FarmerId       INT NOT NULL,
  CollectionDate DATE NOT NULL,
  Shift          INT NOT NULL,
  MilkTypeId     INT NOT NULL,
  Quantity       DECIMAL(10,3) NOT NULL,
  FAT            DECIMAL(5,2) NOT NULL,
  SNF            DECIMAL(5,2) NOT NULL,
  CLR            DECIMAL(6,2) NOT NULL DEFAULT 0,
  Rate           DECIMAL(10,2) NOT NULL,
  Amount         DECIMAL(12,2) NOT NULL,
  CreatedBy      INT,
  UpdatedBy      INT,
  CreatedAt      DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY (CenterId, FarmerId, CollectionDate, Shift, MilkTypeId)
)//

CREATE TABLE IF NOT EXISTS RateCharts (
  RateChartId     INT AUTO_INCREMENT PRIMARY KEY,
  CenterId        INT NOT NULL,
  MilkTypeId      INT NOT NULL,
  ChartType       VARCHAR(20) NOT NULL,
  StartingAmount  DECIMAL(10,2) NOT NULL DEFAULT 0,
  AdjustmentValue DECIMAL(10,2) NOT NULL DEFAULT 0,
  IsActive        TINYINT NOT NULL DEFAULT 1,
  GridJson        LONGTEXT,
  FATStepsJson    LONGTEXT,
  SNFStepsJson    LONGTEXT,
  UpdatedBy       INT,
  UpdatedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY (CenterId, MilkTypeId)
)//

CREATE TABLE IF NOT EXISTS SmsLogs (
  SmsId           INT AUTO_INCREMENT PRIMARY KEY,
  CenterId        INT NOT NULL,
  FarmerId        INT,
  MobileNumber    VARCHAR(20) NOT NULL,
  SmsType         VARCHAR(30) NOT NULL,
  Message         TEXT NOT NULL,
  Status          VARCHAR(20) NOT NULL DEFAULT 'PENDING',
  AttemptCount    INT NOT NULL DEFAULT 0,
  GatewayMsgId    VARCHAR(100),
  GatewayResponse TEXT,
  RefId           INT,
  RefType         VARCHAR(30),
  CreatedBy       INT,
  SentAt          DATETIME,
  CreatedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (CenterId, Status)
)//

-- ── Farmers ─────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Farmer_GetAll(IN p_CenterId INT, IN p_SearchTerm VARCHAR(100))
BEGIN
  SELECT * FROM Farmers
  WHERE CenterId = p_CenterId AND IsDeleted = 0
    AND (IFNULL(p_SearchTerm, '') = '' OR FarmerCode LIKE CONCAT('%', p_SearchTerm, '%')
         OR CONCAT(FirstName, ' ', LastName) LIKE CONCAT('%', p_SearchTerm, '%')
         OR NameEnglish LIKE CONCAT('%', p_SearchTerm, '%'))
  ORDER BY CAST(FarmerCode AS UNSIGNED), FarmerCode;
END//

CREATE OR REPLACE PROCEDURE usp_Farmer_GetById(IN p_FarmerId INT, IN p_CenterId INT)
BEGIN
  SELECT *, CONCAT(FirstName, ' ', LastName) AS FarmerName FROM Farmers
  WHERE FarmerId = p_FarmerId AND CenterId = p_CenterId AND IsDeleted = 0;
END//

CREATE OR REPLACE PROCEDURE usp_Farmer_GetByCode(IN p_CenterId INT, IN p_FarmerCode VARCHAR(20))
BEGIN
  SELECT FarmerId, FarmerCode, CONCAT(FirstName, ' ', LastName) AS FarmerName, MilkTypeId FROM Farmers
  WHERE CenterId = p_CenterId AND FarmerCode = p_FarmerCode AND IsDeleted = 0 AND IsActive = 1;
END//

CREATE OR REPLACE PROCEDURE usp_Farmer_GetStats(IN p_CenterId INT)
BEGIN
  SELECT COUNT(*) AS Total, COUNT(CASE WHEN IsActive = 1 THEN 1 END) AS Active,
         COUNT(CASE WHEN IsActive = 0 THEN 1 END) AS Inactive
  FROM Farmers WHERE CenterId = p_CenterId AND IsDeleted = 0;
END//

CREATE OR REPLACE PROCEDURE usp_Farmer_Add(IN p_CenterId INT, IN p_FarmerCode VARCHAR(20),
  IN p_FirstName VARCHAR(100), IN p_LastName VARCHAR(100), IN p_NameEnglish VARCHAR(200),
  IN p_PhoneNumber VARCHAR(20), IN p_MobileNumber VARCHAR(20), IN p_MilkTypeId INT,
  IN p_BankName VARCHAR(100), IN p_BankBranch VARCHAR(100), IN p_AccountNumber VARCHAR(30), IN p_IFSCCode VARCHAR(20),
  IN p_CreatedBy INT)
BEGIN
  DECLARE v_Code VARCHAR(20) DEFAULT NULLIF(TRIM(p_FarmerCode), '');
  IF v_Code IS NULL THEN
    SELECT IFNULL(MAX(CAST(FarmerCode AS UNSIGNED)), 0) + 1 INTO v_Code FROM Farmers WHERE CenterId = p_CenterId;
  END IF;
  IF EXISTS (SELECT 1 FROM Farmers WHERE CenterId = p_CenterId AND FarmerCode = v_Code AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'DUPLICATE_CODE' AS ErrorCode, CONCAT('Farmer code ', v_Code, ' is already used.') AS Message;
  ELSE
    INSERT INTO Farmers (CenterId, FarmerCode, FirstName, LastName, NameEnglish, PhoneNumber, MobileNumber, MilkTypeId,
                         BankName, BankBranch, AccountNumber, IFSCCode, CreatedBy)
    VALUES (p_CenterId, v_Code, p_FirstName, p_LastName, p_NameEnglish, p_PhoneNumber, p_MobileNumber, p_MilkTypeId,
            p_BankName, p_BankBranch, p_AccountNumber, p_IFSCCode, p_CreatedBy);
    SELECT 1 AS Success, '' AS ErrorCode, CONCAT('Farmer ', v_Code, ' added successfully.') AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Farmer_Update(IN p_CenterId INT, IN p_FarmerId INT, IN p_FarmerCode VARCHAR(20),
  IN p_FirstName VARCHAR(100), IN p_LastName VARCHAR(100), IN p_NameEnglish VARCHAR(200),
  IN p_PhoneNumber VARCHAR(20), IN p_MobileNumber VARCHAR(20), IN p_MilkTypeId INT,
  IN p_BankName VARCHAR(100), IN p_BankBranch VARCHAR(100), IN p_AccountNumber VARCHAR(30), IN p_IFSCCode VARCHAR(20),
  IN p_UpdatedBy INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Farmers WHERE FarmerId = p_FarmerId AND CenterId = p_CenterId AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Farmer not found.' AS Message;
  ELSEIF EXISTS (SELECT 1 FROM Farmers WHERE CenterId = p_CenterId AND FarmerCode = TRIM(p_FarmerCode)
                 AND FarmerId <> p_FarmerId AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'DUPLICATE_CODE' AS ErrorCode, CONCAT('Farmer code ', p_FarmerCode, ' is already used.') AS Message;
  ELSE
    UPDATE Farmers SET FarmerCode = IFNULL(NULLIF(TRIM(p_FarmerCode), ''), FarmerCode), FirstName = p_FirstName,
           LastName = p_LastName, NameEnglish = p_NameEnglish, PhoneNumber = p_PhoneNumber, MobileNumber = p_MobileNumber,
           MilkTypeId = p_MilkTypeId, BankName = p_BankName, BankBranch = p_BankBranch, AccountNumber = p_AccountNumber,
           IFSCCode = p_IFSCCode, UpdatedBy = p_UpdatedBy
     WHERE FarmerId = p_FarmerId;
    SELECT 1 AS Success, '' AS ErrorCode, 'Farmer updated successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Farmer_ToggleActive(IN p_CenterId INT, IN p_FarmerId INT, IN p_UpdatedBy INT)
BEGIN
  UPDATE Farmers SET IsActive = 1 - IsActive, UpdatedBy = p_UpdatedBy
   WHERE FarmerId = p_FarmerId AND CenterId = p_CenterId AND IsDeleted = 0;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Farmer not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'Farmer status changed.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Farmer_Delete(IN p_CenterId INT, IN p_FarmerId INT, IN p_DeletedBy INT)
BEGIN
  UPDATE Farmers SET IsDeleted = 1, UpdatedBy = p_DeletedBy
   WHERE FarmerId = p_FarmerId AND CenterId = p_CenterId AND IsDeleted = 0;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Farmer not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'Farmer deleted successfully.' AS Message;
  END IF;
END//

-- ── Collection ──────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Collection_Add(IN p_CenterId INT, IN p_FarmerId INT, IN p_CollectionDate DATE,
  IN p_Shift INT, IN p_MilkTypeId INT, IN p_Quantity DECIMAL(10,3), IN p_FAT DECIMAL(5,2), IN p_SNF DECIMAL(5,2),
  IN p_CLR DECIMAL(6,2), IN p_Rate DECIMAL(10,2), IN p_Amount DECIMAL(12,2), IN p_CreatedBy INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Farmers WHERE FarmerId = p_FarmerId AND CenterId = p_CenterId AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Farmer not found.' AS Message;
  ELSEIF EXISTS (SELECT 1 FROM Collections WHERE CenterId = p_CenterId AND FarmerId = p_FarmerId
                 AND CollectionDate = p_CollectionDate AND Shift = p_Shift AND MilkTypeId = p_MilkTypeId) THEN
    SELECT 0 AS Success, 'DUPLICATE' AS ErrorCode, 'Collection already exists for this farmer on this date and shift.' AS Message;
  ELSE
    INSERT INTO Collections (CenterId, FarmerId, CollectionDate, Shift, MilkTypeId, Quantity, FAT, SNF, CLR, Rate, Amount, CreatedBy)
    VALUES (p_CenterId, p_FarmerId, p_CollectionDate, p_Shift, p_MilkTypeId, p_Quantity, p_FAT, p_SNF, p_CLR, p_Rate, p_Amount, p_CreatedBy);
    SELECT 1 AS Success, '' AS ErrorCode, 'Collection saved successfully.' AS Message, LAST_INSERT_ID() AS CollectionId;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Collection_Update(IN p_CenterId INT, IN p_CollectionId INT, IN p_Quantity DECIMAL(10,3),
  IN p_FAT DECIMAL(5,2), IN p_SNF DECIMAL(5,2), IN p_CLR DECIMAL(6,2), IN p_Rate DECIMAL(10,2), IN p_Amount DECIMAL(12,2),
  IN p_UpdatedBy INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Collections WHERE CollectionId = p_CollectionId AND CenterId = p_CenterId) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Collection not found.' AS Message;
  ELSE
    UPDATE Collections SET Quantity = p_Quantity, FAT = p_FAT, SNF = p_SNF, CLR = p_CLR, Rate = p_Rate,
           Amount = p_Amount, UpdatedBy = p_UpdatedBy
     WHERE CollectionId = p_CollectionId;
    SELECT 1 AS Success, '' AS ErrorCode, 'Collection updated successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Collection_Delete(IN p_CenterId INT, IN p_CollectionId INT, IN p_DeletedBy INT)
BEGIN
  DELETE FROM Collections WHERE CollectionId = p_CollectionId AND CenterId = p_CenterId;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Collection not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'Collection deleted successfully.' AS Message;
  END IF;
END//

-- The filtered collection rows (CollectionRow columns) into tmp_Collection, for a count or a page
CREATE OR REPLACE PROCEDURE usp_Collection_Filter(IN p_CenterId INT, IN p_Date DATE, IN p_Shift INT, IN p_MilkTypeId INT,
  IN p_SearchTerm VARCHAR(100), IN p_FarmerCode VARCHAR(20))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_Collection;
  CREATE TEMPORARY TABLE tmp_Collection AS
  SELECT c.CollectionId, f.FarmerCode AS Code, CONCAT(f.FirstName, ' ', f.LastName) AS Name, c.FarmerId,
         c.Shift, IF(c.Shift = 1, 'Morning', 'Evening') AS ShiftName,
         c.MilkTypeId, IF(c.MilkTypeId = 2, 'Buffalo', 'Cow') AS MilkTypeName,
         c.Quantity, c.FAT, c.SNF, c.CLR, c.Rate, c.Amount, DATE_FORMAT(c.CollectionDate, '%Y-%m-%d') AS CollectionDate
  FROM Collections c
  JOIN Farmers f ON f.FarmerId = c.FarmerId
  WHERE c.CenterId = p_CenterId
    AND (p_Date IS NULL OR c.CollectionDate = p_Date)
    AND (p_Shift IS NULL OR c.Shift = p_Shift)
    AND (p_MilkTypeId IS NULL OR c.MilkTypeId = p_MilkTypeId)
    AND (IFNULL(p_FarmerCode, '') = '' OR f.FarmerCode = p_FarmerCode)
    AND (IFNULL(p_SearchTerm, '') = '' OR f.FarmerCode LIKE CONCAT('%', p_SearchTerm, '%')
         OR CONCAT(f.FirstName, ' ', f.LastName) LIKE CONCAT('%', p_SearchTerm, '%'));
END//

CREATE OR REPLACE PROCEDURE usp_Collection_GetAll_Count(IN p_CenterId INT, IN p_Date DATE, IN p_Shift INT,
  IN p_MilkTypeId INT, IN p_SearchTerm VARCHAR(100))
BEGIN
  CALL usp_Collection_Filter(p_CenterId, p_Date, p_Shift, p_MilkTypeId, p_SearchTerm, NULL);
  SELECT COUNT(*) AS TotalCount FROM tmp_Collection;
END//

CREATE OR REPLACE PROCEDURE usp_Collection_Page(IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  SELECT * FROM tmp_Collection ORDER BY CollectionDate DESC, Shift, CAST(Code AS UNSIGNED), CollectionId
  LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_Collection_GetAll_Data(IN p_CenterId INT, IN p_Date DATE, IN p_Shift INT,
  IN p_MilkTypeId INT, IN p_SearchTerm VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  CALL usp_Collection_Filter(p_CenterId, p_Date, p_Shift, p_MilkTypeId, p_SearchTerm, NULL);
  CALL usp_Collection_Page(p_Page, p_PageSize);
END//

CREATE OR REPLACE PROCEDURE usp_Collection_GetForAdjustment_Count(IN p_CenterId INT, IN p_Date DATE,
  IN p_FarmerCode VARCHAR(20), IN p_Shift INT, IN p_MilkTypeId INT)
BEGIN
  CALL usp_Collection_Filter(p_CenterId, p_Date, p_Shift, p_MilkTypeId, NULL, p_FarmerCode);
  SELECT COUNT(*) AS TotalCount FROM tmp_Collection;
END//

CREATE OR REPLACE PROCEDURE usp_Collection_GetForAdjustment_Data(IN p_CenterId INT, IN p_Date DATE,
  IN p_FarmerCode VARCHAR(20), IN p_Shift INT, IN p_MilkTypeId INT, IN p_Page INT, IN p_PageSize INT)
BEGIN
  CALL usp_Collection_Filter(p_CenterId, p_Date, p_Shift, p_MilkTypeId, NULL, p_FarmerCode);
  CALL usp_Collection_Page(p_Page, p_PageSize);
END//

CREATE OR REPLACE PROCEDURE usp_Collection_GetStats(IN p_CenterId INT, IN p_Date DATE)
BEGIN
  SELECT COUNT(*) AS TotalEntries, IFNULL(SUM(Quantity), 0) AS TotalQuantity, IFNULL(SUM(Amount), 0) AS TotalAmount,
         IFNULL(AVG(FAT), 0) AS AvgFAT, IFNULL(AVG(SNF), 0) AS AvgSNF, IFNULL(AVG(Rate), 0) AS AvgRate,
         COUNT(CASE WHEN Shift = 1 THEN 1 END) AS MorningCount, COUNT(CASE WHEN Shift = 2 THEN 1 END) AS EveningCount
  FROM Collections WHERE CenterId = p_CenterId AND CollectionDate = p_Date;
END//

CREATE OR REPLACE PROCEDURE usp_Collection_GetForRateUpdate(IN p_CenterId INT, IN p_Date DATE)
BEGIN
  SELECT CollectionId, MilkTypeId, FAT, SNF, Quantity FROM Collections
  WHERE CenterId = p_CenterId AND CollectionDate = p_Date;
END//

CREATE OR REPLACE PROCEDURE usp_Collection_SetRate(IN p_CenterId INT, IN p_CollectionId INT, IN p_Rate DECIMAL(10,2),
  IN p_Amount DECIMAL(12,2), IN p_UpdatedBy INT)
BEGIN
  UPDATE Collections SET Rate = p_Rate, Amount = p_Amount, UpdatedBy = p_UpdatedBy
   WHERE CollectionId = p_CollectionId AND CenterId = p_CenterId;
  SELECT 1 AS Success, '' AS ErrorCode, 'Rate updated.' AS Message;
END//

-- ── Rate chart ──────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_RateChart_Get(IN p_CenterId INT, IN p_MilkTypeId INT)
BEGIN
  SELECT RateChartId, CenterId, MilkTypeId, ChartType, StartingAmount, AdjustmentValue, IsActive,
         GridJson, FATStepsJson, SNFStepsJson
  FROM RateCharts WHERE CenterId = p_CenterId AND MilkTypeId = p_MilkTypeId AND IsActive = 1;
END//

CREATE OR REPLACE PROCEDURE usp_RateChart_Save(IN p_CenterId INT, IN p_MilkTypeId INT, IN p_ChartType VARCHAR(20),
  IN p_StartingAmount DECIMAL(10,2), IN p_AdjustmentValue DECIMAL(10,2), IN p_FATStepsJson LONGTEXT,
  IN p_SNFStepsJson LONGTEXT, IN p_UserId INT)
BEGIN
  INSERT INTO RateCharts (CenterId, MilkTypeId, ChartType, StartingAmount, AdjustmentValue, FATStepsJson, SNFStepsJson, UpdatedBy)
  VALUES (p_CenterId, p_MilkTypeId, p_ChartType, p_StartingAmount, p_AdjustmentValue, p_FATStepsJson, p_SNFStepsJson, p_UserId)
  ON DUPLICATE KEY UPDATE ChartType = p_ChartType, StartingAmount = p_StartingAmount, AdjustmentValue = p_AdjustmentValue,
     FATStepsJson = p_FATStepsJson, SNFStepsJson = p_SNFStepsJson, IsActive = 1, UpdatedBy = p_UserId, UpdatedAt = NOW();
  SELECT 1 AS Success, '' AS ErrorCode, 'Rate chart saved successfully.' AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_RateChart_SaveGrid(IN p_CenterId INT, IN p_MilkTypeId INT, IN p_StartingAmount DECIMAL(10,2),
  IN p_AdjustmentValue DECIMAL(10,2), IN p_GridJson LONGTEXT, IN p_UserId INT)
BEGIN
  INSERT INTO RateCharts (CenterId, MilkTypeId, ChartType, StartingAmount, AdjustmentValue, GridJson, UpdatedBy)
  VALUES (p_CenterId, p_MilkTypeId, 'EXCEL', p_StartingAmount, p_AdjustmentValue, p_GridJson, p_UserId)
  ON DUPLICATE KEY UPDATE ChartType = 'EXCEL', StartingAmount = p_StartingAmount, AdjustmentValue = p_AdjustmentValue,
     GridJson = p_GridJson, IsActive = 1, UpdatedBy = p_UserId, UpdatedAt = NOW();
  SELECT 1 AS Success, '' AS ErrorCode, 'Rate chart imported successfully.' AS Message;
END//

-- ── SMS queue ───────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Sms_Queue(IN p_CenterId INT, IN p_FarmerId INT, IN p_Mobile VARCHAR(20),
  IN p_SmsType VARCHAR(30), IN p_Message TEXT, IN p_RefId INT, IN p_RefType VARCHAR(30), IN p_CreatedBy INT)
BEGIN
  INSERT INTO SmsLogs (CenterId, FarmerId, MobileNumber, SmsType, Message, RefId, RefType, CreatedBy)
  VALUES (p_CenterId, p_FarmerId, p_Mobile, p_SmsType, p_Message, p_RefId, p_RefType, p_CreatedBy);
  SELECT 1 AS Success, '' AS ErrorCode, 'SMS queued.' AS Message, LAST_INSERT_ID() AS SmsId;
END//

DELIMITER ;
