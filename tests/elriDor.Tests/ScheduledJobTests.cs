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
            Data.CloseStandingOrders();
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
            Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
        }

        [Fact]
        public void NothingIsPaidOutsideScheduledTime()
        {
            Db.Execute("update SOExec_Config set ScheduledTime = @p0", DateTime.Now.AddHours(1).ToString("HH"));
            int merchant = Data.Merchant("Scheduled", Data.AstroIban(Data.NewId()));
            int tran = Data.Transaction(merchant, 100m);

            fixture.Service.ScheduledWorkProcess(null, null);

            Assert.Equal(0, Data.Flag(tran));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));
        }
    }
}
