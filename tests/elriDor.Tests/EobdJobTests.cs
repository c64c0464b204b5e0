/*
 * Drives the end-of-business-day standing-order job directly and checks what it writes to the
 * database and to mail. The constructor closes open standing orders and sets EOBDTime to the
 * current hour, so each call to Run falls in the job's hour. Each test seeds a merchant and its
 * transactions through Data, calls Run, and then reads External_Payments, SO_History, WALLETS,
 * transaction flags and saved mails. Counts of mails and notifications are taken before the run
 * and compared after it, because those stores keep entries from earlier tests.
 */
using System;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>
    /// EOBDWorkProcess as its timer runs it, in the EOBDTime hour. Bank transfers wait on Saturdays
    /// and Sundays: scripts/test.sh runs the tests on a weekday (faketime) then.
    /// </summary>
    [Collection("service")]
    public class EobdJobTests
    {
        private readonly ServiceFixture fixture;

        public EobdJobTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            Data.CloseStandingOrders();
            // "HH" writes the two-digit 24-hour clock hour as text, for example 09 at 9:15.
            Db.Execute("update SOExec_Config set EOBDTime = @p0", DateTime.Now.ToString("HH"));
        }

        /// <summary>
        /// Calls the timer handler directly, with a null sender and null arguments, instead of
        /// waiting for the timer.
        /// </summary>
        private void Run() => fixture.Service.EOBDWorkProcess(null, null);

        /// <summary>An active wallet of a new user, found by its IBAN; returns the user's id.</summary>
        private static int Wallet(string iban, decimal balance, decimal maxBalance)
        {
            // The user row and the wallet row share this new id. The wallet number is written
            // encrypted, not as the plain IBAN.
            int user = Data.NewId();
            Db.Execute("insert into user_master (UserID, fname, lname, mobileNo) values (@p0, 'Wallet', 'Owner', '96170000003')", user);
            Db.Execute("insert into WALLETS (UserID, number, status, Type, Balance, MaxBalanceAmount) values (@p0, @p1, 'ACTIVE', 'PERSONAL', @p2, @p3)", user, Data.Encrypt(iban, "AES_KEY_16_CHARS"), balance, maxBalance);
            return user;
        }

        [Fact]
        public void StandingOrderIsPaidThroughTheBankRecordedAndFlagged()
        {
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()), commission: 2);
            int first = Data.Transaction(merchant, 100m), second = Data.Transaction(merchant, 50m);
            // The grouped order is keyed in External_Payments and SO_History by the transaction
            // ids, joined with a comma in the order they were created.
            string mapToTrans = first + "," + second;

            Run();

            Assert.Equal("PENDING EXECUTION", Db.Scalar("select PaymentStatus from External_Payments where MapToTrans = @p0", mapToTrans));
            // These totals match a 2 percent commission on 150 of sales: 3 is kept as commission
            // and 150 - 3 = 147 is paid out.
            Assert.Equal(147m, Db.Scalar("select TotalAmount from External_Payments where MapToTrans = @p0", mapToTrans));
            var so = Db.Rows("select SOType, TotalAmount, TotalCommission, TotalNbrOfRecords from SO_History where MapToTrans = @p0", mapToTrans);
            Assert.Single(so);
            Assert.Equal("EOBD", so[0]["SOType"]);
            Assert.Equal(147m, so[0]["TotalAmount"]);
            Assert.Equal(3m, so[0]["TotalCommission"]);
            Assert.Equal(2, so[0]["TotalNbrOfRecords"]);
            Assert.Equal(1, Data.Flag(first));
            Assert.Equal(1, Data.Flag(second));
        }

        [Fact]
        public void StandingOrderUnderTheMerchantsMinimumWaits()
        {
            // A minimum of 500 against a single sale of 100 keeps the first run from paying the
            // order.
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()), minAmount: 500);
            int tran = Data.Transaction(merchant, 100m);

            Run();

            Assert.Equal(0, Data.Flag(tran));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));

            // Once SOMinAmount_LimitDays have passed since the last standing order, it is paid anyway.
            Db.Execute("update MERCHANT_SO set LastSOExecutionDate = @p0 where MERCHANTID = @p1", DateTime.Now.AddDays(-31).ToString("yyMMddHHmmssfff"), merchant);
            Run();

            Assert.Equal(1, Data.Flag(tran));
        }

        [Fact]
        public void WalletStandingOrderCreditsTheWallet()
        {
            string iban = Data.AstroIban(Data.NewId());
            int user = Wallet(iban, 10m, 10000m);
            int merchant = Data.Merchant("EOBD", iban, commission: 0, isWallet: true);
            int tran = Data.Transaction(merchant, 80m);

            Run();

            // With no commission the whole 80 reaches the wallet: 10 + 80 = 90. The absence of an
            // External_Payments row shows the credit did not go through the bank.
            Assert.Equal(90m, Db.Scalar("select Balance from WALLETS where UserID = @p0", user));
            Assert.Equal(1, Data.Flag(tran));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));
        }

        [Fact]
        public void WalletOverItsMaximumBalanceIsNotCredited()
        {
            string iban = Data.AstroIban(Data.NewId());
            int user = Wallet(iban, 950m, 1000m);
            int merchant = Data.Merchant("EOBD", iban, commission: 0, isWallet: true);
            int tran = Data.Transaction(merchant, 80m);
            int mails = Mail.Count("WalletSO MaxBalance Reached");

            Run();

            // 950 + 80 = 1030 would go over the 1000 maximum, so the balance stays put, the
            // transaction stays unflagged and one more alert mail is saved.
            Assert.Equal(950m, Db.Scalar("select Balance from WALLETS where UserID = @p0", user));
            Assert.Equal(0, Data.Flag(tran));
            Assert.Equal(mails + 1, Mail.Count("WalletSO MaxBalance Reached"));
        }

        [Fact]
        public void PrepaidStandingOrderIsReconciledAndItsReportMailed()
        {
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()), isPrepaid: true);
            int tran = Data.Transaction(merchant, 70m);

            Run();

            Assert.Equal(1, Data.Flag(tran));
            // A prepaid merchant's order is recorded as executed without a bank payment row, and
            // its report is still mailed.
            Assert.Equal(1, Db.Count("select count(*) from SO_History where MapToTrans = @p0 and IsExecuted = 1", tran.ToString()));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tran.ToString()));
            Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
        }

        [Fact]
        public void WalletSalesOfTwoMerchantsAreBothPaid()
        {
            int first = Data.Merchant("EOBD", Data.AstroIban(Data.NewId())), second = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()));
            // The third argument sets the transaction type. The two sales belong to different
            // merchants, and one run must flag both of them.
            int firstSale = Data.Transaction(first, 40m, "WalletToPhiloShopic"), secondSale = Data.Transaction(second, 60m, "WalletToPhiloShopic");

            Run();

            Assert.Equal(1, Data.Flag(firstSale));
            Assert.Equal(1, Data.Flag(secondSale));
        }

        [Fact]
        public void RefusedSubmissionFlagsFiveAndNotifiesTheBackOffice()
        {
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()), commission: 0);
            // With this amount the test expects the bank to refuse the submission. The refusal
            // leaves flag 5, a SUBMIT API ERROR payment and one more EOBD SO back-office
            // notification.
            int tran = Data.Transaction(merchant, 3000000m);
            int notifications = Db.Count("select count(*) from BO_ModuleNotifications where subject = 'EOBD SO'");

            Run();

            Assert.Equal(5, Data.Flag(tran));
            Assert.Equal("SUBMIT API ERROR", Db.Scalar("select PaymentStatus from External_Payments where MapToTrans = @p0", tran.ToString()));
            Assert.Equal(notifications + 1, Db.Count("select count(*) from BO_ModuleNotifications where subject = 'EOBD SO'"));
        }
    }
}
