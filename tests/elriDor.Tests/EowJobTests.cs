/*
 * Drives the end-of-week standing-order job, which runs only when both EOWDay and the hour match.
 * The constructor closes open standing orders and writes today's weekday and the current hour into
 * SOExec_Config. One test moves the day to tomorrow to check that nothing is paid. Results are
 * read from External_Payments, SO_History, transaction flags and back-office notifications.
 */
using System;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>EOWWorkProcess on EOWDay in the EOWTime hour (Monday to Friday: see EobdJobTests).</summary>
    [Collection("service")]
    public class EowJobTests
    {
        private readonly ServiceFixture fixture;

        public EowJobTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            Data.CloseStandingOrders();
            // DayOfWeek.ToString().ToUpper() gives names such as MONDAY. EOWTime takes the
            // two-digit hour.
            Db.Execute("update SOExec_Config set EOWDay = @p0, EOWTime = @p1", DateTime.Now.DayOfWeek.ToString().ToUpper(), DateTime.Now.ToString("HH"));
        }

        [Fact]
        public void WeeksStandingOrderIsPaidAndRecorded()
        {
            int merchant = Data.Merchant("EOW", Data.AstroIban(Data.NewId()), commission: 1);
            int first = Data.Transaction(merchant, 300m), second = Data.Transaction(merchant, 100m);
            string mapToTrans = first + "," + second;

            fixture.Service.EOWWorkProcess(null, null);

            Assert.Equal("PENDING EXECUTION", Db.Scalar("select PaymentStatus from External_Payments where MapToTrans = @p0", mapToTrans));
            // 300 + 100 = 400, less a 1 percent commission of 4, gives 396.
            Assert.Equal(396m, Db.Scalar("select TotalAmount from SO_History where MapToTrans = @p0 and SOType = 'EOW'", mapToTrans));
            Assert.Equal(1, Data.Flag(first));
            Assert.Equal(1, Data.Flag(second));
        }

        [Fact]
        public void WalletSalesOfTwoMerchantsAreBothPaid()
        {
            int first = Data.Merchant("EOW", Data.AstroIban(Data.NewId())), second = Data.Merchant("EOW", Data.AstroIban(Data.NewId()));
            // Sales of type WalletToPhiloShopic for two different merchants, and one run must flag
            // both.
            int firstSale = Data.Transaction(first, 40m, "WalletToPhiloShopic"), secondSale = Data.Transaction(second, 60m, "WalletToPhiloShopic");

            fixture.Service.EOWWorkProcess(null, null);

            Assert.Equal(1, Data.Flag(firstSale));
            Assert.Equal(1, Data.Flag(secondSale));
        }

        [Fact]
        public void PayoutToThePlatformsOwnAccountIsRefused()
        {
            // A fixed IBAN instead of a generated one. The job is expected to refuse it: no flag,
            // no payment row and one more EOW SO notification.
            int merchant = Data.Merchant("EOW", "GB38ASTR00000099887766");
            int tran = Data.Transaction(merchant, 100m);
            int notifications = Db.Count("select count(*) from BO_ModuleNotifications where subject = 'EOW SO'");

            fixture.Service.EOWWorkProcess(null, null);

            Assert.Equal(0, Data.Flag(tran));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));
            Assert.Equal(notifications + 1, Db.Count("select count(*) from BO_ModuleNotifications where subject = 'EOW SO'"));
        }

        [Fact]
        public void NothingIsPaidOnAnotherDay()
        {
            // Replaces the constructor's day with tomorrow's name, so today no longer matches.
            Db.Execute("update SOExec_Config set EOWDay = @p0", DateTime.Now.AddDays(1).DayOfWeek.ToString().ToUpper());
            int merchant = Data.Merchant("EOW", Data.AstroIban(Data.NewId()));
            int tran = Data.Transaction(merchant, 100m);

            fixture.Service.EOWWorkProcess(null, null);

            Assert.Equal(0, Data.Flag(tran));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));
        }
    }
}
