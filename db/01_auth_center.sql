-- Users, OTPs, tokens, centres and their settings; the procedures of AuthService and CenterInfoService.
DELIMITER //

CREATE TABLE IF NOT EXISTS Languages (
  LangId   INT PRIMARY KEY,
  LangCode VARCHAR(10) NOT NULL
)//
INSERT IGNORE INTO Languages (LangId, LangCode) VALUES (1, 'en'), (2, 'mr'), (3, 'hi')//

CREATE TABLE IF NOT EXISTS States (
  StateId   INT PRIMARY KEY,
  StateName VARCHAR(100) NOT NULL
)//
INSERT IGNORE INTO States (StateId, StateName) VALUES
  (1, 'Maharashtra'), (2, 'Gujarat'), (3, 'Karnataka'), (4, 'Madhya Pradesh'), (5, 'Rajasthan')//

CREATE TABLE IF NOT EXISTS Centers (
  CenterId         INT AUTO_INCREMENT PRIMARY KEY,
  UniqueId         VARCHAR(20),
  CenterNameMT     VARCHAR(200) NOT NULL,
  CenterNameEn     VARCHAR(200) NOT NULL,
  AddressMT        VARCHAR(500),
  AddressEn        VARCHAR(500),
  Village          VARCHAR(100),
  Taluka           VARCHAR(100),
  District         VARCHAR(100),
  State            VARCHAR(100),
  PinCode          VARCHAR(10),
  ChillingCenter   VARCHAR(200),
  VehicleRoute     VARCHAR(200),
  Block            VARCHAR(100),
  Status           VARCHAR(20) NOT NULL DEFAULT 'Active',
  CollectionTypeId INT,
  MilkRateTypeId   INT,
  ShiftId          INT,
  PaymentPeriodId  INT,
  CreatedAt        DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

CREATE TABLE IF NOT EXISTS Users (
  UserId           INT AUTO_INCREMENT PRIMARY KEY,
  CenterId         INT,
  FirstName        VARCHAR(100) NOT NULL,
  LastName         VARCHAR(100) NOT NULL,
  MobileNumber     VARCHAR(15) NOT NULL,
  PasswordHash     VARCHAR(200) NOT NULL,
  PasswordSalt     VARCHAR(200) NOT NULL,
  RoleCode         VARCHAR(20) NOT NULL,
  LangId           INT,
  ReferralCode     VARCHAR(50),
  IsActive         TINYINT NOT NULL DEFAULT 1,
  IsDeleted        TINYINT NOT NULL DEFAULT 0,
  IsMobileVerified TINYINT NOT NULL DEFAULT 1,
  CreatedAt        DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (MobileNumber)
)//

CREATE TABLE IF NOT EXISTS OtpRequests (
  OtpId        INT AUTO_INCREMENT PRIMARY KEY,
  MobileNumber VARCHAR(15) NOT NULL,
  OtpCode      VARCHAR(10) NOT NULL,
  Purpose      VARCHAR(20) NOT NULL,
  IpAddress    VARCHAR(50),
  IsVerified   TINYINT NOT NULL DEFAULT 0,
  IsUsed       TINYINT NOT NULL DEFAULT 0,
  ExpiresAt    DATETIME NOT NULL,
  CreatedAt    DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (MobileNumber, Purpose)
)//

CREATE TABLE IF NOT EXISTS RefreshTokens (
  TokenId    INT AUTO_INCREMENT PRIMARY KEY,
  UserId     INT NOT NULL,
  TokenHash  VARCHAR(100) NOT NULL,
  DeviceInfo VARCHAR(200),
  IpAddress  VARCHAR(50),
  IsRevoked  TINYINT NOT NULL DEFAULT 0,
  ExpiresAt  DATETIME NOT NULL,
  CreatedAt  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (TokenHash)
)//

CREATE TABLE IF NOT EXISTS LoginAudit (
  AuditId      INT AUTO_INCREMENT PRIMARY KEY,
  UserId       INT,
  IsSuccess    TINYINT NOT NULL,
  ErrorMessage VARCHAR(500),
  CreatedAt    DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

CREATE TABLE IF NOT EXISTS CenterBilling (
  CenterId INT PRIMARY KEY,
  Name     VARCHAR(200),
  Address  VARCHAR(500),
  Pincode  VARCHAR(10),
  Phone    VARCHAR(20),
  Email    VARCHAR(100),
  GSTIN    VARCHAR(20)
)//

CREATE TABLE IF NOT EXISTS CenterLocation (
  CenterId  INT PRIMARY KEY,
  Latitude  VARCHAR(30),
  Longitude VARCHAR(30)
)//

CREATE TABLE IF NOT EXISTS CenterSettings (
  CenterId     INT NOT NULL,
  SettingKey   VARCHAR(100) NOT NULL,
  SettingValue TEXT,
  PRIMARY KEY (CenterId, SettingKey)
)//

CREATE TABLE IF NOT EXISTS CenterUsers (
  Id        INT AUTO_INCREMENT PRIMARY KEY,
  CenterId  INT NOT NULL,
  UserId    INT,
  Name      VARCHAR(200) NOT NULL,
  Mobile    VARCHAR(15) NOT NULL,
  Role      VARCHAR(30) NOT NULL,
  IsActive  TINYINT NOT NULL DEFAULT 1,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)//

CREATE TABLE IF NOT EXISTS CenterSubscriptions (
  Id              INT AUTO_INCREMENT PRIMARY KEY,
  CenterId        INT NOT NULL,
  PlanName        VARCHAR(100) NOT NULL,
  Amount          DECIMAL(12,2) NOT NULL DEFAULT 0,
  FromDate        DATE NOT NULL,
  ToDate          DATE NOT NULL,
  TransactionDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  Status          VARCHAR(20) NOT NULL DEFAULT 'Active'
)//

-- The columns LoginUserResult maps, one row a user
CREATE OR REPLACE VIEW vw_AuthUser AS
SELECT u.UserId, u.FirstName, u.LastName, u.MobileNumber, u.PasswordHash, u.PasswordSalt,
       u.IsActive, u.IsDeleted, u.IsMobileVerified, u.RoleCode,
       c.CenterId, c.UniqueId AS CenterCode, c.CenterNameEn AS CenterName,
       (SELECT s.PlanName FROM CenterSubscriptions s
         WHERE s.CenterId = c.CenterId AND s.Status = 'Active' ORDER BY s.Id DESC LIMIT 1) AS PlanCode,
       l.LangCode
FROM Users u
LEFT JOIN Centers c ON c.CenterId = u.CenterId
LEFT JOIN Languages l ON l.LangId = u.LangId//

-- ── Register ────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Auth_Register_SendOtp(IN p_MobileNumber VARCHAR(15), IN p_OtpCode VARCHAR(10), IN p_IpAddress VARCHAR(50))
BEGIN
  IF EXISTS (SELECT 1 FROM Users WHERE MobileNumber = p_MobileNumber AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'MOBILE_EXISTS' AS ErrorCode, 'This mobile number is already registered.' AS Message;
  ELSE
    INSERT INTO OtpRequests (MobileNumber, OtpCode, Purpose, IpAddress, ExpiresAt)
    VALUES (p_MobileNumber, p_OtpCode, 'REGISTER', p_IpAddress, NOW() + INTERVAL 10 MINUTE);
    SELECT 1 AS Success, '' AS ErrorCode, 'OTP sent successfully.' AS Message;
  END IF;
END//

-- Checks the latest unexpired, unused OTP of a number for a purpose; marks it verified or used.
CREATE OR REPLACE PROCEDURE usp_Auth_Otp_Check(IN p_MobileNumber VARCHAR(15), IN p_OtpCode VARCHAR(10),
  IN p_Purpose VARCHAR(20), IN p_MarkUsed TINYINT, OUT o_ErrorCode VARCHAR(30))
BEGIN
  DECLARE v_OtpId INT;
  DECLARE v_Code VARCHAR(10);
  SELECT OtpId, OtpCode INTO v_OtpId, v_Code FROM OtpRequests
   WHERE MobileNumber = p_MobileNumber AND Purpose = p_Purpose AND IsUsed = 0 AND ExpiresAt > NOW()
   ORDER BY OtpId DESC LIMIT 1;
  IF v_OtpId IS NULL THEN
    SET o_ErrorCode = 'OTP_EXPIRED';
  ELSEIF v_Code <> p_OtpCode THEN
    SET o_ErrorCode = 'INVALID_OTP';
  ELSE
    UPDATE OtpRequests SET IsVerified = 1, IsUsed = p_MarkUsed WHERE OtpId = v_OtpId;
    SET o_ErrorCode = '';
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Auth_Register_VerifyOtp(IN p_MobileNumber VARCHAR(15), IN p_OtpCode VARCHAR(10))
BEGIN
  CALL usp_Auth_Otp_Check(p_MobileNumber, p_OtpCode, 'REGISTER', 0, @err);
  SELECT @err = '' AS Success, @err AS ErrorCode,
         CASE @err WHEN '' THEN 'OTP verified successfully.'
                   WHEN 'INVALID_OTP' THEN 'The OTP is incorrect.'
                   ELSE 'The OTP has expired. Please request a new one.' END AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_Auth_Register_Complete(
  IN p_FirstName VARCHAR(100), IN p_LastName VARCHAR(100), IN p_MobileNumber VARCHAR(15),
  IN p_PasswordHash VARCHAR(200), IN p_PasswordSalt VARCHAR(200), IN p_ReferralCode VARCHAR(50), IN p_LangId INT,
  IN p_CenterName VARCHAR(200), IN p_Village VARCHAR(100), IN p_Taluka VARCHAR(100), IN p_District VARCHAR(100),
  IN p_StateId INT, IN p_PinCode VARCHAR(10),
  IN p_CollectionTypeId INT, IN p_MilkRateTypeId INT, IN p_ShiftId INT, IN p_PaymentPeriodId INT)
BEGIN
  DECLARE v_OtpId INT;
  DECLARE v_CenterId INT;
  DECLARE v_UserId INT;
  SELECT OtpId INTO v_OtpId FROM OtpRequests
   WHERE MobileNumber = p_MobileNumber AND Purpose = 'REGISTER' AND IsVerified = 1 AND IsUsed = 0
   ORDER BY OtpId DESC LIMIT 1;
  IF EXISTS (SELECT 1 FROM Users WHERE MobileNumber = p_MobileNumber AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'MOBILE_EXISTS' AS ErrorCode, 'This mobile number is already registered.' AS Message;
  ELSEIF v_OtpId IS NULL THEN
    SELECT 0 AS Success, 'OTP_NOT_VERIFIED' AS ErrorCode, 'Please verify the OTP first.' AS Message;
  ELSE
    INSERT INTO Centers (CenterNameMT, CenterNameEn, Village, Taluka, District, State, PinCode,
                         CollectionTypeId, MilkRateTypeId, ShiftId, PaymentPeriodId)
    VALUES (p_CenterName, p_CenterName, p_Village, p_Taluka, p_District,
            (SELECT StateName FROM States WHERE StateId = p_StateId), p_PinCode,
            p_CollectionTypeId, p_MilkRateTypeId, p_ShiftId, p_PaymentPeriodId);
    SET v_CenterId = LAST_INSERT_ID();
    UPDATE Centers SET UniqueId = CONCAT('DP', LPAD(v_CenterId, 5, '0')) WHERE CenterId = v_CenterId;
    INSERT INTO Users (CenterId, FirstName, LastName, MobileNumber, PasswordHash, PasswordSalt, RoleCode, LangId, ReferralCode)
    VALUES (v_CenterId, p_FirstName, p_LastName, p_MobileNumber, p_PasswordHash, p_PasswordSalt, 'OWNER', p_LangId, p_ReferralCode);
    SET v_UserId = LAST_INSERT_ID();
    INSERT INTO CenterUsers (CenterId, UserId, Name, Mobile, Role)
    VALUES (v_CenterId, v_UserId, CONCAT(p_FirstName, ' ', p_LastName), p_MobileNumber, 'Owner');
    UPDATE OtpRequests SET IsUsed = 1 WHERE OtpId = v_OtpId;
    SELECT 1 AS Success, '' AS ErrorCode, 'Registration completed successfully.' AS Message,
           v_UserId AS UserId, v_CenterId AS CenterId, CONCAT('DP', LPAD(v_CenterId, 5, '0')) AS CenterCode;
  END IF;
END//

-- ── Login, tokens ───────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Auth_Login_GetUser(IN p_MobileNumber VARCHAR(15))
BEGIN
  SELECT * FROM vw_AuthUser WHERE MobileNumber = p_MobileNumber ORDER BY IsDeleted, UserId DESC LIMIT 1;
END//

CREATE OR REPLACE PROCEDURE usp_Auth_Login_Audit(IN p_UserId INT, IN p_IsSuccess TINYINT, IN p_ErrorMessage VARCHAR(500))
BEGIN
  INSERT INTO LoginAudit (UserId, IsSuccess, ErrorMessage) VALUES (p_UserId, p_IsSuccess, p_ErrorMessage);
END//

CREATE OR REPLACE PROCEDURE usp_Auth_RefreshToken_Save(IN p_UserId INT, IN p_TokenHash VARCHAR(100),
  IN p_DeviceInfo VARCHAR(200), IN p_IpAddress VARCHAR(50))
BEGIN
  INSERT INTO RefreshTokens (UserId, TokenHash, DeviceInfo, IpAddress, ExpiresAt)
  VALUES (p_UserId, p_TokenHash, p_DeviceInfo, p_IpAddress, NOW() + INTERVAL 30 DAY);
END//

CREATE OR REPLACE PROCEDURE usp_Auth_RefreshToken_Validate(IN p_TokenHash VARCHAR(100))
BEGIN
  SELECT u.* FROM vw_AuthUser u
  JOIN RefreshTokens t ON t.UserId = u.UserId
  WHERE t.TokenHash = p_TokenHash AND t.IsRevoked = 0 AND t.ExpiresAt > NOW()
    AND u.IsActive = 1 AND u.IsDeleted = 0
  LIMIT 1;
END//

CREATE OR REPLACE PROCEDURE usp_Auth_Logout(IN p_TokenHash VARCHAR(100))
BEGIN
  UPDATE RefreshTokens SET IsRevoked = 1 WHERE TokenHash = p_TokenHash;
END//

-- ── Forgot password ─────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_Auth_ForgotPw_SendOtp(IN p_MobileNumber VARCHAR(15), IN p_OtpCode VARCHAR(10), IN p_IpAddress VARCHAR(50))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Users WHERE MobileNumber = p_MobileNumber AND IsDeleted = 0) THEN
    SELECT 0 AS Success, 'USER_NOT_FOUND' AS ErrorCode, 'No account is registered with this mobile number.' AS Message;
  ELSE
    INSERT INTO OtpRequests (MobileNumber, OtpCode, Purpose, IpAddress, ExpiresAt)
    VALUES (p_MobileNumber, p_OtpCode, 'FORGOT_PW', p_IpAddress, NOW() + INTERVAL 10 MINUTE);
    SELECT 1 AS Success, '' AS ErrorCode, 'OTP sent successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_Auth_ForgotPw_Reset(IN p_MobileNumber VARCHAR(15), IN p_OtpCode VARCHAR(10),
  IN p_NewPasswordHash VARCHAR(200), IN p_NewPasswordSalt VARCHAR(200), IN p_IpAddress VARCHAR(50))
BEGIN
  CALL usp_Auth_Otp_Check(p_MobileNumber, p_OtpCode, 'FORGOT_PW', 1, @err);
  IF @err = '' THEN
    UPDATE Users SET PasswordHash = p_NewPasswordHash, PasswordSalt = p_NewPasswordSalt
     WHERE MobileNumber = p_MobileNumber AND IsDeleted = 0;
  END IF;
  SELECT @err = '' AS Success, @err AS ErrorCode,
         CASE @err WHEN '' THEN 'Password reset successfully.'
                   WHEN 'INVALID_OTP' THEN 'The OTP is incorrect.'
                   ELSE 'The OTP has expired. Please request a new one.' END AS Message;
END//

-- ── Centre ──────────────────────────────────────────────────────────────────
CREATE OR REPLACE PROCEDURE usp_CenterInfo_Update(IN p_CenterId INT, IN p_CenterNameMT VARCHAR(200), IN p_CenterNameEn VARCHAR(200),
  IN p_Village VARCHAR(100), IN p_Taluka VARCHAR(100), IN p_District VARCHAR(100), IN p_State VARCHAR(100),
  IN p_AddressMT VARCHAR(500), IN p_ChillingCenter VARCHAR(200), IN p_VehicleRoute VARCHAR(200), IN p_Block VARCHAR(100),
  IN p_Status VARCHAR(20))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Centers WHERE CenterId = p_CenterId) THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'Center not found.' AS Message;
  ELSE
    UPDATE Centers SET CenterNameMT = p_CenterNameMT, CenterNameEn = p_CenterNameEn, Village = p_Village,
           Taluka = p_Taluka, District = p_District, State = p_State, AddressMT = p_AddressMT,
           ChillingCenter = p_ChillingCenter, VehicleRoute = p_VehicleRoute, Block = p_Block, Status = p_Status
     WHERE CenterId = p_CenterId;
    SELECT 1 AS Success, '' AS ErrorCode, 'Center updated successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_CenterBilling_Update(IN p_CenterId INT, IN p_Name VARCHAR(200), IN p_Address VARCHAR(500),
  IN p_Pincode VARCHAR(10), IN p_Phone VARCHAR(20), IN p_Email VARCHAR(100), IN p_GSTIN VARCHAR(20))
BEGIN
  INSERT INTO CenterBilling (CenterId, Name, Address, Pincode, Phone, Email, GSTIN)
  VALUES (p_CenterId, p_Name, p_Address, p_Pincode, p_Phone, p_Email, p_GSTIN)
  ON DUPLICATE KEY UPDATE Name = p_Name, Address = p_Address, Pincode = p_Pincode,
                          Phone = p_Phone, Email = p_Email, GSTIN = p_GSTIN;
  SELECT 1 AS Success, '' AS ErrorCode, 'Billing details saved.' AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_CenterLocation_Update(IN p_CenterId INT, IN p_Latitude VARCHAR(30), IN p_Longitude VARCHAR(30))
BEGIN
  INSERT INTO CenterLocation (CenterId, Latitude, Longitude) VALUES (p_CenterId, p_Latitude, p_Longitude)
  ON DUPLICATE KEY UPDATE Latitude = p_Latitude, Longitude = p_Longitude;
  SELECT 1 AS Success, '' AS ErrorCode, 'Location saved.' AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_CenterSettings_Update(IN p_CenterId INT, IN p_SettingKey VARCHAR(100), IN p_SettingValue TEXT)
BEGIN
  INSERT INTO CenterSettings (CenterId, SettingKey, SettingValue) VALUES (p_CenterId, p_SettingKey, p_SettingValue)
  ON DUPLICATE KEY UPDATE SettingValue = p_SettingValue;
  SELECT 1 AS Success, '' AS ErrorCode, 'Setting saved.' AS Message;
END//

CREATE OR REPLACE PROCEDURE usp_CenterUsers_Add(IN p_CenterId INT, IN p_Name VARCHAR(200), IN p_Mobile VARCHAR(15), IN p_Role VARCHAR(30))
BEGIN
  IF EXISTS (SELECT 1 FROM CenterUsers WHERE CenterId = p_CenterId AND Mobile = p_Mobile AND IsActive = 1) THEN
    SELECT 0 AS Success, 'DUPLICATE' AS ErrorCode, 'A user with this mobile number already exists.' AS Message;
  ELSE
    INSERT INTO CenterUsers (CenterId, Name, Mobile, Role) VALUES (p_CenterId, p_Name, p_Mobile, p_Role);
    SELECT 1 AS Success, '' AS ErrorCode, 'User added successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_CenterUsers_Delete(IN p_CenterId INT, IN p_UserId INT)
BEGIN
  UPDATE CenterUsers SET IsActive = 0 WHERE Id = p_UserId AND CenterId = p_CenterId AND IsActive = 1;
  IF ROW_COUNT() = 0 THEN
    SELECT 0 AS Success, 'NOT_FOUND' AS ErrorCode, 'User not found.' AS Message;
  ELSE
    SELECT 1 AS Success, '' AS ErrorCode, 'User removed successfully.' AS Message;
  END IF;
END//

CREATE OR REPLACE PROCEDURE usp_CenterSubscriptions_Add(IN p_CenterId INT, IN p_PlanName VARCHAR(100), IN p_Amount DECIMAL(12,2),
  IN p_FromDate DATE, IN p_ToDate DATE)
BEGIN
  UPDATE CenterSubscriptions SET Status = 'Expired' WHERE CenterId = p_CenterId AND Status = 'Active';
  INSERT INTO CenterSubscriptions (CenterId, PlanName, Amount, FromDate, ToDate) VALUES (p_CenterId, p_PlanName, p_Amount, p_FromDate, p_ToDate);
  SELECT 1 AS Success, '' AS ErrorCode, 'Subscription added successfully.' AS Message;
END//

DELIMITER ;
