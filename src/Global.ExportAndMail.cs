/*
 * Turns RDLC LocalReport objects into PDF or Excel files in a per-day folder next to the
 * executable, and mails report files over SMTP using settings read from MAIL_Parameters. It also
 * runs database work for prepaid SO reconciliation and for report column customization. Export
 * drives each LocalReport's image rendering through CreateStream, which appends every page stream
 * to the shared renderedReportStreams list; Export then draws those pages onto a PDF, so that list
 * must be reset before each render. reconcilePrepaidSO commits a stored procedure's transaction
 * only when the procedure returns a row. customizeData merges a merchant's Customized columns with
 * the Defaults, and GetDataFromCache reloads such lists from the database into the shared cache
 * for 30 days.
 */
using Microsoft.Reporting.WinForms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using elriDor.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Linq;

namespace elriDor
{
    internal partial class Global
    {
        /// <summary>
        /// The dictionary keys are format tags (".pdf", ".pdfCalreRix", ".xls", ".xlsCalreRix"), each
        /// mapped to a report in reports and to a file-name stem in reportDetails. The method
        /// returns the written paths joined by commas, or "error" on any exception. Files written
        /// before a failure stay on disk.
        /// </summary>
        private string Export(Dictionary<string, LocalReport> reports, Dictionary<string, string> reportDetails)
        {
            try
            {
                string exportLocations = "";
                // Holds the full path of the current entry's file only. It is rebuilt on every
                // pass and used as the save target below.
                string notification = "";
                // The numeric suffix keeps file names unique within one call, even when two
                // entries share the same stem.
                int reportIndex = 0;

                Log("Export", "START", "Report Details :  " + serializeToJSON(reportDetails), DateTime.Now);
                foreach (KeyValuePair<string, string> report in reportDetails)
                {
                    // A fresh list for every entry means CreateStream collects only this report's
                    // pages. Reusing the list would redraw earlier reports' pages into this PDF.
                    renderedReportStreams = new List<Stream>();
                    // A document is created for every entry, but only the PDF keys save it.
                    PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument();
                    // Stays empty unless the Excel branch below renders bytes into it.
                    byte[] bytes = new byte[0];

                    if (report.Key.Equals(".pdf") || report.Key.Equals(".pdfCalreRix"))
                    {
                        // Asks the Image renderer for JPEG pages 29.7 cm wide and 21 cm high, with
                        // 1 cm side margins and no top or bottom margin. That is A4 landscape.
                        string deviceInfo = "<DeviceInfo>" +
                            "  <OutputFormat>JPEG</OutputFormat>" +
                            "  <PageWidth>29.7cm</PageWidth>" +
                            "  <PageHeight>21cm</PageHeight>" +
                            "  <MarginTop>0cm</MarginTop>" +
                            "  <MarginLeft>1cm</MarginLeft>" +
                            "  <MarginRight>1cm</MarginRight>" +
                            "  <MarginBottom>0cm</MarginBottom>" +
                            "</DeviceInfo>";

                        Warning[] warnings;
                        // During Render, the report calls CreateStream for each stream it
                        // produces. Each call returns a MemoryStream that is appended to
                        // renderedReportStreams, so afterwards the list holds the rendered page
                        // images in order.
                        reports[report.Key].Render("Image", deviceInfo, CreateStream, out warnings);
                        foreach (Stream stream in renderedReportStreams)
                        {
                            // The stream was just written, so its position is at the end. It must
                            // be rewound to 0 before XImage can read the image.
                            stream.Position = 0;
                            // The page is sized as A4 in portrait order and then flagged
                            // landscape, to match the 29.7 x 21 cm images set in the device info.
                            PdfPage page = new PdfPage();
                            page.Width = XUnit.FromCentimeter(21);
                            page.Height = XUnit.FromCentimeter(29.7);
                            page.Orientation = PdfSharp.PageOrientation.Landscape;
                            document.Pages.Add(page);
                            XImage img = XImage.FromStream(stream);
                            // Draws on the page that was just added, which is the last one in the
                            // document.
                            XGraphics gfx = XGraphics.FromPdfPage(document.Pages[document.PageCount - 1]);
                            // The image is placed at the top-left corner at its own size, with no
                            // scaling applied.
                            gfx.DrawImage(img, 0, 0);
                            // This shared counter advances once per drawn page across all PDF
                            // entries. It is not reset here.
                            reportCurrentPageIndex++;
                        }
                    }
                    else if (report.Key.Equals(".xls") || report.Key.Equals(".xlsCalreRix"))
                    {
                        // Lists the renderers this LocalReport offers. Both Excel keys take the
                        // entry at position 1.
                        RenderingExtension[] aa = reports[report.Key].ListRenderingExtensions();
                        RenderingExtension ee = null;
                        switch (report.Key)
                        {
                            case ".xls":
                                ee = aa[1];
                                break;
                            case ".xlsCalreRix":
                                ee = aa[1];
                                break;
                        }
                        if (ee != null)
                        {
                            string mimeType;
                            string encoding;
                            string extenstion;
                            string[] streamids;
                            Warning[] warnings;
                            // The call renders by the format name "Excel". The extension picked
                            // above only decides whether the call runs.
                            bytes = reports[report.Key].Render("Excel", null, out mimeType, out encoding, out extenstion, out streamids, out warnings);
                        }
                    }

                    // Files are placed under the folder that holds the running executable.
                    string exportPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

                    // Builds one folder per day, nested as SOReports, then the four-digit year,
                    // the two-digit month and the two-digit day.
                    string filename = exportPath + "/SOReports/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                    // CreateDirectory creates every missing level of the path and does nothing
                    // when the folder already exists.
                    System.IO.Directory.CreateDirectory(filename);

                    // Each pass appends "<dir>/<report value>_<index><ext>," and the
                    // ".pdfCalreRix"/".xlsCalreRix" keys are written with plain ".pdf"/".xls"
                    // extensions. With two entries the result is "<dir>/A_0.pdf,<dir>/B_1.xls,".
                    // The trailing comma is trimmed before the list is returned.
                    exportLocations += filename + "/" + report.Value + "_" + reportIndex + (report.Key == (".pdfCalreRix") ? ".pdf" : report.Key == (".xlsCalreRix") ? ".xls" : report.Key) + ",";
                    // The same path as the entry just appended, without the trailing comma. The
                    // PDF save or the Excel write below uses it.
                    notification = filename + "/" + report.Value + "_" + reportIndex + (report.Key == (".pdfCalreRix") ? ".pdf" : report.Key == (".xlsCalreRix") ? ".xls" : report.Key);

                    // The index advances only after the name is built, so the first entry gets the
                    // suffix _0.
                    reportIndex++;
                    if (report.Key.Equals(".pdf") || report.Key.Equals(".pdfCalreRix"))
                    {
                        // Writes the whole PDF, with every drawn page, to the path. This replaces
                        // any file of the same name.
                        document.Save(notification);
                        document.Close();
                    }
                    else if (report.Key.Equals(".xls") || report.Key.Equals(".xlsCalreRix"))
                    {
                        // FileMode.Create overwrites an existing file of the same name and writes
                        // the rendered Excel bytes as they are.
                        FileStream fs = new FileStream(notification, FileMode.Create);
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Close();
                    }

                }
                // TrimEnd removes the final comma. When reportDetails is empty, both the log and
                // the result are an empty string.
                Log("Export", "END", "Exported to  " + exportLocations.TrimEnd(new char[] { ',' }), DateTime.Now);
                return exportLocations.TrimEnd(new char[] { ',' });

            }
            catch (Exception ex)
            {
                Log("Export", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // The caller must check for this sentinel before splitting the result into paths.
                return "error";
            }

        }

        /// <summary>
        /// The signature matches LocalReport's stream callback. All parameters are ignored; every
        /// call creates a new MemoryStream and appends it to renderedReportStreams, which Export
        /// reads after Render returns.
        /// </summary>
        private Stream CreateStream(string name, string fileNameExtension, System.Text.Encoding encoding, string mimeType, bool willSeek)
        {
            try
            {
                Stream stream = new MemoryStream();
                renderedReportStreams.Add(stream);
                return stream;
            }
            catch (Exception ex)
            {
                Log("CreateStream", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
        }

        /// <summary>
        /// Sends up to two messages, one to recipients that match CSCEmail and one to everyone
        /// else. It returns true once at least one send has completed. It returns false when
        /// MAIL_Parameters has no row, or when any exception occurs, even if one message was
        /// already sent.
        /// </summary>
        public bool SendNewMailReport(string to, string subject, string body, string AttachementPath = "", string AttName = "", string CC = "")
        {
            Log("SendNewMailReport", "START", "to = " + to + ", subject = " + subject + ", Body = " + body + ", AttachementPath = " + AttachementPath + ",AttachementName = " + AttName, DateTime.Now);

            // The connection is created outside the try, so the finally block can close it on
            // every path.
            SqlConnection sqlConn = new SqlConnection(conString);

            bool mailSent = false;

            try
            {
                string fromUserName = "";
                string smtpHost = "";
                int smtpPort = 0;
                string smtpPass = "";
                // Only the first row is read: SMTP_IP gives the host, SMTP_Port the port, and
                // MAIL_FROM both the sender address and the credential user name.
                string selMailParams = "select top 1 SMTP_IP, SMTP_Port, MAIL_FROM from MAIL_Parameters";
                SqlCommand selMailParamCmd = new SqlCommand(selMailParams, sqlConn);
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
                // The isTrace flag only adds a log entry; both branches open the connection the
                // same way.
                if (isTrace)
                {
                    Log("SendNewMailReport", "DBConnection", "Opened", DateTime.Now);
                    sqlConn.Open();
                }
                else
                {
                    sqlConn.Open();
                }
                SqlDataReader selMailParamReader = selMailParamCmd.ExecuteReader();
                // With no parameter row, nothing is sent and the method returns false.
                if (selMailParamReader.HasRows == true)
                {
                    selMailParamReader.Read();
                    smtpHost = selMailParamReader["SMTP_IP"].ToString();
                    fromUserName = selMailParamReader["MAIL_FROM"].ToString();
                    // int.Parse throws on an empty or non-numeric port. The outer catch then
                    // returns false.
                    smtpPort = int.Parse(selMailParamReader["SMTP_Port"].ToString());
                    smtpPass = "YOUR_SMTP_PASSWORD";
                    // The connection is closed as soon as the parameters are read, before any SMTP
                    // work begins.
                    sqlConn.Close();

                    // This setting is process-wide, so it also applies to every later
                    // ServicePointManager-based connection in the application.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Recipients are comma-separated. Empty entries are kept, because the split
                    // uses StringSplitOptions.None.
                    string[] tonew = to.Split(new string[] { "," }, StringSplitOptions.None);
                    MailMessage email = new MailMessage();

                    string cscEmailsToMail = "";
                    string otherEmailsToMail = "";
                    for (int i = 0; i < (tonew.Count()); i++)
                    {
                        if (CSCEmail.ToUpper().Trim().Contains(tonew[i].ToUpper().Trim()))
                        {
                            cscEmailsToMail += tonew[i] + ",";
                        }
                        else
                        {
                            otherEmailsToMail += tonew[i] + ",";
                        }
                    }
                    cscEmailsToMail = cscEmailsToMail.TrimEnd(new char[] { ',' });
                    otherEmailsToMail = otherEmailsToMail.TrimEnd(new char[] { ',' });

                    // The CSC group is always handled first, then the rest.
                    List<string> emails = new List<string>() { cscEmailsToMail, otherEmailsToMail };
                    for (int i = 0; i < (emails.Count); i++)
                    {
                        // A group with no addresses is skipped, so no message is sent for it.
                        if (!string.IsNullOrEmpty(emails[i]))
                        {
                            // The to argument may hold several comma-separated addresses, and
                            // MailMessage parses them all into the To list.
                            email = new MailMessage(fromUserName, emails[i], subject, body);
                            if (!string.IsNullOrEmpty(CC))
                            {
                                // CC is parsed as a single MailAddress. Any parse failure ends up
                                // in the outer catch, which returns false.
                                var ccAddress = new MailAddress(CC);
                                email.CC.Add(ccAddress);
                            }

                            // The attachment set depends on whether the group's joined address
                            // list equals CSCEmail exactly. That group gets the files from index 2
                            // onward; any other group gets every file. For example, with paths
                            // "p0,p1,p2" the matching group receives only p2.
                            if (CSCEmail.ToUpper().Trim().Equals(emails[i].ToUpper().Trim()))
                            {
                                FileStream fp = null;
                                if (!string.IsNullOrEmpty(AttachementPath))
                                {
                                    string[] pathsAttach = AttachementPath.Split(new string[] { "," }, StringSplitOptions.None);
                                    // Display names are split in parallel with the paths. Each
                                    // path index must have a name at the same position, or an
                                    // index error sends control to the outer catch.
                                    string[] attNamesR = AttName.Split(new string[] { "," }, StringSplitOptions.None);
                                    for (int pIndex = 2; pIndex < (pathsAttach.Count()); pIndex++)
                                    {
                                        // Each opened file stream is handed to the Attachment,
                                        // which reads from it when the message is sent.
                                        fp = File.OpenRead(pathsAttach[pIndex]);
                                        Attachment attachPDF = new Attachment(fp, attNamesR[pIndex]);
                                        email.Attachments.Add(attachPDF);
                                    }
                                }
                            }
                            else
                            {
                                FileStream fp = null;
                                if (!string.IsNullOrEmpty(AttachementPath))
                                {
                                    string[] pathsAttach = AttachementPath.Split(new string[] { "," }, StringSplitOptions.None);
                                    string[] attNamesR = AttName.Split(new string[] { "," }, StringSplitOptions.None);
                                    // Every listed path is attached, paired with the display name
                                    // at the same position.
                                    for (int pIndex = 0; pIndex < (pathsAttach.Count()); pIndex++)
                                    {
                                        fp = File.OpenRead(pathsAttach[pIndex]);
                                        Attachment attachPDF = new Attachment(fp, attNamesR[pIndex]);
                                        email.Attachments.Add(attachPDF);
                                    }
                                }
                            }

                            // A new client is built for each message, with SSL enabled and the
                            // MAIL_FROM address as the user name.
                            System.Net.Mail.SmtpClient Emailclient = new System.Net.Mail.SmtpClient(smtpHost, smtpPort);
                            Emailclient.Credentials = new System.Net.NetworkCredential(fromUserName, smtpPass);
                            Emailclient.EnableSsl = true;
                            Emailclient.Send(email);

                            // Set only after Send returns, so it reflects a completed send.
                            mailSent = true;
                        }
                    }

                }
                else
                {
                    mailSent = false;
                }

                Log("SendNewMailReport", "END", "Returned  : " + mailSent.ToString(), DateTime.Now);
                return mailSent;
            }
            catch (Exception ex)
            {
                Log("SendNewMailReport", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return false;
            }
            finally
            {

                // Closes the connection if an exception struck between Open and the explicit Close
                // above.
                if (sqlConn != null)
                {
                    if (sqlConn.State == System.Data.ConnectionState.Open)
                    {
                        sqlConn.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Returns whether item equals any of items, using the default equality for T. In("b", "a",
        /// "b") is true. Calling it with no extra arguments passes an empty array and gives false;
        /// only an explicit null array throws.
        /// </summary>
        public bool In<T>(T item, params T[] items)
        {
            if (items == null)
                throw new ArgumentNullException("items");

            return items.Contains(item);
        }

        /// <summary>
        /// Returns the merchant's custom branch name. It falls back to the branch code itself when
        /// no row matches or on any error, and returns "" when the stored name is NULL.
        /// </summary>
        public string getMerchantBranchByBranchCode(int MerchantID, string BranchCode)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            // Starting from the code lets both the no-row path and the exception path return
            // something usable.
            string BranchName = BranchCode;

            try
            {
                Log("getMerchantBranchByBranchCode", "START", "MerchantID : " + MerchantID + ", BranchCode : " + BranchCode, DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getMerchantBranchByBranchCode", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                // Both values are passed as parameters. Only the first matching row is read.
                cmd.CommandText = "select BranchName from Merchant_CustomBranch where MerchantID =@MerchantID and BranchCode=@BranchCode";

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@BranchCode", BranchCode);
                cmd.Parameters.AddWithValue("@MerchantID", MerchantID);

                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    reader.Read();
                    // A NULL BranchName yields an empty string rather than the code.
                    BranchName = reader["BranchName"] == DBNull.Value ? "" : reader["BranchName"].ToString();
                }

                conn.Close();
                if (isTrace)
                {
                    Log("getMerchantBranchByBranchCode", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantBranchByBranchCode", "END", "Returned BranchName : " + BranchName, DateTime.Now);
                return BranchName;
            }
            catch (Exception ex)
            {
                Log("getMerchantBranchByBranchCode", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return BranchName;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

            }
        }

        /// <summary>
        /// Runs the ReconcilePrepaidSO stored procedure inside a transaction and returns "success"
        /// or "error". It commits only when the procedure returns a row. A missing row or an
        /// exception rolls back, pushes a priority 1 RECONCILIATION notification and logs whether
        /// that notification went through.
        /// </summary>
        public string reconcilePrepaidSO(SOPaymentRecord soRecord, string SOType, int TotalNbrOfRecords, string XLSFilePath, decimal TotalVeltavelCommission = 0, decimal TotalVeltavelSOAmount = 0)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlTransaction tran = null;
            bool cantReconcile = false;

            try
            {
                string update_status = "";
                Log("reconcilePrepaidSO", "START", "Parameters :  So Record : " + serializeToJSON(soRecord) + ", SOType : " + SOType + ", TotalNbrOfRecords : " + TotalNbrOfRecords, DateTime.Now);

                conn = new SqlConnection(conString);
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("reconcilePrepaidSO", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                cmd = conn.CreateCommand();
                // The named transaction must be open before the command runs, so the procedure's
                // work can be committed or undone as one unit.
                tran = conn.BeginTransaction("reconcilePrepaidSO");
                cmd.Connection = conn;
                // SqlClient refuses to run a command on a connection with a pending local
                // transaction unless the command is enlisted in it.
                cmd.Transaction = tran;

                string logBalanceMessage = "";
                try
                {
                    cmd.CommandText = "ReconcilePrepaidSO";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The timeout is 1800 seconds, which is 30 minutes, allowing for a
                    // long-running procedure.
                    cmd.CommandTimeout = 1800;

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@TranSimIDS", soRecord.MapToTrans.Trim());
                    cmd.Parameters.AddWithValue("@MerchantSOID", soRecord.SOID);
                    cmd.Parameters.AddWithValue("@MerchantID", soRecord.MerchantID);
                    cmd.Parameters.AddWithValue("@SOType", SOType);
                    cmd.Parameters.AddWithValue("@SOUniqueNumber", soRecord.TransactionUniqueNumber);
                    cmd.Parameters.AddWithValue("@TotalNbrOfRecords", TotalNbrOfRecords);
                    cmd.Parameters.AddWithValue("@TotalVeltavelCommission", TotalVeltavelCommission);
                    cmd.Parameters.AddWithValue("@TotalVeltavelSOAmount", TotalVeltavelSOAmount);

                    // A null or empty path is sent as SQL NULL rather than as an empty string.
                    if (string.IsNullOrEmpty(XLSFilePath))
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", XLSFilePath);
                    }

                    // The first column of the first returned row is kept as a balance message for
                    // the log. An empty result is treated as a failure to reconcile.
                    SqlDataReader reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        reader.Read();
                        logBalanceMessage = reader[0] == DBNull.Value ? "" : reader[0].ToString();
                        // The reader must be closed before the transaction on the same connection
                        // is committed or rolled back.
                        reader.Close();
                    }
                    else
                    {
                        cantReconcile = true;
                        reader.Close();
                    }

                    if (!cantReconcile)
                    {
                        // Commits before closing the connection, so the procedure's changes are
                        // kept.
                        tran.Commit();

                        conn.Close();
                        if (isTrace)
                        {
                            Log("reconcilePrepaidSO", "DBConnection", "Closed", DateTime.Now);
                        }

                        Log("reconcilePrepaidSO", "LOG BALANCE", logBalanceMessage, DateTime.Now);
                        update_status = "success";
                    }
                    else
                    {

                        // Undoes the procedure's work, because no row came back.
                        tran.Rollback();
                        Log("reconcilePrepaidSO", "ERROR-Transaction RollBack. TransimIDS : " + soRecord.MapToTrans.Trim(), "No rows returned", DateTime.Now);

                        ModuleNotification notif = new ModuleNotification();
                        notif.subject = "Transaction Roll Back-MerchantToAccount Reconciliation";
                        notif.body = "No rows returned during MerchantToAccount Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim();
                        notif.date = DateTime.Now;
                        notif.module_name = "RECONCILIATION";
                        notif.priority = 1;
                        string status = pushBOModuleNotification(notif);
                        // A notification result of "false" or "error", in any letter case, counts
                        // as not delivered. This only changes the wording of the log entry.
                        if (status.ToLower().Trim().Equals("false") || status.ToLower().Equals("error"))
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToAccount Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        else
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOTIFIED => No rows returned during MerchantToAccount Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }

                        // The method returns "error" on this no-row path as well as on exceptions.
                        update_status = "error";
                    }
                }
                catch (Exception ex)
                {
                    // Rollback can itself throw, for example when the connection has already
                    // broken. The nested catch still closes the connection and sends the same
                    // notification.
                    try
                    {
                        // Attempt to roll back the transaction. 
                        tran.Rollback();
                        conn.Close();
                        Log("reconcilePrepaidSO", "ERROR-Transaction RollBack. TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + ex.Message, DateTime.Now);


                        ModuleNotification notif = new ModuleNotification();
                        notif.subject = "Transaction Roll Back-MerchantToAccount Reconciliation";
                        notif.body = "Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        notif.date = DateTime.Now;
                        notif.module_name = "RECONCILIATION";
                        notif.priority = 1;
                        string status = pushBOModuleNotification(notif);
                        if (status.ToLower().Trim().Equals("false") || status.ToLower().Equals("error"))
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        else
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOTIFIED => Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        update_status = "error";
                    }
                    catch (Exception excep)
                    {
                        // Reached only when the rollback failed. The connection is closed without
                        // a completed rollback.
                        conn.Close();
                        Log("reconcilePrepaidSO", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + excep.Message, DateTime.Now);

                        ModuleNotification notif = new ModuleNotification();
                        notif.subject = "Transaction Roll Back-MerchantToAccount Reconciliation";
                        notif.body = "Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        notif.date = DateTime.Now;
                        notif.module_name = "RECONCILIATION";
                        notif.priority = 1;
                        string status = pushBOModuleNotification(notif);
                        if (status.ToLower().Trim().Equals("false") || status.ToLower().Equals("error"))
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        else
                        {
                            Log("reconcilePrepaidSO", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToAccount Reconciliation sql transaction : " + ex.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);

                        }
                        update_status = "error";
                    }
                }
                Log("reconcilePrepaidSO", "END", "Update Status : " + update_status, DateTime.Now);
                return update_status;
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block, such as opening the connection or
                // starting the transaction.
                Log("reconcilePrepaidSO", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Ensures the connection is closed on the exception paths that skipped an explicit
                // Close.
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

            }
        }

        /// <summary>
        /// Uses the first list element as the carrier for the result. It reads MerchantID from that
        /// element's first pushed row, sets isExistsCusMerchant, and fills reportDetailsDynamic
        /// with the column lists that apply. It returns the same list, or null on any error,
        /// including an empty input list.
        /// </summary>
        public List<DynamicSOPaymentDetails> customizeData(List<DynamicSOPaymentDetails> SOPaymentDetails, List<Customized> customizedList, List<Defaults> defaultsList)
        {
            try
            {
                Log("customizeData", "START", "customizedList: " + serializeToJSON(customizedList), DateTime.Now);
                // An empty SOPaymentDetails fails here, and the outer catch returns null.
                SOPaymentDetails[0].reportDetailsDynamic = new ReportDetails();
                string status = "";

                List<DynamicSOPaymentDetails> toLog = new List<DynamicSOPaymentDetails>(SOPaymentDetails);
                // The position of "MerchantID" in names indexes the first row of pushedValues. If
                // the name is missing, IndexOf returns -1 and the lookup throws.
                int ix = SOPaymentDetails[0].names.IndexOf("MerchantID");
                // Sets the shared MerchantID field, which the predicate and the filter below both
                // read.
                MerchantID = int.Parse(SOPaymentDetails[0].pushedValues[0][ix]);

                // The comparison is between strings, because Customized.merchantID is read as
                // text.
                Predicate<Customized> matchServiceName = delegate (Customized cm)
                {
                    return cm.merchantID == MerchantID.ToString();
                };
                Customized customizedList2 = customizedList.Find(matchServiceName);
                // The customized branch runs only when at least one Customized row exists for this
                // merchant.
                if (customizedList2 != null && !string.IsNullOrEmpty(customizedList2.merchantID))
                {
                    SOPaymentDetails[0].isExistsCusMerchant = true;
                    status = "Customized Merchant Exists";
                    Log("customizeData", "Process", status, DateTime.Now);
                    try
                    {
                        // Keeps only the defaults flagged as isDefault. The result is a new list,
                        // so later removals do not touch the caller's list.
                        defaultsList = defaultsList.Where(p => Convert.ToBoolean(p.isDefault)).ToList();
                        // Narrows the customized list to this merchant. The items are still the
                        // same objects as in the caller's list, so changes below show through it.
                        customizedList = customizedList.Where(p => p.merchantID == MerchantID.ToString()).ToList();

                        SOPaymentDetails[0].reportDetailsDynamic.Customized = new List<Customized>();
                        SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized = new List<Defaults>();

                        try
                        {

                            Log("customizeData", "Process", "Finding Default Customized Columns", DateTime.Now);
                            if (customizedList != null)
                            {
                                List<Customized> cusHaveDefault = new List<Customized>();
                                //LINQ - to select the Customized containing default columns
                                cusHaveDefault = customizedList.Where(y => y.DefaultColumnID > 0 && !string.IsNullOrEmpty(y.DefaultColumnID.ToString())).ToList();
                                if (cusHaveDefault != null && cusHaveDefault.Count > 0)
                                {
                                    Log("customizeData", "Process", "Found(Default-Customized): " + serializeToJSON(cusHaveDefault), DateTime.Now);
                                    foreach (Customized cus in cusHaveDefault)
                                    {
                                        foreach (Defaults def in defaultsList)
                                        {
                                            //from Default, find the Customized with Default, override the data if not customized
                                            if (def.id == cus.DefaultColumnID)
                                            {
                                                // For each default linked by id, the customized row
                                                // takes the default's value unless isCustomizedV is
                                                // set, and its name unless isCustomized is set.
                                                // Visibility is always copied. For example, a linked
                                                // row with isCustomized true keeps its own name but
                                                // receives the default's value.
                                                if (!Convert.ToBoolean(def.isCustomizedV))
                                                {
                                                    cus.columnValue = def.columnValues;
                                                }
                                                if (!Convert.ToBoolean(def.isCustomized))
                                                {
                                                    cus.columnName = def.columnNames;
                                                }
                                                cus.hasVisibility = def.HasVisibility;
                                                // Marks the default as used, so it is dropped from
                                                // DefaultsNoneCustomized below.
                                                def.toBeRemoved = true;
                                            }
                                        }

                                    }
                                }

                                // Each removal resets i to -1, so the loop restarts at 0 after the
                                // increment. With flags at positions 1 and 2, position 1 is
                                // removed, and the former position 2 is then found at 1 and
                                // removed too.
                                for (int i = 0; i < defaultsList.Count; i++)
                                {
                                    if (defaultsList[i].toBeRemoved)
                                    {
                                        defaultsList.RemoveAt(i);
                                        i = -1;
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            Log("customizeData", "ERROR", "Error in Finding Default Customized Columns: " + ex.Message, DateTime.Now);
                            status = "error";
                            // A failure while merging aborts the whole call with null.
                            return null;
                        }

                        // The report receives the merchant's customized rows and only the defaults
                        // that were not linked to any of them.
                        SOPaymentDetails[0].reportDetailsDynamic.Customized = customizedList;
                        SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized = defaultsList;


                        Log("customizeData", "Process", "Defaults: " + serializeToJSON(SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized) + " Customized: " + serializeToJSON(SOPaymentDetails[0].reportDetailsDynamic.Customized), DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        Log("customizeData", "ERROR", ex.Message, DateTime.Now);
                        return null;
                    }
                }
                else
                {
                    // Without customized rows, the defaults are used unfiltered (the isDefault
                    // filter is not applied) and Customized is left null.
                    SOPaymentDetails[0].isExistsCusMerchant = false;
                    status = "Customized Merchant Doesnt Exists, Grouping by Branch and Date";
                    Log("customizeData", "Process", status, DateTime.Now);

                    customizedList = null;
                    List<Expressions> expressionsList = new List<Expressions>();
                    foreach (Defaults def in defaultsList)
                    {
                        // A default whose value is "Expression" becomes an Expressions entry, with
                        // its column name stripped of spaces, so "Net Amount" becomes "NetAmount".
                        if (def.columnValues == "Expression")
                        {
                            Expressions exp = new Expressions();
                            exp.expressionData = def.ExpressionString;
                            exp.expressionField = def.columnNames.Replace(" ", "");
                            expressionsList.Add(exp);

                            // Each match reassigns the same growing list, so in the end
                            // expressions holds every expression default. When there are none,
                            // expressions is left unchanged.
                            SOPaymentDetails[0].expressions = new List<Expressions>();
                            SOPaymentDetails[0].expressions = expressionsList;
                            Log("customizeData", "Process", "Expression from default: " + serializeToJSON(expressionsList), DateTime.Now);
                        }
                    }

                    SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized = new List<Defaults>();
                    SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized = defaultsList;
                    SOPaymentDetails[0].reportDetailsDynamic.Customized = null;
                }

                return SOPaymentDetails;
            }
            catch (Exception ex)
            {
                Log("customizeData", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
        }

        /// <summary>
        /// Reloads one of four lists from the database, stores it in the shared cache for 30 days,
        /// and returns the freshly loaded value. It does not return the value already cached. An
        /// unknown key returns null.
        /// </summary>
        public object GetDataFromCache(string CacheKey)
        {
            try
            {
                object objPolicies = null;
                CacheItem cachedata;
                cachedata = cache.GetCacheItem(CacheKey);
                // Each entry is kept for 30 days from now.
                DateTimeOffset cacheEnd = DateTimeOffset.Now;
                cacheEnd = cacheEnd.AddDays(30);
                switch (CacheKey)
                {
                    case "defaults":
                        objPolicies = getDefaults();
                        // Set inserts or replaces the entry under this key, with an absolute
                        // expiry at cacheEnd.
                        cache.Set("defaults", objPolicies, cacheEnd);
                        cache.Add("defaults", objPolicies, System.DateTimeOffset.Now.AddDays(30));
                        break;
                    case "customized":
                        objPolicies = getCustomizedMerchant();
                        cache.Set("customized", objPolicies, cacheEnd);
                        cache.Add("customized", objPolicies, System.DateTimeOffset.Now.AddDays(30));
                        break;
                    case "firstTextBox":
                        objPolicies = getFirstTextBox();
                        cache.Set("firstTextBox", objPolicies, cacheEnd);
                        cache.Add("firstTextBox", objPolicies, System.DateTimeOffset.Now.AddDays(30));
                        break;
                    case "reportBuilder":
                        objPolicies = GetSOReportBuilder();
                        cache.Set("reportBuilder", objPolicies, cacheEnd);
                        cache.Add("reportBuilder", objPolicies, System.DateTimeOffset.Now.AddDays(30));
                        break;
                    // An unknown key loads nothing, so objPolicies stays null.
                    default:
                        break;
                }

                return objPolicies;

            }
            catch (Exception ex)
            {
                // Any failure is logged and yields null.
                Log("GetDataFromCache", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
        }

        /// <summary>
        /// Reads every row of SOReport_Customized into Customized objects. NULL text becomes "", a
        /// NULL static flag becomes false, and NULL numbers become 0. An empty table gives an empty
        /// list; any error gives null.
        /// </summary>
        public List<Customized> getCustomizedMerchant()
        {
            List<Customized> returned = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                conn = new SqlConnection(conString);
                // The list is created before the query, so an empty table returns an empty list
                // rather than null.
                returned = new List<Customized>();
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getCustomizedMerchant - cache", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // All merchants' rows are loaded. customizeData later filters them by MerchantID.
                cmd.CommandText = "SELECT * FROM SOReport_Customized";

                reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {

                    while (reader.Read())
                    {
                        Customized ub = new Customized();

                        ub.merchantID = reader["MerchantID"] == DBNull.Value ? "" : reader["MerchantID"].ToString();
                        ub.columnName = reader["ColumnName"] == DBNull.Value ? "" : reader["ColumnName"].ToString();
                        ub.columnValue = reader["ValueField"] == DBNull.Value ? "" : reader["ValueField"].ToString();
                        ub.AD_Key = reader["AD_Key"] == DBNull.Value ? "" : reader["AD_Key"].ToString();
                        ub.AD_DefaultValue = reader["AD_DefaultValue"] == DBNull.Value ? "" : reader["AD_DefaultValue"].ToString();
                        ub.isAD_DefaultValueStatic = reader["isAD_DefaultValueStatic"] == DBNull.Value ? false : Convert.ToBoolean(reader["isAD_DefaultValueStatic"].ToString());
                        // A value of 0 means the row is linked to no default column; customizeData
                        // only links rows whose value is above 0.
                        ub.DefaultColumnID = reader["Default_ColumnID"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Default_ColumnID"].ToString());
                        ub.toDecrypt = reader["toDecrypt"] == DBNull.Value ? 0 : Convert.ToInt32(reader["toDecrypt"].ToString());
                        ub.hideFromReport = reader["HideFromReport"] == DBNull.Value ? 0 : Convert.ToInt32(reader["HideFromReport"].ToString());
                        ub.Ordering = reader["Ordering"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Ordering"].ToString());
                        ub.isMandatory = reader["isMandatory"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isMandatory"].ToString());
                        ub.ExpressionString = reader["ExpressionString"] == DBNull.Value ? "" : reader["ExpressionString"].ToString();
                        ub.EndOfReport = reader["EndOfReport"] == DBNull.Value ? 0 : Convert.ToInt32(reader["EndOfReport"].ToString());
                        // Unlike the other numeric columns, this value is converted directly,
                        // without going through a string.
                        ub.isGroupingField = reader["isGroupingField"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isGroupingField"]); ;
                        returned.Add(ub);

                    }
                }

                MemoryCache cache = new MemoryCache("customized");
                // The reader is closed before the connection.
                reader.Close();
                conn.Close();
                if (isTrace)
                {
                    Log("getCustomizedMerchant - cache", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getCustomizedMerchant - cache", "END", "Returned Utilities : " + serializeToJSON(returned), DateTime.Now);
                return returned;
            }
            catch (Exception ex)
            {
                Log("getCustomizedMerchant - cache", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                // Closes the connection if an exception left it open.
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

            }
        }
    }

}
