/*
 * Sends SMS messages through a SOAP service, reads merchant, utility and service settings from SQL
 * Server, and starts outgoing payments through a REST API, recording each payment that the API
 * accepts. Every database method follows the same pattern: open a fresh connection from conString,
 * run one query, map the rows, log the result, and close the connection again in finally. Errors
 * are caught inside each method and turned into sentinel return values instead of exceptions, so
 * callers must check for null, "", "error" or specific status strings. initiatePayment builds the
 * request, makes sure APIToken is usable, calls the API with retries, then passes the response to
 * pushPaymentToDB and submitPayment in that order. Texts longer than 160 characters are split into
 * concatenated hex-encoded parts by GetLongMessage before SendDirectSMS sends them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Security;
using elriDor.SMSService;
using elriDor.Model;
using System.Data;
using System.Security.Policy;
using Microsoft.VisualBasic;

namespace elriDor
{
    partial class Global
    {
        /// <summary>
        /// Returns true only when the service answers with a first "#!#"-separated token of "0";
        /// any other code, and any exception (network, decryption, an empty response), gives false.
        /// Tracing is logged only when isTrace is set.
        /// </summary>
        public bool SendDirectSMS(string strMobile, string Message)
        {
            // These ServicePointManager settings are static and apply to every later HTTP call in
            // the process, not only to this SMS request; the callback accepts a certificate only
            // when the SSL policy reports no errors.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
            bool result;
            try
            {
                if (isTrace)
                {
                    Log("SendSmS", "START", "Sending SMS : " + Message + " to MobileNo: " + strMobile, DateTime.Now);
                }

                // The service proxy is created per call, so URL and credentials are picked up
                // fresh from SMSSender, SMSUsername and SMSPassword each time.
                ElbaridService lobjService = new ElbaridService();

                lobjService.Url = SMSSender;
                if (lobjService.Url.ToUpper().Contains("HTTPS"))
                {
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
                }
                AuthHeader lobjAuth = new AuthHeader();

                lobjAuth.username = SMSUsername;
                AESEncDecryption lobjTripleC = new AESEncDecryption();
                // The stored SMS password is kept encrypted and is decrypted here just before it
                // goes into the SOAP auth header.
                lobjAuth.password = lobjTripleC.AesDecryptString(SMSPassword, "");
                lobjService.AuthHeaderValue = lobjAuth;

                string[] sep = { "#!#" };

                Sms myNewSms = new Sms();// create a new object
                // Up to 160 characters go as a plain type "1" message; anything longer becomes
                // type "2" with the hex-encoded parts from GetLongMessage. For example, a
                // 161-character text gives ceil(161/153) = 2 parts. message is still set to the
                // full text in both cases.
                if (Message.Length <= 160)
                {
                    myNewSms.sms_type_id = "1";
                }
                else
                {
                    myNewSms.unicodeMessage = GetLongMessage(Message);// long message split into parts
                    myNewSms.sms_type_id = "2";//must equal to 2 for Unicode sms
                }

                myNewSms.phoneNumber = strMobile;//set mobile number
                myNewSms.message = Message;// set message
                myNewSms.priority = "1";//set priority
                myNewSms.notify = "1";//get Receipt 
                myNewSms.senderId = SMSSenderID;
                myNewSms.vbApp = "SoapRequest";
                // The id timestamp uses the same 17-digit yyyyMMddHHmmssfff format used elsewhere
                // in this class, so two sends in the same millisecond share an id.
                myNewSms.vbIdTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                if (isTrace)
                {
                    Log("SendSmS", "lobjSMS", serializeToJSON(myNewSms), DateTime.Now);
                }

                // A comma in the mobile string means a list of numbers, so the broadcast call is
                // used; a single number goes through templateSMS.
                string strResponse = strMobile.Contains(",") ? lobjService.broadcast(myNewSms) : lobjService.templateSMS(myNewSms);// broadcast for several numbers, single sms otherwise

                // The response is split on "#!#" with empty entries removed. An empty response
                // leaves no entries, so indexing [0] throws, and the catch below turns that into
                // false.
                if (strResponse.Split(sep, StringSplitOptions.RemoveEmptyEntries)[0] == "0") //0 mean success sms all other code failed
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
                if (isTrace)
                {
                    Log("SendSmS", "END", "SMS Sent to MobileNo: " + strMobile, DateTime.Now);
                }
            }
            catch (Exception exp)
            {
                if (isTrace)
                {
                    Log("SendSmS", "ERROR", "Exception Message : " + exp.Message, DateTime.Now);
                }
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Builds a concatenated-SMS payload by cutting the text into 153-character slices, each
        /// written as two hex digits per character behind a header that holds the total part count
        /// and the part number. It handles at most six parts and returns "" on any exception.
        /// </summary>
        public string GetLongMessage(string strMessage)
        {
            int i;
            string mi, a;
            long Mb;
            string msglen = null;
            string Str1, Str2, Str3, Str4, Str5, Str6;
            // This header is put in front of every part; part one also gets an extra "000040"
            // prefix before it.
            string by = "050003C8";// UDHI value
            Str1 = Str2 = Str3 = Str4 = Str5 = Str6 = "";
            mi = "";
            try
            {
                int Msg_length;
                long condition;
                // find what is the length of entered message
                Msg_length = Strings.Len(strMessage);
                //find what is the upper limit (maximum) value of the length of entered message
                msglen = Math.Ceiling(Msg_length / 153.0).ToString();// get value and round upper value
                // Part one is built only when the text has at least 153 characters. A shorter text
                // leaves every part empty, so the method returns "" for it; SendDirectSMS only
                // calls this for texts longer than 160, so part one is always present there.
                if (strMessage.Length >= 153)
                {
                    //for first message
                    for (i = 1; i <= 153; i++)
                    {
                        mi = strMessage.Substring(i - 1, 1);// get the letter
                        // Strings.Asc returns the character's code in the current ANSI code page,
                        // and Conversion.Hex writes it in hex without leading zeros.
                        Mb = Strings.Asc(mi);//convert the letter into its character code
                        a = Conversion.Hex(Mb);//convert the code into Hexadecimal
                        // Single-digit hex codes are padded so every character takes exactly two
                        // hex digits. For example, a tab (9) becomes "09" and 'A' (65) becomes
                        // "41".
                        if (a.Length < 2)
                        {
                            a = "0" + a;
                        }
                        Str1 = Str1 + a;
                    }
                    // The header is the "0" pad, then the total count, then "01" as the part
                    // number. For a 200-character text, msglen is "2", so this part starts with
                    // "000040" + by + "02" + "01".
                    Str1 = "000040" + by + "0" + msglen + "01" + Str1;
                }
                // Part two covers characters 154 to 306, or up to the end of the text if it is
                // shorter. For example, a 200-character text gives 47 characters here, which means
                // 94 hex digits.
                if (strMessage.Length > 153)
                {
                    //for second message
                    if (strMessage.Length >= 306)
                    {
                        condition = 306;
                    }
                    else
                    {
                        condition = strMessage.Length;
                    }
                    for (i = 154; i <= condition; i++)
                    {
                        mi = strMessage.Substring(i - 1, 1);
                        Mb = Strings.Asc(mi);
                        a = Conversion.Hex(Mb);
                        if (a.Length < 2)
                        {
                            a = "0" + a;
                        }
                        Str2 = Str2 + a;
                    }
                    // Parts two and later carry only the shared header, the count and their own
                    // part number, with no "000040" prefix.
                    Str2 = by + "0" + msglen + "02" + Str2;
                }
                // Part three covers characters 307 to 459 and follows the same cap-at-text-length
                // rule as part two.
                if (strMessage.Length > 306)
                {
                    //for third message
                    if (strMessage.Length >= 459)
                    {
                        condition = 459;
                    }
                    else
                    {
                        condition = strMessage.Length;
                    }
                    for (i = 307; i <= condition; i++)
                    {
                        mi = strMessage.Substring(i - 1, 1);
                        Mb = Strings.Asc(mi);
                        a = Conversion.Hex(Mb);
                        if (a.Length < 2)
                        {
                            a = "0" + a;
                        }
                        Str3 = Str3 + a;
                    }
                    Str3 = by + "0" + msglen + "03" + Str3;
                }
                // Part four covers characters 460 to 612.
                if (strMessage.Length > 459)
                {
                    //for forth message
                    if (strMessage.Length >= 612)
                    {
                        condition = 612;
                    }
                    else
                    {
                        condition = strMessage.Length;
                    }
                    for (i = 460; i <= condition; i++)
                    {
                        mi = strMessage.Substring(i - 1, 1);
                        Mb = Strings.Asc(mi);
                        a = Conversion.Hex(Mb);
                        if (a.Length < 2)
                        {
                            a = "0" + a;
                        }
                        Str4 = Str4 + a;
                    }
                    Str4 = by + "0" + msglen + "04" + Str4;
                }
                // Part five covers characters 613 to 765.
                if (strMessage.Length > 612)
                {
                    //for fifth message
                    if (strMessage.Length >= 765)
                    {
                        condition = 765;
                    }
                    else
                    {
                        condition = strMessage.Length;
                    }
                    for (i = 613; i <= condition; i++)
                    {
                        mi = strMessage.Substring(i - 1, 1);
                        Mb = Strings.Asc(mi);
                        a = Conversion.Hex(Mb);
                        if (a.Length < 2)
                        {
                            a = "0" + a;
                        }
                        Str5 = Str5 + a;
                    }
                    Str5 = by + "0" + msglen + "05" + Str5;
                }
                // Part six has no upper limit: every character from 766 to the end of the text
                // goes into it, with no 153-character cap.
                if (strMessage.Length > 765)
                {
                    for (i = 766; i <= strMessage.Length; i++)
                    {
                        mi = strMessage.Substring(i - 1, 1);
                        Mb = Strings.Asc(mi);
                        a = Conversion.Hex(Mb);
                        if (a.Length < 2)
                        {
                            a = "0" + a;
                        }
                        Str6 = Str6 + a;
                    }
                    Str6 = by + "0" + msglen + "06" + Str6;
                }
                // The parts are joined in order. Parts that were never built stay "" and add
                // nothing, so a 200-character text gives just part one followed by part two.
                string result = Str1 + Str2 + Str3 + Str4 + Str5 + Str6;
                return result.TrimEnd();
            }
            catch (Exception exp)
            {
                // This error log is written whether or not isTrace is set, and the "" it returns
                // ends up in the SMS's unicodeMessage.
                Log("GetLongMessage", "Error", "Exception Message : " + exp.Message, DateTime.Now);
                return "";
            }
        }

        /// <summary>
        /// Maps each active merchant id to its minimum standing-order amount. It returns null when
        /// there are no rows, when any row has a null MERCHANTID or SOMINAMOUNT, or on any error,
        /// so a single bad row discards the whole result.
        /// </summary>
        public Dictionary<string, decimal> getSOMinAmounts()
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            Dictionary<string, decimal> response = null;
            AESEncDecryption lobjTripleC = new AESEncDecryption();
            try
            {
                Log("getSOMinAmount", "START", "No Parameters Available", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = con;
                // The connection was just created, so it is still closed at this point. Both
                // branches below open it; only the traced branch logs first.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSOMinAmount", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                string sqlSelect = "SELECT MERCHANTID,SOMINAMOUNT FROM  MERCHANT_SO  WHERE STATUS='ACTIVE'";
                cmd.CommandText = sqlSelect;
                cmd.Parameters.Clear();

                string MerchantID = "0";
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    // The dictionary is created only when rows exist, so an empty table gives
                    // null, not an empty map. getMerchantCommissionCumulation does the opposite.
                    response = new Dictionary<string, decimal>();
                    while (rdr.Read())
                    {
                        // These early returns close the connection themselves; the finally block
                        // would also close it if it were still open.
                        if (rdr["MERCHANTID"] == DBNull.Value)
                        {
                            con.Close();
                            if (isTrace)
                            {
                                Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                            }
                            return null;
                        }
                        MerchantID = rdr["MERCHANTID"].ToString();

                        if (rdr["SOMINAMOUNT"] == DBNull.Value)
                        {
                            con.Close();
                            if (isTrace)
                            {
                                Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                            }
                            return null;
                        }

                        // The value goes through ToString and back through decimal.Parse. A
                        // duplicate MERCHANTID makes Add throw, which the catch turns into a null
                        // result.
                        decimal sominamount = decimal.Parse(rdr["SOMINAMOUNT"].ToString());
                        response.Add(MerchantID, sominamount);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getSOMinAmount", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSOMinAmount", "END", "Returned Data :  " + serializeToJSON(response), DateTime.Now);
                return response;
            }
            catch (Exception exp)
            {
                Log("getSOMinAmount", "ERROR", "Exception message : " + exp.Message, DateTime.Now);
                return null;
            }
            finally
            {
                // The finally block closes the connection after early returns and exceptions as
                // well, since the success path has already closed it by then.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

            }

        }

        /// <summary>
        /// Reads per-merchant commission totals from the GetMerchantCommissionCumulation stored
        /// procedure. It returns an empty dictionary when there are no rows and null on any error.
        /// </summary>
        public Dictionary<string, decimal> getMerchantCommissionCumulation()
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            Dictionary<string, decimal> response = null;
            AESEncDecryption lobjTripleC = new AESEncDecryption();
            try
            {
                Log("getMerchantCommissionCumulation", "START", "No Parameters Available", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getMerchantCommissionCumulation", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                string sqlSelect = "GetMerchantCommissionCumulation";
                cmd.CommandText = sqlSelect;
                // CommandType must be StoredProcedure so the text is run as a procedure name and
                // not as a SQL batch.
                cmd.CommandType = CommandType.StoredProcedure; ;
                cmd.Parameters.Clear();
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    response = new Dictionary<string, decimal>();
                    while (rdr.Read())
                    {
                        // A null MerchantUserID becomes "" through DBNull's ToString. A null
                        // commissionSum gives "", which decimal.Parse rejects, so the whole call
                        // returns null. A repeated merchant id also throws on Add, with the same
                        // result.
                        string MerchantID = rdr["MerchantUserID"].ToString();
                        decimal Commission = decimal.Parse(rdr["commissionSum"].ToString());
                        response.Add(MerchantID, Commission);
                    }

                }
                else
                {
                    // No rows gives an empty map here, so callers can tell "no commissions"
                    // (empty) apart from a failure (null).
                    response = new Dictionary<string, decimal>();
                }
                con.Close();

                if (isTrace)
                {
                    Log("getMerchantCommissionCumulation", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantCommissionCumulation", "END", "Returned Data :  " + serializeToJSON(response), DateTime.Now);
                return response;
            }
            catch (Exception exp)
            {
                Log("getMerchantCommissionCumulation", "ERROR", "Exception message : " + exp.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

            }
        }

        /// <summary>
        /// Looks up this service's row in SOExec_SrvDetails by srvName and returns its isProduction
        /// flag as text. It returns "True" or "False" when the flag is set, "" when there is no row
        /// or the column is null, and "error" on any exception.
        /// </summary>
        public string isServiceOnProduction()
        {
            string result = "";
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            try
            {
                Log("isServiceOnProduction", "START", "No Parameters are available", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string select = "select * from SOExec_SrvDetails where srv_name=@srvName ";
                cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = select;
                cmd.Parameters.Clear();
                // srvName is passed as a SQL parameter, not joined into the query text.
                cmd.Parameters.AddWithValue("@srvName", srvName);

                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // If several rows match, every row overwrites result, so the last row read
                        // decides the value. bool.Parse accepts the "True"/"False" text that a bit
                        // column produces through ToString.
                        result = rdr["isProduction"] == DBNull.Value ? "" : bool.Parse(rdr["isProduction"].ToString()).ToString();
                    }
                }
                con.Close();

                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Closed", DateTime.Now);
                }
                Log("isServiceOnProduction", "END", "Returned isServiceOnProduction : " + result, DateTime.Now);
                return result;
            }
            catch (Exception exp)
            {
                Log("isServiceOnProduction", "ERROR", "Exception message : " + exp.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

            }
        }
        /// <summary>
        /// Loads every row of the Utilities table into Utility objects, turning null columns into
        /// 0, "" or false. It returns an empty list when the table is empty and null on any error.
        /// </summary>
        public List<Utility> getAppUtilities()
        {
            List<Utility> utilities = null;
            Utility utility = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getAppUtilities", "START", "No Parameters are available", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                // The list is created before the query runs, so a table with no rows still returns
                // an empty list, not null.
                utilities = new List<Utility>();
                string select = "select * from Utilities";
                cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = select;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@status", "active");

                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        utility = new Utility();
                        // Each column is checked for DBNull before it is parsed, because int.Parse
                        // and bool.Parse would throw on the "" text that DBNull gives.
                        utility.id = rdr["id"] == DBNull.Value ? 0 : int.Parse(rdr["id"].ToString());
                        utility.utilityKey = rdr["utilityKey"] == DBNull.Value ? "" : rdr["utilityKey"].ToString();
                        utility.utilityValue = rdr["utilityValue"] == DBNull.Value ? "" : rdr["utilityValue"].ToString();
                        utility.isProduction = rdr["isProduction"] == DBNull.Value ? false : bool.Parse(rdr["isProduction"].ToString());
                        utilities.Add(utility);
                    }
                }
                con.Close();

                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getAppUtilities", "END", "Returned Utilities : " + serializeToJSON(utilities), DateTime.Now);
                return utilities;
            }
            catch (Exception exp)
            {
                Log("getAppUtilities", "ERROR", "Exception message : " + exp.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

            }
        }

        /// <summary>
        /// Loads merchant customisation rows. SOReportCustomizations is stored as JSON and is
        /// turned into a string-to-string dictionary. It returns an empty list when there are no
        /// rows and null on any error.
        /// </summary>
        public List<CustomizedMerchant> getCustomizedMerchants()
        {
            List<CustomizedMerchant> customizedMerchants = null;
            CustomizedMerchant customizedMerchant = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            try
            {
                Log("getCustomizedMerchants", "START", "No Parameters are available", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                customizedMerchants = new List<CustomizedMerchant>();
                string select = "select * from Merchant_Customizations ";
                cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getCustomizedMerchants", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = select;
                cmd.Parameters.Clear();

                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        customizedMerchant = new CustomizedMerchant();
                        customizedMerchant.MerchantID = rdr["MerchantID"] == DBNull.Value ? 0 : int.Parse(rdr["MerchantID"].ToString());
                        customizedMerchant.ObjectFormat = rdr["ObjectFormat"] == DBNull.Value ? "" : rdr["ObjectFormat"].ToString();
                        // A null SOReportCustomizations column stays null on the object, not an
                        // empty dictionary, so callers must check for null before using it.
                        customizedMerchant.SOReportCustomizations = rdr["SOReportCustomizations"] == DBNull.Value ? null : deserializeJSON<Dictionary<string, string>>(rdr["SOReportCustomizations"].ToString());
                        customizedMerchants.Add(customizedMerchant);
                    }
                }

                con.Close();

                if (isTrace)
                {
                    Log("getCustomizedMerchants", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getCustomizedMerchants", "END", "Returned Merchants : " + serializeToJSON(customizedMerchants), DateTime.Now);
                return customizedMerchants;
            }
            catch (Exception exp)
            {
                Log("getCustomizedMerchants", "ERROR", "Exception message : " + exp.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

            }
        }
        /// <summary>
        /// Builds a payment request from a standing-order record, makes sure an API token is
        /// available, posts the request with up to five tries, and then stores and submits the
        /// returned payment. The string it returns tells which stage was reached: "Token is null",
        /// "Payment Initiation Empty response", one of the submission results, "Error in Payment
        /// Initiation - Response Not Parsable", or "error" for an exception outside the API block.
        /// </summary>
        public string initiatePayment(SOPaymentRecord SOPayment, string SOType)
        {
            string result = "Payment Initiation Not Completed";
            try
            {
                Log("initiatePayment", "START", "SOType:" + SOType + ", Transaction : " + serializeToJSON(SOPayment), DateTime.Now);
                AESEncDecryption lobjTripleC = new AESEncDecryption();

                Russia russia = new Russia()
                {
                    BenBankCentralBankAccount = "",
                    BeneficiaryType = "",
                    BIKCode = "",
                    IIN = "",
                    KPP = "",
                    VOCode = "",
                };

                BeneficiaryDetails beneficiaryDetails = new BeneficiaryDetails()
                {
                    BeneficiaryAddress = "",
                    BeneficiaryBankAddress = "",
                    BeneficiaryBankBIC = SOPayment.BankBIC,
                    BeneficiaryName = SOPayment.BeneficiaryName.Replace(Environment.NewLine, ""),
                    BeneficiaryBankBranch = "",
                    BeneficiaryBankName = SOPayment.BankName,
                    BeneficiaryIBAN = SOPayment.BeneficiaryAccount,
                    Russia = russia
                };
                // The amount sent is the record's Amount parsed as a decimal, minus Commission and
                // fee, plus Tips. For example, "100.00" with commission 2.50, fee 1 and tips 0
                // gives 96.50. A non-numeric Amount throws here and the method returns "error".
                decimal totalAmount = (decimal.Parse(SOPayment.Amount) - SOPayment.Commission - SOPayment.fee + SOPayment.Tips);
                PaymentRequest paymentRequest = new PaymentRequest()
                {
                    BeneficiaryDetails = beneficiaryDetails,
                    ChargingOption = SOPayment.ChargingOption,
                    ContactPhoneNumber = ContactPhoneNumber,
                    DetailsofPayment = (SOPayment.TranType != null && SOPayment.TranType.ToUpper().Contains("C_")) && SOPayment.SOType.Equals("EOBD") ? "Examplebank 000000-000" :
                    (SOPayment.TranType != null && SOPayment.TranType.ToUpper().Equals("WALLETTOUTILITIES")) && SOPayment.SOType.Equals("RT") ? "BILL NUMBER " + (SOPayment.PaymentDetails.Length > 15 ? SOPayment.PaymentDetails.Substring(0, 12).Replace(Environment.NewLine, "") : SOPayment.PaymentDetails.Replace(Environment.NewLine, "")) : "SO From ixriRio-" + SOPayment.ExecutionDateOfPayment,
                    EndToEndId = "SO - " + SOPayment.TransactionUniqueNumber.Substring(6),
                    InstrId = "SO - " + SOPayment.TransactionUniqueNumber.Substring(6),
                    InstructedAmount = totalAmount,
                    InstructedCCY = SOPayment.Currency,
                    IntermediaryBankBIC = "",
                    PaymentIBAN = lobjTripleC.AesDecryptString(IXRIRIOAccountNo, ""),
                    ValueDate = DateTime.Now.ToString("yyyy-MM-dd")
                };

                // With no token cached, an existing one is loaded. With a cached token, expires_in
                // is parsed as yyyyMMddHHmmssfff, and a new token is created once that time has
                // passed. A badly formatted expires_in throws, and the method returns "error".
                if (APIToken == null)
                {
                    getExistingToken();
                }
                else
                {
                    var expiresIn = DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null);
                    if (expiresIn < DateTime.Now)
                    {
                        createAPIToken();
                    }
                }
                // The token is checked again here, because either refresh call above may have left
                // APIToken null.
                if (APIToken != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);
                    // isProduction picks both the client id and the endpoint URL below, so the two
                    // always point at the same environment.
                    headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);

                    RestAPIRequest restAPIRequest = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "POST",
                        requireAuthorization = true,
                        URL = isProduction ? PRODUCTION_POSTInitiatePayment : POSTInitiatePayment,
                        headers = headers,
                        body = serializeToJSON(paymentRequest)
                    };
                    PaymentResponse paymentResponse = null;
                    bool keepSubmitting = true;
                    int tries = 0;
                    // The call is repeated only while the response contains error code 2900 or
                    // "Unknown Error", with at most five calls. For example, two 2900 answers and
                    // then a normal reply stops after tries = 3. A fifth failing reply is kept as
                    // the final response.
                    while (keepSubmitting)
                    {
                        callWebService(ref restAPIRequest);
                        tries++;
                        keepSubmitting = (restAPIRequest.response.Contains("\"ErrorCode\":\"2900\"") || restAPIRequest.response.Contains("Unknown Error")) && tries < 5 ? true : false;
                    }
                    if (isTrace)
                    {
                        Log("initiatePayment", "Api Call", "Nbr Of Trials : " + tries + "- final Response = " + restAPIRequest.response, DateTime.Now);
                    }
                    // Any exception inside this block, including one from deserialising or from
                    // submitPayment, becomes "Response Not Parsable", not the outer "error".
                    try
                    {
                        paymentResponse = deserializeJSON<PaymentResponse>(restAPIRequest.response);
                        if (paymentResponse == null || string.IsNullOrEmpty(paymentResponse.PaymentId))
                        {
                            result = "Payment Initiation Empty response";
                            if (isTrace)
                            {
                                Log("initiatePayment", "Api Call", "Empty Response", DateTime.Now);
                            }
                        }
                        else
                        {
                            result = "Payment Initiation Completed Only";
                            // The payment is saved before it is submitted. pushStatus is only
                            // logged, so submission goes ahead even when the database insert
                            // returned "False" or "error".
                            string pushStatus = pushPaymentToDB(paymentResponse, SOPayment.MapToTrans);
                            if (isTrace)
                            {
                                Log("initiatePayment", "PushPayment", "Status : " + pushStatus, DateTime.Now);
                            }
                            string submitResult = submitPayment(paymentResponse.PaymentId, "1234");
                            // submitPayment's string answer is mapped onto the final result. Any
                            // answer that is not "success", "warning" or a submit API error is
                            // added after the generic processing-error text.
                            if (submitResult.Equals("success"))
                            {
                                result = "Payment Initiation And Submission Completed";
                            }
                            else if (submitResult.Equals("warning"))
                            {
                                result = "Payment Initiation And Submission Completed With WARNING";
                            }
                            else if (submitResult.ToUpper().Contains("SUBMIT API ERROR"))
                            {
                                result = "SUBMIT API ERROR";
                            }
                            else
                            {
                                result = "Error in submit function processing : " + submitResult;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        result = "Error in Payment Initiation - Response Not Parsable";
                    }
                }
                else
                {
                    result = "Token is null";
                }
                Log("initiatePayment", "END", "Returned : " + result, DateTime.Now);
                return result;
            }
            catch (Exception exp)
            {
                Log("initiatePayment", "ERROR", "Exception Message : " + exp.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }

        /// <summary>
        /// Inserts one External_Payments row for an API payment response, storing nested objects as
        /// JSON and null fields as SQL NULL. It returns "True" when the insert gives back an id of
        /// at least 1, "False" otherwise, and "error" on any exception.
        /// </summary>
        public string pushPaymentToDB(PaymentResponse payment, string MapToTrans)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("pushPaymentToDB", "START", "MapToTrans : " + MapToTrans + ", payment : " + serializeToJSON(payment), DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();

                // OUTPUT inserted.id makes the INSERT return the new row's id as a one-row result,
                // which ExecuteScalar reads.
                string sql = "insert into External_Payments (PaymentType, MapToTrans, PaymentId, PaymentStatus, PaymentIBAN, ContactPhoneNumber, TotalAmount, TotalAmountCCY, ExchangeRate, ExpiryDate, ResponseMessage, BeneficiaryDetails, TransactionDetails, Charges,Auth, TransactionHistoryList,DateCreated, DateModified)  output inserted.id values (@PaymentType, @MapToTrans, @PaymentId, @PaymentStatus, @PaymentIBAN, @ContactPhoneNumber, @TotalAmount, @TotalAmountCCY, @ExchangeRate, @ExpiryDate, @ResponseMessage, @BeneficiaryDetails, @TransactionDetails, @Charges, @Auth, @TransactionHistoryList,@DateCreated, @DateModified) ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

                if (isTrace)
                {
                    Log("pushPaymentToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sql;
                cmd.Parameters.Clear();
                // Every row written here has the payment type "Standing Order".
                cmd.Parameters.AddWithValue("@PaymentType", "Standing Order");

                // Null values are swapped for DBNull.Value because SqlClient treats a parameter
                // whose value is null as not supplied and rejects the command. The same pattern is
                // used for each optional field below.
                if (MapToTrans == null)
                {
                    cmd.Parameters.AddWithValue("@MapToTrans", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@MapToTrans", MapToTrans);
                }
                if (payment.PaymentId == null)
                {
                    cmd.Parameters.AddWithValue("@PaymentId", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@PaymentId", payment.PaymentId);
                }
                if (payment.PaymentStatus == null)
                {
                    cmd.Parameters.AddWithValue("@PaymentStatus", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@PaymentStatus", payment.PaymentStatus);
                }
                if (payment.PaymentIBAN == null)
                {
                    cmd.Parameters.AddWithValue("@PaymentIBAN", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@PaymentIBAN", payment.PaymentIBAN);
                }
                if (payment.ContactPhoneNumber == null)
                {
                    cmd.Parameters.AddWithValue("@ContactPhoneNumber", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ContactPhoneNumber", payment.ContactPhoneNumber);
                }

                if (payment.TotalAmountCCY == null)
                {
                    cmd.Parameters.AddWithValue("@TotalAmountCCY", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TotalAmountCCY", payment.TotalAmountCCY);
                }

                if (payment.ExpiryDate == null)
                {
                    cmd.Parameters.AddWithValue("@ExpiryDate", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ExpiryDate", payment.ExpiryDate);
                }
                if (payment.ResponseMessage == null)
                {
                    cmd.Parameters.AddWithValue("@ResponseMessage", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ResponseMessage", payment.ResponseMessage);
                }
                if (payment.ExchangeRate == null)
                {
                    cmd.Parameters.AddWithValue("@ExchangeRate", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ExchangeRate", payment.ExchangeRate);
                }
                // TotalAmount is added without a null check, unlike the optional fields around it.
                cmd.Parameters.AddWithValue("@TotalAmount", payment.TotalAmount);

                if (payment.BeneficiaryDetails == null)
                {
                    cmd.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value);
                }
                else
                {
                    // Nested objects are stored as JSON text made by serializeToJSON, so readers
                    // of the table must deserialise these columns.
                    cmd.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(payment.BeneficiaryDetails));
                }
                if (payment.TransactionDetails == null)
                {
                    cmd.Parameters.AddWithValue("@TransactionDetails", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(payment.TransactionDetails));
                }

                if (payment.Charges == null)
                {
                    cmd.Parameters.AddWithValue("@Charges", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@Charges", serializeToJSON(payment.Charges));
                }
                if (payment.TransactionHistoryList == null)
                {
                    cmd.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(payment.TransactionHistoryList));
                }
                // The response's Authorization object is stored in the column named Auth.
                if (payment.Authorization == null)
                {
                    cmd.Parameters.AddWithValue("@Auth", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@Auth", serializeToJSON(payment.Authorization));
                }


                // Both timestamps are stored as 17-digit yyyyMMddHHmmssfff strings. They come from
                // two separate DateTime.Now calls, so they can differ by a millisecond.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@DateModified", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // The cast to int needs the id column to be an int. Any other type throws
                // InvalidCastException, and the method returns "error".
                int id = (int)cmd.ExecuteScalar();
                conn.Close();
                // The result is the text "True" or "False", not a bool, so callers compare
                // strings.
                string result = (id >= 1).ToString();
                if (isTrace)
                {
                    Log("pushPaymentToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushPaymentToDB", "END", "Payment Added :  " + result + ", GeneratedID : " + id, DateTime.Now);
                return result;
            }
            catch (Exception exp)
            {
                Log("pushPaymentToDB", "ERROR", "Exception message : " + exp.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // This close covers the exception path; on success the connection was already
                // closed after ExecuteScalar.
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }

            }
        }
    }
}
