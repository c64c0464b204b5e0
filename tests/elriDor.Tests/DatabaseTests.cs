/*
 * Calls Global's logging, configuration, request-logging and reconciliation methods and checks
 * their effects by querying the database directly through Db. Tests that add a configuration row
 * or swap the log connection string undo those changes in finally blocks. Later tests therefore
 * see the original state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using elriDor.Model;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>Global's own database calls against the SQL Server stand-in.</summary>
    [Collection("service")]
    public class DatabaseTests
    {
        private readonly Global rec = Global.getInstance("");

        [Fact]
        public void LogWritesARowIntoTheLogsDatabase()
        {
            string text = "log test " + Guid.NewGuid();
            rec.Log("TEST", "CHECK", text, new DateTime(2026, 1, 2, 3, 4, 5, 6));

            var row = Db.Rows("select srv_Name, eventName, eventType, date from SOExec_Logs where description = @p0", text);
            Assert.Single(row);
            Assert.Equal("elriDor", row[0]["srv_Name"]);
            // The date is stored as yyyyMMddHHmmssfff text, so the 6 milliseconds of the given
            // time end up as the final digits 006.
            Assert.Equal("20260102030405006", row[0]["date"]);
        }

        [Fact]
        public void LogFallsBackToItsTextFileWhenTheDatabaseDoesNotAnswer()
        {
            string connection = rec.LogConString, text = "file log " + Guid.NewGuid();
            try
            {
                // Port 1 on localhost with a two-second timeout makes the connection fail quickly,
                // which sends Log to its text-file fallback.
                rec.LogConString = "Data Source=localhost,1;User ID=x;Password=x;Connect Timeout=2";
                rec.Log("TEST", "CHECK", text, DateTime.Now);
            }
            finally
            {
                rec.LogConString = connection;
            }

            // The fallback file sits under the executable's folder at SOExec_Logs, then year,
            // month and day folders, and is named after the day. The path is built here from the
            // current time.
            string file = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "SOExec_Logs", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), DateTime.Now.ToString("dd"), DateTime.Now.ToString("dd") + ".txt");
            Assert.Contains("eventName : TEST, eventType : CHECK, description : \"" + text + "\"", File.ReadAllText(file));
            Assert.Equal(0, Db.Count("select count(*) from SOExec_Logs where description = @p0", text));

            // When the text file cannot be written either, Log gives up on it instead of retrying forever.
            File.Move(file, file + ".moved");
            // With the file moved away and a directory put at its path, any write to the file
            // fails. The finally block undoes both steps in reverse order so the log file is back
            // afterwards.
            Directory.CreateDirectory(file);
            try
            {
                rec.LogConString = "Data Source=localhost,1;User ID=x;Password=x;Connect Timeout=2";
                // Wait with a 30-second limit turns a hang in Log into a failed assertion instead
                // of a stuck test run.
                Assert.True(Task.Run(() => rec.Log("TEST", "CHECK", text, DateTime.Now)).Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                rec.LogConString = connection;
                Directory.Delete(file);
                File.Move(file + ".moved", file);
            }
        }

        [Fact]
        public void ConfigurationIsReadFromTheLatestRow()
        {
            // Copies the newest configuration row with a few columns changed. output inserted.id
            // hands back the copy's id, and that row becomes the latest one that getSOConfig has
            // to read.
            int id = Convert.ToInt32(Db.Scalar("insert into SOExec_Config (srv_EOBDMsTimeDelay, srv_RTMsTimeDelay, srv_ScheduledMsTimeDelay, srv_RecMsTimeDelay, srv_EOWMsTimeDelay, srv_EOMMsTimeDelay, srv_EODMsTimeDelay, srv_minutesToNotifyMaintenance, srv_autoSwitch, EOBDTime, EOWTime, ScheduledTime, EODTime, ExtTrsfTime, EOMTime, EOWDay, EOMDay, ContactPhoneNumber, dateCreated) "
                + "output inserted.id select srv_EOBDMsTimeDelay, 1234, srv_ScheduledMsTimeDelay, srv_RecMsTimeDelay, srv_EOWMsTimeDelay, srv_EOMMsTimeDelay, srv_EODMsTimeDelay, 45, 1, EOBDTime, EOWTime, ScheduledTime, EODTime, ExtTrsfTime, '2359', 'TUESDAY', 28, ContactPhoneNumber, '20261201103000' from SOExec_Config where id = (select max(id) from SOExec_Config)"));
            try
            {
                SOExec_Config config = rec.getSOConfig();
                Assert.Equal(id, config.id);
                Assert.Equal(1234, config.srv_RTMsTimeDelay);
                Assert.Equal(45, config.srv_minutesToNotifyMaintenance);
                Assert.True(config.srv_autoSwitch);
                Assert.Equal("2359", config.EOMTime);
                Assert.Equal("TUESDAY", config.EOWDay);
                Assert.Equal(28, config.EOMDay);
                // '20261201103000' is yyyyMMddHHmmss text, so it has to read back with hour 10,
                // minute 30 and second 0.
                Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), config.dateCreated);
            }
            finally
            {
                // Deleting the copy makes the previous newest row the latest again for the other
                // tests.
                Db.Execute("delete from SOExec_Config where id = @p0", id);
            }
        }

        [Fact]
        public void InsertReturnsTheNewIdThroughOutputInserted()
        {
            var request = new RestAPIRequest { methodType = "GET", URL = "/payments/X", headers = new System.Collections.Generic.Dictionary<string, string> { { "a", "b" } } };
            int first = int.Parse(rec.pushAPIRequestToDB(request)), second = int.Parse(rec.pushAPIRequestToDB(request));

            // Two inserts in a row must get ids one apart, which holds only while nothing else
            // inserts into ExPay_API_Requests between them.
            Assert.Equal(first + 1, second);
            // The headers dictionary is stored as JSON text.
            Assert.Equal("{\"a\":\"b\"}", Db.Scalar("select headers from ExPay_API_Requests where id = @p0", second));
        }

        [Fact]
        public void ReconciliationCommitsWhenItsProcedureSucceedsAndRollsBackWhenItFails()
        {
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()));
            int tran = Data.Transaction(merchant, 10m);
            // Adding 900000 to a fresh id gives a MapToTrans meant to have no transaction behind
            // it. This drives the failing path of the reconciliation procedure.
            int missing = Data.NewId() + 900000;
            foreach (int t in new[] { tran, missing })
                Db.Execute("insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated) values (@p0, 1, 'x', 'EOBD', 10, 0, 0, @p1, 1, 'SO', 0, '20261201000000000')", merchant, t.ToString());
            // Counting the notifications first lets the test expect exactly one new RECONCILIATION
            // notification from the failing call.
            int notifications = Db.Count("select count(*) from BO_ModuleNotifications where module_name = 'RECONCILIATION'");

            // No transaction behind the SO: the procedure returns no row, and its update is undone.
            Assert.Equal("error", rec.reconcileStandingOrder(new StandingOrder { MerchantID = merchant, MapToTrans = missing.ToString(), TotalAmount = 10, TotalCommission = 0 }));
            // Db.Count reads the IsExecuted value itself as a number here, so 0 means the
            // procedure's update was rolled back.
            Assert.Equal(0, Db.Count("select IsExecuted from SO_History where MapToTrans = @p0", missing.ToString()));
            Assert.Equal(notifications + 1, Db.Count("select count(*) from BO_ModuleNotifications where module_name = 'RECONCILIATION'"));

            Assert.Equal("success", rec.reconcileStandingOrder(new StandingOrder { MerchantID = merchant, MapToTrans = tran.ToString(), TotalAmount = 10, TotalCommission = 0 }));
            Assert.Equal(1, Db.Count("select IsExecuted from SO_History where MapToTrans = @p0", tran.ToString()));
            Assert.Equal(1, Data.Flag(tran));
        }
    }
}
