/*
 * Drives the real-time standing-order job, which pays single transactions. The constructor closes
 * open standing orders. Each test seeds a merchant and a transaction, calls RTWorkProcess, and
 * reads External_Payments, SO_History, ExPay_API_Requests, MERCHANT_SO, transaction flags and
 * back-office notifications. One test puts the service into MAINTENANCE and restores it to ON in a
 * finally block.
 */
using System;
using Xunit;

namespace elriDor.Tests
{
    [Collection("service")]
    public class RtJobTests
    {
        private readonly ServiceFixture fixture;

        public RtJobTests(ServiceFixture fixture) 
        {
            this.fixture = fixture;
            Data.CloseStandingOrders();
        }

        [Fact]
        public void RtTransactionIsPaidRecordedAndFlagged()
        {
            int merchant = Data.Merchant("RT", Data.AstroIban(Data.NewId()), commission: 2);
            int tran = Data.Transaction(merchant, 50m);

            fixture.Service.RTWorkProcess(null, null);

            Assert.Equal("PENDING EXECUTION", Db.Scalar("select PaymentStatus from External_Payments where MapToTrans = @p0", tran.ToString()));
            var so = Db.Rows("select SOType, TotalAmount, TotalCommission, TotalNbrOfRecords, IsExecuted from SO_History where MapToTrans = @p0", tran.ToString());
            Assert.Single(so);
            Assert.Equal("RT", so[0]["SOType"]);
            // 50, less a 2 percent commission of 1, gives 49.
            Assert.Equal(49m, so[0]["TotalAmount"]);
            Assert.Equal(1m, so[0]["TotalCommission"]);
            Assert.Equal(1, Data.Flag(tran));
            // LastSOExecutionDate is text, so matching today's yyMMdd prefix with like shows the
            // run updated it.
            Assert.NotNull(Db.Scalar("select LastSOExecutionDate from MERCHANT_SO where MERCHANTID = @p0 and LastSOExecutionDate like @p1", merchant, DateTime.Now.ToString("yyMMdd") + "%"));
        }

        [Fact]
        public void UtilityBillIsPaidWithItsBillNumber()
        {
            int merchant = Data.Merchant("RT", Data.AstroIban(Data.NewId()));
            string bill = "B" + Data.NewId();
            // A WalletToUtilities transaction with a bill number. The request logged for /payments
            // must carry BILL NUMBER and that number in DetailsofPayment.
            int tran = Data.Transaction(merchant, 30m, "WalletToUtilities", bill);

            fixture.Service.RTWorkProcess(null, null);

            Assert.Equal(1, Data.Flag(tran));
            Assert.Equal(1, Db.Count("select count(*) from ExPay_API_Requests where URL = '/payments' and body like @p0", "%\"DetailsofPayment\":\"BILL NUMBER " + bill + "\"%"));
        }

        [Fact]
        public void RefusedSubmissionFlagsTheTransactionFiveAndNotifiesTheBackOffice()
        {
            int merchant = Data.Merchant("RT", Data.AstroIban(Data.NewId()), commission: 0);
            // With this amount the test expects the bank to refuse the payment. The order is still
            // recorded in SO_History, and the notification has priority 1.
            int tran = Data.Transaction(merchant, 2000000m);
            int notifications = Db.Count("select count(*) from BO_ModuleNotifications where subject = 'RT SO'");

            fixture.Service.RTWorkProcess(null, null);

            Assert.Equal(5, Data.Flag(tran));
            Assert.Equal("SUBMIT API ERROR", Db.Scalar("select PaymentStatus from External_Payments where MapToTrans = @p0", tran.ToString()));
            Assert.Equal(1, Db.Count("select count(*) from SO_History where MapToTrans = @p0", tran.ToString()));
            Assert.Equal(notifications + 1, Db.Count("select count(*) from BO_ModuleNotifications where subject = 'RT SO' and module_name = 'Standing Order' and priority = 1"));
        }

        [Fact]
        public void NothingIsPaidWhileTheServiceIsInMaintenance()
        {
            int merchant = Data.Merchant("RT", Data.AstroIban(Data.NewId()));
            int tran = Data.Transaction(merchant, 10m);
            // This changes every row of SOExec_SrvDetails. The finally block sets them all back to
            // ON even if the run throws, so later tests do not start in maintenance.
            Db.Execute("update SOExec_SrvDetails set status = 'MAINTENANCE'");
            try
            {
                fixture.Service.RTWorkProcess(null, null);
            }
            finally
            {
                Db.Execute("update SOExec_SrvDetails set status = 'ON'");
            }

            Assert.Equal(0, Data.Flag(tran));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));
        }
    }
}
