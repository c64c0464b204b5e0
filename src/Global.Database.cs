/*
 * Reads and writes the standing-order service's SQL Server data. Each data method opens its own
 * SqlConnection from conString, runs one query or stored procedure, maps rows into Model objects
 * and closes the connection again in finally. Each data method logs START, END or ERROR entries,
 * and with isTrace also connection open and close entries, through Log; Log writes to SOExec_Logs
 * over LogConString and falls back to logTextFile, a dated text file beside the executable. The
 * list and config readers turn DBNull into 0, empty text, false, null or DateTime.MinValue and
 * return null on any exception, so one unparsable row voids the whole result. Writers go through
 * executeNonQuery, which answers "True", "False" or "error" as a string rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace elriDor
{
    partial class Global
    {

        /// <summary>
        /// Writes one event row to SOExec_Logs over its own connection from LogConString, tagged
        /// with srvName and with the event date as a 17-digit yyyyMMddHHmmssfff string. It does not
        /// throw to the caller: if the insert affects other than one row, or anything fails, the
        /// event goes to logTextFile instead. A log database that is down therefore does not stop
        /// the data methods that call Log.
        /// </summary>
        public void Log(String eventName, String eventType, String description, DateTime date)
        {
            // Declared outside the try so that finally can still see and close the connection when
            // construction or Open fails part way.
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                con = new SqlConnection(LogConString);
                cmd = new SqlCommand();

                String q = "insert into SOExec_Logs (srv_Name,eventName,eventType,description,date) values (@srv_Name,@eventName,@eventType,@description,@date) ";

                cmd.CommandText = q;
                cmd.Connection = con;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srv_Name", srvName);
                cmd.Parameters.AddWithValue("@eventName", eventName);
                cmd.Parameters.AddWithValue("@eventType", eventType);
                cmd.Parameters.AddWithValue("@description", description);
                // Stored as digit text rather than a datetime, in the same 17-digit form used for
                // DateCreated and notification dates.
                cmd.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
                con.Open();
                int y = cmd.ExecuteNonQuery();
                con.Close();
                // A single-row insert reports 1; any other count sends a copy of the event to the
                // text file so that it is not lost.
                if (y != 1)
                    logTextFile(eventName, eventType, description, date);



            }
            catch (Exception ex)
            {
                // On failure two lines go to the text file: first the exception message stamped
                // with now, then the event that could not be stored, with its own date.
                logTextFile("ERROR", "Exception in LogService Function", ex.Message, DateTime.Now);
                logTextFile(eventName, eventType, description, date);
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Appends one line to a per-day text file under the executable's folder, at
        /// SOExec_Logs/yyyy/MM/dd/dd.txt. The folders come from DateTime.Now, not from the date
        /// argument, so an event carrying an older date still lands in today's file; the argument
        /// only appears inside the line text. Returns false when the line was written and true when
        /// an exception was caught; Log ignores the value.
        /// </summary>
        public Boolean logTextFile(String eventName, String eventType, String description, DateTime date)
        {
            Boolean r;

            try
            {

                String parentDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                String fullFolderPath = (parentDirectory + "/" + "SOExec_Logs/" + DateTime.Now.ToString("yyyy")) + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                // CreateDirectory builds every missing level and does nothing when the path
                // exists, so the first entry of a day creates the year, month and day folders.
                Directory.CreateDirectory(fullFolderPath);
                String filepath = fullFolderPath + "/" + DateTime.Now.ToString("dd") + ".txt";


                // FileMode.Append creates the file when it is missing and writes at its end, so
                // entries accumulate through the day.
                FileStream fs = new FileStream(filepath, FileMode.Append, FileAccess.Write);

                StringBuilder s = new StringBuilder();

                // Line shape: eventName : X, eventType : Y, description : "Z", date : D, where D
                // is the DateTime's default ToString and so follows the current culture.
                s.Append("eventName : ").Append(eventName).Append(", eventType : ").Append(eventType).Append(", description : \"").Append(description).Append("\", date : ").Append(date);

                // Create a StreamWriter from FileStream and open the file for writing
                StreamWriter m_streamWriter = new StreamWriter(fs);
                m_streamWriter.WriteLine(s.ToString());
                // Closing the writer flushes the text and also closes the FileStream it wraps.
                m_streamWriter.Close();

                r = false;


            }
            catch (Exception)
            {
                // Any exception is swallowed here, so the entry is lost without a further record.
                r = true;
            }
            return r;

        }

        /// <summary>
        /// Runs the GetPendingStandingOrders stored procedure and maps each row to a
        /// Model.StandingOrder. It returns an empty list when the procedure yields no rows. It
        /// returns null on any exception, including a single value that fails Int32, Decimal,
        /// Boolean or ParseExact parsing, so callers must tell null, meaning failure, from empty,
        /// meaning nothing pending.
        /// </summary>
        public List<Model.StandingOrder> getPendingStandingOrders()
        {
            Model.StandingOrder SO = null;
            List<Model.StandingOrder> SOsList = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            AESEncDecryption aes = new AESEncDecryption();

            try
            {
                Log("getPendingStandingOrders", "START", "No Parameters", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                SOsList = new List<Model.StandingOrder>();

                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                // With isTrace the Opened entry is written before Open runs, so a failed Open
                // still leaves an Opened entry, followed by the ERROR entry.
                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                // A stored procedure without parameters; Clear keeps the parameter list empty.
                cmd.CommandText = "GetPendingStandingOrders";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        SO = new Model.StandingOrder();
                      
                        // Each column follows the same rule: DBNull gives the property's default
                        // (0, empty text or false), otherwise the column's text is parsed into the
                        // property type, and a parse failure ends the whole call in the catch.
                        SO.MerchantID = dr["MerchantID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["MerchantID"].ToString());
                        SO.ID = dr["ID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["ID"].ToString());
                        SO.MerchantSOID = dr["MerchantSOID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["MerchantSOID"].ToString());
                        SO.IBAN = dr["IBAN"] == System.DBNull.Value ? "" : dr["IBAN"].ToString();
                        SO.SOType = dr["SOType"] == System.DBNull.Value ? "" : dr["SOType"].ToString();
                        SO.TotalAmount = dr["TotalAmount"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["TotalAmount"].ToString());
                        SO.TotalFee = dr["TotalFee"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["TotalFee"].ToString());
                        SO.TotalNbrOfRecords = dr["TotalNbrOfRecords"] == System.DBNull.Value ? 0 : Int32.Parse(dr["TotalNbrOfRecords"].ToString());
                        SO.MapToTrans = dr["MapToTrans"] == System.DBNull.Value ? "" : dr["MapToTrans"].ToString();
                        SO.XLSFilePath = dr["XLSFilePath"] == System.DBNull.Value ? "" : dr["XLSFilePath"].ToString();
                        // DateCreated must be exactly 17 digits in yyyyMMddHHmmssfff, the form
                        // pushStandingOrder writes. DBNull or empty text gives DateTime.MinValue;
                        // any other shape throws, and the method returns null.
                        SO.DateCreated = dr["DateCreated"] == System.DBNull.Value ? DateTime.MinValue : dr["DateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["DateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        // bool.Parse accepts only True or False text, which a bit column yields
                        // through ToString; text such as 1 or 0 would throw.
                        SO.IsExecuted = dr["IsExecuted"] == System.DBNull.Value ? false : bool.Parse(dr["IsExecuted"].ToString());
                        SO.SOUniqueNumber = dr["SOUniqueNumber"] == System.DBNull.Value ? "" : dr["SOUniqueNumber"].ToString();
                        SO.PaymentId = dr["PaymentId"] == System.DBNull.Value ? "" : dr["PaymentId"].ToString();
                        SO.PaymentStatus = dr["PaymentStatus"] == System.DBNull.Value ? "" : dr["PaymentStatus"].ToString();
                        SO.TotalCommission = dr["TotalCommission"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["TotalCommission"].ToString());


                        SOsList.Add(SO);
                    }
                }

                con.Close();

                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Closed", DateTime.Now);
                }
                // The END entry records only the count, not the rows.
                Log("getPendingStandingOrders", "END", "List size : " + SOsList.Count, DateTime.Now);
                return SOsList;
            }
            catch (Exception e)
            {
                Log("getPendingStandingOrders", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                // finally runs after both return paths; on success the connection is already
                // closed, so this only acts when an exception struck between Open and Close.
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        /// <summary>
        /// Runs GetMerchantPaymentsHistory for one SOType and builds one Model.SOPaymentRecord per
        /// row, ready for payment. It decrypts the beneficiary IBAN and the receiver phone, and
        /// stamps each record with the system debit account, today's execution date and a fixed
        /// purpose code. Like the other readers it returns an empty list for no rows and null on
        /// any exception, so one row that fails to parse discards the whole batch.
        /// </summary>
        public List<Model.SOPaymentRecord> getMerchantPaymentsHistory(String SOType)
        {
            Model.SOPaymentRecord SO = null;
            List<Model.SOPaymentRecord> SOsList = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            AESEncDecryption aes = new AESEncDecryption();

            try
            {
                Log("getMerchantPaymentsHistory", "START", "SOType : " + SOType, DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                SOsList = new List<Model.SOPaymentRecord>();

                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                { Log("getMerchantPaymentsHistory", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = "GetMerchantPaymentsHistory";
                // CommandTimeout is in seconds: 1800 gives the procedure up to thirty minutes,
                // against the 30-second default.
                cmd.CommandTimeout = 1800;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@SOType", SOType);

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        SO = new Model.SOPaymentRecord();

                        SO.MerchantID = dr["MerchantID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["MerchantID"].ToString());
                        SO.SOID = dr["SOID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["SOID"].ToString());
                        // Amount keeps the column's text instead of being parsed to a decimal.
                        SO.Amount = dr["CrAmount"] == System.DBNull.Value ? "" : dr["CrAmount"].ToString();
                        // The stored IBAN is encrypted; its decrypted text becomes
                        // BeneficiaryAccount.
                        SO.BeneficiaryAccount = aes.AesDecryptString(dr["iban"] == System.DBNull.Value ? "" : dr["iban"].ToString(), "<IBAN_AES_KEY>");
                        SO.BeneficiaryName = dr["Name"] == System.DBNull.Value ? "" : dr["Name"].ToString();
                        SO.Country = dr["country"] == System.DBNull.Value ? "" : dr["country"].ToString();
                        SO.Currency = dr["currency"] == System.DBNull.Value ? "" : dr["currency"].ToString();
                        SO.Commission = dr["commission"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["commission"].ToString());
                        SO.Tips = dr["Tips"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["Tips"].ToString());
                        SO.RealCommission = dr["RealCommission"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["RealCommission"].ToString());
                        SO.CommissionLimit = dr["CommissionLimit"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["CommissionLimit"].ToString());
                        // These date-like and name columns stay as text, and DBNull gives null
                        // rather than the empty string most other text fields get.
                        SO.AgreementEffectDate = dr["AgreementEffectDate"] == System.DBNull.Value ? null : dr["AgreementEffectDate"].ToString();
                        SO.CommissionExpiryDate = dr["CommissionExpiryDate"] == System.DBNull.Value ? null : dr["CommissionExpiryDate"].ToString();
                        SO.CommissionAgreementEffectDate = dr["CommissionAgreementEffectDate"] == System.DBNull.Value ? null : dr["CommissionAgreementEffectDate"].ToString();
                        SO.TranType = dr["TranType"] == System.DBNull.Value ? null : dr["TranType"].ToString();
                        SO.SenderName = dr["SenderName"] == System.DBNull.Value ? null : dr["SenderName"].ToString();
                        SO.isWalletSO = dr["isWalletSO"] == System.DBNull.Value ? false : Boolean.Parse(dr["isWalletSO"].ToString());

                        // The same IXRIRIOAccountNo value is decrypted again for every row, and
                        // only its last 10 characters are kept as DebitAccountNumber. For a
                        // decrypted value of 16 characters, Substring(6) returns characters 7 to
                        // 16; a value shorter than 10 makes Substring throw, and the method
                        // returns null.
                        String decIXRIRIOAccountNumber = aes.AesDecryptString(IXRIRIOAccountNo, "");
                        SO.DebitAccountNumber = decIXRIRIOAccountNumber.Substring(decIXRIRIOAccountNumber.Length - 10);
                        // The execution date is the run date as yyyy-MM-dd, and every record gets
                        // purpose code 000.
                        SO.ExecutionDateOfPayment = DateTime.Now.ToString("yyyy-MM-dd");
                        SO.PurposeOfPaymentCode = "000";
                        SO.TransactionUniqueNumber = dr["TranSimID"] == System.DBNull.Value ? "" : dr["TranSimID"].ToString();
                        SO.PaymentDetails = dr["ReasonForTransfer"] == System.DBNull.Value ? null : dr["ReasonForTransfer"].ToString();
                        // The receiver phone is stored encrypted and is decrypted the same way as
                        // the IBAN.
                        SO.ReceiverPhone = aes.AesDecryptString(dr["ReceiverPhone"] == System.DBNull.Value ? "" : dr["ReceiverPhone"].ToString(), "<PHONE_AES_KEY>");
                        // LastSOExecutionDate uses the 15-digit, two-digit-year yyMMddHHmmssfff
                        // form that updateMerchantLastSODate writes; DBNull or empty text gives
                        // DateTime.MinValue.
                        SO.LastSOExecutionDate = dr["LastSOExecutionDate"] == System.DBNull.Value ? DateTime.MinValue : (String.IsNullOrEmpty(dr["LastSOExecutionDate"].ToString())) ? DateTime.MinValue : DateTime.ParseExact(dr["LastSOExecutionDate"].ToString(), "yyMMddHHmmssfff", null);
                        SO.SOMinAmount_LimitDays = dr["SOMinAmount_LimitDays"] == System.DBNull.Value ? 0 : Int32.Parse(dr["SOMinAmount_LimitDays"].ToString());
                        SO.isStaticCommission= dr["isStaticCommission"] == System.DBNull.Value ? false : Boolean.Parse(dr["isStaticCommission"].ToString());
                        SO.PhiloDiscount = dr["PhiloDiscount"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["PhiloDiscount"].ToString());
                        SO.PhiloCardType =  dr["PhiloCardType"] == System.DBNull.Value ? "" :dr["PhiloCardType"].ToString();
                        SO.TrxDate = dr["TrxDate"] == System.DBNull.Value ? "" : dr["TrxDate"].ToString();
                        SO.isPrepaid = dr["isPrepaid"] == System.DBNull.Value ? false : Boolean.Parse(dr["isPrepaid"].ToString());
                        SO.fee = dr["Fee"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Fee"].ToString());

                        SOsList.Add(SO);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getMerchantPaymentsHistory", "DBConnection", "Closed", DateTime.Now);
                }
                // Serializing the whole list has its own try, so a failure there only changes the
                // END text and does not turn the result into null.
                if (isTrace)
                {
                    try
                    {
                        Log("getMerchantPaymentsHistory", "END", "List : " + serializeToJSON(SOsList), DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        Log("getMerchantPaymentsHistory", "END", "Couldnt parse List: " + ex.Message, DateTime.Now);
                    }
                }
                // The count entry is written whether or not tracing is on, so a traced run logs
                // two END entries.
                Log("getMerchantPaymentsHistory", "END", "List size : " + SOsList.Count, DateTime.Now);
                return SOsList;
            }
            catch (Exception e)
            {
                Log("getMerchantPaymentsHistory", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }


        /// <summary>
        /// Serializes with the shared JSONserializer field; the methods here use it to put models
        /// into log descriptions.
        /// </summary>
        public string serializeToJSON(object obj)
        {
            return JSONserializer.Serialize(obj);
        }

        /// <summary>
        /// Deserializes str into T with the same JSONserializer; there is no catch, so its
        /// exceptions reach the caller.
        /// </summary>
        public T deserializeJSON<T>(string str)
        {
            T x = JSONserializer.Deserialize<T>(str);
            return x;
        }

        /// <summary>
        /// Loads the newest SOExec_Config row into a Model.SOExec_Config holding the service's
        /// timer delays, run times and contact number. An empty table yields an object that no row
        /// filled, not null; null comes only from an exception.
        /// </summary>
        public Model.SOExec_Config getSOConfig()
        {
            Model.SOExec_Config m = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {
                Log("getSOConfig", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                m = new Model.SOExec_Config();
                // top 1 with order by id desc picks the row with the highest id, so the loop below
                // runs at most once.
                String q = "select top 1 * from SOExec_Config order by id desc";
                cmd.Connection = con;


                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = q;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                       
                        m.id = dr["id"] == System.DBNull.Value ? 0 : Int32.Parse(dr["id"].ToString());
                        m.srv_EOBDMsTimeDelay = dr["srv_EOBDMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EOBDMsTimeDelay"].ToString());
                        m.srv_RTMsTimeDelay = dr["srv_RTMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_RTMsTimeDelay"].ToString());
                        m.srv_ScheduledMsTimeDelay = dr["srv_ScheduledMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_ScheduledMsTimeDelay"].ToString());
                        m.srv_RecMsTimeDelay = dr["srv_RecMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_RecMsTimeDelay"].ToString());
                        m.srv_EOWMsTimeDelay = dr["srv_EOWMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EOWMsTimeDelay"].ToString());
                        m.srv_EOMMsTimeDelay = dr["srv_EOMMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EOMMsTimeDelay"].ToString());
                        m.srv_EODMsTimeDelay = dr["srv_EODMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EODMsTimeDelay"].ToString());
                        // dateCreated and dateTreated use the 14-digit yyyyMMddHHmmss form without
                        // milliseconds. A 17-digit value here would fail ParseExact, and the
                        // method would return null.
                        m.dateCreated = dr["dateCreated"] == System.DBNull.Value ? DateTime.MinValue : dr["dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        m.dateTreated = dr["dateTreated"] == System.DBNull.Value ? DateTime.MinValue : dr["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateTreated"].ToString(), "yyyyMMddHHmmss", null);

                        m.srv_minutesToNotifyMaintenance = dr["srv_minutesToNotifyMaintenance"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_minutesToNotifyMaintenance"].ToString());
                        m.srv_autoSwitch = dr["srv_autoSwitch"] == System.DBNull.Value ? false : Boolean.Parse(dr["srv_autoSwitch"].ToString());

                        // A missing run time defaults to "00", a missing EOWDay to "FRIDAY" and
                        // EOMDay to 0.
                        m.EOBDTime = dr["EOBDTime"] == System.DBNull.Value ? "00": dr["EOBDTime"].ToString();
                        m.EOMTime = dr["EOMTime"] == System.DBNull.Value ? "00" : dr["EOMTime"].ToString();
                        m.EOWTime = dr["EOWTime"] == System.DBNull.Value ? "00" : dr["EOWTime"].ToString();
                        m.EODTime = dr["EODTime"] == System.DBNull.Value ? "00" : dr["EODTime"].ToString();
                        m.ScheduledTime = dr["ScheduledTime"] == System.DBNull.Value ? "00" : dr["ScheduledTime"].ToString();
                        m.ExtTrsfTime = dr["ExtTrsfTime"] == System.DBNull.Value ? "00" : dr["ExtTrsfTime"].ToString();
                        m.EOWDay = dr["EOWDay"] == System.DBNull.Value ? "FRIDAY" : dr["EOWDay"].ToString();
                        m.EOMDay = dr["EOMDay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["EOMDay"].ToString());
                        m.ContactPhoneNumber = dr["ContactPhoneNumber"] == System.DBNull.Value ? "" : dr["ContactPhoneNumber"].ToString();

                      
                    }
                }

                con.Close();
                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Closed", DateTime.Now);
                }
                // The whole configuration is serialized into the END entry.
                Log("getSOConfig", "END", "Returned Configuration : " + serializeToJSON(m), DateTime.Now);
                return m;
            }
            catch (Exception e)
            {
                Log("getSOConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        /// <summary>
        /// Follows the same pattern as getSOConfig for the newest SysConfig row, whose alert phone
        /// numbers and e-mail addresses are each kept as one string.
        /// </summary>
        public Model.SysConfig getSysConfig()
        {
            Model.SysConfig m = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {
                Log("getSysConfig", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                m = new Model.SysConfig();
                String q = "select top 1 * from SysConfig order by id desc";
                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = q;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        // The null check reads "ID" and the value is read as "id"; SqlDataReader's
                        // name lookup falls back to a case-insensitive match, so both reach the
                        // same column.
                        m.ID = dr["ID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["id"].ToString());
                        m.mobileNbrsToAlert = dr["mobileNbrsToAlert"] == System.DBNull.Value ? "" : dr["mobileNbrsToAlert"].ToString();
                        m.emailsToAlert = dr["emailsToAlert"] == System.DBNull.Value ? "" : dr["emailsToAlert"].ToString();
                        m.ixriRioOpEmail = dr["ixriRioOpEmail"] == System.DBNull.Value ? "" : dr["ixriRioOpEmail"].ToString();
                        m.ixriRioITEmail = dr["ixriRioITEmail"] == System.DBNull.Value ? "" : dr["ixriRioITEmail"].ToString();
                    }
                }

                con.Close();
                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSysConfig", "END", "Returned Configuration : " + serializeToJSON(m), DateTime.Now);
                return m;
            }
            catch (Exception e)
            {
                Log("getSysConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        /// <summary>
        /// Loads the newest SMS_Config row, holding the SMS gateway sender and credentials, into a
        /// Model.SMSConfig. Like the other config readers it returns an unfilled object for an
        /// empty table and null on error.
        /// </summary>
        public  Model.SMSConfig getSMSConfig()
        {
            Model.SMSConfig m = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {
                Log("getSMSConfig", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                m = new Model.SMSConfig();
                String q = "select top 1 * from SMS_Config order by id desc";
                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = q;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        m.ID = dr["ID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["ID"].ToString());
                        m.SMSSender = dr["SMSSender"] == System.DBNull.Value ? "" : dr["SMSSender"].ToString();
                        m.SMSPassword = dr["SMSPassword"] == System.DBNull.Value ? "" : dr["SMSPassword"].ToString();
                        m.SMSUsername = dr["SMSUsername"] == System.DBNull.Value ? "" : dr["SMSUsername"].ToString();
                        m.SMSSenderID = dr["SMSSenderID"] == System.DBNull.Value ? "" : dr["SMSSenderID"].ToString();
                    }
                }

                con.Close();
                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Closed", DateTime.Now);
                }
                // Only ID, SMSSender, SMSUsername and SMSSenderID go into the log, through an
                // anonymous object, so SMSPassword is written neither to SOExec_Logs nor to the
                // text file.
                Log("getSMSConfig", "END", "Returned Configuration : " + serializeToJSON(new { m.ID, m.SMSSender, m.SMSUsername, m.SMSSenderID }), DateTime.Now);
                return m;
            }
            catch (Exception e)
            {
                Log("getSMSConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }


        /// <summary>
        /// True only for ON after trimming and upper-casing, so " on " passes while OFF or any
        /// other text does not. A null status would throw here, which is why the caller checks for
        /// null first.
        /// </summary>
        bool doContinueProcess(String status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }

        /// <summary>
        /// Reads this service's status from SOExec_SrvDetails. Only "ON" lets the jobs work; a
        /// service in maintenance, a missing row or an error stops them for this tick.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("checkSrvMaintenanceAndProcess", "START", "srvName : " + srvName, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand("select top 1 status from SOExec_SrvDetails where srv_name=@srvName", con);
                cmd.Parameters.AddWithValue("@srvName", srvName);
                con.Open();
                object status = cmd.ExecuteScalar();
                con.Close();
                // ExecuteScalar gives null when no row matches srv_name and DBNull when status is
                // NULL; both count as not ON.
                bool isON = status != null && status != DBNull.Value && doContinueProcess(status.ToString());
                Log("checkSrvMaintenanceAndProcess", "END", "Status : " + status + ", isON : " + isON, DateTime.Now);
                return isON;
            }
            catch (Exception e)
            {
                Log("checkSrvMaintenanceAndProcess", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return false;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// The system accounts; AccountNo stays encrypted. Null on error.
        /// </summary>
        public List<Model.SysAccount> getSysAccounts()
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("getSysAccounts", "START", "No Parameters are available", DateTime.Now);
                List<Model.SysAccount> accounts = new List<Model.SysAccount>();
                con = new SqlConnection(conString);
                // No filter and no ordering: every row is returned, in whatever order the server
                // supplies.
                cmd = new SqlCommand("select Description, AccountNo from SysAccounts", con);
                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        accounts.Add(new Model.SysAccount
                        {
                            Description = dr["Description"] == DBNull.Value ? "" : dr["Description"].ToString(),
                            AccountNo = dr["AccountNo"] == DBNull.Value ? "" : dr["AccountNo"].ToString()
                        });
                    }
                }
                con.Close();
                Log("getSysAccounts", "END", "List size : " + accounts.Count, DateTime.Now);
                return accounts;
            }
            catch (Exception e)
            {
                Log("getSysAccounts", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Records a paid standing order in SO_History, where GetPendingStandingOrders finds it
        /// through its MapToTrans. "True" when one row was added, "False", or "error".
        /// </summary>
        public string pushStandingOrder(Model.StandingOrder SO)
        {
            // The log text and the parameters both read SO before executeNonQuery runs, so a null
            // SO throws to the caller instead of returning "error". IsExecuted is written as a
            // literal 0 and DateCreated as now in 17 digits. A null XLSFilePath becomes empty
            // text, while any other null field is sent as DBNull by executeNonQuery.
            return executeNonQuery("pushStandingOrder", serializeToJSON(SO),
                "insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, XLSFilePath, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated) "
                + "values (@MerchantID, @MerchantSOID, @IBAN, @SOType, @XLSFilePath, @TotalAmount, @TotalFee, @TotalCommission, @MapToTrans, @TotalNbrOfRecords, @SOUniqueNumber, 0, @DateCreated)",
                rows => rows == 1,
                new Dictionary<string, object>
                {
                    { "@MerchantID", SO.MerchantID }, { "@MerchantSOID", SO.MerchantSOID }, { "@IBAN", SO.IBAN },
                    { "@SOType", SO.SOType }, { "@XLSFilePath", SO.XLSFilePath ?? "" }, { "@TotalAmount", SO.TotalAmount },
                    { "@TotalFee", SO.TotalFee }, { "@TotalCommission", SO.TotalCommission }, { "@MapToTrans", SO.MapToTrans },
                    { "@TotalNbrOfRecords", SO.TotalNbrOfRecords }, { "@SOUniqueNumber", SO.SOUniqueNumber },
                    { "@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff") }
                });
        }

        /// <summary>
        /// Stores now as the merchant's LastSOExecutionDate, in the yyMMddHHmmssfff form that
        /// getMerchantPaymentsHistory parses.
        /// </summary>
        public string updateMerchantLastSODate(int merchantID)
        {
            // Any positive count is success, so every ACTIVE row with that MerchantID gets the
            // same stamp; a merchant with no ACTIVE row gives "False".
            return executeNonQuery("updateMerchantLastSODate", "MerchantID : " + merchantID,
                "update MERCHANT_SO set LastSOExecutionDate=@LastSOExecutionDate where MERCHANTID=@MerchantID and STATUS='ACTIVE'",
                rows => rows >= 1,
                new Dictionary<string, object> { { "@LastSOExecutionDate", DateTime.Now.ToString("yyMMddHHmmssfff") }, { "@MerchantID", merchantID } });
        }

        /// <summary>
        /// Flags every transaction whose TranSimID is in the comma list (1 reconciled, 5 submit
        /// API error). "True" only when each of them was flagged.
        /// </summary>
        public string updateTransactionReconciliationStatus(string tranSimIDs, int flag)
        {
            // Empty entries are dropped and duplicates removed before the ids become parameters.
            // For example, "A,B,,A" splits into A, B and A, the set keeps A and B, and the loop
            // makes @TranSimID0 and @TranSimID1. A null tranSimIDs throws here, outside
            // executeNonQuery's catch.
            List<string> ids = new List<string>(new HashSet<string>(tranSimIDs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));
            Dictionary<string, object> parameters = new Dictionary<string, object> { { "@isReconciled", flag } };
            for (int i = 0; i < ids.Count; i++)
                parameters.Add("@TranSimID" + i, ids[i].Trim());
            // The IN list is made of the parameter names after the first key, @isReconciled, so
            // each id is sent as a parameter, not as SQL text. Success needs exactly one updated
            // row per distinct id, which is 2 rows for the example above.
            return executeNonQuery("updateTransactionReconciliationStatus", "TranSimIDs : " + tranSimIDs + ", flag : " + flag,
                "update MERCHANT_TRANSACTIONS set isReconciled=@isReconciled where TranSimID in (" + string.Join(",", new List<string>(parameters.Keys).GetRange(1, ids.Count)) + ")",
                rows => ids.Count > 0 && rows == ids.Count, parameters);
        }

        /// <summary>
        /// Adds a back-office notification. "True" when it was added, "False", or "error".
        /// </summary>
        public string pushBOModuleNotification(Model.ModuleNotification notification)
        {
            // A null subject, body or module_name becomes empty text, and the date is stored as
            // 17-digit yyyyMMddHHmmssfff text. A null notification throws to the caller before
            // executeNonQuery runs.
            return executeNonQuery("pushBOModuleNotification", serializeToJSON(notification),
                "insert into BO_ModuleNotifications (subject, body, date, module_name, priority) values (@subject, @body, @date, @module_name, @priority)",
                rows => rows == 1,
                new Dictionary<string, object>
                {
                    { "@subject", notification.subject ?? "" }, { "@body", notification.body ?? "" },
                    { "@date", notification.date.ToString("yyyyMMddHHmmssfff") }, { "@module_name", notification.module_name ?? "" },
                    { "@priority", notification.priority }
                });
        }

        /// <summary>
        /// Runs one statement with its parameters on its own connection and returns
        /// isSuccess(rows) as "True"/"False", or "error" on an exception.
        /// </summary>
        private string executeNonQuery(string method, string parametersLog, string sql, Func<int, bool> isSuccess, Dictionary<string, object> parameters)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                // The START entry carries the calling method's name and its own parameter summary,
                // so each writer logs under its own name.
                Log(method, "START", parametersLog, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand(sql, con);
                foreach (KeyValuePair<string, object> parameter in parameters)
                    cmd.Parameters.AddWithValue(parameter.Key, parameter.Value ?? (object)DBNull.Value);
                con.Open();
                int rows = cmd.ExecuteNonQuery();
                con.Close();
                // Boolean.ToString yields "True" or "False", so the writers answer with those
                // capitalised strings, or with "error" from the catch.
                string status = isSuccess(rows).ToString();
                Log(method, "END", "Rows : " + rows + ", Status : " + status, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log(method, "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

    }

}
