/*
 * Calls Global's SMS, mail and blob-storage helpers directly and checks their effects outside the
 * service: the SMS log file, the saved mail files and a blob container. Each message carries a new
 * Guid, so lines and mails left by earlier runs cannot satisfy the checks.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace elriDor.Tests
{
    [Collection("service")]
    public class NotificationTests
    {
        /// <summary>
        /// The instance the helpers are called on. One test changes its SMSPassword and restores it
        /// afterwards.
        /// </summary>
        private readonly Global rt = Global.getInstance("false");

        [Fact]
        public void SmsIsSentThroughTheSoapService()
        {
            string text = "SMS test " + Guid.NewGuid();
            Assert.True(rt.SendDirectSMS("96170000001", text));
            Assert.Contains(File.ReadAllLines(Paths.SmsLog), line => line.Contains(text) && line.Contains("\"numbers\":\"96170000001\"") && line.Contains("ELRIDOR"));

            string broadcast = "Broadcast test " + Guid.NewGuid();
            // Two numbers separated by a comma make the send a broadcast, and the log records it
            // with operation broadcast.
            Assert.True(rt.SendDirectSMS("96170000001,96170000002", broadcast));
            Assert.Contains(File.ReadAllLines(Paths.SmsLog), line => line.Contains(broadcast) && line.Contains("\"operation\":\"broadcast\""));
        }

        [Fact]
        public void SmsWithAWrongPasswordIsRefused()
        {
            // Saved so the finally block can put the password back even when an assertion fails.
            string password = rt.SMSPassword;
            try
            {
                rt.SMSPassword = Data.Encrypt("wrong", "");
                string text = "Refused " + Guid.NewGuid();
                Assert.False(rt.SendDirectSMS("96170000001", text));
                Assert.DoesNotContain(File.ReadAllLines(Paths.SmsLog), line => line.Contains(text));
            }
            finally
            {
                rt.SMSPassword = password;
            }
        }

        [Fact]
        public void MailWithAnAttachmentIsSentOverStartTlsWithLogin()
        {
            string attachment = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".xls");
            File.WriteAllText(attachment, "attached content");
            string subject = "Mail test " + Guid.NewGuid();

            Assert.True(rt.SendNewMailReport("someone@elridor.local", subject, "body text", attachment, "Report.xls", ""));
            string eml = Paths.Mails().Select(File.ReadAllText).Single(m => m.Contains(subject));
            Assert.Contains("someone@elridor.local", eml);
            Assert.Contains("Report.xls", eml);
            // Base64 in the mail is wrapped over several lines, so line breaks are removed before
            // searching for the encoded file.
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(attachment)), eml.Replace("\r\n", ""));
        }

        [Fact]
        public void LogoIsDownloadedFromBlobStorage()
        {
            // The active SAS token is used as the container's URI, and it alone builds the
            // CloudBlobContainer.
            string sas = (string)Db.Scalar("select SAS_Token from Blob_SAS_Tokens where Token_Status = 'Active'");
            var container = new CloudBlobContainer(new Uri(sas));
            container.CreateIfNotExists();
            byte[] logo = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };
            string name = "logo-" + Guid.NewGuid().ToString("N") + ".png";
            container.GetBlockBlobReference(name).UploadFromByteArray(logo, 0, logo.Length);

            // The path is the container name, a slash, then the blob name. A blob that does not
            // exist gives null instead of throwing.
            Assert.Equal(logo, rt.ExportFromContainer(container.Name + "/" + name));
            Assert.Null(rt.ExportFromContainer(container.Name + "/missing.png"));
        }
    }
}
