/*
 * Submits a payment with its one-time password to an external REST endpoint and records the
 * outcome in the External_Payments table. It also looks up an active wallet with its owner's
 * details, and runs two reconciliation stored procedures, each inside its own SQL transaction.
 * submitPayment makes sure the shared APIToken is present and unexpired before building the
 * request. It then hands the parsed response to updatePaymentResponse, or marks the row through
 * updatePaymentStatus when the response is unusable. Every method opens its own connection from
 * conString, logs START and END through Log, uses isTrace for extra connection logging, and
 * reports its result as a status string rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using System.Data;
using elriDor.Model;
using PdfSharp.Pdf;
using System.Xml.Linq;
namespace elriDor
{
    /// <summary>
    /// Contains all common functions
    /// </summary>
    partial class Global
    {
        /// <summary>
        /// Returns "success" when the API answered with a PaymentId and the row was updated, and
        /// "warning" when the API answered but the row update did not report "true". It returns
        /// "SUBMIT API ERROR" or an alert message when the response was unusable, "Token is null"
        /// when no token could be obtained, and "error" on any unexpected exception.
        /// </summary>
        public string submitPayment(string PaymentId,string OTP)
        {
            string Response = "Payment Submission Not Completed";
            try
            {
                Log("submitPayment", "START", "PaymentId : " + PaymentId, DateTime.Now);
                // With no cached token, getExistingToken is asked to supply one; the APIToken
                // check below decides whether that worked. A token obtained this way is not
                // checked for expiry before use.
                if (APIToken == null)
                {
                    getExistingToken();
                }
                else
                {
                    // expires_in holds an absolute timestamp of 17 digits, in the form year,
                    // month, day, hour, minute, second, millisecond. A value in any other form
                    // makes ParseExact throw, and the outer catch then returns "error" without
                    // calling the API.
                    DateTime TokenExpiryDate = DateTime.ParseExact(APIToken.expires_in,"yyyyMMddHHmmssfff",null);
                    if (TokenExpiryDate < DateTime.Now)
                    {
                        createAPIToken();
                    }
                }
                if (APIToken != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    // isProduction selects both the client id here and the endpoint URL below, so
                    // the two always point at the same environment.
                    headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);
                    // The header value is the token type, one space and the access token; for
                    // example, type "Bearer" gives "Bearer " followed by the token.
                    headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);
                    // The body is a JSON object with the single field OTP, built by string
                    // concatenation around the value passed in.
                    RestAPIRequest restAPIRequest = new RestAPIRequest
                    {
                        contentType = JSONContent,
                        methodType = "POST",
                        requireAuthorization = true,
                        URL = isProduction ? PRODUCTION_POSTSubmitPayment : POSTSubmitPayment,
                        headers = headers,
                        body= "{\"OTP\":\""+OTP+"\"}"
                    };

                    // The configured URL holds the literal text "PaymentID", and every occurrence
                    // is replaced with the real id. The match is case-sensitive, so a template
                    // using other casing keeps its placeholder.
                    restAPIRequest.URL = restAPIRequest.URL.Replace("PaymentID", PaymentId);
                    Model.PaymentResponse submitPaymentResponse =null;
                    // callWebService fills restAPIRequest.response through the ref parameter; that
                    // text is all the code below works from.
                    callWebService(ref restAPIRequest);
                    if (isTrace)
                    {
                        Log("submitPayment", "Api Call", "final Response = " + restAPIRequest.response, DateTime.Now);
                    }


                    try
                    {
                        // A response that cannot be deserialized throws into the catch below, so
                        // malformed JSON is handled the same way as a response without a
                        // PaymentId.
                        submitPaymentResponse = deserializeJSON<Model.PaymentResponse>(restAPIRequest.response);
                        // Success is judged only by a non-empty PaymentId in the response. The
                        // PaymentStatus returned by the API is stored but not inspected here.
                        if (submitPaymentResponse != null && !string.IsNullOrEmpty(submitPaymentResponse.PaymentId))
                        {
                            Response = "success";
                            // updatePaymentResponse returns "True", "False" or "error", so the
                            // result is lowercased before comparing. Anything but "true" turns the
                            // result into "warning", even though the API call itself succeeded.
                            string updated = updatePaymentResponse(submitPaymentResponse);
                            if (!updated.ToLower().Equals("true"))
                            {
                                Response = "warning";
                            }
                        }
                        else
                        {
                            // The row is flagged so the failed submission can be found later; the
                            // flag write can itself fail, which is handled next.
                            string updated = updatePaymentStatus(PaymentId, "SUBMIT API ERROR");
                            if (!updated.ToLower().Equals("true"))
                            {
                                Response = "Failed to update payment status to SUBMIT API ERROR";
                                // When even the flag could not be written, an SMS goes to
                                // mobileNbrsToAlert so that the unflagged payment is not lost
                                // silently.
                                SendDirectSMS(mobileNbrsToAlert, "SO Payment ID : "+ PaymentId + " returned an error on submit API but was not flagged");
                            }
                            else
                            {
                                Response = "SUBMIT API ERROR";
                            }



                        }

                    }
                    catch (Exception)
                    {
                        // Same handling as the branch for an empty response: flag the row, and
                        // send an SMS if flagging fails.
                        string updated = updatePaymentStatus(PaymentId, "SUBMIT API ERROR");
                        if (!updated.ToLower().Equals("true"))
                        {
                            Response = "Failed to update payment status to SUBMIT API ERROR";
                            SendDirectSMS(mobileNbrsToAlert, "SO Payment ID : " + PaymentId + " returned an error on submit API but was not flagged");
                        }
                        else
                        {
                            Response = "SUBMIT API ERROR";
                        }
                        
                    }
                }
                else
                {
                    Response = "Token is null";
                }
                Log("submitPayment", "END", "Returned : " + Response, DateTime.Now);
                return Response;
            }
            catch (Exception ex)
            {
                // Reached when the token timestamp cannot be parsed or a token or web call throws;
                // only the message is logged, and the caller gets "error".
                Log("submitPayment", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
            }
        }

        /// <summary>
        /// Overwrites the External_Payments row whose PaymentId matches the response with its
        /// status, message and JSON-serialized nested objects. It returns "True" only when exactly
        /// one row changed, "False" for zero or several rows (for example an unknown PaymentId
        /// gives "False"), and "error" on any exception.
        /// </summary>
        public string updatePaymentResponse(Model.PaymentResponse paymentResponse)
        {
            SqlCommand Cmd = null;
            SqlConnection con = null;
            try
            {
                Log("updatePaymentResponse", "START", "Parameters : " + serializeToJSON(paymentResponse), DateTime.Now);
                con = new SqlConnection(conString);
                Cmd = new SqlCommand();

                // DateModified is stamped by the database server in the same 17-digit timestamp
                // form used for the token expiry, so it reflects server time, not application
                // time.
                string sqlQuery = "update  External_Payments set PaymentStatus=@PaymentStatus, ResponseMessage=@ResponseMessage,BeneficiaryDetails = @BeneficiaryDetails, TransactionDetails=@TransactionDetails, Charges=@Charges, Auth=@Auth, TransactionHistoryList=@TransactionHistoryList,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";




                Cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updatePaymentResponse", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                Cmd.CommandText = sqlQuery;
                Cmd.Parameters.Clear();
                // PaymentStatus and PaymentId are bound as they are, while each optional field
                // below gets explicit DBNull handling so that an absent value is stored as SQL
                // NULL.
                Cmd.Parameters.AddWithValue("@PaymentStatus", paymentResponse.PaymentStatus);
                Cmd.Parameters.AddWithValue("@PaymentId", paymentResponse.PaymentId);
                if (paymentResponse.ResponseMessage == null)
                {
                    Cmd.Parameters.AddWithValue("@ResponseMessage", DBNull.Value);
                }
                else
                {
                    // ResponseMessage is stored as plain text, whereas the object-valued fields
                    // below are stored as JSON strings made by serializeToJSON.
                    Cmd.Parameters.AddWithValue("@ResponseMessage", paymentResponse.ResponseMessage);
                }
                if (paymentResponse.BeneficiaryDetails == null)
                {
                    Cmd.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value);
                }
                else
                {
                    Cmd.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(paymentResponse.BeneficiaryDetails));
                }
                if (paymentResponse.TransactionDetails == null)
                {
                    Cmd.Parameters.AddWithValue("@TransactionDetails", DBNull.Value);
                }
                else
                {
                    Cmd.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(paymentResponse.TransactionDetails));
                }
                if (paymentResponse.Charges == null)
                {
                    Cmd.Parameters.AddWithValue("@Charges", DBNull.Value);
                }
                else
                {
                    Cmd.Parameters.AddWithValue("@Charges", serializeToJSON(paymentResponse.Charges));
                }
                if (paymentResponse.TransactionHistoryList == null)
                {
                    Cmd.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value);
                }
                else
                {
                    Cmd.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(paymentResponse.TransactionHistoryList));
                }
                // The model property Authorization maps to the Auth column, not a column of the
                // same name.
                if (paymentResponse.Authorization == null)
                {
                    Cmd.Parameters.AddWithValue("@Auth", DBNull.Value);
                }
                else
                {
                    Cmd.Parameters.AddWithValue("@Auth", serializeToJSON(paymentResponse.Authorization));
                }

                int records = Cmd.ExecuteNonQuery();
                con.Close();
                // bool.ToString gives "True" or "False" with a capital letter, which is why
                // callers lowercase the result before comparing.
                string status = (records == 1).ToString();
                if (isTrace)
                {
                    Log("updatePaymentResponse", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updatePaymentResponse", "END", "Payment ID : " + paymentResponse.PaymentId + ", updated? : " + status, DateTime.Now);
                return status;

            }
            catch (Exception ex)
            {
                Log("updatePaymentResponse", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Ensures the connection is closed when an exception skipped the explicit Close
                // above.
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
        /// Sets only PaymentStatus and DateModified on the row matching paymentId. It returns
        /// "True" only when exactly one row changed, "False" otherwise, and "error" on exception.
        /// submitPayment uses it to write the "SUBMIT API ERROR" flag.
        /// </summary>
        public string updatePaymentStatus(string paymentId,string paymentStatus)
        {
            SqlCommand Cmd = null; ;
            SqlConnection con = null;
            try
            {
                Log("updatePaymentStatus", "START", "Parameters : paymentId= "+paymentId+", paymentStatus = "+paymentStatus, DateTime.Now);
                con = new SqlConnection(conString);
                Cmd = new SqlCommand();

                string sqlQuery = "update  External_Payments set PaymentStatus=@PaymentStatus,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";

                Cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                Cmd.CommandText = sqlQuery;
                Cmd.Parameters.Clear();
                Cmd.Parameters.AddWithValue("@PaymentStatus", paymentStatus);
                Cmd.Parameters.AddWithValue("@PaymentId", paymentId);
               
                int records = Cmd.ExecuteNonQuery();
                con.Close();
                // An unknown paymentId updates nothing and yields "False", which submitPayment
                // treats as a failed flag and alerts on by SMS.
                string status = (records == 1).ToString();
                if (isTrace)
                {
                    Log("updatePaymentStatus", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updatePaymentStatus", "END", "Payment ID : " + paymentId + ", updated? : " + status, DateTime.Now);
                return status;

            }
            catch (Exception ex)
            {
                Log("updatePaymentStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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
        /// Looks up a wallet whose status is ACTIVE in any letter case, together with its owner's
        /// name and mobile number from user_master. The lookup is by user id when iban is empty and
        /// by wallet number otherwise. It returns null when nothing matches or any exception
        /// occurs, so callers must treat null as both "not found" and "failed".
        /// </summary>
        public Wallet getUserWalletByUserIDOrIBAN(int userID,string iban="")
        {
            Wallet returnWallet = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            AESEncDecryption encObj = new AESEncDecryption();
            try
            {
                // The log entries use the label getUserWalletByUserID for both lookup modes.
                Log("getUserWalletByUserID", "START", "Parameters : userID : " + userID + ", iban : " + iban, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string query = "";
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
                    Log("getUserWalletByUserID", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                // Leaving iban at its default of "" selects the user id query. Passing null makes
                // Equals throw, which the catch turns into a null result.
                if (iban.Equals(""))//use userID to get the wallet
                {

                    query = "select w.*, u.fname, u.lname,u.mobileNo from  WALLETS w  inner join user_master u on u.UserID = w.UserID  where w.userid=@userid and upper(w.status)='ACTIVE' ";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@userid", userID);
                }
                else//use iban
                {
                    // In this branch userID is ignored, and the wallet's number column is matched
                    // against the iban text.
                    query = "select w.*, u.fname, u.lname,u.mobileNo from  WALLETS w  inner join user_master u on u.UserID = w.UserID where w.number=@number and upper(w.status)='ACTIVE' ";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@number", iban);
                }
                rdr = cmd.ExecuteReader();
                // With no matching rows the method skips this block, so returnWallet stays null
                // rather than becoming an empty Wallet.
                if (rdr.HasRows)
                {
                    returnWallet = new Model.Wallet();
                    // Every returned row overwrites the same object, so when several active
                    // wallets match, the values of the last row read are returned.
                    while(rdr.Read())
                    {
                        // NULL name parts become empty strings before joining with a space, so a
                        // first name "A" with a NULL last name gives the full name "A " with a
                        // trailing space.
                        string FirstName = rdr["fname"] == DBNull.Value ? "" : rdr["fname"].ToString();
                        string LastName = rdr["lname"] == DBNull.Value ? "" : rdr["lname"].ToString();
                        returnWallet.FullName = FirstName + " " + LastName;
                        returnWallet.MobileNo = rdr["MobileNo"] == DBNull.Value ? "" : rdr["MobileNo"].ToString();
                        // Numeric columns are read through ToString and Parse, and NULL becomes 0;
                        // a 0 limit is therefore indistinguishable from a missing one.
                        returnWallet.UserID = rdr["UserID"] == DBNull.Value ? 0 : int.Parse(rdr["UserID"].ToString());
                        returnWallet.MaxBalanceAmount = rdr["MaxBalanceAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxBalanceAmount"].ToString());
                        returnWallet.Number = rdr["Number"] == DBNull.Value ? "" : rdr["Number"].ToString();
                        returnWallet.Type = rdr["Type"] == DBNull.Value ? "" : rdr["Type"].ToString();
                        returnWallet.MaxMonthlyAmountReceived= rdr["MaxMonthlyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxMonthlyAmountReceived"].ToString());
                        returnWallet.MaxDailyAmountReceived = rdr["MaxDailyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxDailyAmountReceived"].ToString());
                        returnWallet.MaxWeeklyAmountReceived = rdr["MaxWeeklyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxWeeklyAmountReceived"].ToString());

                    }
                    
                }
                con.Close();
                if (isTrace)
                {
                    Log("getUserWalletByUserID", "DBConnection", "Closed", DateTime.Now);
                }
                // The serialized wallet, or null when nothing matched, is written to the log.
                Log("getUserWalletByUserID", "END", "Returned details : " + serializeToJSON(returnWallet), DateTime.Now);
                return returnWallet;
            }
            catch (Exception ex)
            {
                Log("getUserWalletByUserID", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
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

        #region NEW LOGIC
        /// <summary>
        /// Runs the stored procedure reconcileWalletSO for one standing order record inside a named
        /// transaction. It commits only when the procedure returns at least one row, and logs the
        /// first column of that row under "LOG BALANCE". When no rows come back, or an exception
        /// occurs, it rolls back, pushes a priority 1 RECONCILIATION notification and returns
        /// "error"; otherwise it returns "success".
        /// </summary>
        public string reconcileWalletSO(Model.SOPaymentRecord soRecord,int walletUserID, string SOType,string WalletUserName, string WalletMobileNo, int TotalNbrOfRecords, string XLSFilePath)
        {
            SqlCommand cmd = null; ;
            SqlConnection con = null;
            SqlTransaction trans = null;
            bool noRowsReturned = false;
            try
            {
                string status = "";
                Log("reconcileWalletSO", "START", "Parameters :  So Record : " + serializeToJSON(soRecord), DateTime.Now);
                con = new SqlConnection(conString);
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("reconcileWalletSO", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd = con.CreateCommand();
                // The transaction must be started before the command runs so that all the
                // procedure's changes can be committed or rolled back together.
                trans = con.BeginTransaction("reconcileWalletSO");
                cmd.Connection = con;
                // A command on a connection with a pending local transaction must carry that
                // transaction, or SqlClient refuses to execute it.
                cmd.Transaction = trans;
                string logResult = "";
                try
                {

                    cmd.CommandText = "reconcileWalletSO";
                    cmd.CommandType = CommandType.StoredProcedure;
                    AESEncDecryption encObj = new AESEncDecryption();
                    cmd.Parameters.Clear();
                    // MapToTrans is trimmed before binding; a null value throws here and is
                    // handled by the rollback path below.
                    cmd.Parameters.AddWithValue("@TranSimIDS", soRecord.MapToTrans.Trim());
                    cmd.Parameters.AddWithValue("@WalletUserID", walletUserID);
                    cmd.Parameters.AddWithValue("@MerchantSOID", soRecord.SOID);
                    cmd.Parameters.AddWithValue("@MerchantID", soRecord.MerchantID);
                    cmd.Parameters.AddWithValue("@SOType", SOType);
                    cmd.Parameters.AddWithValue("@SOUniqueNumber", soRecord.TransactionUniqueNumber);
                    cmd.Parameters.AddWithValue("@WalletUserName", WalletUserName);
                    // The beneficiary account is encrypted with AesEncryptString before being
                    // passed as @WalletIBAN, so the procedure receives ciphertext, not the plain
                    // account number.
                    cmd.Parameters.AddWithValue("@WalletIBAN", encObj.AesEncryptString(soRecord.BeneficiaryAccount, "YOUR_AES_KEY_16B"));
                    cmd.Parameters.AddWithValue("@WalletMobileNo", WalletMobileNo);
                    cmd.Parameters.AddWithValue("@TotalNbrOfRecords", TotalNbrOfRecords);
                    // Both null and empty paths are sent as SQL NULL.
                    if (string.IsNullOrEmpty(XLSFilePath))
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@XLSFilePath", XLSFilePath);
                    }
                    // The reader is closed in both branches before Commit or Rollback, because the
                    // connection cannot complete the transaction while a reader is still open on
                    // it.
                    SqlDataReader sqldr = cmd.ExecuteReader();

                    if (!sqldr.HasRows)
                    {
                        noRowsReturned = true;
                        sqldr.Close();
                    }
                    else
                    {
                        // Only the first column of the first row is read; any further rows or
                        // columns are ignored.
                        sqldr.Read();
                        logResult = sqldr[0] == DBNull.Value ? "" : sqldr[0].ToString();
                        sqldr.Close();
                    }
                    // The presence of a result row is the only success signal, so a procedure that
                    // finishes without selecting a row is rolled back even if it raised no error.
                    if (noRowsReturned == false)
                    {
                        trans.Commit();
                        con.Close();
                        if (isTrace)
                        {
                            Log("reconcileWalletSO", "DBConnection", "Closed", DateTime.Now);
                        }
                        Log("reconcileWalletSO", "LOG BALANCE", logResult, DateTime.Now);
                        status = "success";
                    }
                    else
                    {
                        trans.Rollback();
                        Log("reconcileWalletSO", "ERROR-Transaction RollBack. TransimIDS : " + soRecord.MapToTrans.Trim(), "No rows returned", DateTime.Now);
                        Model.ModuleNotification notification = new Model.ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToWallet Reconciliation";
                        notification.body = "No rows returned during MerchantToWallet Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim();
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // A notification result of "false" (case-insensitive, trimmed) or "error"
                        // counts as not delivered; any other value is logged as notified, and the
                        // method returns "error" in both cases.
                        string notificationStatus = pushBOModuleNotification(notification);
                        if (notificationStatus.ToLower().Trim().Equals("false") || notificationStatus.ToLower().Equals("error"))
                        {
                            Log("reconcileWalletSO", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToWallet Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileWalletSO", "ERROR", "NOTIFIED => No rows returned during MerchantToWallet Transaction reconciliation sql transaction. TransimIDS : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        status = "error";
                    }

                }
                catch (Exception e)
                {
                    // Rollback is attempted first. If it throws, the inner catch still closes the
                    // connection and sends the notification, using the message of the original
                    // exception.
                    try
                    {
                        trans.Rollback();
                        con.Close();
                        Log("reconcileWalletSO", "ERROR-Transaction RollBack. TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + e.Message, DateTime.Now);
                        Model.ModuleNotification notification = new Model.ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToWallet Reconciliation";
                        notification.body = "Exception occurred during MerchantToWallet Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationStatus = pushBOModuleNotification(notification);
                        if (notificationStatus.ToLower().Trim().Equals("false") || notificationStatus.ToLower().Equals("error"))
                        {
                            Log("reconcileWalletSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToWallet Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileWalletSO", "ERROR", "NOTIFIED => Exception occurred during MerchantToWallet Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        status = "error";
                    }
                    catch (Exception e2)
                    {
                        // Closing here is needed because the outer finally only closes connections
                        // still in the Open state.
                        con.Close();
                        Log("reconcileWalletSO", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + soRecord.MapToTrans.Trim(), "Exception Message : " + e2.Message, DateTime.Now);
                        Model.ModuleNotification notification = new Model.ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToWallet Reconciliation";
                        notification.body = "Exception occurred during MerchantToWallet Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim();
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationStatus = pushBOModuleNotification(notification);
                        if (notificationStatus.ToLower().Trim().Equals("false") || notificationStatus.ToLower().Equals("error"))
                        {
                            Log("reconcileWalletSO", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToWallet Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileWalletSO", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToWallet Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + soRecord.MapToTrans.Trim(), DateTime.Now);
                        }
                        status = "error";
                    }
                }

                Log("reconcileWalletSO", "END", "Update Status : " + status, DateTime.Now);
                // The status is "success" only after a commit; every other path inside the
                // transaction block leaves it as "error".
                return status;
            }
            catch (Exception e)
            {
                // Reached when opening the connection or starting the transaction fails, before
                // any notification logic exists; the caller just gets "error".
                Log("reconcileWalletSO", "ERROR", "Exception message : " + e.Message, DateTime.Now);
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
        /// Runs the stored procedure reconcileSO for one StandingOrder, passing its mapped
        /// transaction ids, totals and merchant id. It uses the same commit, rollback and notify
        /// scheme as reconcileWalletSO: "success" only after a commit when at least one row came
        /// back, otherwise "error" with a priority 1 RECONCILIATION notification.
        /// </summary>
        public string reconcileStandingOrder(Model.StandingOrder so)
        {
            SqlCommand cmd = null; ;
            SqlConnection con = null;
            SqlTransaction trans = null;
            bool noRowsReturned = false;
            try
            {
                string status = "";
                Log("reconcileStandingOrder", "START", "Parameters :So Record : " + serializeToJSON(so), DateTime.Now);
                con = new SqlConnection(conString);
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("reconcileStandingOrder", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd = con.CreateCommand();
                // The transaction is named after the method, which makes it easier to identify on
                // the database server.
                trans = con.BeginTransaction("reconcileStandingOrder");
                cmd.Connection = con;
                cmd.Transaction = trans;
                string logResult = "";
                try
                {

                    cmd.CommandText = "reconcileSO";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // 1800 seconds gives the procedure up to 30 minutes, instead of the SqlCommand
                    // default of 30 seconds, before a timeout exception triggers the rollback
                    // path.
                    cmd.CommandTimeout = 1800;
                    cmd.Parameters.Clear();
                    // The trimmed MapToTrans is sent to the procedure, while the log and
                    // notification texts below use the untrimmed value.
                    cmd.Parameters.AddWithValue("@TranSimIDS",so.MapToTrans.Trim());
                    cmd.Parameters.AddWithValue("@TotalVeltavelCommission", so.TotalCommission);
                    cmd.Parameters.AddWithValue("@TotalVeltavelSOAmount", so.TotalAmount);
                    cmd.Parameters.AddWithValue("@TelvedorMerchantID", so.MerchantID);
                    // As in reconcileWalletSO, the reader is closed before Commit or Rollback,
                    // because the transaction cannot end while it is open.
                    SqlDataReader sqldr = cmd.ExecuteReader();

                    if (!sqldr.HasRows)
                    {
                        noRowsReturned = true;
                        sqldr.Close();
                    }
                    else
                    {
                        sqldr.Read();
                        // The first column of the first row is logged as the balance line; NULL
                        // becomes an empty string but still counts as a returned row, so the
                        // transaction commits.
                        logResult = sqldr[0] == DBNull.Value ? "" : sqldr[0].ToString();
                        sqldr.Close();
                    }
                    if (noRowsReturned == false)
                    {
                        trans.Commit();
                        con.Close();
                        if (isTrace)
                        {
                            Log("reconcileStandingOrder", "DBConnection", "Closed", DateTime.Now);
                        }
                        Log("reconcileStandingOrder", "LOG BALANCE", logResult, DateTime.Now);
                        status = "success";
                    }
                    else
                    {
                        // With no rows returned the whole procedure's work is undone; the
                        // connection stays open here and is closed by the finally block.
                        trans.Rollback();
                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TransimIDS : " + so.MapToTrans, "No rows returned", DateTime.Now);
                        Model.ModuleNotification notification = new Model.ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        notification.body = "No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + so.MapToTrans;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationStatus = pushBOModuleNotification(notification);
                        if (notificationStatus.ToLower().Trim().Equals("false") || notificationStatus.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + so.MapToTrans, DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => No rows returned during MerchantToIxririo Transaction reconciliation sql transaction. TransimIDS : " + so.MapToTrans, DateTime.Now);
                        }
                        status = "error";
                    }

                }
                catch (Exception e)
                {
                    try
                    {
                        // Rollback can throw if the connection broke during the failed call; in
                        // that case the nested catch below still notifies.
                        trans.Rollback();
                        con.Close();
                        Log("reconcileStandingOrder", "ERROR-Transaction RollBack. TranSimIDs Number : " + so.MapToTrans, "Exception Message : " + e.Message, DateTime.Now);
                        Model.ModuleNotification notification = new Model.ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        notification.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + so.MapToTrans;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        // The notification outcome only changes which log line is written; the
                        // status returned to the caller is "error" either way.
                        string notificationStatus = pushBOModuleNotification(notification);
                        if (notificationStatus.ToLower().Trim().Equals("false") || notificationStatus.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + so.MapToTrans, DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + so.MapToTrans, DateTime.Now);
                        }
                        status = "error";
                    }
                    catch (Exception e2)
                    {
                        con.Close();
                        Log("reconcileStandingOrder", "ERROR-Could Not Roll Back Transaction, TranSimIDs Number : " + so.MapToTrans, "Exception Message : " + e2.Message, DateTime.Now);
                        Model.ModuleNotification notification = new Model.ModuleNotification();
                        notification.subject = "Transaction Roll Back-MerchantToIxririo Reconciliation";
                        notification.body = "Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + so.MapToTrans;
                        notification.date = DateTime.Now;
                        notification.module_name = "RECONCILIATION";
                        notification.priority = 1;
                        string notificationStatus = pushBOModuleNotification(notification);
                        if (notificationStatus.ToLower().Trim().Equals("false") || notificationStatus.ToLower().Equals("error"))
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOT NOTIFIED => Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + so.MapToTrans, DateTime.Now);
                        }
                        else
                        {
                            Log("reconcileStandingOrder", "ERROR", "NOTIFIED => Exception occurred during Exception occurred during MerchantToIxririo Reconciliation sql transaction : " + e.Message + ". TranSimIDs Number : " + so.MapToTrans, DateTime.Now);
                        }
                        status = "error";
                    }
                }

                Log("reconcileStandingOrder", "END", "Update Status : " + status, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("reconcileStandingOrder", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                // Closes the connection on the paths that left it open, such as the rollback after
                // no rows or an exception thrown before the transaction began.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
        #endregion
    }
}
