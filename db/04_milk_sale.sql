-- Milk sale: customers, sales, the sale rate chart and customer invoices.
DELIMITER //

CREATE TABLE IF NOT EXISTS MilkSaleCustomers (
  CustomerId      INT AUTO_INCREMENT PRIMARY KEY,
  CenterId        INT NOT NULL,
  CustomerCode    INT NOT NULL,
  CustomerName    VARCHAR(200) NOT NULL,
  PhoneNumber     VARCHAR(20),
  MilkType        VARCHAR(10) NOT NULL DEFAULT 'CB',
  CowRate         DECIMAL(10,2),
  BuffaloRate     DECIMAL(10,2),
  CowRateType     VARCHAR(20),
  BuffaloRateType VARCHAR(20),
  Address         VARCHAR(500),
  Village         VARCHAR(100),
  Taluka          VARCHAR(100),
  District        VARCHAR(100),
  Details         VARCHAR(500),
  Status          VARCHAR(20) NOT NULL DEFAULT 'Active',
  IsDeleted       TINYINT NOT NULL DEFAULT 0,
  CreatedBy       INT,
  CreatedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (CenterId, CustomerCode)
)//

CREATE TABLE IF NOT EXISTS MilkSales (
  SaleId     INT AUTO_INCREMENT PRIMARY KEY,
  CenterId   INT NOT NULL,
  CustomerId INT NOT NULL,
  SaleDate   DATE NOT NULL,
  Shift      VARCHAR(20) NOT NULL,
  MilkType   VARCHAR(20) NOT NULL,
  Liter      DECIMAL(10,3) NOT NULL,
  FAT        DECIMAL(5,2) NOT NULL DEFAULT 0,
  SNF        DECIMAL(5,2) NOT NULL DEFAULT 0,
  CLR        DECIMAL(6,2) NOT NULL DEFAULT 0,
  Rate       DECIMAL(10,2) NOT NULL,
  Amount     DECIMAL(12,2) NOT NULL,
  Paid       DECIMAL(12,2) NOT NULL DEFAULT 0,
  CreatedBy  INT,
  CreatedAt  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

CREATE TABLE IF NOT EXISTS MilkSaleRateCharts (
  RateChartId     INT AUTO_INCREMENT PRIMARY KEY,
  CenterId        INT NOT NULL,
  MilkTypeId      INT NOT NULL,
  ChartType       VARCHAR(20) NOT NULL,
  StartingAmount  DECIMAL(10,2) NOT NULL DEFAULT 0,
  AdjustmentValue DECIMAL(10,2) NOT NULL DEFAULT 0,
  FATStepsJson    LONGTEXT,
  SNFStepsJson    LONGTEXT,
  GridJson        LONGTEXT,
  UpdatedBy       INT,
  UpdatedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY (CenterId, MilkTypeId)
)//

CREATE TABLE IF NOT EXISTS MilkSaleInvoices (
  InvoiceId    INT AUTO_INCREMENT PRIMARY KEY,
  CenterId     INT NOT NULL,
  CustomerId   INT NOT NULL,
  FromDate     DATE NOT NULL,
  ToDate       DATE NOT NULL,
  Liter        DECIMAL(12,3) NOT NULL,
  Amount       DECIMAL(12,2) NOT NULL,
  CashReceived DECIMAL(12,2) NOT NULL,
  PrevAmount   DECIMAL(12,2) NOT NULL,
  TotalAmount  DECIMAL(12,2) NOT NULL,
  CreatedBy    INT,
  CreatedAt    DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

-- ── Customers ───────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_MilkSaleCustomer_GetStats(IN p_CenterId INT)
BEGIN
  SELECT COUNT(*) AS Total, COUNT(CASE WHEN Status = 'Active' THEN 1 END) AS Active,
         COUNT(CASE WHEN Status <> 'Active' THEN 1 END) AS Inactive
  FROM MilkSaleCustomers WHERE CenterId = p_CenterId AND IsDeleted = 0;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleCustomer_GetCount(IN p_CenterId INT, IN p_Search VARCHAR(100))
BEGIN
  SELECT COUNT(*) AS TotalCount FROM MilkSaleCustomers
  WHERE CenterId = p_CenterId AND IsDeleted = 0
    AND (p_Search = '' OR CustomerName LIKE CONCAT('%', p_Search, '%') OR CustomerCode = p_Search);
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleCustomer_GetAll(IN p_CenterId INT, IN p_Search VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  SELECT CustomerId AS Id, CustomerCode AS Code, CustomerName AS Name, MilkType, Village, PhoneNumber, Status
  FROM MilkSaleCustomers
  WHERE CenterId = p_CenterId AND IsDeleted = 0
    AND (p_Search = '' OR CustomerName LIKE CONCAT('%', p_Search, '%') OR CustomerCode = p_Search)
  ORDER BY CustomerCode LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleCustomer_Add(IN p_CenterId INT, IN p_CustomerName VARCHAR(200), IN p_PhoneNumber VARCHAR(20),
  IN p_MilkType VARCHAR(10), IN p_CowRate DECIMAL(10,2), IN p_BuffaloRate DECIMAL(10,2), IN p_CowRateType VARCHAR(20),
  IN p_BuffaloRateType VARCHAR(20), IN p_Address VARCHAR(500), IN p_Village VARCHAR(100), IN p_Taluka VARCHAR(100),
  IN p_District VARCHAR(100), IN p_Details VARCHAR(500), IN p_Status VARCHAR(20), IN p_CreatedBy INT)
BEGIN
  DECLARE v_Code INT;
  SELECT IFNULL(MAX(CustomerCode), 0) + 1 INTO v_Code FROM MilkSaleCustomers WHERE CenterId = p_CenterId;
  INSERT INTO MilkSaleCustomers (CenterId, CustomerCode, CustomerName, PhoneNumber, MilkType, CowRate, BuffaloRate,
                                 CowRateType, BuffaloRateType, Address, Village, Taluka, District, Details, Status, CreatedBy)
  VALUES (p_CenterId, v_Code, p_CustomerName, p_PhoneNumber, p_MilkType, p_CowRate, p_BuffaloRate,
          p_CowRateType, p_BuffaloRateType, p_Address, p_Village, p_Taluka, p_District, p_Details, p_Status, p_CreatedBy);
  SELECT 1 AS Success, '' AS ErrorCode, CONCAT('Customer ', v_Code, ' added successfully.') AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleCustomer_Update(IN p_CustomerId INT, IN p_CenterId INT, IN p_CustomerName VARCHAR(200),
  IN p_PhoneNumber VARCHAR(20), IN p_MilkType VARCHAR(10), IN p_CowRate DECIMAL(10,2), IN p_BuffaloRate DECIMAL(10,2),
  IN p_CowRateType VARCHAR(20), IN p_BuffaloRateType VARCHAR(20), IN p_Address VARCHAR(500), IN p_Village VARCHAR(100),
  IN p_Taluka VARCHAR(100), IN p_District VARCHAR(100), IN p_Details VARCHAR(500), IN p_Status VARCHAR(20))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM MilkSaleCustomers WHERE CustomerId = p_CustomerId AND CenterId = p_CenterId AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Customer not found.' AS Message;
  ELSE
    UPDATE MilkSaleCustomers SET CustomerName = p_CustomerName, PhoneNumber = p_PhoneNumber, MilkType = p_MilkType,
           CowRate = p_CowRate, BuffaloRate = p_BuffaloRate, CowRateType = p_CowRateType, BuffaloRateType = p_BuffaloRateType,
           Address = p_Address, Village = p_Village, Taluka = p_Taluka, District = p_District, Details = p_Details,
           Status = p_Status
     WHERE CustomerId = p_CustomerId;
    SELECT 1 AS Success, '' AS ErrorCode, 'Customer updated successfully.' AS Message;
  END IF;
END//

-- ── Sales ───────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_MilkSale_GetCount(IN p_CenterId INT, IN p_SaleDate DATE, IN p_Shift VARCHAR(20),
  IN p_MilkType VARCHAR(20), IN p_Search VARCHAR(100))
BEGIN
  SELECT COUNT(*) AS TotalCount FROM MilkSales s JOIN MilkSaleCustomers c ON c.CustomerId = s.CustomerId
  WHERE s.CenterId = p_CenterId AND (p_SaleDate IS NULL OR s.SaleDate = p_SaleDate)
    AND (p_Shift = '' OR s.Shift = p_Shift) AND (p_MilkType = '' OR s.MilkType = p_MilkType)
    AND (p_Search = '' OR c.CustomerName LIKE CONCAT('%', p_Search, '%') OR c.CustomerCode = p_Search);
END//

CREATE OR REPLACE PROCEDURE usp_MilkSale_GetAll(IN p_CenterId INT, IN p_SaleDate DATE, IN p_Shift VARCHAR(20),
  IN p_MilkType VARCHAR(20), IN p_Search VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  SELECT s.SaleId AS Id, c.CustomerCode AS Code, c.CustomerName AS Name, s.Shift, s.MilkType AS Milk, s.Liter,
         s.FAT, s.SNF, s.CLR, s.Rate, s.Amount, s.Paid, s.Amount - s.Paid AS Balance, s.SaleDate AS Date
  FROM MilkSales s JOIN MilkSaleCustomers c ON c.CustomerId = s.CustomerId
  WHERE s.CenterId = p_CenterId AND (p_SaleDate IS NULL OR s.SaleDate = p_SaleDate)
    AND (p_Shift = '' OR s.Shift = p_Shift) AND (p_MilkType = '' OR s.MilkType = p_MilkType)
    AND (p_Search = '' OR c.CustomerName LIKE CONCAT('%', p_Search, '%') OR c.CustomerCode = p_Search)
  ORDER BY s.SaleDate DESC, s.SaleId DESC LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSale_Add(IN p_CenterId INT, IN p_CustomerId INT, IN p_SaleDate DATE, IN p_Shift VARCHAR(20),
  IN p_MilkType VARCHAR(20), IN p_Liter DECIMAL(10,3), IN p_FAT DECIMAL(5,2), IN p_SNF DECIMAL(5,2), IN p_CLR DECIMAL(6,2),
  IN p_Rate DECIMAL(10,2), IN p_Amount DECIMAL(12,2), IN p_Paid DECIMAL(12,2), IN p_CreatedBy INT)
BEGIN
  INSERT INTO MilkSales (CenterId, CustomerId, SaleDate, Shift, MilkType, Liter, FAT, SNF, CLR, Rate, Amount, Paid, CreatedBy)
  VALUES (p_CenterId, p_CustomerId, p_SaleDate, p_Shift, p_MilkType, p_Liter, p_FAT, p_SNF, p_CLR, p_Rate, p_Amount, p_Paid, p_CreatedBy);
  SELECT 1 AS Success, '' AS ErrorCode, 'Sale saved successfully.' AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSale_Delete(IN p_SaleId INT, IN p_CenterId INT)
BEGIN
  DELETE FROM MilkSales WHERE SaleId = p_SaleId AND CenterId = p_CenterId;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Sale not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'Sale deleted successfully.' AS Message;
  END IF;
END//

-- ── Sale rate chart ─────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_MilkSaleRateChart_Get(IN p_CenterId INT, IN p_MilkTypeId INT)
BEGIN
  SELECT RateChartId, MilkTypeId, ChartType, StartingAmount, AdjustmentValue, FATStepsJson, SNFStepsJson, GridJson
  FROM MilkSaleRateCharts WHERE CenterId = p_CenterId AND MilkTypeId = p_MilkTypeId;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleRateChart_Save(IN p_CenterId INT, IN p_MilkTypeId INT, IN p_ChartType VARCHAR(20),
  IN p_StartingAmount DECIMAL(10,2), IN p_AdjValue DECIMAL(10,2), IN p_FATStepsJson LONGTEXT, IN p_SNFStepsJson LONGTEXT,
  IN p_GridJson LONGTEXT, IN p_UserId INT)
BEGIN
  INSERT INTO MilkSaleRateCharts (CenterId, MilkTypeId, ChartType, StartingAmount, AdjustmentValue, FATStepsJson, SNFStepsJson, GridJson, UpdatedBy)
  VALUES (p_CenterId, p_MilkTypeId, p_ChartType, p_StartingAmount, p_AdjValue, p_FATStepsJson, p_SNFStepsJson, p_GridJson, p_UserId)
  ON DUPLICATE KEY UPDATE ChartType = p_ChartType, StartingAmount = p_StartingAmount, AdjustmentValue = p_AdjValue,
     FATStepsJson = p_FATStepsJson, SNFStepsJson = p_SNFStepsJson, GridJson = p_GridJson, UpdatedBy = p_UserId, UpdatedAt = NOW();
  SELECT 1 AS Success, '' AS ErrorCode, 'Rate chart saved.' AS Message;
END//

-- ── Customer invoices ───────────────────────────────────────────────────────
-- Customers with sales in the range and no invoice over it yet, with their totals, into tmp_MilkSaleInvoice
CREATE OR REPLACE PROCEDURE usp_MilkSaleInvoice_Filter(IN p_CenterId INT, IN p_From DATE, IN p_To DATE, IN p_Search VARCHAR(100))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_MilkSaleInvoice;
  CREATE TEMPORARY TABLE tmp_MilkSaleInvoice AS
  SELECT t.*, t.Amount - t.CashReceived + t.PrevAmount AS TotalAmount
  FROM (
    SELECT c.CustomerId, c.CustomerCode AS Code, c.CustomerName AS Name,
           SUM(s.Liter) AS Liter, SUM(s.Amount) AS Amount, SUM(s.Paid) AS CashReceived,
           IFNULL((SELECT i.TotalAmount FROM MilkSaleInvoices i WHERE i.CustomerId = c.CustomerId AND i.ToDate < p_From
                   ORDER BY i.ToDate DESC, i.InvoiceId DESC LIMIT 1), 0) AS PrevAmount
    FROM MilkSales s JOIN MilkSaleCustomers c ON c.CustomerId = s.CustomerId
    WHERE s.CenterId = p_CenterId AND s.SaleDate BETWEEN p_From AND p_To
      AND (p_Search = '' OR c.CustomerName LIKE CONCAT('%', p_Search, '%') OR CONCAT(c.CustomerCode) = p_Search)
      AND NOT EXISTS (SELECT 1 FROM MilkSaleInvoices i WHERE i.CustomerId = c.CustomerId
                      AND i.FromDate <= p_To AND i.ToDate >= p_From)
    GROUP BY c.CustomerId, c.CustomerCode, c.CustomerName
  ) t;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleInvoice_GetProjectedCount(IN p_CenterId INT, IN p_From DATE, IN p_To DATE, IN p_Search VARCHAR(100))
BEGIN
  CALL usp_MilkSaleInvoice_Filter(p_CenterId, p_From, p_To, p_Search);
  SELECT COUNT(*) AS TotalCount FROM tmp_MilkSaleInvoice;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleInvoice_GetProjected(IN p_CenterId INT, IN p_From DATE, IN p_To DATE,
  IN p_Search VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  CALL usp_MilkSaleInvoice_Filter(p_CenterId, p_From, p_To, p_Search);
  SELECT * FROM tmp_MilkSaleInvoice ORDER BY Code LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleInvoice_Generate(IN p_CenterId INT, IN p_CustomerId INT, IN p_From DATE, IN p_To DATE,
  IN p_Liter DECIMAL(12,3), IN p_Amount DECIMAL(12,2), IN p_CashReceived DECIMAL(12,2), IN p_PrevAmount DECIMAL(12,2),
  IN p_TotalAmount DECIMAL(12,2), IN p_UserId INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM MilkSaleCustomers WHERE CustomerId = p_CustomerId AND CenterId = p_CenterId) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Customer not found.' AS Message;
  ELSEIF EXISTS (SELECT 1 FROM MilkSaleInvoices WHERE CustomerId = p_CustomerId AND FromDate <= p_To AND ToDate >= p_From) THEN
    SELECT 0 AS Success, 'DUPLICATE' AS ErrorCode, 'An invoice already covers this period.' AS Message;
  ELSE
    INSERT INTO MilkSaleInvoices (CenterId, CustomerId, FromDate, ToDate, Liter, Amount, CashReceived, PrevAmount, TotalAmount, CreatedBy)
    VALUES (p_CenterId, p_CustomerId, p_From, p_To, p_Liter, p_Amount, p_CashReceived, p_PrevAmount, p_TotalAmount, p_UserId);
    SELECT 1 AS Success, '' AS ErrorCode, 'Invoice generated.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleInvoice_GetPendingCount(IN p_CenterId INT, IN p_From DATE, IN p_To DATE, IN p_Search VARCHAR(100))
BEGIN
  SELECT COUNT(*) AS TotalCount
  FROM MilkSaleInvoices i JOIN MilkSaleCustomers c ON c.CustomerId = i.CustomerId
  WHERE i.CenterId = p_CenterId AND i.FromDate >= p_From AND i.ToDate <= p_To
    AND (p_Search = '' OR c.CustomerName LIKE CONCAT('%', p_Search, '%') OR c.CustomerCode = p_Search);
END//

CREATE OR REPLACE PROCEDURE usp_MilkSaleInvoice_GetPending(IN p_CenterId INT, IN p_From DATE, IN p_To DATE,
  IN p_Search VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  SELECT i.InvoiceId, i.CustomerId, c.CustomerCode AS Code, c.CustomerName AS Name, i.FromDate, i.ToDate,
         i.Liter, i.Amount, i.CashReceived, i.PrevAmount, i.TotalAmount
  FROM MilkSaleInvoices i JOIN MilkSaleCustomers c ON c.CustomerId = i.CustomerId
  WHERE i.CenterId = p_CenterId AND i.FromDate >= p_From AND i.ToDate <= p_To
    AND (p_Search = '' OR c.CustomerName LIKE CONCAT('%', p_Search, '%') OR c.CustomerCode = p_Search)
  ORDER BY c.CustomerCode, i.FromDate LIMIT v_Offset, p_PageSize;
END//

DELIMITER ;
