-- Database of the WhatsApp report sender. Load as root: mysql < src/schema.sql
CREATE DATABASE IF NOT EXISTS lab;
USE lab;

-- Messages queued by the lab system (IsSend=0); the sender writes each outcome back.
CREATE TABLE IF NOT EXISTS sms_whatsapp (
    SMS_ID INT AUTO_INCREMENT PRIMARY KEY,
    MOBILE_NO VARCHAR(20),
    SMS_TEXT VARCHAR(1000),
    LabNo VARCHAR(50),
    IsSend INT NOT NULL DEFAULT 0,
    EntDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    remark VARCHAR(100),
    dtSent DATETIME
);

-- Messaging API and report service links; the first row with IsActive=1 is used.
CREATE TABLE IF NOT EXISTS sms_whatsapp_setup (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    IsActive TINYINT NOT NULL DEFAULT 1,
    APILink VARCHAR(1000),
    PostData VARCHAR(4000),
    UserName VARCHAR(100),
    UserPassword VARCHAR(100),
    ReportLink VARCHAR(1000),
    prefix VARCHAR(50),
    PDFLink VARCHAR(1000)
);

-- Tests of each lab number; only approved ones have a report to send.
CREATE TABLE IF NOT EXISTS lab_test (
    Test_ID INT AUTO_INCREMENT PRIMARY KEY,
    LabNo VARCHAR(50) NOT NULL,
    IsApproved TINYINT NOT NULL DEFAULT 0
);

DROP PROCEDURE IF EXISTS Get_WhatsApp_TestId;
DELIMITER //
CREATE PROCEDURE Get_WhatsApp_TestId(IN pLabNo VARCHAR(50))
BEGIN
    SELECT Test_ID FROM lab_test WHERE LabNo = pLabNo AND IsApproved = 1;
END //
DELIMITER ;

CREATE USER IF NOT EXISTS 'labsms'@'localhost' IDENTIFIED BY 'labsms';
GRANT ALL ON lab.* TO 'labsms'@'localhost';
