/*
 * Runs the monthly and daily report jobs and checks the mails they save. The constructor clears
 * IsExecuted on every executed SO_History row, so no row from an earlier test stays marked
 * executed when a job runs. RunEom writes today's day and the current minute into SOExec_Config
 * just before calling the job. Each job also sends a summary mail saying which reports went out
 * and which did not.
 */
using System;
using System.Text;
using System.Threading;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>EOMProcess on EOMDay at the EOMTime minute, and EODProcess in the EODTime hour.</summary>
    [Collection("service")]
    public class ReportJobTests
    {
        private readonly ServiceFixture fixture;

        public ReportJobTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            Db.Execute("update SO_History set IsExecuted = 0 where IsExecuted = 1");
        }

        private void RunEom()
        {
            // EOMTime is a minute: do not let it pass between setting it and the run.
            while (DateTime.Now.Second > 55)
                Thread.Sleep(1000);
            // EOMTime is hour and minute, for example 1408 at 14:08. EOMDay is the day of the
            // month.
            Db.Execute("update SOExec_Config set EOMDay = @p0, EOMTime = @p1", DateTime.Now.Day, DateTime.Now.ToString("HHmm"));
            fixture.Service.EOMProcess(null, null);
        }

        [Fact]
        public void MonthlyReportOfLastMonthsStandingOrdersIsMailed()
        {
            string iban = Data.AstroIban(Data.NewId());
            int merchant = Data.Merchant("EOBD", iban);
            int tran = Data.Transaction(merchant, 120m, reason: "Monthly sale");
            // Dated one month back, so it falls in the month the report covers. The attachments
            // are named after that month in yyyyMM form.
            Data.ExecutedStandingOrder(merchant, iban, DateTime.Now.AddMonths(-1), tran);
            string month = DateTime.Now.AddMonths(-1).ToString("yyyyMM");

            RunEom();

            var mail = Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(mail.Attachment(month + "_Report_Merchant " + merchant + ".pdf")));
            Assert.Contains("Monthly sale", Encoding.UTF8.GetString(mail.Attachment(month + "_Report_Merchant " + merchant + ".xls")));
            Assert.Contains("Monthly SOReport sent", Mail.Find("Monthly SOReport").Raw);
        }

        [Fact]
        public void MerchantWhoseIbanHasNoBankGetsTheNotSentAlert()
        {
            // An IBAN built by Data.Iban instead of AstroIban. The job is expected to skip this
            // merchant's report and name the merchant in the summary mail.
            string iban = Data.Iban("GB", "NOBK00000012345678");
            int merchant = Data.Merchant("EOBD", iban);
            int tran = Data.Transaction(merchant, 10m);
            Data.ExecutedStandingOrder(merchant, iban, DateTime.Now.AddMonths(-1), tran);

            RunEom();

            Assert.Contains("Monthly SOReport not sent, MerchantID :" + merchant, Mail.Find("Monthly SOReport").Raw);
            Assert.Equal(0, Mail.Count("Merchant Standing Order Payment Report: Merchant " + merchant));
        }

        [Fact]
        public void DailyReportOfAnEodMerchantIsMailed()
        {
            // The first id in the configured EODMerchantIDs list. The merchant is then created
            // under that id.
            int merchant = int.Parse(Global.getInstance("").EODMerchantIDs.Split(',')[0]);
            string iban = Data.AstroIban(Data.NewId());
            Data.Merchant("EOBD", iban, merchant: merchant);
            int tran = Data.Transaction(merchant, 33m, reason: "Daily sale");
            Data.ExecutedStandingOrder(merchant, iban, DateTime.Now.AddDays(-1), tran);
            // A second merchant outside the list, also with an order executed yesterday, must get
            // no daily report.
            int other = Data.Merchant("EOBD", iban);
            Data.ExecutedStandingOrder(other, iban, DateTime.Now.AddDays(-1), Data.Transaction(other, 5m));
            Db.Execute("update SOExec_Config set EODTime = @p0", DateTime.Now.ToString("HH"));

            fixture.Service.EODProcess(null, null);

            var mail = Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
            Assert.Contains("Daily sale", Encoding.UTF8.GetString(mail.Attachment(DateTime.Now.AddDays(-1).ToString("yyyyMMdd") + "_Report_Merchant " + merchant + ".xls")));
            Assert.Equal(0, Mail.Count("Merchant Standing Order Payment Report: Merchant " + other));
            Assert.Contains("Daily SOReport sent", Mail.Find("Daily SOReport").Raw);
        }
    }
}
