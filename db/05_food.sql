-- Cattle food: stock, sales to farmers, dealers and dealer payments (FoodService).
DELIMITER //

CREATE TABLE IF NOT EXISTS FoodStock (
  Id       INT AUTO_INCREMENT PRIMARY KEY,
  CenterId INT NOT NULL,
  Name     VARCHAR(200) NOT NULL,
  Date     DATE NOT NULL,
  Quantity DECIMAL(12,2) NOT NULL,
  Sold     DECIMAL(12,2) NOT NULL DEFAULT 0,
  Stock    DECIMAL(12,2) NOT NULL,
  BuyRate  DECIMAL(10,2) NOT NULL DEFAULT 0,
  SaleRate DECIMAL(10,2) NOT NULL DEFAULT 0,
  IsActive TINYINT NOT NULL DEFAULT 1
)//

CREATE TABLE IF NOT EXISTS FoodSales (
  Id          INT AUTO_INCREMENT PRIMARY KEY,
  CenterId    INT NOT NULL,
  FarmerId    INT NOT NULL,
  FoodStockId INT NOT NULL,
  Date        DATE NOT NULL,
  Rate        DECIMAL(10,2) NOT NULL,
  Quantity    DECIMAL(12,2) NOT NULL,
  Amount      DECIMAL(12,2) NOT NULL,
  ReceiptNo   VARCHAR(50),
  CashPayment TINYINT NOT NULL DEFAULT 0,
  PavtiNo     INT,
  CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

CREATE TABLE IF NOT EXISTS FoodDealers (
  Id       INT AUTO_INCREMENT PRIMARY KEY,
  CenterId INT NOT NULL,
  Code     INT NOT NULL,
  Name     VARCHAR(200) NOT NULL,
  Mobile   VARCHAR(20),
  Address  VARCHAR(500),
  Village  VARCHAR(100),
  Taluka   VARCHAR(100),
  District VARCHAR(100),
  Details  VARCHAR(500),
  Status   VARCHAR(20) NOT NULL DEFAULT 'Active'
)//

CREATE TABLE IF NOT EXISTS FoodDealerPayments (
  Id        INT AUTO_INCREMENT PRIMARY KEY,
  CenterId  INT NOT NULL,
  DealerId  INT NOT NULL,
  Date      DATE NOT NULL,
  Type      VARCHAR(10) NOT NULL,
  Amount    DECIMAL(12,2) NOT NULL,
  Note      VARCHAR(500),
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

-- ── Stock ───────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_FoodStock_GetCount(IN p_CenterId INT, IN p_StockOnly TINYINT, IN p_Search VARCHAR(100))
BEGIN
  SELECT COUNT(*) AS TotalCount FROM FoodStock
  WHERE CenterId = p_CenterId AND IsActive = 1 AND (p_StockOnly = 0 OR Stock > 0)
    AND (p_Search IS NULL OR Name LIKE CONCAT('%', p_Search, '%'));
END//

CREATE OR REPLACE PROCEDURE usp_FoodStock_Add(IN p_CenterId INT, IN p_Name VARCHAR(200), IN p_Date DATE,
  IN p_Quantity DECIMAL(12,2), IN p_BuyRate DECIMAL(10,2), IN p_SaleRate DECIMAL(10,2))
BEGIN
  INSERT INTO FoodStock (CenterId, Name, Date, Quantity, Stock, BuyRate, SaleRate)
  VALUES (p_CenterId, p_Name, p_Date, p_Quantity, p_Quantity, p_BuyRate, p_SaleRate);
  SELECT 1 AS Success, '' AS ErrorCode, 'Stock added successfully.' AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_FoodStock_Update(IN p_Id INT, IN p_CenterId INT, IN p_Name VARCHAR(200), IN p_Date DATE,
  IN p_Quantity DECIMAL(12,2), IN p_BuyRate DECIMAL(10,2), IN p_SaleRate DECIMAL(10,2))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM FoodStock WHERE Id = p_Id AND CenterId = p_CenterId AND IsActive = 1) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Stock item not found.' AS Message;
  ELSE
    UPDATE FoodStock SET Name = p_Name, Date = p_Date, Quantity = p_Quantity, Stock = p_Quantity - Sold,
           BuyRate = p_BuyRate, SaleRate = p_SaleRate
     WHERE Id = p_Id;
    SELECT 1 AS Success, '' AS ErrorCode, 'Stock updated successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_FoodStock_Delete(IN p_Id INT, IN p_CenterId INT)
BEGIN
  UPDATE FoodStock SET IsActive = 0 WHERE Id = p_Id AND CenterId = p_CenterId AND IsActive = 1;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Stock item not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'Stock deleted successfully.' AS Message;
  END IF;
END//

-- ── Sales ───────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_FoodSales_GetCount(IN p_CenterId INT, IN p_FromDate DATE, IN p_ToDate DATE, IN p_Search VARCHAR(100))
BEGIN
  SELECT COUNT(*) AS TotalCount FROM FoodSales fs JOIN Farmers f ON f.FarmerId = fs.FarmerId
  WHERE fs.CenterId = p_CenterId AND (p_FromDate IS NULL OR fs.Date >= p_FromDate) AND (p_ToDate IS NULL OR fs.Date <= p_ToDate)
    AND (IFNULL(p_Search, '') = '' OR CONCAT(f.FirstName, ' ', f.LastName) LIKE CONCAT('%', p_Search, '%')
         OR f.FarmerCode LIKE CONCAT('%', p_Search, '%'));
END//

-- Takes a quantity out of a stock item (a negative one gives it back); o_Ok 0 when the item has too little
CREATE OR REPLACE PROCEDURE usp_FoodStock_Move(IN p_CenterId INT, IN p_FoodStockId INT, IN p_Quantity DECIMAL(12,2), OUT o_Ok TINYINT)
BEGIN
  UPDATE FoodStock SET Sold = Sold + p_Quantity, Stock = Stock - p_Quantity
   WHERE Id = p_FoodStockId AND CenterId = p_CenterId AND IsActive = 1 AND Stock >= p_Quantity;
  SET o_Ok = ROW_COUNT() > 0;
END//

CREATE OR REPLACE PROCEDURE usp_FoodSales_Add(IN p_CenterId INT, IN p_FarmerId INT, IN p_FoodStockId INT, IN p_Date DATE,
  IN p_Rate DECIMAL(10,2), IN p_Quantity DECIMAL(12,2), IN p_ReceiptNo VARCHAR(50), IN p_CashPayment TINYINT)
BEGIN
  CALL usp_FoodStock_Move(p_CenterId, p_FoodStockId, p_Quantity, @ok);
  IF @ok = 0 THEN
    SELECT 0 AS Success, 'INSUFFICIENT_STOCK' AS ErrorCode, 'Not enough stock for this quantity.' AS Message;
  ELSE
    INSERT INTO FoodSales (CenterId, FarmerId, FoodStockId, Date, Rate, Quantity, Amount, ReceiptNo, CashPayment, PavtiNo)
    SELECT p_CenterId, p_FarmerId, p_FoodStockId, p_Date, p_Rate, p_Quantity, p_Rate * p_Quantity, p_ReceiptNo, p_CashPayment,
           IFNULL(MAX(PavtiNo), 0) + 1 FROM FoodSales WHERE CenterId = p_CenterId;
    SELECT 1 AS Success, '' AS ErrorCode, 'Sale saved successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_FoodSales_Update(IN p_Id INT, IN p_CenterId INT, IN p_FarmerId INT, IN p_FoodStockId INT,
  IN p_Date DATE, IN p_Rate DECIMAL(10,2), IN p_Quantity DECIMAL(12,2), IN p_ReceiptNo VARCHAR(50), IN p_CashPayment TINYINT)
BEGIN
  DECLARE v_StockId INT;
  DECLARE v_Quantity DECIMAL(12,2);
  SELECT FoodStockId, Quantity INTO v_StockId, v_Quantity FROM FoodSales WHERE Id = p_Id AND CenterId = p_CenterId;
  IF v_StockId IS NULL THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Sale not found.' AS Message;
  ELSE
    START TRANSACTION;
    CALL usp_FoodStock_Move(p_CenterId, v_StockId, -v_Quantity, @ok);
    CALL usp_FoodStock_Move(p_CenterId, p_FoodStockId, p_Quantity, @ok);
    IF @ok = 0 THEN
      ROLLBACK;
      SELECT 0 AS Success, 'INSUFFICIENT_STOCK' AS ErrorCode, 'Not enough stock for this quantity.' AS Message;
    ELSE
      UPDATE FoodSales SET FarmerId = p_FarmerId, FoodStockId = p_FoodStockId, Date = p_Date, Rate = p_Rate,
             Quantity = p_Quantity, Amount = p_Rate * p_Quantity, ReceiptNo = p_ReceiptNo, CashPayment = p_CashPayment
       WHERE Id = p_Id;
      COMMIT;
      SELECT 1 AS Success, '' AS ErrorCode, 'Sale updated successfully.' AS Message;
    END IF;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_FoodSales_Delete(IN p_Id INT, IN p_CenterId INT)
BEGIN
  DECLARE v_StockId INT;
  DECLARE v_Quantity DECIMAL(12,2);
  SELECT FoodStockId, Quantity INTO v_StockId, v_Quantity FROM FoodSales WHERE Id = p_Id AND CenterId = p_CenterId;
  IF v_StockId IS NULL THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Sale not found.' AS Message;
  ELSE
    CALL usp_FoodStock_Move(p_CenterId, v_StockId, -v_Quantity, @ok);
    DELETE FROM FoodSales WHERE Id = p_Id;
    SELECT 1 AS Success, '' AS ErrorCode, 'Sale deleted successfully.' AS Message;
  END IF;
END//

-- ── Dealers ─────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_FoodDealers_GetStats(IN p_CenterId INT)
BEGIN
  SELECT COUNT(*) AS Total, COUNT(CASE WHEN Status = 'Active' THEN 1 END) AS Active,
         COUNT(CASE WHEN Status <> 'Active' THEN 1 END) AS Inactive
  FROM FoodDealers WHERE CenterId = p_CenterId;
END//

CREATE OR REPLACE PROCEDURE usp_FoodDealers_GetData(IN p_CenterId INT, IN p_Search VARCHAR(100), IN p_Page INT, IN p_PageSize INT)
BEGIN
  DECLARE v_Offset INT DEFAULT (GREATEST(p_Page, 1) - 1) * p_PageSize;
  SELECT Id, Code, Name, Mobile, Address, Village, Taluka, District, Details, Status FROM FoodDealers
  WHERE CenterId = p_CenterId AND (p_Search IS NULL OR Name LIKE CONCAT('%', p_Search, '%') OR Mobile LIKE CONCAT('%', p_Search, '%'))
  ORDER BY Code LIMIT v_Offset, p_PageSize;
END//

CREATE OR REPLACE PROCEDURE usp_FoodDealers_Add(IN p_CenterId INT, IN p_Name VARCHAR(200), IN p_Mobile VARCHAR(20),
  IN p_Address VARCHAR(500), IN p_Village VARCHAR(100), IN p_Taluka VARCHAR(100), IN p_District VARCHAR(100),
  IN p_Details VARCHAR(500), IN p_Status VARCHAR(20))
BEGIN
  INSERT INTO FoodDealers (CenterId, Code, Name, Mobile, Address, Village, Taluka, District, Details, Status)
  SELECT p_CenterId, IFNULL(MAX(Code), 0) + 1, p_Name, p_Mobile, p_Address, p_Village, p_Taluka, p_District, p_Details, p_Status
  FROM FoodDealers WHERE CenterId = p_CenterId;
  SELECT 1 AS Success, '' AS ErrorCode, 'Dealer added successfully.' AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_FoodDealers_Update(IN p_Id INT, IN p_CenterId INT, IN p_Name VARCHAR(200), IN p_Mobile VARCHAR(20),
  IN p_Address VARCHAR(500), IN p_Village VARCHAR(100), IN p_Taluka VARCHAR(100), IN p_District VARCHAR(100),
  IN p_Details VARCHAR(500), IN p_Status VARCHAR(20))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM FoodDealers WHERE Id = p_Id AND CenterId = p_CenterId) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Dealer not found.' AS Message;
  ELSE
    UPDATE FoodDealers SET Name = p_Name, Mobile = p_Mobile, Address = p_Address, Village = p_Village, Taluka = p_Taluka,
           District = p_District, Details = p_Details, Status = p_Status
     WHERE Id = p_Id;
    SELECT 1 AS Success, '' AS ErrorCode, 'Dealer updated successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_FoodDealers_Delete(IN p_Id INT, IN p_CenterId INT)
BEGIN
  DELETE FROM FoodDealers WHERE Id = p_Id AND CenterId = p_CenterId;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Dealer not found.' AS Message;
  ELSE
    DELETE FROM FoodDealerPayments WHERE DealerId = p_Id;
    SELECT 1 AS Success, '' AS ErrorCode, 'Dealer deleted successfully.' AS Message;
  END IF;
END//

-- ── Dealer payments ─────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_FoodDealerPayments_GetCount(IN p_CenterId INT, IN p_IncludePaid TINYINT, IN p_Search VARCHAR(100))
BEGIN
  SELECT COUNT(*) AS TotalCount FROM FoodDealers d
  WHERE d.CenterId = p_CenterId AND (IFNULL(p_Search, '') = '' OR d.Name LIKE CONCAT('%', p_Search, '%'))
    AND (p_IncludePaid = 1 OR (SELECT SUM(IF(p.Type = 'Credit', p.Amount, -p.Amount)) FROM FoodDealerPayments p WHERE p.DealerId = d.Id) > 0);
END//

CREATE OR REPLACE PROCEDURE usp_FoodDealerPayments_Add(IN p_CenterId INT, IN p_DealerId INT, IN p_Date DATE,
  IN p_Type VARCHAR(10), IN p_Amount DECIMAL(12,2), IN p_Note VARCHAR(500))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM FoodDealers WHERE Id = p_DealerId AND CenterId = p_CenterId) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Dealer not found.' AS Message;
  ELSEIF p_Type NOT IN ('Credit', 'Debit') THEN
    SELECT 0 AS Success, 'INVALID_TYPE' AS ErrorCode, 'Type must be Credit or Debit.' AS Message;
  ELSE
    INSERT INTO FoodDealerPayments (CenterId, DealerId, Date, Type, Amount, Note)
    VALUES (p_CenterId, p_DealerId, p_Date, p_Type, p_Amount, p_Note);
    SELECT 1 AS Success, '' AS ErrorCode, 'Payment saved successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_FoodDealerPayments_Delete(IN p_Id INT, IN p_CenterId INT)
BEGIN
  DELETE FROM FoodDealerPayments WHERE Id = p_Id AND CenterId = p_CenterId;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Payment not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'Payment deleted successfully.' AS Message;
  END IF;
END//

DELIMITER ;
