/*
 * Drives Global's bank API path end to end. It obtains and caches the bearer token, then initiates
 * payments for a valid IBAN and for one with broken check digits, checking the rows each leaves in
 * the database.
 */
using System;
using System.Net;
using elriDor.Model;
using Xunit;

namespace elriDor.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these tests don't interleave their
    /// database writes with the others in "service".
    /// </summary>
    [Collection("service")]
    public class BankApiTests
    {
        private readonly Global rt = Global.getInstance("false");

        /// <summary>
        /// Builds a payment mapped to the given transaction id. TransactionUniqueNumber comes from
        /// the current time to the millisecond, so calls made at different milliseconds get
        /// different numbers.
        /// </summary>
        private SOPaymentRecord Record(string iban, int tranSimId)
        {
            return new SOPaymentRecord
            {
                MerchantID = 1, SOID = 1, BeneficiaryAccount = iban, BeneficiaryName = "Beneficiary", BankBIC = "ASTRGB2L", BankName = "ASTRO BANK",
                ChargingOption = "OUR", Amount = "100.00", Commission = 2, fee = 1, Tips = 0, Currency = "GBP", TranType = "C_SALE", SOType = "EOBD",
                ExecutionDateOfPayment = DateTime.Now.ToString("yyyy-MM-dd"), TransactionUniqueNumber = "1" + DateTime.Now.ToString("HHmmssfff"), MapToTrans = tranSimId.ToString()
            };
        }

        [Fact]
        public void TokenIsRequestedFromTheBankStoredAndReused()
        {
            // Clearing both the cached token and the stored rows means getExistingToken can reuse
            // neither and must obtain a new token.
            rt.APIToken = null;
            Db.Execute("delete from ExPay_API_Tokens");
            Token token = rt.getExistingToken();
            Assert.NotNull(token);
            Assert.Equal("Bearer", token.token_type);
            Assert.Equal(token.access_token, Db.Scalar("select access_token from ExPay_API_Tokens"));
            Assert.True(DateTime.ParseExact(token.expires_in, "yyyyMMddHHmmssfff", null) > DateTime.Now.AddMinutes(59));

            // With only the cache cleared, the same access token must come back while the table
            // still holds a single row, so the stored token was reused rather than requested
            // again.
            rt.APIToken = null;
            Assert.Equal(token.access_token, rt.getExistingToken().access_token);
            Assert.Equal(1, Db.Count("select count(*) from ExPay_API_Tokens"));

            // The request is logged without the client secret and the password.
            string body = (string)Db.Scalar("select body from ExPay_API_Requests where id = (select max(id) from ExPay_API_Requests where body like '%grant_type=%')");
            Assert.Contains("client_secret=***", body);
            Assert.Contains("password=***", body);
            Assert.DoesNotContain(WebUtility.UrlEncode(rt.password), body);
        }

        [Fact]
        public void PaymentToAValidIbanIsInitiatedAndSubmitted()
        {
            int tranSimId = Data.NewId();
            string result = rt.initiatePayment(Record(Data.AstroIban(tranSimId), tranSimId), "EOBD");

            Assert.Equal("Payment Initiation And Submission Completed", result);
            var payment = Db.Rows("select PaymentId, PaymentStatus, TotalAmount from External_Payments where MapToTrans = @p0", tranSimId.ToString());
            Assert.Single(payment);
            Assert.StartsWith("PAY", (string)payment[0]["PaymentId"]);
            Assert.Equal("PENDING EXECUTION", payment[0]["PaymentStatus"]);
            // 97 equals the record's amount of 100.00 less its commission of 2 and fee of 1.
            Assert.Equal(97m, payment[0]["TotalAmount"]);
        }

        [Fact]
        public void PaymentToAnInvalidIbanIsRefused()
        {
            int tranSimId = Data.NewId();
            string iban = Data.AstroIban(tranSimId);
            // Only the first check digit changes, to 9, or to 1 when it already is 9. The IBAN
            // keeps its shape but fails its check.
            string wrongCheckDigits = iban.Substring(0, 2) + (iban[2] == '9' ? "1" : "9") + iban.Substring(3);

            Assert.Equal("Payment Initiation Empty response", rt.initiatePayment(Record(wrongCheckDigits, tranSimId), "EOBD"));
            Assert.Equal(0, Db.Count("select count(*) from External_Payments where MapToTrans = @p0", tranSimId.ToString()));
        }
    }
}
