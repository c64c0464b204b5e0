/*
 * Holds the settings and API plumbing for a payment service. A private constructor loads decrypted
 * connection strings and app settings, the set* methods fill the remaining fields from
 * caller-supplied dictionaries, and getInstance hands out one lazily built instance per mode
 * string. Outgoing HTTP calls go through callWebService. It logs the request with
 * pushAPIRequestToDB before waiting for the reply, then stores the reply with
 * updateAPIRequestResponse. getExistingToken returns the cached token, a still-valid stored token,
 * or a new one from createAPIToken, which itself calls callWebService. isProduction chooses
 * between the plain and PRODUCTION_ settings, so setServiceUtilities and setUtilities must run
 * before any call.
 */
using elriDor.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using System.Data;
using System.Text;

namespace elriDor
{
    partial class Global
    {
        /// <summary>
        /// Base address for the non-production API; callWebService appends each request's relative
        /// URL to it. The credentials below it are sent as the token request body by
        /// createAPIToken.
        /// </summary>
        public string astroBankApiURI;
        public string client_id;
        public string client_secret;
        public string grant_type;
        public string scope;
        public string username;
        public string password;
        /// <summary>
        /// Relative path of the non-production token endpoint, used as the request URL by
        /// createAPIToken.
        /// </summary>
        public string POSTToken;
        public string POSTInitiatePayment;
        public string POSTSubmitPayment;
        /// <summary>
        /// Production counterpart of astroBankApiURI; the PRODUCTION_ fields are used instead of
        /// the plain ones whenever isProduction is true.
        /// </summary>
        public string PRODUCTION_astroBankApiURI;
        public string PRODUCTION_client_id;
        public string PRODUCTION_client_secret;
        public string PRODUCTION_grant_type;
        public string PRODUCTION_scope;
        public string PRODUCTION_username;
        public string PRODUCTION_password;
        public string PRODUCTION_POSTToken;
        public string PRODUCTION_POSTInitiatePayment;
        public string PRODUCTION_POSTSubmitPayment;
        /// <summary>
        /// Payment paths are only stored here and printed partly by getMemberVariables; they are
        /// filled by setUtilities like the token path.
        /// </summary>
        public string GETPayment;
        public string PRODUCTION_GETPayment;
        public List<Stream> renderedReportStreams;


        /// <summary>
        /// Set only by setServiceUtilities; stays false until then, so the non-production settings
        /// are used by default.
        /// </summary>
        public bool isProduction;
        public string SMSUsername;
        public string SMSPassword;
        public string SMSSender;
        public string SMSSenderID;

        /// <summary>
        /// Millisecond delays for the service's timers, all filled by setSOConfigUtilities from
        /// values parsed as long.
        /// </summary>
        public long srv_RTMsTimeDelay;
        public long srv_EOBDMsTimeDelay;
        public long srv_RecMsTimeDelay;
        public long srv_EOWMsTimeDelay;
        public long srv_ScheduledMsTimeDelay;
        public long srv_EOMMsTimeDelay;
        public long srv_EODMsTimeDelay;
        /// <summary>
        /// Parsed as a double in setSOConfigUtilities; printed last by getMemberVariables.
        /// </summary>
        public double srv_minutesToNotifyMaintenance;
        /// <summary>
        /// Parsed with bool.Parse in setSOConfigUtilities, so the source text must be "true" or
        /// "false" in any letter case.
        /// </summary>
        public bool srv_autoSwitch;

        /// <summary>
        /// Run times are kept as the raw strings from setSOConfigUtilities; nothing in this class
        /// parses them.
        /// </summary>
        public string EOBDTime;
        public string EOWTime;
        public string ScheduledTime;
        public string ExtTrsfTime;
        public string EOWDay;
        public string ContactPhoneNumber;

        public string EOMTime;
        public string EODTime;
        /// <summary>
        /// Parsed with int.Parse in setSOConfigUtilities, unlike the other EOM values, which stay
        /// as text.
        /// </summary>
        public int EOMDay;


        /// <summary>
        /// Alert recipients set by setSysConfigUtilities as the text form of each dictionary value.
        /// </summary>
        public string mobileNbrsToAlert;
        public string ixriRioOpEmail;
        public string ixriRioITEmail;
        public string emailsToAlert;

        /// <summary>
        /// Filled by setAccounts; both keys must be present in the dictionary passed to it.
        /// </summary>
        public string IXRIRIOAccountNo;
        public string IXRIRIODescription;

        public int reportCurrentPageIndex = 0;

        /// <summary>
        /// conString points at the database holding the token table; LogConString points at the one
        /// holding the API request log. Both are decrypted in the constructor.
        /// </summary>
        public string conString;
        public string LogConString;

        /// <summary>
        /// One cached instance per mode accepted by getInstance; each keeps its own fields, so
        /// settings or a token stored on one are not seen by the others.
        /// </summary>
        static Global EOBDSelfInstance;
        static Global RTSelfInstance;
        static Global RecSelfInstance;
        static Global EOWSelfInstance;
        static Global ScheduledSelfInstance;
        static Global EOMSelfInstance;
        static Global EODSelfInstance;

        private System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cachekey", null);
        private JavaScriptSerializer JSONserializer;
        /// <summary>
        /// Token cached by getExistingToken and createAPIToken. After createAPIToken, expires_in
        /// holds an absolute local time as 17 digits in yyyyMMddHHmmssfff form rather than a number
        /// of seconds.
        /// </summary>
        public Token APIToken;
        public double defaultEOBDTimerDelay;
        public double defaultRTTimerDelay;
        public double defaultRecTimerDelay;
        public double defaultEOWTimerDelay;
        public double defaultScheduledTimerDelay;
        public double defaultEOMTimerDelay;
        public double defaultEODTimerDelay;


        public string srvName;
        /// <summary>
        /// When true, connection open/close events and skipped request-log updates are also logged.
        /// </summary>
        public bool isTrace;
        public int maxNumberOfColumns;
        public int totalWidth;
        public bool sendEmailToMerchant;
        public string encryptionAppPath;
        public string JSONContent;
        /// <summary>
        /// Content type sent with the token request in createAPIToken.
        /// </summary>
        public string URLEncodedContent;

        public string DeveloperEmail;
        public string CSCEmail;
        public string CSCMerchantID;
        /// <summary>
        /// Raw setting text, kept as read; getMemberVariables prints it.
        /// </summary>
        public string EODMerchantIDs;
        public int MerchantID;

        /// <summary>
        /// Private, so instances come only from getInstance. A missing connection string entry
        /// throws NullReferenceException here. Missing app settings become 0 or false through
        /// Convert, except the string fields, which stay null.
        /// </summary>
        private Global()
        {

            // The config file holds both connection strings encrypted; they are decrypted once
            // here, and every database method in this class reuses the results.
            AESEncDecryption dbDecrypt = new AESEncDecryption();

            //get db connection from config
            this.conString = dbDecrypt.AesDecryptString(ConfigurationManager.ConnectionStrings["SOExecConnectionString"].ConnectionString, "<connection-string-key>");
            this.LogConString = dbDecrypt.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnectionString"].ConnectionString, "<connection-string-key>");

            defaultRTTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultRTTimerDelay"]);

            DeveloperEmail = ConfigurationManager.AppSettings["DeveloperEmail"];
            CSCEmail = ConfigurationManager.AppSettings["CSCEmail"];
            CSCMerchantID = ConfigurationManager.AppSettings["CSCMerchantID"];
            defaultEOBDTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOBDTimerDelay"]);
            defaultEOWTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOWTimerDelay"]);
            defaultRecTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultRecTimerDelay"]);
            defaultScheduledTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultScheduledTimerDelay"]);
            defaultEOMTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEOMTimerDelay"]);
            defaultEODTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultEODTimerDelay"]);
            EODMerchantIDs = ConfigurationManager.AppSettings["EODMerchantIDs"];
            srvName = ConfigurationManager.AppSettings["srvName"];
            isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
            maxNumberOfColumns = Convert.ToInt32(ConfigurationManager.AppSettings["maxNumberOfColumns"]);
            totalWidth = Convert.ToInt32(ConfigurationManager.AppSettings["totalWidth"]);
            sendEmailToMerchant = Convert.ToBoolean(ConfigurationManager.AppSettings["sendEmailToMerchant"]);
            JSONserializer = new JavaScriptSerializer();
            JSONContent = ConfigurationManager.AppSettings["JSONContent"];
            URLEncodedContent = ConfigurationManager.AppSettings["URLEncodedContent"];
            encryptionAppPath = ConfigurationManager.AppSettings["encryptionAppPath"];

        }

        /// <summary>
        /// Sends one HTTP request described by api and returns the outcome through api.response and
        /// api.httpStatus. Callers read those fields rather than a return value, which is why the
        /// parameter is passed by ref. Errors are logged and never rethrown.
        /// </summary>
        public void callWebService(ref RestAPIRequest api)
        {
            string apiDBNbr = "";
            try
            {
                Log("callWebService", "START", "Parameters : " + api.methodType + " " + api.URL, DateTime.Now);
                // The full address is the environment's base URI followed by api.URL with nothing
                // inserted between them, so one of the two must supply the joining slash.
                var myReq = WebRequest.Create((isProduction ? this.PRODUCTION_astroBankApiURI : this.astroBankApiURI) + api.URL) as HttpWebRequest;

                // Three minutes expressed in milliseconds (3 × 60 × 1000 = 180000), used for both
                // connecting and waiting for the response.
                myReq.Timeout = 3 * 60 * 1000;
                // Turning keep-alive off makes each call use a fresh connection instead of reusing
                // a pooled one.
                myReq.KeepAlive = false;
                myReq.Method = api.methodType;

                if (api.headers != null)
                {
                    foreach (KeyValuePair<string, string> pair in api.headers)
                    {

                        myReq.Headers.Add(pair.Key, pair.Value);

                    }
                }

                // UseDefaultCredentials sends the running process's Windows credentials; other
                // authorization must come through api.headers.
                if (api.requireAuthorization) { myReq.UseDefaultCredentials = true; }
                // Any method other than GET, after trimming and case folding, writes a body. A
                // null api.body then makes GetBytes throw, and the generic catch below only logs
                // it.
                if (!api.methodType.Trim().ToLower().Equals("get"))
                {
                    byte[] data = Encoding.UTF8.GetBytes(api.body);

                    // ContentLength and ContentType must be set before GetRequestStream, because
                    // the headers go out when the stream is opened.
                    myReq.ContentLength = data.Length;
                    myReq.ContentType = api.contentType;

                    using (Stream stream = myReq.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }
                }
                // The request is logged only after the body is written but before waiting for the
                // reply. A failure in GetRequestStream therefore leaves apiDBNbr empty, and
                // nothing is logged to the table.
                apiDBNbr = pushAPIRequestToDB(api);
                // make a http request using the url above
                HttpWebResponse response2 = myReq.GetResponse() as HttpWebResponse;

                // The response body is always decoded as UTF-8, whatever charset the server
                // declares.
                var respStreamReader = new StreamReader(response2.GetResponseStream(), System.Text.Encoding.GetEncoding("UTF-8"));
                string retString = respStreamReader.ReadToEnd();
                respStreamReader.Close();

                // pushAPIRequestToDB returns the new row id as text, or "error" on failure. Only a
                // usable id leads to an update, and "0" and empty are treated as unusable too.
                if (!string.IsNullOrEmpty(apiDBNbr) && !apiDBNbr.Equals("0") && !apiDBNbr.Equals("error"))
                    updateAPIRequestResponse(retString, Int32.Parse(apiDBNbr), response2.StatusCode.ToString());
                else if (isTrace)
                    Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);

                // These fields are set only on success here or in the WebException branch; other
                // exceptions leave them unchanged.
                api.response = retString;
                api.httpStatus = response2.StatusCode.ToString();
                Log("callWebService", "END", "Response : " + retString, DateTime.Now);
            }
            catch (WebException e)
            {
                // WebException covers both transport failures, where there is no Response, and
                // non-success HTTP statuses, where Response carries the server's reply.
                Log("callWebService", "ERROR", "WebException message : " + e.Message, DateTime.Now);
                HttpWebResponse errorResponse = e.Response as HttpWebResponse;
                string retString = "";
                if (errorResponse == null)
                    retString = "WebException Error Message : " + e.Message;
                else
                {
                    // Reading the error body lets callers see the server's own error text in
                    // api.response instead of only the exception message.
                    var respStreamReader = new StreamReader(errorResponse.GetResponseStream(), System.Text.Encoding.GetEncoding("UTF-8"));
                    retString = respStreamReader.ReadToEnd();
                    respStreamReader.Close();
                }
                // The log row is updated just as on success. When there was no response at all,
                // the status is stored as an empty string.
                if (!string.IsNullOrEmpty(apiDBNbr) && !apiDBNbr.Equals("0") && !apiDBNbr.Equals("error"))
                    updateAPIRequestResponse(retString, Int32.Parse(apiDBNbr), errorResponse == null ? "" : errorResponse.StatusCode.ToString());
                else if (isTrace)
                    Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);

                api.response = retString;
                // An empty httpStatus tells callers that no HTTP response was received, such as
                // after a timeout or a failed connection.
                api.httpStatus = errorResponse == null ? "" : errorResponse.StatusCode.ToString();
            }
            catch (Exception e)
            {
                // Exceptions of any other kind are only logged. api.response keeps its previous
                // value, which for a new request such as the one in createAPIToken is null.
                Log("callWebService", "ERROR", "Exception message : " + e.Message, DateTime.Now);

            }
        }



        /// <summary>
        ///  public Token getExistingToken()
        ///  search for an existing valid token in memory otherwise call db
        /// </summary>
        public Token getExistingToken()
        {

            Token token = null;
            SqlCommand command = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;

            conn = new SqlConnection(conString);
            command = new SqlCommand();
            try
            {
                Log("getExistingToken", "START", "No Parameters are available", DateTime.Now);
                // A cached token is checked in memory first, so the database is read only when no
                // token is cached.
                if (APIToken != null)
                {
                    Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                    // expires_in must be exactly 17 digits in yyyyMMddHHmmssfff form; anything
                    // else, such as an empty string, throws FormatException, and the catch returns
                    // null. A token expiring at exactly the current moment counts as expired.
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                    {
                        // Clearing the cache first means that if createAPIToken fails, APIToken
                        // stays null and the method returns null instead of the expired token.
                        APIToken = null;
                        createAPIToken();
                        Log("getExistingToken", "END", "Token instance already available and expired -Token renewed = " + (APIToken != null).ToString(), DateTime.Now);
                    }
                    else
                        Log("getExistingToken", "END", "Token instance already available", DateTime.Now);
                }

                else
                {
                    // Picks the stored token with the latest expiry still after now. Expiry is
                    // stored as the same 17-digit text as the @date parameter, and for
                    // equal-length digit strings in this form text order matches time order.
                    string commandText =
                    "select top 1 * from ExPay_API_Tokens where EXPIRES_IN > @date order by expires_in desc ";

                    command.Connection = conn;

                    if (conn != null)
                        if (conn.State == ConnectionState.Open)
                            conn.Close();

                    if (isTrace)
                    {
                        Log("getExistingToken", "DBConnection", "Opened", DateTime.Now);
                        conn.Open();
                    }
                    else
                        conn.Open();

                    command.CommandText = commandText;
                    command.Parameters.Clear();


                    command.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyyMMddHHmmssfff"));


                    reader = command.ExecuteReader();

                    // With top 1 the loop runs at most once; the token read is also cached in
                    // APIToken.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            token = new Token();

                            token.access_token = (reader["access_token"] == DBNull.Value) ? "" : reader["access_token"].ToString();
                            token.expires_in = (reader["expires_in"] == DBNull.Value) ? "" : reader["expires_in"].ToString();
                            token.refresh_Token = (reader["refresh_Token"] == DBNull.Value) ? "" : reader["refresh_Token"].ToString();
                            token.scope = (reader["scope"] == DBNull.Value) ? "" : reader["scope"].ToString();
                            token.token_type = (reader["token_type"] == DBNull.Value) ? "" : reader["token_type"].ToString();
                            token.consented_on = (reader["consented_on"] == DBNull.Value) ? "" : reader["consented_on"].ToString();
                            token.refresh_token_expires_in = (reader["refresh_token_expires_in"] == DBNull.Value) ? "" : reader["refresh_token_expires_in"].ToString();


                            APIToken = token;
                        }
                    }

                    // The connection is closed before any call to createAPIToken, which opens its
                    // own connection to the same database.
                    conn.Close();

                    if (isTrace)
                    {
                        Log("getExistingToken", "DBConnection", "Closed", DateTime.Now);
                    }


                    // No unexpired row was found, so a new token is requested from the API and
                    // stored.
                    if (token == null)
                    {
                        createAPIToken();
                        Log("getExistingToken", "END", "DB Token expired- Token Renewed = " + (APIToken != null).ToString(), DateTime.Now);
                    }
                    else
                        Log("getExistingToken", "END", "DB Token", DateTime.Now);

                }
                // Returns the cached field rather than the local token, so after a failed renewal
                // the result is null.
                return APIToken;
            }
            catch (Exception ex)
            {
                Log("getExistingToken", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Any exception, including a failed database read, gives null, while APIToken
                // keeps whatever it held before.
                return null;
            }
            finally
            {
                // Runs on every path, so a connection left open by an exception is closed.
                if (conn != null)
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
            }
        }

        /// <summary>
        ///  public void createAPIToken()
        ///  -Generates a new token from the API
        ///  -publish the generated token to DB
        ///  -store generated token in member APIToken
        /// </summary>
        public void createAPIToken()
        {

            SqlCommand command = null;
            SqlConnection conn = null;
            try
            {
                Log("createAPIToken", "START", "No Parameters are available", DateTime.Now);
                // The token request is a form-encoded POST without default credentials.
                RestAPIRequest apiRequest = new RestAPIRequest();
                apiRequest.contentType = URLEncodedContent;
                apiRequest.methodType = "POST";
                apiRequest.requireAuthorization = false;
                apiRequest.URL = isProduction ? this.PRODUCTION_POSTToken : this.POSTToken;
                // Despite its name, this dictionary becomes the request body, not HTTP headers;
                // api.headers stays null for this call.
                Dictionary<string, string> heades = new Dictionary<string, string>();

                heades.Add("client_id", isProduction ? this.PRODUCTION_client_id : this.client_id);
                heades.Add("client_secret", isProduction ? this.PRODUCTION_client_secret : this.client_secret);
                heades.Add("grant_type", isProduction ? this.PRODUCTION_grant_type : this.grant_type);
                heades.Add("scope", isProduction ? this.PRODUCTION_scope : this.scope);
                heades.Add("username", isProduction ? this.PRODUCTION_username : this.username);
                heades.Add("password", isProduction ? this.PRODUCTION_password : this.password);
                apiRequest.body = convertBodyToString(heades);

                // callWebService never throws, so failures show up as a response that cannot be
                // parsed, or a null response, in the step below.
                callWebService(ref apiRequest);

                bool isException = false;
                Token newToken = null;

                try
                {
                    // An unparsable response sets isException, and the token is then cleared
                    // instead of stored.
                    newToken = deserializeJSON<Token>(apiRequest.response);
                    isException = false;
                }
                catch (Exception)
                {
                    Log("createAPIToken", "ERROR", "Post token response not parsable", DateTime.Now);
                    isException = true;
                }

                if (!isException)
                {
                    // The API gives expires_in as a number of seconds, which is turned into an
                    // absolute local time. For example, 3600 received at 10:00:00.000 becomes that
                    // day's 11:00:00.000 as 17 digits. Non-numeric text throws, and the outer
                    // catch clears APIToken.
                    newToken.expires_in = DateTime.Now.AddSeconds(double.Parse(newToken.expires_in)).ToString("yyyyMMddHHmmssfff");
                    // APIToken is set before the insert, but if the insert fails the outer catch
                    // clears it, so a token stays cached only after it has been stored.
                    APIToken = newToken;

                    conn = new SqlConnection(conString);
                    command = new SqlCommand();


                    if (isTrace)
                    {
                        Log("createAPIToken", "AddReturnedTokenFrom Api to DB", "token_type : " + newToken.token_type + ", expires_in : " + newToken.expires_in, DateTime.Now);
                    }

                    // OUTPUT inserted.id makes ExecuteScalar return the new row's id; the (int)
                    // cast requires that column to be an int.
                    string commandText =
                   "insert into ExPay_API_Tokens ( token_type,access_token,expires_in,scope,refresh_Token,DateCreated,refresh_token_expires_in,consented_on)  "
                 + "output inserted.id values ( @token_type,@access_token,@expires_in,@scope,@refresh_Token,@DateCreated,@refresh_token_expires_in,@consented_on) ";


                    command.Connection = conn;

                    if (conn != null)
                        if (conn.State == ConnectionState.Open)
                            conn.Close();

                    if (isTrace)
                    {
                        Log("createAPIToken", "DBConnection", "Opened", DateTime.Now);
                        conn.Open();
                    }
                    else
                        conn.Open();

                    command.CommandText = commandText;
                    command.Parameters.Clear();


                    command.Parameters.AddWithValue("@refresh_token_expires_in", newToken.refresh_token_expires_in);
                    command.Parameters.AddWithValue("@consented_on", newToken.consented_on);
                    command.Parameters.AddWithValue("@token_type", newToken.token_type);
                    command.Parameters.AddWithValue("@access_token", newToken.access_token);
                    command.Parameters.AddWithValue("@expires_in", newToken.expires_in);
                    command.Parameters.AddWithValue("@scope", newToken.scope);
                    command.Parameters.AddWithValue("@refresh_Token", newToken.refresh_Token);
                    // DateCreated uses the same 17-digit text form as expires_in.
                    command.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                    int retval = (int)command.ExecuteScalar();
                    conn.Close();

                    // isSuccess is only logged; it does not change the cached token.
                    bool isSuccess = (retval) >= 1;
                    if (isTrace)
                    {
                        Log("createAPIToken", "DBConnection", "Closed", DateTime.Now);
                    }

                    Log("createAPIToken", "END", "Token added : " + isSuccess, DateTime.Now);

                }
                else
                {
                    // The API reply could not be turned into a token, so any earlier token is
                    // dropped.
                    APIToken = null;
                    Log("createAPIToken", "END", "Token instance null", DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                Log("createAPIToken", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                APIToken = null;
            }
            finally
            {
                if (conn != null)
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
            }
        }



        /// <summary>
        /// Joins the pairs as key=value separated by '&amp;', each value URL-encoded; for example
        /// {a:1, b:"x&amp;y"} gives "a=1&amp;b=x%26y". The last Substring drops the trailing '&amp;'. With an empty dictionary
        /// the output is "", and Substring(0, -1) throws ArgumentOutOfRangeException.
        /// </summary>
        public string convertBodyToString(Dictionary<string, string> body)
        {
            string output = "";

            foreach (KeyValuePair<string, string> pair in body)
            {
                // Only values are URL-encoded; keys are inserted as they are.
                output += pair.Key + "=" + WebUtility.UrlEncode(pair.Value) + "&";
            }

            return output.Substring(0, output.Length - 1);
        }


        /// <summary>
        /// public string pushAPIRequestToDB(RestAPIRequest APIrequest)
        /// -Adds the API request to DB
        /// -Returns the DB id of the added request
        /// </summary>
        public string pushAPIRequestToDB(RestAPIRequest APIrequest)
        {
            SqlCommand command = null;
            SqlConnection conn = null;
            try
            {
                // Logs the method and URL only; the body and headers go only to the table, after
                // the redaction noted below.
                Log("pushAPIRequestToDB", "START", APIrequest.methodType + " " + APIrequest.URL, DateTime.Now);
                // Requests are logged in the separate log database, not the one holding tokens.
                conn = new SqlConnection(LogConString);
                command = new SqlCommand();


                string commandText =
               "insert into ExPay_API_Requests( methodType,URL,contentType,body,headers,response,requireAuthorization,DateCreated,httpStatus)  "
             + "output inserted.id values ( @methodType,@URL,@contentType,@body,@headers,@response,@requireAuthorization,@DateCreated,@httpStatus) ";


                command.Connection = conn;

                if (conn != null)
                    if (conn.State == ConnectionState.Open)
                        conn.Close();

                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                    conn.Open();

                command.CommandText = commandText;
                command.Parameters.Clear();


                command.Parameters.AddWithValue("@methodType", string.IsNullOrEmpty(APIrequest.methodType) ? "" : APIrequest.methodType);
                command.Parameters.AddWithValue("@URL", string.IsNullOrEmpty(APIrequest.URL) ? "" : APIrequest.URL);
                command.Parameters.AddWithValue("@contentType", string.IsNullOrEmpty(APIrequest.contentType) ? "" : APIrequest.contentType);
                // The token request's client secret and password are not stored.
                command.Parameters.AddWithValue("@body", string.IsNullOrEmpty(APIrequest.body) ? "" : System.Text.RegularExpressions.Regex.Replace(APIrequest.body, "(client_secret|password)=[^&]*", "$1=***"));
                // The headers dictionary is serialized to JSON twice, once for the emptiness test
                // and once for the stored value.
                command.Parameters.AddWithValue("@headers", string.IsNullOrEmpty(serializeToJSON(APIrequest.headers)) ? "" : serializeToJSON(APIrequest.headers));
                // When called from callWebService, the row is written before the reply arrives.
                // response and httpStatus therefore hold whatever the caller's object held,
                // usually nothing, and updateAPIRequestResponse fills them in later.
                command.Parameters.AddWithValue("@response", string.IsNullOrEmpty(APIrequest.response) ? "" : APIrequest.response);
                command.Parameters.AddWithValue("@requireAuthorization", APIrequest.requireAuthorization);
                command.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                command.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(APIrequest.httpStatus) ? "" : APIrequest.httpStatus);
                // ExecuteScalar returns the id from the OUTPUT clause, which becomes the text id
                // that callWebService parses back to an int.
                int retval = (int)command.ExecuteScalar();

                conn.Close();
                bool isSuccess = (retval) >= 1;
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushAPIRequestToDB", "END", "API added : " + isSuccess + ", GeneratedID : " + retval, DateTime.Now);
                return retval.ToString();
            }
            catch (Exception ex)
            {
                Log("pushAPIRequestToDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Any failure returns the literal "error", which callWebService checks for before
                // trying to update the row.
                return "error";
            }
            finally
            {
                if (conn != null)
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
            }
        }

        /// <summary>
        /// public void updateAPIRequestResponse(string response, int apiId, string httpStatus)
        /// - update the API request row with api response and the httpStatus
        /// </summary>
        public void updateAPIRequestResponse(string response, int apiId, string httpStatus)
        {
            SqlCommand command = null;
            SqlConnection conn = null;
            try
            {

                Log("updateAPIRequestResponse", "START", "Parameters : APIid= " + apiId + ", response = " + response, DateTime.Now);
                conn = new SqlConnection(LogConString);
                command = new SqlCommand();

                string commandText = "update  ExPay_API_Requests set response=@response, httpStatus=@httpStatus where id=@apiId";

                command.Connection = conn;

                if (conn != null)
                    if (conn.State == ConnectionState.Open)
                        conn.Close();

                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                    conn.Open();

                command.CommandText = commandText;
                command.Parameters.Clear();


                command.Parameters.AddWithValue("@response", string.IsNullOrEmpty(response) ? "" : response);
                command.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(httpStatus) ? "" : httpStatus);
                command.Parameters.AddWithValue("@apiId", apiId);
                // ExecuteNonQuery returns the number of rows changed, so an unknown id gives 0 and
                // is logged as not updated instead of raising an error.
                int retval = command.ExecuteNonQuery();
                conn.Close();
                bool isSuccess = (retval) == 1;
                if (isTrace)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateAPIRequestResponse", "END", "API id : " + apiId + " updated : " + isSuccess, DateTime.Now);
            }
            catch (Exception ex)
            {

                // Errors are only logged, so a failed log update never changes the result
                // callWebService hands back.
                Log("updateAPIRequestResponse", "ERROR", "Exception message : " + ex.Message, DateTime.Now);

            }
            finally
            {
                if (conn != null)
                    if (conn.State == ConnectionState.Open)
                        conn.Close();
            }
        }

        /// <summary>
        /// Maps a mode string to its own lazily created instance: "true" gives EOBD, "false" gives
        /// RT, the default "" gives Rec, and "EOW", "Scheduled", "EOM" and "EOD" give their
        /// namesakes. Matching is exact and case-sensitive, and any other string returns null.
        /// </summary>
        public static Global getInstance(string mode = "")
        {
            if (mode == "true")
            {
                if (EOBDSelfInstance == null)
                    EOBDSelfInstance = new Global();
                return EOBDSelfInstance;
            }
            else if (mode == "false")
            {
                if (RTSelfInstance == null)
                    RTSelfInstance = new Global();
                return RTSelfInstance;
            }
            else if (mode == "")
            {
                if (RecSelfInstance == null)
                    RecSelfInstance = new Global();
                return RecSelfInstance;
            }
            else if (mode == "EOW")
            {
                if (EOWSelfInstance == null)
                    EOWSelfInstance = new Global();
                return EOWSelfInstance;
            }
            else if (mode == "Scheduled")
            {
                if (ScheduledSelfInstance == null)
                    ScheduledSelfInstance = new Global();
                return ScheduledSelfInstance;
            }
            else if (mode == "EOM")
            {
                if (EOMSelfInstance == null)
                    EOMSelfInstance = new Global();
                return EOMSelfInstance;
            }
            else if (mode == "EOD")
            {
                if (EODSelfInstance == null)
                    EODSelfInstance = new Global();
                return EODSelfInstance;
            }
            else return null;
        }

        /// <summary>
        /// Only weekends are excluded: Monday to Friday give true, and Saturday and Sunday give
        /// false. Holidays are not checked.
        /// </summary>
        public bool IsBusinessDay(DateTime date) =>
         date.DayOfWeek != System.DayOfWeek.Saturday && date.DayOfWeek != System.DayOfWeek.Sunday;


        /// <summary>
        /// Each value is converted through ToString and then parsed. A missing key throws
        /// KeyNotFoundException, a null value throws NullReferenceException, and bad text throws
        /// FormatException. None of these is caught here, and fields assigned before the failure
        /// keep their new values.
        /// </summary>
        public void setSOConfigUtilities(Dictionary<string, object> SOConfigUtilities)
        {
            this.srv_RTMsTimeDelay = long.Parse(SOConfigUtilities["srv_RTMsTimeDelay"].ToString());
            this.srv_RecMsTimeDelay = long.Parse(SOConfigUtilities["srv_RecMsTimeDelay"].ToString());
            this.srv_EOBDMsTimeDelay = long.Parse(SOConfigUtilities["srv_EOBDMsTimeDelay"].ToString());
            this.srv_EOWMsTimeDelay = long.Parse(SOConfigUtilities["srv_EOWMsTimeDelay"].ToString());
            this.srv_ScheduledMsTimeDelay = long.Parse(SOConfigUtilities["srv_ScheduledMsTimeDelay"].ToString());
            this.ScheduledTime = SOConfigUtilities["ScheduledTime"].ToString();
            this.srv_autoSwitch = bool.Parse(SOConfigUtilities["srv_autoSwitch"].ToString());
            this.EOBDTime = SOConfigUtilities["EOBDTime"].ToString();
            this.EOWTime = SOConfigUtilities["EOWTime"].ToString();
            this.EOWDay = SOConfigUtilities["EOWDay"].ToString();
            this.ExtTrsfTime = SOConfigUtilities["ExtTrsfTime"].ToString();
            this.ContactPhoneNumber = SOConfigUtilities["ContactPhoneNumber"].ToString();
            this.srv_minutesToNotifyMaintenance = double.Parse(SOConfigUtilities["srv_minutesToNotifyMaintenance"].ToString());

            this.srv_EOMMsTimeDelay = long.Parse(SOConfigUtilities["srv_EOMMsTimeDelay"].ToString());
            this.EOMTime = SOConfigUtilities["EOMTime"].ToString();
            this.EOMDay = int.Parse(SOConfigUtilities["EOMDay"].ToString());
            this.srv_EODMsTimeDelay = long.Parse(SOConfigUtilities["srv_EODMsTimeDelay"].ToString());
            this.EODTime = SOConfigUtilities["EODTime"].ToString();
        }

        /// <summary>
        /// Both keys must exist, or KeyNotFoundException reaches the caller.
        /// </summary>
        public void setAccounts(Dictionary<string, string> accounts)
        {
            this.IXRIRIODescription = accounts["IXRIRIODescription"];
            this.IXRIRIOAccountNo = accounts["IXRIRIOAccountNo"];
        }
        /// <summary>
        /// Copies the four SMS settings as they are; a missing key throws KeyNotFoundException.
        /// </summary>
        public void setSMSConfigUtilities(Dictionary<string, string> smsConfigUtilities)
        {
            this.SMSSender = smsConfigUtilities["SMSSender"];
            this.SMSSenderID = smsConfigUtilities["SMSSenderID"];
            this.SMSUsername = smsConfigUtilities["SMSUsername"];
            this.SMSPassword = smsConfigUtilities["SMSPassword"];
        }

        /// <summary>
        /// Values are stored as their ToString text, so a null value throws NullReferenceException.
        /// </summary>
        public void setSysConfigUtilities(Dictionary<string, object> sysConfigUtilities)
        {
            this.mobileNbrsToAlert = sysConfigUtilities["mobileNbrsToAlert"].ToString();
            this.emailsToAlert = sysConfigUtilities["emailsToAlert"].ToString();
            this.ixriRioITEmail = sysConfigUtilities["ixriRioITEmail"].ToString();
            this.ixriRioOpEmail = sysConfigUtilities["ixriRioOpEmail"].ToString();
        }

        /// <summary>
        /// This flag decides which base URI and credentials callWebService and createAPIToken use,
        /// so it must be set before the first API call.
        /// </summary>
        public void setServiceUtilities(Dictionary<string, object> serviceUtilities)
        {
            this.isProduction = bool.Parse(serviceUtilities["isProduction"].ToString());
        }

        /// <summary>
        /// Every key for both environments must be present, even though only one set is used at a
        /// time; any missing key throws KeyNotFoundException.
        /// </summary>
        public void setUtilities(Dictionary<string, string> utilities)
        {
            this.astroBankApiURI = utilities["astroBankApiURI"];
            this.client_id = utilities["client_id"];
            this.client_secret = utilities["client_secret"];
            this.grant_type = utilities["grant_type"];
            this.scope = utilities["scope"];
            this.username = utilities["username"];
            this.password = utilities["password"];

            this.PRODUCTION_astroBankApiURI = utilities["PRODUCTION_astroBankApiURI"];
            this.PRODUCTION_client_id = utilities["PRODUCTION_client_id"];
            this.PRODUCTION_client_secret = utilities["PRODUCTION_client_secret"];
            this.PRODUCTION_grant_type = utilities["PRODUCTION_grant_type"];
            this.PRODUCTION_scope = utilities["PRODUCTION_scope"];
            this.PRODUCTION_username = utilities["PRODUCTION_username"];
            this.PRODUCTION_password = utilities["PRODUCTION_password"];

            this.POSTToken = utilities["POSTToken"];
            this.POSTInitiatePayment = utilities["POSTInitiatePayment"];
            this.POSTSubmitPayment = utilities["POSTSubmitPayment"];

            this.PRODUCTION_POSTToken = utilities["PRODUCTION_POSTToken"];
            this.PRODUCTION_POSTInitiatePayment = utilities["PRODUCTION_POSTInitiatePayment"];
            this.PRODUCTION_POSTSubmitPayment = utilities["PRODUCTION_POSTSubmitPayment"];

            this.GETPayment = utilities["GETPayment"];

            this.PRODUCTION_GETPayment = utilities["PRODUCTION_GETPayment"];
        }

        /// <summary>
        /// Builds a multi-line text listing selected fields as name:value, one per line, with
        /// booleans printed as True or False. The mobileNbrsToNotify label shows the
        /// mobileNbrsToAlert field.
        /// </summary>
        public string getMemberVariables()
        {
            string retVal = "\r\n"+ "srv_autoSwitch:" + this.srv_autoSwitch +",\r\n"
                + "mobileNbrsToNotify:" + mobileNbrsToAlert
                + "\r\n"+ "srv_EOBDMsTimeDelay:" + this.srv_EOBDMsTimeDelay +",\r\n"
                + "srv_RTMsTimeDelay:" + this.srv_RTMsTimeDelay +",\r\n"
                + "srv_EODMsTimeDelay:" + this.srv_EODMsTimeDelay +",\r\n"
                + "IXRIRIOAccountNo:" + this.IXRIRIOAccountNo+",\r\n"
                + "IXRIRIODescription:"+ this.IXRIRIODescription +",\r\n"
                + "isProduction:" + this.isProduction +",\r\n"
                + "astroBankApiURI:" + this.astroBankApiURI +",\r\n"
                + "client_id:" + this.client_id +",\r\n"
                + "client_secret:" + this.client_secret +",\r\n"
                + "scope:" + this.scope +",\r\n"
                + "grant_type:" + this.grant_type +",\r\n"
                + "username:" + this.username +",\r\n"
                + "password:" + this.password +",\r\n"

                + "PRODUCTION_astroBankApiURI:" + this.PRODUCTION_astroBankApiURI +",\r\n"
                + "PRODUCTION_client_id:" + this.PRODUCTION_client_id +",\r\n"
                + "PRODUCTION_client_secret:" + this.PRODUCTION_client_secret +",\r\n"
                + "PRODUCTION_scope:" + this.PRODUCTION_scope +",\r\n"
                + "PRODUCTION_grant_type:" + this.PRODUCTION_grant_type +",\r\n"
                + "PRODUCTION_username:" + this.PRODUCTION_username +",\r\n"
                + "PRODUCTION_password:" + this.PRODUCTION_password +",\r\n"

                + "POSTToken:" + this.POSTToken +",\r\n"
                + "POSTInitiatePayment:" + this.POSTInitiatePayment +",\r\n"
                + "POSTSubmitPayment:" + this.POSTSubmitPayment +",\r\n"

                + "PRODUCTION_POSTToken:" + this.PRODUCTION_POSTToken +",\r\n"
                + "PRODUCTION_POSTInitiatePayment:" + this.PRODUCTION_POSTInitiatePayment +",\r\n"
                + "PRODUCTION_POSTSubmitPayment:" + this.PRODUCTION_POSTSubmitPayment +",\r\n"
                + "ixriRioOpEmail:" + this.ixriRioOpEmail +",\r\n"
                + "ixriRioITEmail:" + this.ixriRioITEmail +",\r\n"
                +" srv_EOMMsTimeDelay:" + this.srv_EOMMsTimeDelay +",\r\n"
                +" EOMTime:" + this.EOMTime +",\r\n"
                + "EODTime:" + this.EODTime +",\r\n"
                + "EOWTime:" + this.EOWTime +",\r\n"
                + "EOWDay:" + this.EOWDay +",\r\n"
                + "EODMerchantIDs:" + this.EODMerchantIDs +",\r\n"
                + "\r\n"+ "srv_minutesToNotifyMaintenance:" + this.srv_minutesToNotifyMaintenance;

            return retVal;
        }

    }
}
