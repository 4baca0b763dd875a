/*
 * Checks, after a whole pass, the saved report file, the lines LabServices records and each row's
 * final status, in URL mode, JSON mode and the refused cases.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

/// <summary>
/// Sends through the stand-in of stubs/LabServices.cs started on 127.0.0.1:8095 (services.sh).
/// </summary>
public class SendTests
{
    /// <summary>
    /// The name the tests expect for a lab number's saved report and its link: the Encrypt text
    /// with '+' and '/' dropped.
    /// </summary>
    private static string PdfName(string labNo)
    {
        return Util.Encrypt(labNo).Replace("+", "").Replace("/", "") + "_LabReport.pdf";
    }

    [Fact]
    public void UrlModeSavesEachReportAndSendsItsLink()
    {
        TestDb.Reset();
        // Test id 4 encrypts to a text with a '+' in it. L200 is added after it, so the counter
        // gives L200 a free id.
        TestDb.Sql("insert into lab_test (Test_ID, LabNo, IsApproved) values (4, 'L100', 1); insert into lab_test (LabNo, IsApproved) values ('L200', 1)");
        // The recorded text must equal this one exactly, so ~, +, & and # have to come through the
        // query string unchanged.
        long first = TestDb.Queue("9876543210", "Report~ready: A+B & C #1", "L100");
        long second = TestDb.Queue("9876543211", "Second report", "L200");
        new SMSSender().sendSMS();

        Assert.Equal("1 Success", TestDb.Status(first));
        Assert.Equal("1 Success", TestDb.Status(second));
        // LabServices writes the id it receives into the PDF text, so this shows the report was
        // asked for with the encrypted Test_ID, not with the lab number.
        Assert.Contains("(Lab report of test " + Util.Encrypt("4") + ")", File.ReadAllText(Path.Combine(Util.getApp("SavingPath"), PdfName("L100"))));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(Util.getApp("SavingPath"), PdfName("L200"))));
        Assert.Equal(new[]
        {
            "9876543210\tReport~ready: A+B & C #1\thttp://127.0.0.1:8095/reports/" + PdfName("L100"),
            "9876543211\tSecond report\thttp://127.0.0.1:8095/reports/" + PdfName("L200")
        }, File.ReadAllLines(TestDb.SentFile));
    }

    [Fact]
    public void JsonModePostsTheLinkWithTheAuthKey()
    {
        TestDb.Reset("L100");
        // Though PostData sets document to LabReport, the record still expects the report link as
        // the document.
        TestDb.Sql("update sms_whatsapp_setup set PostData=@p0", "{\"document\":\"LabReport\"}");
        long sent = TestDb.Queue("9876543210", "report", "L100");
        new SMSSender().sendSMS();
        Assert.Equal("1 Success", TestDb.Status(sent));
        Assert.Equal(new[] { "9876543210\treport\thttp://127.0.0.1:8095/reports/" + PdfName("L100") }, File.ReadAllLines(TestDb.SentFile));

        long refused = TestDb.Queue("9876543210", "report", "L100");
        // LabServices answers 401 to the wrong key, and that leaves the row as -1 Failed.
        AppDomain domain = TestDb.DomainWith("AuthKey", "wrong-key");
        try
        {
            domain.DoCallBack(() => new SMSSender().sendSMS());
        }
        finally
        {
            AppDomain.Unload(domain);
        }
        Assert.Equal("-1 Failed", TestDb.Status(refused));
    }

    [Fact]
    public void NoPdfLinkAndRefusedCredentialsAreNotSent()
    {
        TestDb.Reset("L100");
        TestDb.Sql("update sms_whatsapp_setup set PDFLink='http://127.0.0.1:8095/reports/none'");
        long noPdf = TestDb.Queue("9876543210", "report", "L100");
        new SMSSender().sendSMS();
        Assert.Equal("-4 Lab Report not found", TestDb.Status(noPdf));
        // A pass leaves SSL 3.0 out of the protocols allowed for outgoing requests.
        Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));

        TestDb.Reset("L100");
        TestDb.Sql("update sms_whatsapp_setup set UserPassword='wrong'");
        long refused = TestDb.Queue("9876543210", "report", "L100");
        new SMSSender().sendSMS();
        Assert.Equal("-5 Error in API Response", TestDb.Status(refused));
        // Reset deleted the record file, so its absence shows that the refused send recorded
        // nothing.
        Assert.False(File.Exists(TestDb.SentFile));
    }
}
