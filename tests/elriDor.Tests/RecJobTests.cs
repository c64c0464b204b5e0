/*
 * Checks that the reconciliation job settles a payment awaiting execution: the status becomes
 * EXECUTED, SO_History is marked executed, a payout row is written and the report is mailed. It
 * also checks that the job leaves alone a payment id the bank does not know.
 */
using System;
using Xunit;

namespace elriDor.Tests
{
    [Collection("service")]
    public class RecJobTests
    {
        private readonly ServiceFixture fixture;

        public RecJobTests(ServiceFixture fixture) 
        {
            this.fixture = fixture;
            Data.CloseStandingOrders();
        }

        [Fact]
        public void ExecutedPaymentIsReconciledAndReported()
        {
            int merchant = Data.Merchant("RT", Data.AstroIban(Data.NewId()), commission: 2);
            int tran = Data.Transaction(merchant, 200m);
            // The RT job creates the pending payment and its SO_History row. Its PaymentId links
            // the checks made after reconciliation to that payment.
            fixture.Service.RTWorkProcess(null, null);
            string paymentId = (string)Db.Scalar("select PaymentId from External_Payments where MapToTrans = @p0", tran.ToString());
            // Count reads the first column of the first row, so this checks the IsExecuted value
            // itself: 0 here and 1 after reconciliation.
            Assert.Equal(0, Db.Count("select IsExecuted from SO_History where MapToTrans = @p0", tran.ToString()));

            fixture.Service.RecWorkProcess(null, null);

            Assert.Equal("EXECUTED", Db.Scalar("select PaymentStatus from External_Payments where PaymentId = @p0", paymentId));
            Assert.Equal(1, Db.Count("select IsExecuted from SO_History where MapToTrans = @p0", tran.ToString()));
            // 200, less a 2 percent commission of 4, gives the payout of 196.
            Assert.Equal(196m, Db.Scalar("select Amount from MERCHANT_PAYOUTS where TranSimIDs = @p0", tran.ToString()));
            Assert.Equal(1, Data.Flag(tran));
            Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
        }

        [Fact]
        public void PaymentTheBankDoesNotKnowIsLeftAlone()
        {
            int merchant = Data.Merchant("RT", Data.AstroIban(Data.NewId()));
            int tran = Data.Transaction(merchant, 20m);
            string mapToTrans = tran.ToString(), paymentId = "PAYUNKNOWN" + tran;
            string now = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Both rows are written by hand, so the payment id is one the bank never issued. Both
            // date columns take @p2 in yyyyMMddHHmmssfff form.
            Db.Execute("insert into External_Payments (PaymentType, MapToTrans, PaymentId, PaymentStatus, TotalAmount, DateCreated, DateModified) values ('Standing Order', @p0, @p1, 'PENDING EXECUTION', 20, @p2, @p2)", mapToTrans, paymentId, now);
            Db.Execute("insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated) values (@p0, 1, 'x', 'RT', 20, 0, 0, @p1, 1, @p2, 0, @p3)", merchant, mapToTrans, "SO" + tran, now);

            fixture.Service.RecWorkProcess(null, null);

            Assert.Equal("PENDING EXECUTION", Db.Scalar("select PaymentStatus from External_Payments where PaymentId = @p0", paymentId));
            Assert.Equal(0, Db.Count("select IsExecuted from SO_History where MapToTrans = @p0", mapToTrans));
            Assert.Equal(0, Db.Count("select count(*) from MERCHANT_PAYOUTS where TranSimIDs = @p0", mapToTrans));
            Assert.Equal(0, Data.Flag(tran));
        }
    }
}
