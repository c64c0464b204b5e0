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
        private static readonly XNamespace Sheet = "urn:schemas-microsoft-com:office:spreadsheet";
        private readonly Global rt = Global.getInstance("false");

        [Fact]
        public void ReportOfAStandingOrderIsMailedAsPdfAndXls()
        {
            int merchant = Data.Merchant("EOBD", Data.AstroIban(Data.NewId()));
            int first = Data.Transaction(merchant, 40m), second = Data.Transaction(merchant, 18.20m, reason: "Second sale");
            string mapToTrans = first + "," + second;
            Db.Execute("insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated) values (@p0, 1, 'x', 'EOBD', 98, 0, 2, @p1, 2, @p2, 1, @p3)",
                merchant, mapToTrans, "SO" + merchant, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            Assert.Equal("Sent", rt.sendSOReport(mapToTrans, "MapToTrans", "ASTRO BANK", ""));

            var mail = Mail.Find("Merchant Standing Order Payment Report: Merchant " + merchant);
            Assert.Contains("To: developer@elridor.local", mail.Raw);
            string pdf = Encoding.ASCII.GetString(mail.Attachment("SO" + merchant + "_Report_Merchant " + merchant + ".pdf"));
            Assert.StartsWith("%PDF", pdf);
            Assert.True(Regex.Matches(pdf, @"/Type\s*/Page\b").Count >= 1);
            string xls = Encoding.UTF8.GetString(mail.Attachment("SO" + merchant + "_Report_Merchant " + merchant + ".xls"));
            Assert.Contains(">" + first + "<", xls);
            Assert.Contains("Second sale", xls);
            var rows = XDocument.Parse(xls).Descendants(Sheet + "Row").Select(r => r.Elements(Sheet + "Cell").Select(c => c.Value).ToList()).ToList();
            Assert.Equal("18.20", rows.Single(r => r.Contains(second.ToString()))[rows[0].IndexOf("NetAmount")]);
        }

        [Fact]
        public void StandingOrderWithoutRowsIsNotReported()
        {
            Assert.Null(rt.sendSOReport("999999999", "MapToTrans", "ASTRO BANK", ""));
        }
    }

    /// <summary>A mail the SMTP stand-in saved, with its base64 attachments.</summary>
    internal class Mail
    {
        public string Raw { get; private set; }

        public static Mail Find(string subject)
        {
            string raw = Paths.Mails().OrderByDescending(f => f).Select(File.ReadAllText).FirstOrDefault(m => m.Contains("Subject: " + subject));
            Assert.True(raw != null, "no mail " + subject);
            return new Mail { Raw = raw };
        }

        public static int Count(string subject) => Paths.Mails().Select(File.ReadAllText).Count(m => m.Contains("Subject: " + subject));

        public byte[] Attachment(string name)
        {
            foreach (string part in Regex.Split(Raw, @"\r?\n--[^\r\n]+"))
            {
                if (!part.Contains("name=" + name) && !part.Contains("name=\"" + name + "\""))
                    continue;
                string body = Regex.Split(part, @"\r?\n\r?\n", RegexOptions.None)[1];
                return Convert.FromBase64String(Regex.Replace(body, @"\s", ""));
            }
            throw new Xunit.Sdk.XunitException("no attachment " + name + " in " + Raw.Substring(0, Math.Min(2000, Raw.Length)));
        }
    }
}
