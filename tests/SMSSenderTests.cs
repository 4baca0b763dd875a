/*
 * Checks SMSSender through the rows it leaves in the MySQL queue: when load() runs passes and
 * stop_App() ends them, which rows a pass takes, and the status each failure case ends with, along
 * with DataLog, DeleteLog and Encrypt. The number 987654321 is refused before any send, so these
 * tests need no reply from the messaging API.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class SMSSenderTests
{
    /// <summary>
    /// Statics are per AppDomain, so this keeps the sender made in the test's domain for the later
    /// stop_App() call in that same domain.
    /// </summary>
    private static SMSSender running;

    [Fact]
    public void LoadCreatesSavingPathRunsAtOnceThenOnEachTickUntilStopped()
    {
        TestDb.Reset();
        // Reset has just made SavingPath; deleting it lets the next assert show that load()
        // creates it.
        Directory.Delete(Util.getApp("SavingPath"), true);
        long first = TestDb.Queue("987654321", "first", "L1");
        AppDomain domain = TestDb.DomainWith("SyncInterval", "3000");
        try
        {
            domain.DoCallBack(() => { running = new SMSSender(); running.load(); });
            Assert.True(Directory.Exists(Util.getApp("SavingPath")));
            // The first row is handled within 2.5 s, before the 3 s interval first elapses, so
            // load() runs a pass at once; the second row has to wait for a tick, hence 4.5 s.
            Assert.Equal("-1 Invalid Mobile No.", TestDb.WaitForStatus(first, 2500));
            long second = TestDb.Queue("987654321", "second", "L1");
            Assert.Equal("-1 Invalid Mobile No.", TestDb.WaitForStatus(second, 4500));
            domain.DoCallBack(() => running.stop_App());
            long third = TestDb.Queue("987654321", "third", "L1");
            // Longer than one 3 s interval, so a third row still pending shows that no tick ran
            // after stop_App().
            Thread.Sleep(4000);
            Assert.Equal("0", TestDb.Status(third));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    [Fact]
    public void PendingRowsAreFreshUnsentAndThirtyAPass()
    {
        TestDb.Reset();
        // Thirty-two fresh rows, so a pass that takes at most thirty leaves two for the second
        // pass.
        long[] fresh = Enumerable.Range(0, 32).Select(i => TestDb.Queue("987654321", "fresh", "L1")).ToArray();
        long sent = TestDb.Queue("987654321", "sent", "L1", isSend: 1);
        long old = TestDb.Queue("987654321", "old", "L1", hoursOld: 6);
        SMSSender sender = new SMSSender();

        sender.sendSMS();
        Assert.Equal(30, fresh.Count(id => TestDb.Status(id) != "0"));
        sender.sendSMS();
        Assert.All(fresh, id => Assert.Equal("-1 Invalid Mobile No.", TestDb.Status(id)));
        Assert.Equal("1", TestDb.Status(sent));
        Assert.Equal("0", TestDb.Status(old));

        // With the log folder gone, the single No Data Found file found afterwards can only come
        // from this empty pass.
        Directory.Delete(Util.getApp("LogPath"), true);
        sender.sendSMS();
        Assert.Contains("No Data Found", File.ReadAllText(Directory.GetFiles(Util.getApp("LogPath"), "No Data Found_*").Single()));
    }

    [Fact]
    public void RowsThatCannotBeSentEndWithTheirOutcome()
    {
        TestDb.Reset();
        TestDb.Sql("insert into lab_test (LabNo, IsApproved) values ('L300', 0)");
        long shortNumber = TestDb.Queue("987654321", "text", "L300");
        long noLabNo = TestDb.Queue("9876543210", "text", "");
        long noApprovedTest = TestDb.Queue("9876543210", "text", "L300");
        new SMSSender().sendSMS();
        Assert.Equal("-1 Invalid Mobile No.", TestDb.Status(shortNumber));
        Assert.Equal("-2 Lab No not Found", TestDb.Status(noLabNo));
        Assert.Equal("-3 No Approve Test Found", TestDb.Status(noApprovedTest));

        TestDb.Sql("update sms_whatsapp_setup set IsActive=0");
        long[] noSetup = { TestDb.Queue("9876543210", "text", ""), TestDb.Queue("987654321", "text", "") };
        new SMSSender().sendSMS();
        // With no active setup row, even the nine-digit number ends as -1 Failed rather than as an
        // invalid number.
        Assert.All(noSetup, id => Assert.Equal("-1 Failed", TestDb.Status(id)));
    }

    [Fact]
    public void GeneralLogWritesUnderItsPrefixAndDeleteLogRemovesOldFiles()
    {
        new DataLog { strPrefix = "Test Prefix" }.GeneralLog("a log line");
        string recent = Directory.GetFiles(Util.getApp("LogPath"), "Test Prefix_*").Single();
        Assert.Contains("a log line", File.ReadAllText(recent));

        string old = Path.Combine(Util.getApp("LogPath"), "Old_20200101.txt");
        File.WriteAllText(old, "old");
        // One day past the LogDays cutoff: with LogDays 7, the file is dated eight days back.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-Util.GetInt(Util.getApp("LogDays")) - 1));
        Util.DeleteLog();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public void EncryptIsTheSameForTheSameTextOnly()
    {
        Assert.Equal(Util.Encrypt("L100"), Util.Encrypt("L100"));
        Assert.NotEqual(Util.Encrypt("L100"), Util.Encrypt("L101"));
    }
}
