-- Stand-in setup: the active sms_whatsapp_setup row points the messaging API and the report
-- service at stubs/LabServices.exe on 127.0.0.1:8095. Load with: mysql lab < stubs/setup.sql
DELETE FROM sms_whatsapp_setup;
INSERT INTO sms_whatsapp_setup (IsActive, APILink, PostData, UserName, UserPassword, ReportLink, prefix, PDFLink)
VALUES (1,
    'http://127.0.0.1:8095/send?user=USERNAME~password=PASSWORD~to=MOBILENO~text=SMSTEXT~document=LabReport',
    '', 'labuser', 'labpass',
    'http://127.0.0.1:8095/report?format=base64~id=TEST_ID',
    'LabReport', 'http://127.0.0.1:8095/reports/PDFLINK');
