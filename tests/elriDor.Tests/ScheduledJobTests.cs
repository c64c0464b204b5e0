/*
 * Runs the scheduled standing-order job directly and checks the rows it leaves in the shared
 * database: External_Payments, SO_History, each sale's isReconciled flag, back-office
 * notifications and mail. xUnit builds a new instance for each test, so the constructor runs
 * before every test, and every test gets a clean start. Each test then seeds its own merchants and
 * sales through Data, calls ScheduledWorkProcess with a null sender and arguments, and asserts on
 * the results.
 */
using System;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>ScheduledWorkProcess in the ScheduledTime hour.</summary>
    [Collection("service")]
    public class ScheduledJobTests
    {
        private readonly ServiceFixture fixture;

        public ScheduledJobTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            // Without this, active standing orders left by earlier tests would also run and could
            // change the rows and counts asserted below.
            Data.CloseStandingOrders();
            // HH is the two-digit 24-hour hour, such as "09", so every test starts inside its
            // scheduled hour.
            Db.Execute("update SOExec_Config set ScheduledTime = @p0", DateTime.Now.ToString("HH"));
        }

        [Fact]
        public void ScheduledStandingOrderIsPaidAndRecorded()
        {
            int merchant = Data.Merchant("Scheduled", Data.AstroIban(Data.NewId()), commission: 2);
            int tran = Data.Transaction(merchant, 250m, fee: 1m);

            fixture.Service.ScheduledWorkProcess(null, null);

            Assert.Equal("PENDING EXECUTION", Db.Scalar("select PaymentStatus from External_Payments where MapToTrans = @p0", tran.ToString()));
            var so = Db.Rows("select SOType, TotalAmount, TotalFee from SO_History where MapToTrans = @p0", tran.ToString());
            Assert.Equal("Scheduled", so[0]["SOType"]);
            // 244 matches 250 less the 1 fee and 2 percent of 250, which is 5.
            Assert.Equal(244m, so[0]["TotalAmount"]);
            Assert.Equal(1m, so[0]["TotalFee"]);
            Assert.Equal(1, Data.Flag(tran));
        }

        [Fact]
        public void PrepaidScheduledStandingOrderIsReconciledAndItsReportMailed()
        {
            int merchant = Data.Merchant("Scheduled", Data.AstroIban(Data.NewId()), isPrepaid: true);
            int tran = Data.Transaction(merchant, 45m);

            fixture.Service.ScheduledWorkProcess(null, null);

            Assert.Equal(1, Data.Flag(tran));
            Assert.Equal(1, Db.Count("select count(*) from SO_History where MapToTrans = @p0 and IsExecuted = 1 and SOType = 'Scheduled'", tran.ToString()));
            // The subject names the merchant as Data.Merchant builds its name: "Merchant "
            // followed by its id.
            Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
        }

        [Fact]
        public void WalletSalesOfTwoMerchantsAreBothPaid()
        {
            int first = Data.Merchant("Scheduled", Data.AstroIban(Data.NewId())), second = Data.Merchant("Scheduled", Data.AstroIban(Data.NewId()));
            // Both sales have the wallet transaction type, so one run has to pay two different
            // merchants.
            int firstSale = Data.Transaction(first, 40m, "WalletToPhiloShopic"), secondSale = Data.Transaction(second, 60m, "WalletToPhiloShopic");

            fixture.Service.ScheduledWorkProcess(null, null);

            Assert.Equal(1, Data.Flag(firstSale));
            Assert.Equal(1, Data.Flag(secondSale));
        }

        [Fact]
        public void UnknownBankIsNotifiedOnceAndATransferWaitingAfterItIsNot()
        {
            // Transfers to banks other than ASTRO wait: the last hour for them has passed.
            Db.Execute("update SOExec_Config set ExtTrsfTime = @p0", (DateTime.Now.Hour - 1).ToString());
            // The finally block sets ExtTrsfTime back to 14, so later tests are not left with a
            // transfer hour that has already passed.
            try
            {
                // Both IBANs are valid GB numbers. The NONE bank is expected to raise the
                // BIC-or-name notification, and the EXTB one is expected only to wait.
                int unknown = Data.Merchant("Scheduled", Data.Iban("GB", "NONE00000000" + Data.NewId().ToString("000000")));
                int external = Data.Merchant("Scheduled", Data.Iban("GB", "EXTB00000000" + Data.NewId().ToString("000000")));
                int unknownSale = Data.Transaction(unknown, 100m), externalSale = Data.Transaction(external, 100m);
                // Counting first keeps the check below independent of notifications left by
                // earlier runs.
                int notifications = Db.Count("select count(*) from BO_ModuleNotifications where subject = 'Scheduled SO'");

                fixture.Service.ScheduledWorkProcess(null, null);

                Assert.Equal(0, Data.Flag(unknownSale));
                Assert.Equal(0, Data.Flag(externalSale));
                // Exactly one new row: the unknown bank is reported once, and the waiting external
                // transfer is not reported at all.
                Assert.Equal(notifications + 1, Db.Count("select count(*) from BO_ModuleNotifications where subject = 'Scheduled SO'"));
                Assert.StartsWith("BIC empty or Name empty", (string)Db.Scalar("select body from BO_ModuleNotifications where id = (select max(id) from BO_ModuleNotifications where subject = 'Scheduled SO')"));
            }
            finally
            {
                Db.Execute("update SOExec_Config set ExtTrsfTime = '14'");
            }
        }

        [Fact]
        public void NothingIsPaidOutsideScheduledTime()
        {
            // The next hour never equals the current one, so this run falls outside the job's
            // window. Near midnight, "HH" wraps to "00".
            Db.Execute("update SOExec_Config set ScheduledTime = @p0", DateTime.Now.AddHours(1).ToString("HH"));
            int merchant = Data.Merchant("Scheduled", Data.AstroIban(Data.NewId()));
            int tran = Data.Transaction(merchant, 100m);

            fixture.Service.ScheduledWorkProcess(null, null);

            Assert.Equal(0, Data.Flag(tran));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));
        }
    }
}
