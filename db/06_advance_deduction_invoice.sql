-- Advances, deductions and farmer invoices (AdvanceService, DeductionService, InvoiceService).
DELIMITER //

CREATE TABLE IF NOT EXISTS Advances (
  AdvanceId    INT AUTO_INCREMENT PRIMARY KEY,
  CenterId     INT NOT NULL,
  FarmerId     INT NOT NULL,
  Date         DATE NOT NULL,
  Amount       DECIMAL(12,2) NOT NULL,
  PaidAmount   DECIMAL(12,2) NOT NULL DEFAULT 0,
  InterestRate DECIMAL(6,2),
  Comments     VARCHAR(500),
  IsDeleted    TINYINT NOT NULL DEFAULT 0,
  CreatedBy    INT,
  DeletedBy    INT,
  CreatedAt    DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

CREATE TABLE IF NOT EXISTS DeductionTypes (
  Id   INT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL
)//
INSERT IGNORE INTO DeductionTypes (Id, Name) VALUES
  (1, 'Cattle Feed'), (2, 'Veterinary'), (3, 'Insurance'), (4, 'Share Capital'), (5, 'Other')//

CREATE TABLE IF NOT EXISTS Deductions (
  DeductionId     INT AUTO_INCREMENT PRIMARY KEY,
  CenterId        INT NOT NULL,
  FarmerId        INT NOT NULL,
  DeductionTypeId INT NOT NULL,
  Date            DATE NOT NULL,
  Amount          DECIMAL(12,2) NOT NULL,
  Comments        VARCHAR(500),
  CreatedBy       INT,
  CreatedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

CREATE TABLE IF NOT EXISTS FarmerInvoices (
  InvoiceId      INT AUTO_INCREMENT PRIMARY KEY,
  CenterId       INT NOT NULL,
  FarmerId       INT NOT NULL,
  FromDate       DATE NOT NULL,
  ToDate         DATE NOT NULL,
  Quantity       DECIMAL(12,3) NOT NULL,
  MilkAmount     DECIMAL(12,2) NOT NULL,
  TotalDeduction DECIMAL(12,2) NOT NULL,
  TotalAmount    DECIMAL(12,2) NOT NULL,
  Balance        DECIMAL(12,2) NOT NULL,
  Payment        DECIMAL(12,2) NOT NULL,
  CreatedBy      INT,
  CreatedAt      DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

-- ── Advances ────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Advance_Add(IN p_CenterId INT, IN p_FarmerId INT, IN p_Date DATE, IN p_Amount DECIMAL(12,2),
  IN p_InterestRate DECIMAL(6,2), IN p_Comments VARCHAR(500), IN p_CreatedBy INT)
BEGIN
  INSERT INTO Advances (CenterId, FarmerId, Date, Amount, InterestRate, Comments, CreatedBy)
  VALUES (p_CenterId, p_FarmerId, p_Date, p_Amount, p_InterestRate, p_Comments, p_CreatedBy);
  SELECT 1 AS Success, '' AS ErrorCode, 'Advance added successfully.' AS Message, LAST_INSERT_ID() AS AdvanceId;
END//

CREATE OR REPLACE PROCEDURE usp_Advance_Delete(IN p_CenterId INT, IN p_AdvanceId INT, IN p_DeletedBy INT)
BEGIN
  UPDATE Advances SET IsDeleted = 1, DeletedBy = p_DeletedBy
   WHERE AdvanceId = p_AdvanceId AND CenterId = p_CenterId AND IsDeleted = 0;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Advance not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'Advance deleted successfully.' AS Message;
  END IF;
END//

-- ── Deductions ──────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Deduction_GetTypes()
BEGIN
  SELECT Id, Name FROM DeductionTypes ORDER BY Id;
END//

CREATE OR REPLACE PROCEDURE usp_Deduction_GetFarmerCount(IN p_CenterId INT, IN p_Search VARCHAR(100))
BEGIN
  SELECT COUNT(DISTINCT d.FarmerId) AS TotalCount
  FROM Deductions d JOIN Farmers f ON f.FarmerId = d.FarmerId
  WHERE d.CenterId = p_CenterId
    AND (p_Search = '' OR CONCAT(f.FirstName, ' ', f.LastName) LIKE CONCAT('%', p_Search, '%')
         OR f.FarmerCode LIKE CONCAT('%', p_Search, '%'));
END//

CREATE OR REPLACE PROCEDURE usp_Deduction_GetFarmerList(IN p_CenterId INT, IN p_Search VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  SELECT ROW_NUMBER() OVER (ORDER BY CAST(f.FarmerCode AS UNSIGNED), f.FarmerCode) AS SrNo,
         f.FarmerCode, CONCAT(f.FirstName, ' ', f.LastName) AS FarmerName, f.PhoneNumber, SUM(d.Amount) AS TotalAmount
  FROM Deductions d JOIN Farmers f ON f.FarmerId = d.FarmerId
  WHERE d.CenterId = p_CenterId
    AND (p_Search = '' OR CONCAT(f.FirstName, ' ', f.LastName) LIKE CONCAT('%', p_Search, '%')
         OR f.FarmerCode LIKE CONCAT('%', p_Search, '%'))
  GROUP BY f.FarmerId, f.FarmerCode, f.FirstName, f.LastName, f.PhoneNumber
  ORDER BY SrNo LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_Deduction_Add(IN p_CenterId INT, IN p_FarmerId INT, IN p_DeductionTypeId INT, IN p_Date DATE,
  IN p_Amount DECIMAL(12,2), IN p_Comments VARCHAR(500), IN p_CreatedBy INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM DeductionTypes WHERE Id = p_DeductionTypeId) THEN
    SELECT 0 AS Success, 'INVALID_TYPE' AS ErrorCode, 'Deduction type not found.' AS Message;
  ELSE
    INSERT INTO Deductions (CenterId, FarmerId, DeductionTypeId, Date, Amount, Comments, CreatedBy)
    VALUES (p_CenterId, p_FarmerId, p_DeductionTypeId, p_Date, p_Amount, p_Comments, p_CreatedBy);
    SELECT 1 AS Success, '' AS ErrorCode, 'Deduction added successfully.' AS Message;
  END IF;
END//

-- ── Farmer invoices ─────────────────────────────────────────────────────────
-- Per farmer with collections in the range and no invoice over it yet, into tmp_Invoice:
-- Quantity and MilkAmount from collections; TotalDeduction = deductions + credit food sales of the range;
-- TotalAmount = MilkAmount - TotalDeduction; Balance = the farmer's advances still unpaid;
-- Payment = what is paid out now: TotalAmount, never below 0.
CREATE OR REPLACE PROCEDURE usp_Invoice_Filter(IN p_CenterId INT, IN p_FromDate DATE, IN p_ToDate DATE, IN p_Search VARCHAR(100))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_Invoice;
  CREATE TEMPORARY TABLE tmp_Invoice AS
  SELECT t.*, t.MilkAmount - t.TotalDeduction AS TotalAmount, GREATEST(t.MilkAmount - t.TotalDeduction, 0) AS Payment
  FROM (
    SELECT f.FarmerId, f.FarmerCode AS Code, CONCAT(f.FirstName, ' ', f.LastName) AS Name,
           SUM(c.Quantity) AS Quantity, SUM(c.Amount) AS MilkAmount,
           IFNULL((SELECT SUM(d.Amount) FROM Deductions d WHERE d.FarmerId = f.FarmerId
                   AND d.Date BETWEEN p_FromDate AND p_ToDate), 0)
         + IFNULL((SELECT SUM(s.Amount) FROM FoodSales s WHERE s.FarmerId = f.FarmerId AND s.CashPayment = 0
                   AND s.Date BETWEEN p_FromDate AND p_ToDate), 0) AS TotalDeduction,
           IFNULL((SELECT SUM(a.Amount - a.PaidAmount) FROM Advances a WHERE a.FarmerId = f.FarmerId AND a.IsDeleted = 0), 0) AS Balance
    FROM Collections c JOIN Farmers f ON f.FarmerId = c.FarmerId
    WHERE c.CenterId = p_CenterId AND c.CollectionDate BETWEEN p_FromDate AND p_ToDate
      AND (p_Search = '' OR CONCAT(f.FirstName, ' ', f.LastName) LIKE CONCAT('%', p_Search, '%')
           OR f.FarmerCode LIKE CONCAT('%', p_Search, '%'))
      AND NOT EXISTS (SELECT 1 FROM FarmerInvoices i WHERE i.FarmerId = f.FarmerId
                      AND i.FromDate <= p_ToDate AND i.ToDate >= p_FromDate)
    GROUP BY f.FarmerId, f.FarmerCode, f.FirstName, f.LastName
  ) t;
END//

CREATE OR REPLACE PROCEDURE usp_Invoice_GetProjectedCount(IN p_CenterId INT, IN p_FromDate DATE, IN p_ToDate DATE, IN p_Search VARCHAR(100))
BEGIN
  CALL usp_Invoice_Filter(p_CenterId, p_FromDate, p_ToDate, p_Search);
  SELECT COUNT(*) AS TotalCount FROM tmp_Invoice;
END//

CREATE OR REPLACE PROCEDURE usp_Invoice_GetProjected(IN p_CenterId INT, IN p_FromDate DATE, IN p_ToDate DATE,
  IN p_Search VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  CALL usp_Invoice_Filter(p_CenterId, p_FromDate, p_ToDate, p_Search);
  SELECT * FROM tmp_Invoice ORDER BY CAST(Code AS UNSIGNED), Code LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_Invoice_Generate(IN p_CenterId INT, IN p_FarmerId INT, IN p_FromDate DATE, IN p_ToDate DATE,
  IN p_Quantity DECIMAL(12,3), IN p_MilkAmt DECIMAL(12,2), IN p_TotalDed DECIMAL(12,2), IN p_TotalAmt DECIMAL(12,2),
  IN p_Balance DECIMAL(12,2), IN p_Payment DECIMAL(12,2), IN p_CreatedBy INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Farmers WHERE FarmerId = p_FarmerId AND CenterId = p_CenterId) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Farmer not found.' AS Message;
  ELSEIF EXISTS (SELECT 1 FROM FarmerInvoices WHERE FarmerId = p_FarmerId AND FromDate <= p_ToDate AND ToDate >= p_FromDate) THEN
    SELECT 0 AS Success, 'DUPLICATE' AS ErrorCode, 'An invoice already covers this period.' AS Message;
  ELSE
    INSERT INTO FarmerInvoices (CenterId, FarmerId, FromDate, ToDate, Quantity, MilkAmount, TotalDeduction, TotalAmount,
                                Balance, Payment, CreatedBy)
    VALUES (p_CenterId, p_FarmerId, p_FromDate, p_ToDate, p_Quantity, p_MilkAmt, p_TotalDed, p_TotalAmt,
            p_Balance, p_Payment, p_CreatedBy);
    SELECT 1 AS Success, '' AS ErrorCode, 'Invoice generated.' AS Message;
  END IF;
END//

DELIMITER ;
