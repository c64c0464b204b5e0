/*
 * Looks up payment details for an identifier through a stored procedure and returns them as one
 * record that holds the column names and every row as strings. It then takes the merchant ID and
 * logo location from the first row and downloads the logo from Azure blob storage, using an access
 * token read from the database. The logo is clipped to a circle on white, cached as a JPEG beside
 * the executable and its path is stored on the record. Each step logs through Log and honours the
 * shared isTrace flag. Failures are logged and turn into null results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Windows.Forms;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using elriDor.Model;

namespace elriDor
{
    partial class Global
    {
        /// <summary>
        /// Returns either a one-element list or null. The null comes from any exception, including
        /// the case where the procedure returns no rows, which reaches the empty-list access
        /// further down. As a side effect it sets the class-level MerchantID.
        /// </summary>
        public List<DynamicSOPaymentDetails> getSOPaymentDetails(string SOIdentifierValue, string SOIdentifierType, string date)
        {
            SOPaymentDetail SOPaymentRec = new SOPaymentDetail();
            // Ends up as the same row list stored on the record, and is used only for the row
            // count in the END log entry.
            List<List<String>> XSOPaymentDTO = null;
            SqlCommand oCmd = null;
            SqlConnection oConn = null;
            SqlDataReader rsSales;
            AESEncDecryption AES = new AESEncDecryption();

            try
            {
                Log("getSOPaymentDetails", "START", "Parameters: " + SOIdentifierValue + " " + SOIdentifierType + " " + date, DateTime.Now);
                oConn = new SqlConnection(conString);
                oCmd = new SqlCommand();
                XSOPaymentDTO = new List<List<String>>();
                oCmd.Connection = oConn;
                if (oConn != null)
                {
                    if (oConn.State == ConnectionState.Open)
                    {
                        oConn.Close();
                    }
                }
                // Both branches open the connection; tracing only adds the log entry.
                if (isTrace)
                {
                    Log("getSOPaymentDetails", "DBConnection", "Opened", DateTime.Now);
                    oConn.Open();
                }
                else
                {
                    oConn.Open();
                }
                oCmd.CommandText = "uspGetDSOPaymentDetails";
                oCmd.CommandType = CommandType.StoredProcedure;
                oCmd.Parameters.Clear();
                oCmd.Parameters.AddWithValue("@SOIdentifierValue", SOIdentifierValue);
                oCmd.Parameters.AddWithValue("@SOIdentifierType", SOIdentifierType);
                // A null or empty date is still sent, as an empty string, so the procedure always
                // receives @CurrentDate.
                if (!String.IsNullOrEmpty(date))
                {
                    oCmd.Parameters.AddWithValue("@CurrentDate", date);
                }
                else
                {
                    oCmd.Parameters.AddWithValue("@CurrentDate", "");
                }

                rsSales = oCmd.ExecuteReader();

                List<DynamicSOPaymentDetails> ListDynamicSOPaymentDetails = null;
                DynamicSOPaymentDetails DynamicRecSOPaymentDetails = null;

                string MailImagePath = "";

                if (rsSales.HasRows)
                {
                    try
                    {
                        ListDynamicSOPaymentDetails = new List<DynamicSOPaymentDetails>();
                        DynamicRecSOPaymentDetails = new DynamicSOPaymentDetails();
                        List<string> names = new List<string>();
                        // Names are captured once, in column order, so position i in names matches
                        // position i in each row of pushedValues.
                        for (int i = 0; i < rsSales.FieldCount; i++)
                        {
                            names.Add(rsSales.GetName(i));
                        }

                        DynamicRecSOPaymentDetails.names = names;

                        List<List<String>> pushedValues = new List<List<String>>();
                        while (rsSales.Read())
                        {
                            List<string> innerValues = new List<string>();
                            for (int i = 0; i < rsSales.FieldCount; i++)
                            {
                                // Every value becomes text: DBNull becomes an empty string, and
                                // numbers and dates are formatted with the current culture.
                                innerValues.Add(rsSales.GetValue(i).ToString());
                            }
                            pushedValues.Add(innerValues);
                            // This reassigns the same list object on every row, so after the loop
                            // the record holds all rows.
                            DynamicRecSOPaymentDetails.pushedValues = pushedValues;
                        }
                        XSOPaymentDTO = pushedValues;
                        ListDynamicSOPaymentDetails.Add(DynamicRecSOPaymentDetails);
                    }
                    catch (Exception ex) { string MessagetoBeLogged = ex.Message; Log("getSOPaymentDetails", "ERROR", "Exception message : " + MessagetoBeLogged, DateTime.Now); }
                }


                int MerchantIDInd = 0, ImageUrlInd = 0;

                try
                {
                    // IndexOf returns -1 when a column is missing, and indexing the row with -1
                    // then throws, which is caught below and leaves the logo path empty.
                    MerchantIDInd = DynamicRecSOPaymentDetails.names.IndexOf("MerchantID");
                    ImageUrlInd = DynamicRecSOPaymentDetails.names.IndexOf("ImageUrl");

                    // Only the first row is read for the merchant and logo; every row is kept in
                    // pushedValues but later rows never affect the image. If the procedure
                    // returned no rows, DynamicRecSOPaymentDetails is null here and the catch
                    // below logs it, leaving MailImagePath empty.
                    string MerchantIDvalue = DynamicRecSOPaymentDetails.pushedValues[0][MerchantIDInd];
                    // An empty or non-numeric MerchantID throws FormatException here, skipping the
                    // logo.
                    MerchantID = Convert.ToInt32(MerchantIDvalue);

                    string ImageBlob = DynamicRecSOPaymentDetails.pushedValues[0][ImageUrlInd];

                    // The blob is downloaded on every call. The file check below only decides
                    // whether to redraw and save, and a null download makes the MemoryStream
                    // constructor throw.
                    byte[] blobsAsbytes = ExportFromContainer(ImageBlob);
                    string ApplicationReference = Path.GetDirectoryName(Application.ExecutablePath);
                    string ImagePath = ApplicationReference + @"\MerchantsImage";
                    // Cached as MerchantID<value>.jpeg, for example MerchantID42.jpeg for ID 42.
                    // An existing file is reused as is and never refreshed. Nothing here creates
                    // the MerchantsImage folder, so a save into a missing folder throws and is
                    // caught below.
                    if (!File.Exists(ImagePath + "\\MerchantID" + MerchantIDvalue + ".jpeg"))
                    {
                        MemoryStream ms = new MemoryStream(blobsAsbytes);
                        Image returnImage = Image.FromStream(ms);

                        // Integer division sets centre and radius from the width: a 200x100 logo
                        // gives centre (100,50) and radius 100. The circle then overruns the top
                        // and bottom and is cut by the canvas edges.
                        Image imgCircled = ClipToCircle(returnImage, new PointF(returnImage.Width / 2,
                                returnImage.Height / 2),
                                returnImage.Width / 2,
                                Color.White);
                        imgCircled.Save(ImagePath + "\\MerchantID" + MerchantIDvalue + ".jpeg", System.Drawing.Imaging.ImageFormat.Jpeg);

                    }

                    MailImagePath = ImagePath + "\\MerchantID" + MerchantIDvalue + ".jpeg";

                }
                catch (Exception ex) { string MessagetoBeLogged = ex.Message; Log("getSOPaymentDetails", "ERROR", "Exception message : " + MessagetoBeLogged, DateTime.Now); }

                // Runs even when the logo step failed, in which case the path is empty. With no
                // rows the list is null and this throws into the outer catch.
                ListDynamicSOPaymentDetails[0].ExternalImageURL = MailImagePath;

                // The finally block closes again only if the connection is still open, so this
                // early close is not repeated.
                oConn.Close();
                if (isTrace)
                {
                    Log("getSOPaymentDetails", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSOPaymentDetails", "END", "List size : " + XSOPaymentDTO.Count, DateTime.Now);
                return ListDynamicSOPaymentDetails;
            }
            catch (Exception oEx)
            {
                Log("getSOPaymentDetails", "ERROR", "Exception message : " + oEx.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (oConn != null)
                {
                    if (oConn.State == ConnectionState.Open)
                    {
                        oConn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Expects "container/blob path". Splitting into at most two parts keeps later slashes in
        /// the blob name, so "logos/a/b.png" gives container "logos" and blob "a/b.png". Input with
        /// no slash returns null.
        /// </summary>
        public byte[] ExportFromContainer(string Blob)
        {
            try
            {
                Log("ExportFromContainer", "START", "Parameters: ImageUrl: " + Blob, DateTime.Now);

                byte[] RetBytes = null;

                string[] ImageBlob = new string[2];
                ImageBlob = Blob.Split(new char[] { '/' }, 2);
                if (ImageBlob.Count() == 2)
                {
                    string sas_TOKEN = GetActiveSASToken();
                    // Every occurrence of the container name is removed from the token text, and
                    // what remains is used as the blob client's base address. A null token throws
                    // here and a malformed one throws at the Uri, and both return null.
                    sas_TOKEN = sas_TOKEN.Replace(ImageBlob[0], "");

                    CloudBlobClient client = new CloudBlobClient(new Uri(sas_TOKEN));

                    CloudBlobContainer cloudBlobContainer = client.GetContainerReference(ImageBlob[0]);
                    CloudBlob blob = cloudBlobContainer.GetBlobReference(ImageBlob[1]);

                    //  blob You create this cloudBlobRefereance using your sas url and blob name
                    blob.Container.CreateIfNotExists();
                    using (var ms = new MemoryStream())
                    {
                        // The whole blob is buffered in memory before being returned as bytes.
                        blob.DownloadToStream(ms);
                        RetBytes = ms.ToArray();
                    }
                    Log("ExportFromContainer", "END", "retrun Picture.", DateTime.Now);
                    return RetBytes;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception e)
            {
                Log("ExportFromContainer", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
        }


        /// <summary>
        /// Returns the token text: empty when no active row exists or the column is NULL, and null
        /// when the query fails.
        /// </summary>
        string GetActiveSASToken()
        {
            string SAS_Token = String.Empty;
            SqlConnection oConn = new SqlConnection(conString);
            try
            {
                if (oConn.State == ConnectionState.Open)
                {
                    oConn.Close();
                }
                oConn.Open();
                if (oConn.State == ConnectionState.Open)
                {
                    // ORDER BY 1 sorts on the first selected column, the token itself, so TOP 1
                    // picks the highest value and the loop below runs at most once.
                    string strQry = " select Top 1.SAS_Token from Blob_SAS_Tokens where Token_Status=@Token_Status and System=@System order by 1 desc";
                    SqlCommand oCmd = new SqlCommand(strQry, oConn);
                    oCmd.Parameters.Clear();
                    oCmd.Parameters.AddWithValue("@Token_Status", "Active");
                    oCmd.Parameters.AddWithValue("@System", "BO");

                    SqlDataReader drOTPCode = oCmd.ExecuteReader();
                    while (drOTPCode.Read())
                    {
                        SAS_Token = drOTPCode["SAS_Token"] == DBNull.Value ? "" : drOTPCode["SAS_Token"].ToString();
                    }
                    oConn.Close();
                }
                return SAS_Token;
            }
            catch (Exception oEx)
            {
                Log("GetActiveSASToken", "ERROR", "Exception message : " + oEx.Message, DateTime.Now);
                oConn.Close();
                return null;
            }
        }

        /// <summary>
        /// Returns a new image the size of the source, with the logo visible only inside the given
        /// circle and the backGround colour everywhere else.
        /// </summary>
        private Image ClipToCircle(Image srcImage, PointF center, float radius, Color backGround)
        {
            // Keeps the source size, so the circle sits on a canvas the same size as the logo. The
            // canvas is 32-bit ARGB, as Graphics cannot draw on an indexed (palette) format.
            Image retImage = new Bitmap(srcImage.Width, srcImage.Height);

            using (Graphics g = Graphics.FromImage(retImage))
            {
                // This is the square bounding the circle; it can extend past the canvas when the
                // radius exceeds half the height.
                RectangleF r = new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);

                // enables smoothing of the edge of the circle (less pixelated)
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // fills background color
                using (Brush br = new SolidBrush(backGround))
                {
                    // Painting the whole canvas first gives the area outside the circle a solid
                    // colour, which matters because the result is saved as JPEG, which has no
                    // transparency.
                    g.FillRectangle(br, 0, 0, retImage.Width, retImage.Height);
                }

                GraphicsPath path = new GraphicsPath();
                path.AddEllipse(r);
                g.SetClip(path);
                // The source is drawn unscaled at the origin, so centre and radius are in source
                // pixel coordinates.
                g.DrawImage(srcImage, 0, 0);

                // The Graphics object is disposed when the using block exits, but the returned
                // bitmap stays valid.
                return retImage;
            }
        }

    }
}
