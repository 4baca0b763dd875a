using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test data in the database of App.config (the tests empty its tables), the stand-in's files and
/// settings changed for one test.
/// </summary>
public static class TestDb
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string SentFile = Path.Combine(Root, "stubs/sent.txt");

    public static DataTable Sql(string sql, params object[] values)
    {
        DataTable dt = new DataTable();
        using (MySqlConnection con = new MySqlConnection(Util.getApp("ConnectionString")))
        using (MySqlDataAdapter da = new MySqlDataAdapter(sql, con))
        {
            for (int i = 0; i < values.Length; i++)
            {
                da.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
            }
            da.Fill(dt);
        }
        return dt;
    }

    /// <summary>
    /// Empties the queue and the tests, makes the stand-in's setup row of stubs/setup.sql the active
    /// one and marks the given lab numbers as having an approved test. SavingPath is made, as load()
    /// makes it before the first pass.
    /// </summary>
    public static void Reset(params string[] approvedLabNos)
    {
        Sql("delete from sms_whatsapp; delete from lab_test; " + File.ReadAllText(Path.Combine(Root, "stubs/setup.sql")));
        foreach (string labNo in approvedLabNos)
        {
            Sql("insert into lab_test (LabNo, IsApproved) values (@p0, 1)", labNo);
        }
        File.Delete(SentFile);
        Directory.CreateDirectory(Util.getApp("SavingPath"));
    }

    public static long Queue(string mobileNo, string text, string labNo, int isSend = 0, int hoursOld = 0)
    {
        return Convert.ToInt64(Sql("insert into sms_whatsapp (MOBILE_NO, SMS_TEXT, LabNo, IsSend, EntDate) values (@p0, @p1, @p2, @p3, now() - interval @p4 hour); select last_insert_id()", mobileNo, text, labNo, isSend, hoursOld).Rows[0][0]);
    }

    /// <summary>
    /// IsSend and remark of the row, for example "-1 Invalid Mobile No.", or "0" while pending.
    /// </summary>
    public static string Status(long smsId)
    {
        return Util.GetString(Sql("select concat_ws(' ', IsSend, remark) from sms_whatsapp where SMS_ID=@p0", smsId).Rows[0][0]);
    }

    public static string WaitForStatus(long smsId, int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        while (Status(smsId) == "0" && DateTime.Now < end)
        {
            Thread.Sleep(100);
        }
        return Status(smsId);
    }

    /// <summary>
    /// An AppDomain of its own whose App.config has the one setting changed; the SMSSender that runs
    /// in it reads that value. App.config itself stays as it is.
    /// </summary>
    public static AppDomain DomainWith(string key, string value)
    {
        string config = Path.Combine(Path.GetTempPath(), "BackEnd.Tests." + key + ".config");
        File.WriteAllText(config, Regex.Replace(File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), "key=\"" + key + "\" value=\"[^\"]*\"", "key=\"" + key + "\" value=\"" + value + "\""));
        return AppDomain.CreateDomain(key, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
    }
}
