using System;
using System.Linq;
using System.Numerics;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>
    /// Runs the jobs as their timers do. Setup sets every job's delay in SOExec_Config to an hour, so
    /// that no timer fires again while the tests run.
    /// </summary>
    public class ServiceFixture
    {
        public global::elriDor.elriDor Service { get; } = new global::elriDor.elriDor();

        public ServiceFixture()
        {
            Db.Execute("update SOExec_Config set srv_EOBDMsTimeDelay=3600000, srv_RTMsTimeDelay=3600000, srv_ScheduledMsTimeDelay=3600000, srv_RecMsTimeDelay=3600000, srv_EOWMsTimeDelay=3600000, srv_EOMMsTimeDelay=3600000, srv_EODMsTimeDelay=3600000");
            // A tick of the RT job loads the "false" instance's settings from the database.
            Service.RTWorkProcess(null, null);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    internal static class Data
    {
        private static readonly AESEncDecryption Aes = new AESEncDecryption();
        private static int next = (int)(DateTime.Now.Ticks % 100000) * 10;

        public static int NewId() => ++next;

        /// <summary>A valid IBAN (ISO 13616 check digits) of the given country and BBAN.</summary>
        public static string Iban(string country, string bban)
        {
            string moved = bban + country + "00";
            var number = BigInteger.Parse(string.Concat(moved.Select(ch => char.IsDigit(ch) ? ch.ToString() : (char.ToUpperInvariant(ch) - 'A' + 10).ToString())));
            return country + (98 - (int)(number % 97)).ToString("00") + bban;
        }

        /// <summary>An IBAN at the seeded ASTRO BANK (bank code ASTR), paid at any hour.</summary>
        public static string AstroIban(int account) => Iban("GB", "ASTR000000" + account.ToString("00000000"));

        public static string Encrypt(string text, string key) => Aes.AesEncryptString(text, key);

        /// <summary>A merchant with one ACTIVE standing order of soType paying to iban.</summary>
        public static int Merchant(string soType, string iban, decimal commission = 2, decimal minAmount = 0, bool isWallet = false, bool isPrepaid = false, int merchant = 0)
        {
            merchant = merchant == 0 ? NewId() : merchant;
            Db.Execute("delete from MERCHANTS where MerchantID = @p0", merchant);
            Db.Execute("insert into MERCHANTS (MerchantID, MerchantName, MerchantEmail, ImageUrl, additionalInfo, type) values (@p0, @p1, @p2, '', '{}', 'SHOP')",
                merchant, "Merchant " + merchant, "merchant" + merchant + "@elridor.local");
            Db.Execute("insert into MERCHANT_SO (MERCHANTID, SOType, IBAN, Name, country, currency, commission, SOMINAMOUNT, SOMinAmount_LimitDays, isWalletSO, isPrepaid, LastSOExecutionDate, STATUS) "
                + "values (@p0, @p1, @p2, @p3, 'GB', 'GBP', @p4, @p5, 30, @p6, @p7, @p8, 'ACTIVE')",
                merchant, soType, Encrypt(iban, "<IBAN_AES_KEY>"), "Beneficiary " + merchant, commission, minAmount, isWallet, isPrepaid, DateTime.Now.ToString("yyMMddHHmmssfff"));
            return merchant;
        }

        /// <summary>An open transaction of the merchant; returns its TranSimID.</summary>
        public static int Transaction(int merchant, decimal amount, string tranType = "C_SALE", string reason = "Sale", decimal fee = 0)
        {
            return Convert.ToInt32(Db.Scalar("insert into MERCHANT_TRANSACTIONS (MerchantID, CrAmount, Tips, Fee, RealCommission, TranType, SenderName, ReasonForTransfer, ReceiverPhone, PhiloCardType, TrxDate, TranTime, isReconciled) "
                + "output inserted.TranSimID values (@p0, @p1, 0, @p2, 0, @p3, 'Sender', @p4, @p5, '', @p6, @p7, 0)",
                merchant, amount, fee, tranType, reason, Encrypt("96170000009", "<PHONE_AES_KEY>"), DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("yyyyMMddHHmmssfff")));
        }

        /// <summary>Closes the standing orders of earlier tests, so that a job run sees only the current test's.</summary>
        public static void CloseStandingOrders() => Db.Execute("update MERCHANT_SO set STATUS = 'CLOSED' where STATUS = 'ACTIVE'");

        /// <summary>An executed standing order of the merchant's transactions, recorded at the given time.</summary>
        public static string ExecutedStandingOrder(int merchant, string iban, DateTime date, params int[] transactions)
        {
            string mapToTrans = string.Join(",", transactions);
            Db.Execute("insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated) values (@p0, 1, @p1, 'EOBD', 100, 1, 2, @p2, @p3, @p4, 1, @p5)",
                merchant, iban, mapToTrans, transactions.Length, "SO" + merchant + transactions[0], date.ToString("yyyyMMddHHmmssfff"));
            return mapToTrans;
        }

        public static int Flag(int tranSimId) => Db.Count("select isReconciled from MERCHANT_TRANSACTIONS where TranSimID = @p0", tranSimId);
    }
}

namespace elriDor.Tests
{
    internal static class Paths
    {
        public static string Root => System.IO.Path.GetFullPath(System.IO.Path.Combine(ServiceTests.RunFolder, "..", "..", "..", ".."));
        public static string SmsLog => System.IO.Path.Combine(Root, "stubs", "SmsService", "sms.log");
        public static string[] Mails() => System.IO.Directory.GetFiles(System.IO.Path.Combine(Root, "stubs", "Smtp", "mail"), "*.eml");
    }
}
