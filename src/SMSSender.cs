/*
 * Polls a MySQL queue table for unsent messages and delivers each one through an HTTP API whose
 * address and body templates come from a single active setup row, attaching a lab report PDF that
 * it downloads and saves to disk. load starts a timer and a background worker, and each timer tick
 * restarts the worker only when the previous batch has finished, so batches do not overlap. Each
 * batch runs sendSMS, which checks every row, fetches the report through getBase64Report, writes
 * it with SaveReport, posts through SendSMSNEW and records each row's outcome in the table.
 * Successful rows and rows that threw are collected into quoted ID lists and updated in one
 * statement each after the loop.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Timers;
using MySql.Data.MySqlClient;

public class SMSSender
{
    private DBmanager db = new DBmanager();
    private DataLog dl = new DataLog();
    /// <summary>
    /// The one worker instance is what time_Elapsed checks with IsBusy to keep batches from
    /// overlapping.
    /// </summary>
    private BackgroundWorker bwWork = new BackgroundWorker();
    Timer timer1 = new Timer();
    /// <summary>
    /// Meant to run once: a second call would attach a second Elapsed and DoWork handler and call
    /// RunWorkerAsync on a worker that may still be busy, which throws. The saving folder is
    /// created first because SaveReport writes into it without checking. The first batch starts at
    /// once instead of waiting one interval.
    /// </summary>
    public void load()
    {
        if (!Directory.Exists(Util.getApp("SavingPath").ToString()))
        {
            Directory.CreateDirectory(Util.getApp("SavingPath").ToString());
        }
        // Timer intervals are in milliseconds, so a SyncInterval of 60000 polls once a minute; a
        // value of zero or less makes the Interval setter throw.
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }
    /// <summary>
    /// Returns true only for a successful echo reply to a fixed public host. A timeout or
    /// unreachable reply returns false without logging, while an exception, such as a failed name
    /// lookup, is logged under the "Internet" prefix and also returns false.
    /// </summary>
    public bool checkInternetConnection()
    {
        try
        {
            string host = "google.com";

            Ping ping = new Ping();
            PingReply reply = ping.Send(host);
            return reply.Status == IPStatus.Success;
        }
        catch (Exception ex)
        {
            DataLog err = new DataLog();
            err.strPrefix = "Internet";
            err.GeneralLog("" + DateTime.Now + "  " + ex.GetBaseException().ToString());
            return false;
        }
    }
    /// <summary>
    /// Old logs are cleared before each batch. Any exception is logged here so that the worker
    /// completes, IsBusy returns to false and the next tick can start a new batch.
    /// </summary>
    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        try
        {
            Util.DeleteLog();
            sendSMS();
        }
        catch (Exception ex)
        {
            DataLog err = new DataLog();
            err.strPrefix = "Error_database";
            err.GeneralLog(ex.ToString());
        }
    }
    /// <summary>
    /// Runs on a thread-pool thread; a tick that arrives while a batch is still running is dropped,
    /// not queued.
    /// </summary>
    void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }
    /// <summary>
    /// Only stops further ticks; a batch that is already running finishes.
    /// </summary>
    public void stop_App()
    {
        timer1.Stop();
    }

    /// <summary>
    /// Takes at most 30 rows with IsSend=0 whose age has an hour part of 5 or less. A row entered
    /// 5h50m ago gives hour 5 and is picked; one entered 6h ago gives 6 and stays unsent. With no
    /// ORDER BY, the server decides which 30 rows are returned.
    /// </summary>
    public DataTable getSMSList()
    {
        string strQuery = " Select * from sms_whatsapp where IsSend=0 " +
                          " and hour(timediff(now(),EntDate))<=5 Limit 30 ";

        return db.GetDataTable(strQuery);
    }

    /// <summary>
    /// Each row ends with one status: success (set to 1 after the loop), -1 invalid mobile, -2 no
    /// LabNo, -3 no test ID, -4 file link without .pdf, -5 an API reply of "-1", or an exception
    /// (set to -1 'Failed' after the loop). Any nonzero IsSend takes the row out of getSMSList's
    /// selection.
    /// </summary>
    public void sendSMS()
    {
        try
        {
            string FileLink = "";
            DataTable dtSMSList = getSMSList();
            string SMS_ID_New = string.Empty;
            string SMS_Error_New = string.Empty;
            DataLog dl = new DataLog();
            string APIResponse = "";
            if (dtSMSList != null && dtSMSList.Rows.Count > 0)
            {
                // Read once per batch. If no setup row is active, Rows[0] throws inside the
                // per-row try, so every row lands in the error list.
                DataTable dtSMS_AccDet = db.GetDataTable(@" SELECT * from sms_whatsapp_setup where IsActive=1 limit 1; ");

                foreach (DataRow dr in dtSMSList.Rows)
                {
                    try
                    {
                        // The templates are reloaded for each row because the Replace calls below
                        // change these local copies.
                        string apilink = Util.GetString(dtSMS_AccDet.Rows[0]["APILink"]);
                        string PostData = Util.GetString(dtSMS_AccDet.Rows[0]["PostData"]);

                        // Only the length is checked: "98765 4321" has 10 characters and passes,
                        // while a 12-digit number with a country code fails.
                        if (Util.GetString(dr["MOBILE_NO"]).Length == 10)
                        {
                            // The templates store '&' as '~', and it is restored before the
                            // placeholders are filled, so a '~' inside the message text or the
                            // credentials stays as it is. The message text is escaped, so that an
                            // '&', '#', '+' or space in it reaches the API as written.
                            apilink = apilink.Replace("~", "&");
                            apilink = apilink.Replace("MOBILENO", Util.GetString(dr["MOBILE_NO"]));
                            apilink = apilink.Replace("SMSTEXT", Uri.EscapeDataString(Util.GetString(dr["SMS_TEXT"])));
                            // These placeholders are filled only in apilink; the PostData body
                            // gets just the LabReport substitution below.
                            apilink = apilink.Replace("USERNAME", Util.GetString(dtSMS_AccDet.Rows[0]["UserName"]));
                            apilink = apilink.Replace("PASSWORD", Util.GetString(dtSMS_AccDet.Rows[0]["UserPassword"]));

                            if (dr["LabNo"].ToString() != "")
                            {
                                // LabNo is escaped before going into the quoted CALL argument, and
                                // only the first returned row's Test_ID is used.
                                DataTable dtTestID = db.GetDataTable(" CALL Get_WhatsApp_TestId('" + MySqlHelper.EscapeString(dr["LabNo"].ToString()) + "') ");
                                string TestID = dtTestID.Rows.Count > 0 ? dtTestID.Rows[0]["Test_ID"].ToString() : "";

                                if (TestID != "")
                                {
                                    string ReportLink = Util.GetString(dtSMS_AccDet.Rows[0]["ReportLink"]);
                                    ReportLink = ReportLink.Replace("~", "&");
                                    // The encrypted ID is URL-escaped so that it reaches the
                                    // report service as one query value.
                                    ReportLink = ReportLink.Replace("TEST_ID", Uri.EscapeDataString(Util.Encrypt(TestID)));

                                    // The report arrives as base64 text and is saved under the
                                    // encrypted LabNo plus "_" plus the setup prefix, with unsafe
                                    // characters removed by SaveReport: "ab+c/d" with prefix "X"
                                    // gives "abcd_X.pdf". A failed download or decode throws, and
                                    // the row goes to the error list.
                                    string PdfName = SaveReport(getBase64Report(ReportLink), Util.Encrypt(Util.GetString(dr["LabNo"])) + "_" + Util.GetString(dtSMS_AccDet.Rows[0]["prefix"]));
                                    FileLink = dtSMS_AccDet.Rows[0]["PDFLink"].ToString().Replace("PDFLINK", PdfName);

                                    // SaveReport either throws or returns a name ending in ".pdf",
                                    // so this check is false only when the PDFLink template has no
                                    // PDFLINK placeholder and does not itself contain ".pdf".
                                    if (FileLink.ToUpper().Contains(".PDF"))
                                    {
                                        apilink = apilink.Replace("LabReport", FileLink);
                                        PostData = PostData.Replace("LabReport", FileLink);
                                        // Only a reply body of exactly "-1" counts as an API
                                        // failure; any other body, even an empty one, counts as
                                        // success. HTTP errors throw and reach the per-row catch.
                                        APIResponse = SendSMSNEW(apilink, PostData);

                                        if (APIResponse != "-1")
                                        {
                                            dl.strPrefix = "Success";
                                            dl.GeneralLog("  MobileNo > " + dr["MOBILE_NO"].ToString() + ", LabNo > " + dr["LabNo"].ToString() + ", TestID > " + TestID + ", SMS_ID > " + Util.GetString(dr["SMS_ID"]) + " --  APIResonse > " + APIResponse + " :: " + DateTime.Now);

                                            // Builds a quoted, comma-separated list for the IN
                                            // clause in UpdateSMSStatus; IDs 7 then 9 give
                                            // "'7','9'".
                                            SMS_ID_New = SMS_ID_New != string.Empty ? SMS_ID_New + ",'" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "'" : SMS_ID_New + "'" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "'";
                                        }
                                        else
                                        {
                                            // Failures are written for each row right away, while
                                            // successes wait for the batch update.
                                            string strSMSStatus = " update sms_whatsapp set IsSend=-5, remark='Error in API Response', dtSent=NOW() where SMS_ID='" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "' ";

                                            db.ExecuteDML(strSMSStatus);

                                            dl.strPrefix = "Failure API";
                                            dl.GeneralLog("Error in API Response Please Check Error file. : " + Util.GetString(dr["MOBILE_NO"]) + "  " + DateTime.Now);
                                        }
                                    }
                                    else
                                    {
                                        string strSMSStatus = " update sms_whatsapp set IsSend=-4, remark='Lab Report not found', dtSent=NOW() where SMS_ID='" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "' ";

                                        db.ExecuteDML(strSMSStatus);

                                        dl.strPrefix = "Lab Report not found";
                                        dl.GeneralLog("Lab Report not found :  MobileNo > " + dr["MOBILE_NO"].ToString() + ", LabNo > " + dr["LabNo"].ToString() + ", TestID > " + TestID + ",  SMS_ID > " + Util.GetString(dr["SMS_ID"]) + "  " + DateTime.Now);
                                    }
                                }
                                else
                                {
                                    string strSMSStatus = " update sms_whatsapp set IsSend=-3,  remark='No Approve Test Found', dtSent=NOW() where SMS_ID='" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "' ";

                                    db.ExecuteDML(strSMSStatus);

                                    dl.strPrefix = "No Test ID Found";
                                    dl.GeneralLog("No Test ID Found :  MobileNo > " + dr["MOBILE_NO"].ToString() + ", LabNo > " + dr["LabNo"].ToString() + ",  SMS_ID > " + Util.GetString(dr["SMS_ID"]) + "  " + DateTime.Now);
                                }
                            }
                            else
                            {
                                string strSMSStatus = " update sms_whatsapp set IsSend=-2,  remark='Lab No not Found', dtSent=NOW() where SMS_ID='" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "' ";

                                db.ExecuteDML(strSMSStatus);

                                dl.strPrefix = "No Lab No. Found";
                                dl.GeneralLog("No Lab No. Found :  MobileNo > " + dr["MOBILE_NO"].ToString() + ", SMS_ID > " + Util.GetString(dr["SMS_ID"]) + "  " + DateTime.Now);
                            }
                        }
                        else
                        {
                            string strSMSStatus = " update sms_whatsapp set IsSend=-1, remark='Invalid Mobile No.', dtSent=NOW() where SMS_ID='" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "' ";

                            db.ExecuteDML(strSMSStatus);


                            dl.strPrefix = "Wrong Mobile No";
                            dl.GeneralLog("Wrong Mobile No : MobileNo > " + dr["MOBILE_NO"].ToString() + ", SMS_ID > " + Util.GetString(dr["SMS_ID"]) + "  " + DateTime.Now);

                        }

                    }
                    catch (Exception ex)
                    {

                        // These IDs are later set to IsSend=-1, the same code as an invalid mobile
                        // number, but with the remark 'Failed'.
                        SMS_Error_New = SMS_Error_New != string.Empty ? SMS_Error_New + ",'" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "'" : SMS_Error_New + "'" + MySqlHelper.EscapeString(Util.GetString(dr["SMS_ID"])) + "'";

                        dl.strPrefix = "Failure";
                        dl.GeneralLog(ex.ToString() + ",SMSID-" + Util.GetString(dr["SMS_ID"]) + "  " + DateTime.Now);
                    }
                }

                // Successful rows keep IsSend=0 until this update runs, so a run stopped before
                // this point leaves them eligible for the next batch.
                if (SMS_ID_New != string.Empty)
                {
                    UpdateSMSStatus(SMS_ID_New);
                }
                if (SMS_Error_New != string.Empty)
                {
                    UpdateSMSError(SMS_Error_New);
                }
            }
            else
            {
                // Logged on every poll that finds no rows.
                dl.strPrefix = "No Data Found";
                dl.GeneralLog(" **** No Data Found ****  >>" + DateTime.Now);
            }
        }
        catch (Exception ex)
        {
            // Reached when the queue or setup query itself fails; per-row failures are caught
            // inside the loop.
            dl.strPrefix = "Error_database";
            dl.GeneralLog(ex.ToString() + "  " + DateTime.Now);
        }

    }

    /// <summary>
    /// Removes characters that cannot appear in file names or would break the link, including '+'
    /// and '%20', then overwrites any file with the same name. Invalid base64 throws
    /// FormatException, which is rethrown so that sendSMS records the row as failed.
    /// </summary>
    public string SaveReport(string base64String, string PdfName)
    {
        try
        {
            PdfName = PdfName.Replace("+", "");
            PdfName = PdfName.Replace("/", "");
            PdfName = PdfName.Replace(":", "");
            PdfName = PdfName.Replace("*", "");
            PdfName = PdfName.Replace("\"", "");
            PdfName = PdfName.Replace("<", "");
            PdfName = PdfName.Replace(">", "");
            PdfName = PdfName.Replace("|", "");
            PdfName = PdfName.Replace(" ", "");
            PdfName = PdfName.Replace("%20", "");


            string savingPath = Util.getApp("SavingPath").ToString() + "/" + PdfName + ".pdf";

            byte[] bytes = Convert.FromBase64String(base64String);
            File.WriteAllBytes(savingPath, bytes);

            return PdfName + ".pdf";
        }
        catch (Exception ex)
        {
            throw ex;
        }

    }
    /// <summary>
    /// WebClient.UploadData sends a POST with an empty body. The reply is read as ASCII text, which
    /// is enough for base64 because its alphabet is ASCII.
    /// </summary>
    public string getBase64Report(string Path)
    {

        try
        {
            // This setting is process-wide, so it also resets the TLS 1.1 option that SendSMSNEW
            // may have added for later requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new WebClient();

            var postData = "";
            //add post data to request body
            var data = Encoding.ASCII.GetBytes(postData);
            var response = client.UploadData(Path, data);

            return Encoding.ASCII.GetString(response);

        }
        catch (Exception ex)
        {
            throw ex;
        }


    }

    /// <summary>
    /// An empty PostData sends an empty POST marked text/xml, with the message carried in the URL.
    /// Otherwise it sends a JSON POST with 30-second timeouts and an Authentication header taken
    /// from the AuthKey setting. A non-success HTTP status throws WebException, which is passed on
    /// to the caller.
    /// </summary>
    public string SendSMSNEW(string Path, string PostData)
    {

        try
        {
            string responseFromServer = "";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


            if (PostData == "")
            {
                var client = new WebClient();
                var postData = "";
                //add post data to request body
                var data = Encoding.ASCII.GetBytes(postData);
                client.Headers.Add("User-Agent: Other");
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Content-Type", "text/xml");
                var response = client.UploadData(Path, data);

                // Decoding as ASCII turns any non-ASCII reply bytes into '?', which only affects
                // the success log and the "-1" comparison.
                return Encoding.ASCII.GetString(response);
            }
            else
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HttpWebRequest HttpWReq = (HttpWebRequest)WebRequest.Create(Path);
                HttpWReq.Timeout = 30000;
                HttpWReq.ReadWriteTimeout = 30000;

                byte[] data = Encoding.UTF8.GetBytes(PostData);
                HttpWReq.ContentType = "application/json; encoding=utf-8";
                HttpWReq.MediaType = "application/json";
                // The length has to be the UTF-8 byte count, not the character count; "é" is one
                // character but two bytes.
                HttpWReq.ContentLength = data.Length;
                HttpWReq.Accept = "application/json;  encoding=utf-8";
                HttpWReq.Method = "POST";
                HttpWReq.Headers.Add("Authentication", Util.getApp("AuthKey").ToString());

                using (Stream stream = HttpWReq.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)HttpWReq.GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        responseFromServer = streamReader.ReadToEnd();
                    }
                }
                return responseFromServer;
            }

        }
        catch (Exception ex)
        {
            throw ex;

        }


    }


    /// <summary>
    /// Expects a non-empty, already quoted list, because an empty one would produce "IN ()" and
    /// fail; sendSMS checks this before calling. Errors are logged and not rethrown, so the rows
    /// stay at IsSend=0 and can be sent again.
    /// </summary>
    public void UpdateSMSStatus(string SMSID_List)
    {
        try
        {
            string strSQL = " update sms_whatsapp set IsSend=1, remark='Success', dtSent=NOW() where SMS_ID in (" + SMSID_List + ")";
            db.ExecuteDML(strSQL);
        }
        catch (Exception ex)
        {

            dl.strPrefix = "Error_UpdateSuccess";
            dl.GeneralLog(ex.ToString() + "  " + DateTime.Now);
        }

    }
    /// <summary>
    /// Takes the same quoted list format as UpdateSMSStatus; if this update fails, the failed rows
    /// stay at IsSend=0 and are retried while they are still within the age window.
    /// </summary>
    public void UpdateSMSError(string Error_List)
    {
        try
        {
            string strSQL = " update sms_whatsapp set IsSend=-1 , remark='Failed', dtSent=NOW() where SMS_ID in (" + Error_List + ")";
            db.ExecuteDML(strSQL);
        }
        catch (Exception ex)
        {

            dl.strPrefix = "Error_UpdateError";
            dl.GeneralLog(ex.ToString() + "  " + DateTime.Now);
        }

    }

}
