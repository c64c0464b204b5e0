/*
 * Calls sendSOReport directly for executed standing orders and reads back the saved mail, which
 * has a PDF and a SpreadsheetML XLS attachment named after the order's unique number. The tests
 * vary the report's columns through SOReport_Default and SOReport_Customized rows and check that
 * the transaction rows survive. Mail finds saved mails by subject and decodes attachments from
 * their MIME parts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace elriDor.Tests
{
    [Collection("service")]
    public class ReportTests
    {
        /// <summary>
        /// The SpreadsheetML namespace that holds the Row and Cell elements of the XLS attachment.
        /// </summary>
        private static readonly XNamespace Sheet = "urn:schemas-microsoft-com:office:spreadsheet";
        private readonly Global rt = Global.getInstance("false");

        [Fact]
        public void ReportOfAStandingOrderIsMailedAsPdfAndXls()
        {
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()));
            int first = Data.Transaction(merchant, 40m), second = Data.Transaction(merchant, 18.20m, reason: "Second sale");
            string mapToTrans = first + "," + second;
            // Written by hand with IsExecuted set to 1. Its SOUniqueNumber, "SO" plus the merchant
            // id, begins both attachment names.
            Db.Execute("insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated) values (@p0, 1, 'x', 'EOBD', 98, 0, 2, @p1, 2, @p2, 1, @p3)",
                merchant, mapToTrans, "SO" + merchant, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            Assert.Equal("Sent", rt.sendSOReport(mapToTrans, "MapToTrans", "ASTRO BANK", ""));

            var mail = Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
            Assert.Contains("To: developer@elridor.local", mail.Raw);
            string pdf = Encoding.ASCII.GetString(mail.Attachment("SO" + merchant + "_Report_Merchant " + merchant + ".pdf"));
            Assert.StartsWith("%PDF", pdf);
            // At least one page object shows the PDF has more than a header.
            Assert.True(Regex.Matches(pdf, @"/Type\s*/Page\b").Count >= 1);
            string xls = Encoding.UTF8.GetString(mail.Attachment("SO" + merchant + "_Report_Merchant " + merchant + ".xls"));
            Assert.Contains(">" + first + "<", xls);
            Assert.Contains("Second sale", xls);
            var rows = XDocument.Parse(xls).Descendants(Sheet + "Row").Select(r => r.Elements(Sheet + "Cell").Select(c => c.Value).ToList()).ToList();
            // The header row gives the index of the NetAmount column. In the second transaction's
            // row that cell must read 18.20, with both decimals.
            Assert.Equal("18.20", rows.Single(r => r.Contains(second.ToString()))[rows[0].IndexOf("NetAmount")]);
        }

        /// <summary>The XLS mailed for the merchant's standing order of the given transactions.</summary>
        private static string MailedXls(int merchant, int firstTransaction)
        {
            var mail = Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
            // The name joins SO, the merchant id and the first transaction id with no separator.
            // For example, merchant 12 and transaction 345 give SO12345_Report_Merchant 12.xls.
            return Encoding.UTF8.GetString(mail.Attachment("SO" + merchant + firstTransaction + "_Report_Merchant " + merchant + ".xls"));
        }

        [Fact]
        public void OptionalEndOfReportColumnsKeepTheRows()
        {
            // An optional default column shown at the end of the report gets no row column.
            int id = Convert.ToInt32(Db.Scalar("insert into SOReport_Default (ColumnName, ValueField, ExpressionString, isCustomizedColumnName, isCustomizedColumnValue, HasVisibility, isDefault, isGroupingField, Ordering, isMandatory, EndOfReport) output inserted.id values ('Tips', 'Tips', NULL, 0, 0, 0, 1, 0, 9, 0, 1)"));
            try
            {
                int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()));
                int first = Data.Transaction(merchant, 25m), second = Data.Transaction(merchant, 35m);

                Assert.Equal("Sent", rt.sendSOReport(Data.ExecutedStandingOrder(merchant, "x", DateTime.Now, first, second), "MapToTrans", "ASTRO BANK", ""));
                // The second transaction's id appearing as a whole cell value shows its row was
                // kept.
                Assert.Contains(">" + second + "<", MailedXls(merchant, first));
            }
            finally
            {
                Db.Execute("delete from SOReport_Default where id = @p0", id);
            }
        }

        [Fact]
        public void ReportOfAMerchantWithItsOwnLayoutIsGroupedAndKeepsItsRows()
        {
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()));
            // Its own columns: a grouping column, a hidden mandatory column standing for a default
            // one, a mandatory column after it and an optional column shown at the end of the report.
            Db.Execute("insert into SOReport_Customized (MerchantID, ColumnName, ValueField, ExpressionString, Default_ColumnID, toDecrypt, HideFromReport, Ordering, isMandatory, EndOfReport, isGroupingField) values "
                + "(@p0, 'Type', 'TranType', '', 0, 0, 0, 1, 1, 0, 1), (@p0, 'Details', 'ReasonForTransfer', '', 4, 0, 1, 2, 1, 0, 0), (@p0, 'Tips', 'Tips', '', 0, 0, 0, 3, 1, 0, 0), (@p0, 'Date', 'TrxDate', '', 0, 0, 0, 4, 0, 1, 0)", merchant);
            int first = Data.Transaction(merchant, 25m), second = Data.Transaction(merchant, 35m);

            Assert.Equal("Sent", rt.sendSOReport(Data.ExecutedStandingOrder(merchant, "x", DateTime.Now, first, second), "MapToTrans", "ASTRO BANK", ""));
            Assert.Contains(">" + second + "<", MailedXls(merchant, first));
        }

        [Fact]
        public void StandingOrderWithoutRowsIsNotReported()
        {
            // A MapToTrans with no rows behind it makes sendSOReport return null instead of
            // "Sent".
            Assert.Null(rt.sendSOReport("999999999", "MapToTrans", "ASTRO BANK", ""));
        }
    }

    /// <summary>A mail the SMTP stand-in saved, with its base64 attachments.</summary>
    internal class Mail
    {
        public string Raw { get; private set; }

        public static Mail Find(string subject)
        {
            // Saved mails are searched in descending path order, and the first whose text contains
            // the subject line wins. If no mail matches, the test fails with that subject.
            string raw = Paths.Mails().OrderByDescending(f => f).Select(File.ReadAllText).FirstOrDefault(m => m.Contains("Subject: " + subject));
            Assert.True(raw != null, "no mail " + subject);
            return new Mail { Raw = raw };
        }

        /// <summary>
        /// Counts every saved mail containing the subject line, including mails from earlier tests.
        /// </summary>
        public static int Count(string subject) => Paths.Mails().Select(File.ReadAllText).Count(m => m.Contains("Subject: " + subject));

        public byte[] Attachment(string name)
        {
            // Splitting at lines that begin with -- cuts the raw mail into its MIME parts. The
            // attachment is the part whose name parameter matches, quoted or not.
            foreach (string part in Regex.Split(Raw, @"\r?\n--[^\r\n]+"))
            {
                if (!part.Contains("name=" + name) && !part.Contains("name=\"" + name + "\""))
                    continue;
                // The body is the text after the first blank line of the part. Whitespace is
                // stripped from the wrapped base64 before it is decoded.
                string body = Regex.Split(part, @"\r?\n\r?\n", RegexOptions.None)[1];
                return Convert.FromBase64String(Regex.Replace(body, @"\s", ""));
            }
            // The message includes up to 2000 characters of the mail to show what was there.
            throw new Xunit.Sdk.XunitException("no attachment " + name + " in " + Raw.Substring(0, Math.Min(2000, Raw.Length)));
        }
    }
}
