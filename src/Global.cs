using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Net.Mail;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using torreRio.Model;
using System.Data.SqlClient;
using torreRio.SMSService;
using System.Data;

namespace torreRio
{
    /// <summary>
    /// The constructor is private and SelfInstance holds the only object getInstance hands out, so
    /// every caller reads and writes the same fields; a set* call or a token renewal made by one
    /// caller is what every later call sees.
    /// </summary>
    class Global
    {

        //Initialisation of all utilities ----------
        public string astroBankApiURI;
        /// <summary>
        /// Test-side client credentials, used whenever isProduction is false; setUtilities fills
        /// them and createAPIToken sends client_id through password as the form fields of the token
        /// request.
        /// </summary>
        public string client_id;
        public string client_secret;
        public string grant_type;
        public string scope;
        public string username;
        public string password;
        /// <summary>
        /// Relative path of the token endpoint; callWebService appends it to the base URI of the
        /// active environment, so it holds only the part after that base.
        /// </summary>
        public string POSTToken;
        public string POSTInitiatePayment;
        /// <summary>
        /// Relative path for payment submission; submitPayment replaces the text PaymentID inside
        /// it with the actual payment id before sending, so the configured value must contain that
        /// exact, case-sensitive word.
        /// </summary>
        public string POSTSubmitPayment;

        /// <summary>
        /// Production copies of the fields above; every request and token call reads these instead
        /// when isProduction is true, so both sets need filling even if only one is used.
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
        /// Set only by setServiceUtilities and read afresh on each call, so changing it takes
        /// effect on the next token request or payment, though a cached APIToken obtained for the
        /// other environment stays in use until it expires.
        /// </summary>
        public bool isProduction;

        /// <summary>
        /// SMS gateway settings filled by setSMSConfigUtilities; SendDirectSMS uses SMSSender as
        /// the web service address, puts SMSSenderID into every Sms object as senderId, and
        /// decrypts SMSPassword each time it sends.
        /// </summary>
        public string SMSUsername;
        public string SMSPassword;
        public string SMSSender;
        public string SMSSenderID;
        //------------------------------------------
        public long srv_MsTimeDelay;
        /// <summary>
        /// Minutes without a heartbeat after which checkSrvMaintenanceAndProcess treats a service
        /// as stalled: with 10 and a srv_dateProcessed of 09:00, the service counts as stalled from
        /// 09:10 on.
        /// </summary>
        public double srv_minutesToNotifyMaintenance;

        /// <summary>
        /// When true, a stalled service that is ON is taken over by this instance according to
        /// priority; when false, stalled services only raise notifications.
        /// </summary>
        public bool srv_autoSwitch;
        public string scheduledTime;
        /// <summary>
        /// Sent as ContactPhoneNumber in every payment request initiatePayment builds.
        /// </summary>
        public string ContactPhoneNumber;

        //SysConfig ------------
        public string mobileNbrsToAlert;

        //IXRIRIO Account -----------
        public string IXRIRIOAccountNo;
        /// <summary>
        /// Filled by setAccounts together with the account number; the number, kept encrypted, is
        /// decrypted in initiatePayment to become the paying IBAN.
        /// </summary>
        public string IXRIRIODescription;


        //------------

        public string conString;
        /// <summary>
        /// Connection string of the logs database, decrypted in the constructor; Log,
        /// pushAPIRequestToDB, updateAPIRequestResponse and pushBOModuleNotification write there,
        /// while every other query uses conString.
        /// </summary>
        public string LogConString;
        /// <summary>
        /// Created on the first getInstance call and never replaced afterwards.
        /// </summary>
        private static Global SelfInstance;
        /// <summary>
        /// One serializer shared by serializeToJSON and deserializeJSON, and so by every log entry
        /// and API body built here.
        /// </summary>
        private System.Web.Script.Serialization.JavaScriptSerializer JSONserializer;

        /// <summary>
        /// Cached token; after createAPIToken or a database read its expires_in holds an absolute
        /// expiry written as yyyyMMddHHmmssfff rather than the seconds the token endpoint returns,
        /// and that is the form getExistingToken, initiatePayment and submitPayment parse.
        /// </summary>
        public Token APIToken;

        //App settings 
        public double defaultTimerDelay;
        /// <summary>
        /// Name of this running instance; it goes into every log row and selects this instance's
        /// row in TrsfExec_SrvDetails.
        /// </summary>
        public string srvName;
        /// <summary>
        /// Turns on extra log rows around connection opening and closing, API retries and SMS
        /// progress; SendDirectSMS logs nothing at all when it is false, not even its errors.
        /// </summary>
        public bool isTrace;
        public string encryptionAppPath;
        /// <summary>
        /// Content-type strings read from app settings; URLEncodedContent also serves as the marker
        /// that a request is the token call, whose body and reply the logs mask.
        /// </summary>
        public string JSONContent;
        public string URLEncodedContent;

        /// <summary>
        /// Runs once, on the first getInstance call. A connection string name missing from the
        /// config makes ConnectionStrings return null and the property access throw, and that
        /// exception leaves getInstance; missing app settings instead become 0, false or null
        /// through the Convert calls.
        /// </summary>
        private Global()
        {
            AESEncDecryption service = new AESEncDecryption();
            // Both connection strings sit encrypted in the config file and are decrypted with
            // AesDecryptString before use, so the config must hold the encrypted text.
            conString = service.AesDecryptString(ConfigurationManager.ConnectionStrings["TrsfExecutionConnectionString"].ConnectionString, "<CONFIG_AES_KEY>");
            LogConString = service.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnectionString"].ConnectionString, "<CONFIG_AES_KEY>");
            defaultTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultTimerDelay"]);
            srvName = Convert.ToString(ConfigurationManager.AppSettings["srvName"]);
            // Accepts only the words true or false in any case; other text throws FormatException
            // out of the constructor.
            isTrace= Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
            JSONserializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            JSONContent = Convert.ToString(ConfigurationManager.AppSettings["JSONContent"]);
            URLEncodedContent = Convert.ToString(ConfigurationManager.AppSettings["URLEncodedContent"]);
            encryptionAppPath = Convert.ToString(ConfigurationManager.AppSettings["encryptionAppPath"]);
        }
        #region working day function
        /// <summary>
        /// Only weekends are excluded: a Friday returns true, a Saturday or Sunday false, and
        /// public holidays are not known to this check.
        /// </summary>
        public bool IsBusinessDay(DateTime date)
        {
            if (date.DayOfWeek == DayOfWeek.Saturday) return false;
            if (date.DayOfWeek == DayOfWeek.Sunday) return false;
            return true;
        }
        #endregion

        /// <summary>
        /// Sends one HTTP request described by api and writes the reply text into api.response and
        /// the status into api.httpStatus; it never throws, so callers learn of failure only from
        /// those fields. Each call also inserts a request row in the logs database before reading
        /// the reply and then fills that row's response and status, on success and on HTTP error
        /// alike.
        /// </summary>
        public void callWebService(ref RestAPIRequest api)
        {
            // Declared outside the try so the WebException handler can update the same request
            // row; it stays empty if the failure came before the row was inserted.
            string resultOfPushToDB = "";

            try
            {
                Log("callWebService", "START", "Parameters : " + serializeRequestForLog(api), DateTime.Now);

                // api.URL is a path relative to the base URI of the environment isProduction picks
                // at this moment.
                string url = (isProduction ? PRODUCTION_astroBankApiURI : astroBankApiURI) + api.URL;
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                // 180000 ms is three minutes; it bounds both getting the request stream and
                // waiting for the reply.
                request.Timeout = 180000;
                // A fresh connection per call, so no kept-alive connection from an earlier call is
                // reused.
                request.KeepAlive = false;
                request.Method = api.methodType;

                HttpWebResponse response;
                StreamReader readStream;
                string responseString;

                if (api.headers != null)
                {
                    foreach (KeyValuePair<string, string> kvp in api.headers)
                    {
                        // Headers.Add rejects restricted headers such as Content-Type with an
                        // ArgumentException, which lands in the general catch and leaves only the
                        // exception text in api.response; the content type is therefore set
                        // through the ContentType property below.
                        request.Headers.Add(kvp.Key, kvp.Value);
                    }
                }
                // When set, the process's Windows credentials are offered to the server as well as
                // any Authorization header already added.
                if (api!=null && api.requireAuthorization==true)
                {
                    request.UseDefaultCredentials = true;
                }
                // ServicePointManager is process-wide, so this forces TLS 1.2 for every later
                // request made anywhere in the process, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Any method other than GET, compared without case or surrounding spaces, sends
                // api.body; such a request with a null body makes GetBytes throw, which the
                // general catch turns into an exception message in api.response.
                if (!api.methodType.Trim().ToLower().Equals("get"))
                {
                    byte[] sentData = Encoding.UTF8.GetBytes(api.body);
                    // ContentLength is the UTF-8 byte count, not the character count: a body of é
                    // is one character but two bytes.
                    request.ContentLength = sentData.Length;

                    request.ContentType = api.contentType;

                    // Getting the request stream opens the connection, so a connect failure or
                    // timeout already throws WebException here, before the request row exists, and
                    // no row is written for that call.
                    Stream sendStream = request.GetRequestStream();
                    sendStream.Write(sentData, 0, sentData.Length);
                    sendStream.Close();
                }

                // The row is inserted after the body went out but before the reply is read, so a
                // later WebException can still update it by id; its response and status columns
                // start empty.
                resultOfPushToDB = pushAPIRequestToDB(api);
                // GetResponse throws WebException for 4xx and 5xx statuses, so those replies are
                // read in the handler below rather than here.
                response = request.GetResponse() as HttpWebResponse;
                readStream = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                responseString = readStream.ReadToEnd();
                // The token response holds the bearer token: the logs keep it masked, as the request's form body.
                string loggedResponse = api.contentType == URLEncodedContent ? "***" : responseString;
                
                // Only a real row id leads to an update; an empty string, "0" or "error" from
                // pushAPIRequestToDB means no row was written.
                if ((!string.IsNullOrEmpty(resultOfPushToDB)) && (!resultOfPushToDB.Equals("0")) && (!resultOfPushToDB.Equals("error")))
                {
                    // The id string came from an int's ToString, so int.Parse accepts it.
                    updateAPIRequestResponse(loggedResponse, int.Parse(resultOfPushToDB), response.StatusCode.ToString());
                }
                else if (isTrace == true)
                {
                    Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);
                }
                // The caller gets the full reply, including a token, even though only the masked
                // text was logged and stored.
                api.response = responseString;
                api.httpStatus = response.StatusCode.ToString();
                response.Close();

                Log("callWebService", "END", "Response : " + loggedResponse, DateTime.Now);

            }
            catch (WebException wex)
            {
                // Reached both when no reply came back at all, such as a name-resolution failure
                // or a timeout, and when the server answered with an error status.
                Log("callWebService", "ERROR", "WebException message : " + wex.Message, DateTime.Now);

                // Null when no reply came back; then only the exception text is available.
                HttpWebResponse errorResponse = wex.Response as HttpWebResponse;
                string responseString = "";
                if (errorResponse == null)
                {
                    // This prefixed message is what callers then see in api.response; the retry
                    // loops in initiatePayment and submitPayment search that text, and
                    // createAPIToken's JSON parse of it fails.
                    responseString = "WebException Error Message : " + wex.Message;
                }
                else
                {
                   // The server's error body, often JSON describing the failure, is handed back to
                   // the caller so it can be inspected or parsed.
                   StreamReader readStream = new StreamReader(errorResponse.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                   responseString = readStream.ReadToEnd();

                }

                if ((!string.IsNullOrEmpty(resultOfPushToDB)) && (!resultOfPushToDB.Equals("0")) && (!resultOfPushToDB.Equals("error")))
                {
                    // With no reply the stored status is empty.
                    updateAPIRequestResponse(responseString, int.Parse(resultOfPushToDB), errorResponse == null ? "" : errorResponse.StatusCode.ToString());
                }
                else if (isTrace == true)
                {
                    Log("callWebService", "addingRequestToDB", "APIRequest not added", DateTime.Now);
                }

                api.response = responseString;
                // Left empty when no reply came back, which lets callers tell a transport failure
                // from an HTTP error status.
                api.httpStatus= errorResponse == null ? "" : errorResponse.StatusCode.ToString();
                if (errorResponse != null)
                    errorResponse.Close();
            }
            catch (Exception ex)
            {
                // Any other failure, such as a null body or a restricted header; api.httpStatus
                // keeps whatever it held before, and a request row, if one was inserted, keeps its
                // empty response.
                Log("callWebService", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                api.response = "Exception Error Message : " + ex.Message;
            }
        }

        /// <summary>
        /// Returns a usable token in three steps: the cached APIToken, renewed through
        /// createAPIToken if its expiry has passed; otherwise the unexpired database token that
        /// lives longest; otherwise a new one from createAPIToken. Callers mostly ignore the return
        /// value and test APIToken afterwards, which holds the same result; on an exception it
        /// returns null but leaves APIToken as it was.
        /// </summary>
        public Token getExistingToken()
        {
            Token token = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;
            // Built outside the try, so a malformed connection string throws from the
            // SqlConnection constructor straight to the caller instead of returning null.
            connection = new SqlConnection(conString);
            command = new SqlCommand();
            try
            {
                Log("getExistingToken", "START", "No Parameters are available", DateTime.Now);

                // While the cached token is unexpired the database is not touched at all.
                if (APIToken != null)
                {
                    Log("getExistingToken", "END", "Token instance already available", DateTime.Now);

                    // expires_in must be in the 17-digit form; any other text throws
                    // FormatException and the method returns null with APIToken untouched. The
                    // expiry counts as passed at the very moment it is reached.
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                    {
                        APIToken = null;
                        createAPIToken();
                        Log("getExistingToken", "END", "Token instance already available and expired -Token renewed = " + (APIToken != null).ToString(), DateTime.Now);

                    }
                    else
                    {
                        Log("getExistingToken", "END", "Token instance already available", DateTime.Now);

                    }
                    // May be null when the renewal failed.
                    return APIToken;
                }

                // Expiry strings are fixed-width digit strings, so comparing them as text orders
                // them in time; the descending order picks the token that stays valid longest.
                string sqlText = "select top 1 * from ExPay_API_Tokens where EXPIRES_IN > @date order by expires_in desc ";
                command.Connection = connection;

                // The connection was created just above, so it is never open here; the same guard
                // opens every database method of this class.
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                // The Opened entry is written just before Open runs, so a failing Open still
                // leaves that entry behind.
                if (isTrace == true)
                {
                    Log("getExistingToken", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();
                // Compared against the stored 17-digit text; for example a now of 09:15:30.250
                // gives a string ending in 091530250.
                command.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                dataReader = command.ExecuteReader();

                // TOP 1 means the loop runs at most once; columns that are NULL come back as empty
                // strings, and the token is cached in APIToken as soon as it is read.
                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        token = new Token();
                        token.access_token = dataReader["access_token"] == DBNull.Value ? "" : dataReader["access_token"].ToString();
                        token.expires_in = dataReader["expires_in"] == DBNull.Value ? "" : dataReader["expires_in"].ToString();
                        token.refresh_Token = dataReader["refresh_Token"] == DBNull.Value ? "" : dataReader["refresh_Token"].ToString();
                        token.scope = dataReader["scope"] == DBNull.Value ? "" : dataReader["scope"].ToString();
                        token.token_type = dataReader["token_type"] == DBNull.Value ? "" : dataReader["token_type"].ToString();
                        token.consented_on = dataReader["consented_on"] == DBNull.Value ? "" : dataReader["consented_on"].ToString();
                        token.refresh_token_expires_in = dataReader["refresh_token_expires_in"] == DBNull.Value ? "" : dataReader["refresh_token_expires_in"].ToString();
                        APIToken = token;
                    }
                }
                connection.Close();
                if (isTrace == true)
                {
                    Log("getExistingToken", "DBConnection", "Closed", DateTime.Now);
                }
                // No unexpired row was found, so a new token is requested.
                if (token == null)
                {
                    createAPIToken();
                    Log("getExistingToken", "END", "DB Token expired- Token Renewed = " + (APIToken != null).ToString(), DateTime.Now);
                }
                else
                {
                    Log("getExistingToken", "END", "DB Token", DateTime.Now);
                }
                return APIToken;
            }
            catch (Exception ex)
            {
                Log("getExistingToken", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                // Closing the connection also ends the open data reader.
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Fetches a new token: posts the active environment's credentials as a form body to the
        /// token endpoint, parses the JSON reply into Token, turns its expires_in seconds into an
        /// absolute expiry, caches it in APIToken and inserts it into ExPay_API_Tokens. Any failure
        /// on the way, including a failed insert after the token was cached, leaves APIToken null;
        /// nothing is returned, so callers test APIToken.
        /// </summary>
        public void createAPIToken()
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("createAPIToken", "START", "No Parameters are available", DateTime.Now);

                RestAPIRequest api = new RestAPIRequest();
                // URLEncodedContent is also what makes callWebService and the request log mask
                // this body and its reply, so the token call must keep this content type.
                api.contentType = URLEncodedContent; 
                api.methodType = "POST";
                // The token endpoint is reached with the form credentials alone, without Windows
                // credentials.
                api.requireAuthorization = false;
                api.URL= isProduction ? PRODUCTION_POSTToken : POSTToken;

                Dictionary<string, string> values = new Dictionary<string, string>();
                values.Add("client_id", isProduction ? PRODUCTION_client_id : client_id);
                values.Add("client_secret", isProduction ? PRODUCTION_client_secret : client_secret);
                values.Add("grant_type", isProduction ? PRODUCTION_grant_type : grant_type);
                values.Add("scope", isProduction ? PRODUCTION_scope : scope);
                values.Add("username", isProduction ? PRODUCTION_username : username);
                values.Add("password", isProduction ? PRODUCTION_password : password);

                // Each key and value is URL-encoded, so with client_id a and scope x y the body
                // begins client_id=a& and its scope part reads scope=x+y.
                api.body = convertBodyToString(values);

                // callWebService does not throw, so a failed call surfaces only as error text in
                // api.response, which the parse below rejects.
                callWebService(ref api);
                
                bool isError = false;
                Token token = null;
                try
                {
                    // Text that is not JSON, such as the exception messages callWebService writes,
                    // throws and is logged; a JSON error body without expires_in instead parses,
                    // and the double.Parse below then throws into the outer catch.
                    token = deserializeJSON<Token>(api.response);
                    isError = false;
                }
                catch (Exception )
                {
                    // Logged under the event name PROCESS rather than this method's name.
                    Log("PROCESS", "ERROR", "Post token response not parsable", DateTime.Now);
                    isError = true;
                }

                if (!isError)
                {
                    // Now plus the returned seconds, written in the 17-digit form: expires_in 3600
                    // at 09:15:30.250 becomes a string ending in 101530250, which getExistingToken
                    // later compares and parses.
                    token.expires_in = DateTime.Now.AddSeconds(double.Parse(token.expires_in)).ToString("yyyyMMddHHmmssfff");
                    // Cached before the insert, but the outer catch clears it again if the insert
                    // fails.
                    APIToken = token;

                    // The connection exists only once a reply was parsed, so after a parse failure
                    // the finally block finds it null.
                    connection = new SqlConnection(conString);
                    command = new SqlCommand();

                    if (isTrace == true)
                    {
                        Log("createAPIToken", "AddReturnedTokenFrom Api to DB", "token_type : " + token.token_type + ", expires_in : " + token.expires_in, DateTime.Now);
                    }
                    // OUTPUT inserted.id makes ExecuteScalar return the new row's id.
                    string sqlText = "insert into ExPay_API_Tokens ( token_type,access_token,expires_in,scope,refresh_Token,DateCreated,refresh_token_expires_in,consented_on) "
                        + " output inserted.id values ( @token_type,@access_token,@expires_in,@scope,@refresh_Token,@DateCreated,@refresh_token_expires_in,@consented_on) ";
                    command.Connection = connection;

                    if (connection != null)
                    {
                        if (connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                        }
                    }
                    if (isTrace == true)
                    {
                        Log("createAPIToken", "DBConnection", "Opened", DateTime.Now);
                        connection.Open();
                    }
                    else
                    {
                        connection.Open();
                    }

                    command.CommandText = sqlText;

                    command.Parameters.Clear();

                    command.Parameters.AddWithValue("@refresh_token_expires_in", token.refresh_token_expires_in);
                    command.Parameters.AddWithValue("@consented_on", token.consented_on);
                    command.Parameters.AddWithValue("@token_type", token.token_type);
                    command.Parameters.AddWithValue("@access_token", token.access_token);
                    command.Parameters.AddWithValue("@expires_in", token.expires_in);
                    command.Parameters.AddWithValue("@scope", token.scope);
                    command.Parameters.AddWithValue("@refresh_Token", token.refresh_Token);
                    command.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    // The cast requires the id column to be an int; any other numeric type would
                    // throw InvalidCastException and clear the token.
                    int resultOfPushToDB = (int)command.ExecuteScalar();
                    connection.Close();

                    // Only used in the log entry; any positive id reads as True.
                    string result = (resultOfPushToDB >= 1).ToString();

                    if (isTrace == true)
                    {
                        Log("createAPIToken", "DBConnection", "Closed", DateTime.Now);
                    }
                    Log("createAPIToken", "END", "Token added : " + result, DateTime.Now);

                }
                else
                {
                    // The reply could not be parsed, so no token is cached.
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
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }

            
        }

        /// <summary>
        /// URL-encodes each key and value, joins the pairs with &amp; and removes the trailing
        /// &amp;: a=1 and b=x y give a=1&amp;b=x+y. An empty dictionary leaves nothing to trim and
        /// Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public string convertBodyToString(Dictionary<string, string> body)
        {
            string finalBody = "";
            foreach(var kvp in body)
            {
                finalBody += WebUtility.UrlEncode(kvp.Key) +"=" + WebUtility.UrlEncode(kvp.Value) +"&";
            }
            return finalBody.Substring(0, finalBody.Length - 1);
        }


        /// <summary>
        /// Inserts one row describing a request into ExPay_API_Requests in the logs database and
        /// returns the new id as a string, or "error" on any exception. callWebService calls it
        /// before the reply arrives, so the response and status columns are normally empty until
        /// updateAPIRequestResponse fills them.
        /// </summary>
        public string pushAPIRequestToDB(RestAPIRequest APIrequest)
        {

            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("pushAPIRequestToDB", "START", serializeRequestForLog(APIrequest), DateTime.Now);

                // Goes to the logs database, not the transfer database.
                connection = new SqlConnection(LogConString);
                command = new SqlCommand();

                string sqlText = "insert into ExPay_API_Requests( methodType,URL,contentType,body,headers,response,requireAuthorization,DateCreated,httpStatus) "
+ " output inserted.id values ( @methodType,@URL,@contentType,@body,@headers,@response,@requireAuthorization,@DateCreated,@httpStatus) ";
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();

                // Each text is passed as an empty string rather than null, because AddWithValue
                // with a null value sends no parameter and the INSERT would fail.
                command.Parameters.AddWithValue("@methodType", string.IsNullOrEmpty(APIrequest.methodType) ? "" : APIrequest.methodType);
                command.Parameters.AddWithValue("@URL", string.IsNullOrEmpty(APIrequest.URL) ? "" : APIrequest.URL);
                command.Parameters.AddWithValue("@contentType", string.IsNullOrEmpty(APIrequest.contentType) ? "" : APIrequest.contentType);
                // The token request's form body holds the credentials and the Authorization header the
                // bearer token: both are masked, as serializeRequestForLog masks them.
                Dictionary<string, string> logHeaders = APIrequest.headers == null ? null : new Dictionary<string, string>(APIrequest.headers);
                if (logHeaders != null && logHeaders.ContainsKey("Authorization")) logHeaders["Authorization"] = "***";
                command.Parameters.AddWithValue("@body", string.IsNullOrEmpty(APIrequest.body) ? "" : APIrequest.contentType == URLEncodedContent ? "***" : APIrequest.body);
                // With no headers the serializer writes the JSON text null, which is stored as it
                // is.
                command.Parameters.AddWithValue("@headers", string.IsNullOrEmpty(serializeToJSON(logHeaders)) ? "" : serializeToJSON(logHeaders));
                command.Parameters.AddWithValue("@response", string.IsNullOrEmpty(APIrequest.response) ? "" : APIrequest.response);
                command.Parameters.AddWithValue("@requireAuthorization", APIrequest.requireAuthorization);
                command.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                command.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(APIrequest.httpStatus) ? "" : APIrequest.httpStatus);
                // The cast requires an int id column.
                int resultOfPushToDB = (int)command.ExecuteScalar();
                connection.Close();

                string result = (resultOfPushToDB >= 1).ToString();

                if (isTrace == true)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushAPIRequestToDB", "END", "API added : " + result + ", GeneratedID : " + resultOfPushToDB, DateTime.Now);
                // For example "42"; callWebService treats "", "0" and "error" as no row.
                return resultOfPushToDB.ToString();
            }
            catch (Exception ex)
            {
                Log("pushAPIRequestToDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Writes the reply text and HTTP status into the request row with the given id in the logs
        /// database; failures are logged and swallowed, so callWebService carries on regardless.
        /// </summary>
        public void updateAPIRequestResponse(string response, int apiId, string httpStatus)
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                // The full text passed in is logged here, which is why callWebService passes the
                // masked text for token replies on success.
                Log("updateAPIRequestResponse", "START", "Parameters : APIid= " + apiId + ", response = " + response , DateTime.Now);

                connection = new SqlConnection(LogConString);
                command = new SqlCommand();

                string sqlText = "update  ExPay_API_Requests set response=@response, httpStatus=@httpStatus where id=@apiId";
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();

                command.Parameters.AddWithValue("@response", string.IsNullOrEmpty(response) ? "" : response);
                command.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(httpStatus) ? "" : httpStatus);
                command.Parameters.AddWithValue("@apiId", apiId);
                int resultOfPushToDB = command.ExecuteNonQuery();
                connection.Close();

                // True only if exactly one row matched; an unknown id gives False.
                string result = (resultOfPushToDB==1).ToString();

                if (isTrace == true)
                {
                    Log("updateAPIRequestResponse", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateAPIRequestResponse", "END", "API id : " + apiId + " updated : " + result, DateTime.Now);

            }
            catch (Exception ex)
            {
                Log("updateAPIRequestResponse", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }


        //get or Instanciate instance 
        public static Global getInstance()
        {
            // Created lazily on the first call; later calls return the same object, whose fields
            // keep whatever earlier callers set.
            if (SelfInstance == null)
            {
                SelfInstance = new Global();
            }
            return SelfInstance;
        }


        /// <summary>
        /// All five keys must be present, or KeyNotFoundException leaves the fields before the
        /// missing key set and the rest untouched; each value is turned into text and then parsed.
        /// </summary>
        public void setTrsfExecConfigUtilities(Dictionary<string, Object> TrsfExecConfigUtilities)
        {
            // long.Parse accepts only an integer, such as 1000; 1000.0 throws.
            srv_MsTimeDelay = long.Parse(TrsfExecConfigUtilities["srv_MsTimeDelay"].ToString());
            // Convert.ToBoolean on text accepts only true or false in any case, not 1 or 0.
            srv_autoSwitch = Convert.ToBoolean(TrsfExecConfigUtilities["srv_autoSwitch"].ToString());
            scheduledTime = TrsfExecConfigUtilities["scheduledTime"].ToString();
            // Parsed with the current culture's decimal separator.
            srv_minutesToNotifyMaintenance = double.Parse(TrsfExecConfigUtilities["srv_minutesToNotifyMaintenance"].ToString());
            ContactPhoneNumber = TrsfExecConfigUtilities["ContactPhoneNumber"].ToString();
        }
        /// <summary>
        /// Same effect as the object overload below, for a dictionary of strings.
        /// </summary>
        public void setSysConfigUtilities(Dictionary<string, string> sysConfigUtilities)
        {
            mobileNbrsToAlert = sysConfigUtilities["mobileNbrsToAlert"];
        }

        /// <summary>
        /// The account number is kept in encrypted form; initiatePayment decrypts it each time it
        /// sets the paying IBAN.
        /// </summary>
        public void setAccounts(Dictionary<string, string> accounts)
        {
            IXRIRIODescription = accounts["IXRIRIODescription"];
            IXRIRIOAccountNo = accounts["IXRIRIOAccountNo"];
        }
        /// <summary>
        /// Values are stored as given; SMSPassword stays encrypted here and is decrypted in
        /// SendDirectSMS.
        /// </summary>
        public void setSMSConfigUtilities(Dictionary<string, string> smsConfigUtilities)
        {
            SMSSender = smsConfigUtilities["SMSSender"];
            SMSSenderID = smsConfigUtilities["SMSSenderID"];
            SMSUsername = smsConfigUtilities["SMSUsername"];
            SMSPassword = smsConfigUtilities["SMSPassword"];
        }
        /// <summary>
        /// The value must be non-null, since ToString on a null entry throws.
        /// </summary>
        public void setSysConfigUtilities(Dictionary<string, Object> sysConfigUtilities)
        {
            mobileNbrsToAlert = sysConfigUtilities["mobileNbrsToAlert"].ToString(); 
        }

        /// <summary>
        /// Must run before the first token or payment call, otherwise the default false sends
        /// everything to the test endpoints.
        /// </summary>
        public void setServiceUtilities(Dictionary<string, Object> serviceUtilities)
        {
            isProduction = Convert.ToBoolean(serviceUtilities["isProduction"].ToString());
        }
        /// <summary>
        /// Needs all twenty keys, seven credential and base values and three paths for each
        /// environment; a missing key throws KeyNotFoundException part way, leaving the fields
        /// before it set.
        /// </summary>
        public void setUtilities(Dictionary<string, string> utilities)
        {
            astroBankApiURI = utilities["astroBankApiURI"];
            client_id = utilities["client_id"];
            client_secret = utilities["client_secret"];
            grant_type = utilities["grant_type"];
            scope = utilities["scope"];
            username = utilities["username"];
            password = utilities["password"];

            PRODUCTION_astroBankApiURI = utilities["PRODUCTION_astroBankApiURI"];
            PRODUCTION_client_id = utilities["PRODUCTION_client_id"];
            PRODUCTION_client_secret = utilities["PRODUCTION_client_secret"];
            PRODUCTION_grant_type = utilities["PRODUCTION_grant_type"];
            PRODUCTION_scope = utilities["PRODUCTION_scope"];
            PRODUCTION_username = utilities["PRODUCTION_username"];
            PRODUCTION_password = utilities["PRODUCTION_password"];

            POSTToken = utilities["POSTToken"];
            POSTInitiatePayment = utilities["POSTInitiatePayment"];
            POSTSubmitPayment  = utilities["POSTSubmitPayment"];

            PRODUCTION_POSTToken = utilities["PRODUCTION_POSTToken"];
            PRODUCTION_POSTInitiatePayment = utilities["PRODUCTION_POSTInitiatePayment"];
            PRODUCTION_POSTSubmitPayment = utilities["PRODUCTION_POSTSubmitPayment"];




        }

        /// <summary>
        /// Builds a multi-line text of this object's settings, one name:value pair per line; the
        /// alert numbers appear under the label mobileNbrsToNotify and that line has no trailing
        /// comma.
        /// </summary>
        public string getMemberVariables()
        {
            return "\r\n"
+ "srv_autoSwitch:"+srv_autoSwitch+",\r\n"
+ "mobileNbrsToNotify:"+mobileNbrsToAlert+"\r\n"  
+ "srv_MsTimeDelay:" + srv_MsTimeDelay + ",\r\n"
+ "IXRIRIOAccountNo:" + IXRIRIOAccountNo + ",\r\n"
+ "IXRIRIODescription:" + IXRIRIODescription + ",\r\n"
+ "isProduction:" + isProduction + ",\r\n"
+ "astroBankApiURI:" + astroBankApiURI + ",\r\n"
+ "client_id:" + client_id + ",\r\n"
+ "client_secret:" + client_secret + ",\r\n"
+ "scope:" + scope + ",\r\n"
+ "grant_type:" + grant_type + ",\r\n"
+ "username:" + username + ",\r\n"
+ "password:" + password + ",\r\n"
+ "PRODUCTION_astroBankApiURI:" + PRODUCTION_astroBankApiURI + ",\r\n"
+ "PRODUCTION_client_id:" + PRODUCTION_client_id + ",\r\n"
+ "PRODUCTION_client_secret:" + PRODUCTION_client_secret + ",\r\n"
+ "PRODUCTION_scope:" + PRODUCTION_scope + ",\r\n"
+ "PRODUCTION_grant_type:" + PRODUCTION_grant_type + ",\r\n"
+ "PRODUCTION_username:" + PRODUCTION_username + ",\r\n"
+ "PRODUCTION_password:" + PRODUCTION_password + ",\r\n"
+ "POSTToken:" + POSTToken + ",\r\n"
+ "POSTInitiatePayment:" + POSTInitiatePayment + ",\r\n"
+ "POSTSubmitPayment:" + POSTSubmitPayment + ",\r\n"
+ "PRODUCTION_POSTToken:" + PRODUCTION_POSTToken + ",\r\n"
+ "PRODUCTION_POSTInitiatePayment:" + PRODUCTION_POSTInitiatePayment + ",\r\n"
+ "PRODUCTION_POSTSubmitPayment:" + PRODUCTION_POSTSubmitPayment + ",\r\n"
+ "srv_minutesToNotifyMaintenance:" + srv_minutesToNotifyMaintenance ;
        }
        /// <summary>
        /// Inserts one row into TrsfExec_Logs in the logs database with this instance's name and
        /// the date as 17-digit text; if the insert fails or affects other than one row, the entry
        /// goes to a dated text file instead, with one retry. It never calls Log itself, so a logs
        /// database outage cannot recurse, and every other method relies on it not throwing.
        /// </summary>
        public void Log(string eventName, string eventType, string description, DateTime date)
        {
            SqlCommand command = null;
            SqlConnection connection = null;
            try
            {
                // Connection and command are built inside the try, so even a bad logs connection
                // string ends in the file fallback.
                connection = new SqlConnection(LogConString);
                command = new SqlCommand();

                String sqlText = "insert into TrsfExec_Logs (srv_Name,eventName,eventType,description,date) "
                 + "values (@srv_Name,@eventName,@eventType,@description,@date) ";
                command.CommandText = sqlText;

                command.Connection = connection;

                command.Parameters.Clear();
                command.Parameters.AddWithValue("@srv_Name", srvName);
                command.Parameters.AddWithValue("@eventName", eventName);
                command.Parameters.AddWithValue("@eventType", eventType);
                command.Parameters.AddWithValue("@description", description);
                // Same 17-digit form as the other stored timestamps: 09:15:30.250 ends in
                // 091530250.
                command.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                connection.Open();
                int result = command.ExecuteNonQuery();
                connection.Close();
                // A one-row INSERT reports 1, so any other count is treated as a failed write.
                if (result != 1)
                {
                    // logTextFile returns true on failure, so the second attempt runs only when
                    // the first one failed.
                    bool appendError = logTextFile(eventName, eventType, description, date);
                    if (appendError == true)
                    {
                        logTextFile(eventName, eventType, description, date);
                    }
                }
            
            }
            catch (Exception ex)
            {
                // First records the logging failure itself in the file, then the original entry,
                // again with one retry.
                logTextFile("ERROR", "Exception in LogService Function", ex.Message, DateTime.Now);
                bool appendError = logTextFile(eventName, eventType, description, date);
                if (appendError == true)
                {
                    logTextFile(eventName, eventType, description, date);
                }
            
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Appends one line to a per-day file under the executable's folder, at
        /// TrsfExec_Logs/yyyy/MM/dd/dd.txt, so on the 7th of a month the file is 07.txt inside that
        /// month's 07 folder. The folder comes from the current clock, not from date. It returns
        /// false on success and true on failure.
        /// </summary>
        public bool logTextFile(string eventName, string eventType, string description, DateTime date)
        {
            try
            {
                string myPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                string logPath = myPath + "/TrsfExec_Logs/" + DateTime.Now.ToString("yyyy");
                logPath = logPath + "/" + DateTime.Now.ToString("MM");
                logPath = logPath + "/" + DateTime.Now.ToString("dd");
                // Creates any missing year, month and day folders and does nothing when they
                // exist.
                System.IO.Directory.CreateDirectory(logPath);

                string filepath = logPath + "/" + DateTime.Now.ToString("dd") + ".txt";
                // Append mode creates the file if missing and writes after its end otherwise.
                System.IO.FileStream fs = new System.IO.FileStream(filepath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                StringBuilder sb = new StringBuilder();
                // A line reads eventName : X, eventType : START, description : "text", date :
                // followed by date in the current culture's default format.
                sb.Append("eventName : ").Append(eventName).Append(", eventType : ").Append(eventType).Append(", description : \"").Append(description).Append("\", date : ").Append(date);
                System.IO.StreamWriter m_streamWriter = new System.IO.StreamWriter(fs);
                m_streamWriter.WriteLine(sb.ToString());
                // Closing the writer also closes the file stream.
                m_streamWriter.Close();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }



        /// <summary>
        /// Runs the stored procedure GetTransfersHistory and maps each row into a Transaction,
        /// decrypting the sender and receiver accounts and phones. It returns an empty list when
        /// there are no rows and null on any exception, including one bad row, so null rather than
        /// an empty list marks a failure.
        /// </summary>
        public List<Transaction> getTransfersHistory()
        {
            Transaction transfer = null;
            List<Transaction> trsfList = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;
            // One decryptor reused for the four encrypted columns of every row.
            AESEncDecryption aes = new AESEncDecryption();
            try
            {
                Log("getTransfersHistory", "START", "No parameters available", DateTime.Now);
                connection = new SqlConnection(conString);
                command = new SqlCommand();

                trsfList = new List<Transaction>();

                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("getTransfersHistory", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                // CommandType.StoredProcedure makes CommandText the procedure's name, called
                // without parameters.
                command.CommandText = "GetTransfersHistory";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Clear();
                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        transfer = new Transaction();
                        transfer.ID = dataReader["ID"] == DBNull.Value ? 0 : Int32.Parse(dataReader["ID"].ToString());
                        transfer.TranID = dataReader["TranID"] == DBNull.Value ? 0 : Int32.Parse(dataReader["TranID"].ToString());
                        // TranSimID, ReceiverID, MerchantUserID and the amount, rate and charge
                        // columns are parsed without a NULL check: a NULL gives empty text, Parse
                        // throws, and the whole call returns null.
                        transfer.TranSimID = long.Parse(dataReader["TranSimID"].ToString());
                        transfer.Type = dataReader["Type"] == DBNull.Value ? "" : dataReader["Type"].ToString();
                        transfer.Status = dataReader["Status"] == DBNull.Value?"":dataReader["Status"].ToString();
                        transfer.SenderID = dataReader["SenderID"] == DBNull.Value ? 0 : Int32.Parse(dataReader["SenderID"].ToString());
                        transfer.ReceiverID = long.Parse(dataReader["ReceiverID"].ToString());
                        transfer.MerchantUserID = long.Parse(dataReader["MerchantUserID"].ToString());
                        transfer.SenderName = dataReader["SenderName"] == DBNull.Value ? "" : dataReader["SenderName"].ToString();
                        transfer.ReceiverName = dataReader["ReceiverName"] == DBNull.Value ? "" : dataReader["ReceiverName"].ToString();
                        // Accounts and phones are decrypted with separate keys; a NULL column is
                        // handed to the decryptor as an empty string.
                        transfer.SenderAccount = aes.AesDecryptString(dataReader["SenderAccount"] == DBNull.Value ? "" : dataReader["SenderAccount"].ToString(),"<ACCOUNT_AES_KEY>");
                        transfer.ReceiverAccount = aes.AesDecryptString(dataReader["ReceiverAccount"] == DBNull.Value ? "" : dataReader["ReceiverAccount"].ToString(), "<ACCOUNT_AES_KEY>");
                        transfer.SenderPhone = aes.AesDecryptString(dataReader["SenderPhone"] == DBNull.Value ? "" : dataReader["SenderPhone"].ToString(), "<PHONE_AES_KEY>");
                        transfer.ReceiverPhone = aes.AesDecryptString(dataReader["ReceiverPhone"] == DBNull.Value ? "" : dataReader["ReceiverPhone"].ToString(), "<PHONE_AES_KEY>");
                        transfer.SenderLocation = dataReader["SenderLocation"] == DBNull.Value ? "" : dataReader["SenderLocation"].ToString();
                        transfer.ReceiverLocation = dataReader["ReceiverLocation"] == DBNull.Value ? "" : dataReader["ReceiverLocation"].ToString();
                        transfer.SenderBankID = dataReader["SenderBankID"] == DBNull.Value ? "" : dataReader["SenderBankID"].ToString();
                        transfer.ReceiverBankID = dataReader["ReceiverBankID"] == DBNull.Value ? "" : dataReader["ReceiverBankID"].ToString();
                        transfer.Amount = decimal.Parse(dataReader["Amount"].ToString());
                        transfer.Tips = decimal.Parse(dataReader["Tips"].ToString());
                        transfer.Currency = dataReader["Currency"] == DBNull.Value ? "" : dataReader["Currency"].ToString();
                        transfer.DrCurrency = dataReader["DrCurrency"] == DBNull.Value ? "" : dataReader["DrCurrency"].ToString();
                        transfer.CrCurrency = dataReader["CrCurrency"] == DBNull.Value ? "" : dataReader["CrCurrency"].ToString();
                        transfer.DrAmount = decimal.Parse(dataReader["DrAmount"].ToString());
                        transfer.CrAmount = decimal.Parse(dataReader["CrAmount"].ToString());
                        transfer.Rate = decimal.Parse(dataReader["Rate"].ToString());
                        transfer.CrossRate = decimal.Parse(dataReader["CrossRate"].ToString());
                        transfer.DrCharge = decimal.Parse(dataReader["DrCharge"].ToString());
                        transfer.CrCharge = decimal.Parse(dataReader["CrCharge"].ToString());
                        transfer.AuthenticationCode = dataReader["AuthenticationCode"] == DBNull.Value ? "" : dataReader["AuthenticationCode"].ToString();
                        transfer.ChannelID = dataReader["ChannelID"] == DBNull.Value ? 0 : Int32.Parse(dataReader["ChannelID"].ToString());
                        // These stamps use a two-digit year and 15 digits, yyMMddHHmmssfff, unlike
                        // the 17-digit stamps elsewhere in this class; NULL or empty gives
                        // DateTime.MinValue.
                        transfer.TimeStampCreated = dataReader["TimeStampCreated"] == DBNull.Value ? DateTime.MinValue : dataReader["TimeStampCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dataReader["TimeStampCreated"].ToString(), "yyMMddHHmmssfff", null);
                        transfer.TimeStampTreated = dataReader["TimeStampTreated"] == DBNull.Value ? DateTime.MinValue : dataReader["TimeStampTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dataReader["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null);
                        transfer.ReferenceNo = dataReader["ReferenceNo"] == DBNull.Value ? "" : dataReader["ReferenceNo"].ToString();
                        transfer.ErrCode = dataReader["ErrCode"] == DBNull.Value ? 0 : Int32.Parse(dataReader["ErrCode"].ToString());
                        transfer.ErrDesc = dataReader["ErrDesc"] == DBNull.Value ? "": dataReader["ErrDesc"].ToString();
                        transfer.Comments = dataReader["Comments"] == DBNull.Value ? "":dataReader["Comments"].ToString();
                        transfer.isReconciled = dataReader["isReconciled"] == DBNull.Value ? 0 : Int32.Parse(dataReader["isReconciled"].ToString());
                        transfer.BankName = dataReader["BankName"] == DBNull.Value ? "" : dataReader["BankName"].ToString();
                        transfer.BIC = dataReader["BIC"] == DBNull.Value ? "" : dataReader["BIC"].ToString();
                        transfer.ReasonForTransfer = dataReader["ReasonForTransfer"] == DBNull.Value ? "" : dataReader["ReasonForTransfer"].ToString();
                        trsfList.Add(transfer);
                    }
                }
                connection.Close();
                if (isTrace == true)
                {
                    Log("getTransfersHistory", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getTransfersHistory", "END", "List size : " + trsfList.Count, DateTime.Now);

                return trsfList;
            }
            catch (Exception ex)
            {
                Log("getTransfersHistory", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        #region to serialize and deserialize object
        /// <summary>
        /// Serializes with the shared JavaScriptSerializer; the same output serves log entries,
        /// stored JSON columns and request bodies sent to the payment API.
        /// </summary>
        public string serializeToJSON(object obj)
        {
            return JSONserializer.Serialize(obj);
        }


        /// <summary>
        /// Throws on text that is not valid JSON, so every caller here wraps it in its own try.
        /// </summary>
        public T deserializeJSON<T>(string str)
        {
            return JSONserializer.Deserialize<T>(str);
        }

        /// <summary>
        /// Builds a copy of the request for logging with headers dropped, so no Authorization value
        /// is logged, and a URL-encoded body replaced by ***; the original object is not touched.
        /// </summary>
        private string serializeRequestForLog(RestAPIRequest api)
        {
            RestAPIRequest logCopy = new RestAPIRequest()
            {
                contentType = api.contentType,
                methodType = api.methodType,
                requireAuthorization = api.requireAuthorization,
                URL = api.URL,
                headers = null,
                body = api.contentType == URLEncodedContent ? "***" : api.body,
                response = api.response,
                httpStatus = api.httpStatus
            };
            return serializeToJSON(logCopy);
        }
        #endregion

        /// <summary>
        /// Reads the newest TrsfExec_Config row, the one with the highest id. An empty table gives
        /// an object with default values rather than null; null means an exception.
        /// </summary>
        public TrsfExec_Config getTrsfExecConfig()
        {
            TrsfExec_Config trsfExecConfig = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;
            try
            {
                Log("getTrsfExecConfig", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                trsfExecConfig = new TrsfExec_Config();
                string sqlText = "select top 1 * from TrsfExec_Config order by id desc";
                command.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("getTrsfExecConfig", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                command.CommandText = sqlText;

                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        trsfExecConfig.id = dataReader["id"] == DBNull.Value ? 0 : int.Parse(dataReader["id"].ToString());
                        trsfExecConfig.srv_MsTimeDelay = dataReader["srv_MsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dataReader["srv_MsTimeDelay"].ToString());
                        // These dates use yyyyMMddHHmmss, 14 digits without milliseconds, unlike
                        // the 17-digit stamps elsewhere.
                        trsfExecConfig.dateCreated = dataReader["dateCreated"] == DBNull.Value ? DateTime.MinValue : dataReader["dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dataReader["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        trsfExecConfig.dateTreated = dataReader["dateTreated"] == DBNull.Value ? DateTime.MinValue : dataReader["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dataReader["dateTreated"].ToString(), "yyyyMMddHHmmss", null);
                        // int.Parse needs a whole number in the column's text, so a value such as
                        // 1.5 throws and the method returns null.
                        trsfExecConfig.srv_minutesToNotifyMaintenance = dataReader["srv_minutesToNotifyMaintenance"] == DBNull.Value ? 0 : int.Parse(dataReader["srv_minutesToNotifyMaintenance"].ToString());
                        // A bit column reads as True or False, which bool.Parse accepts.
                        trsfExecConfig.srv_autoSwitch = dataReader["srv_autoSwitch"] == DBNull.Value ? false : bool.Parse(dataReader["srv_autoSwitch"].ToString());
                        // A NULL time falls back to 00.
                        trsfExecConfig.scheduledTime = dataReader["scheduledTime"] == DBNull.Value ? "00" : dataReader["scheduledTime"].ToString();
                        trsfExecConfig.ContactPhoneNumber = dataReader["ContactPhoneNumber"] == DBNull.Value ? "" : dataReader["ContactPhoneNumber"].ToString();

                    }
                }
                connection.Close();
                if (isTrace == true)
                {
                    Log("getTrsfExecConfig", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getTrsfExecConfig", "END", "Returned Configuration : " + serializeToJSON(trsfExecConfig), DateTime.Now);

                return trsfExecConfig;
            }
            catch (Exception ex)
            {
                Log("getTrsfExecConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the newest SysConfig row; an empty table gives a default object, an exception
        /// gives null.
        /// </summary>
        public SysConfig getSysConfig()
        {
            SysConfig sysConfig = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;
            try
            {
                Log("getSysConfig", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                sysConfig = new SysConfig();
                string sqlText = "select top 1 * from SysConfig order by id desc";
                command.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("getSysConfig", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                command.CommandText = sqlText;

                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        // The NULL check looks up ID and the read looks up id; the reader's name
                        // lookup falls back to a case-insensitive match, so both reach the same
                        // column.
                        sysConfig.ID = dataReader["ID"] == DBNull.Value ? 0 : int.Parse(dataReader["id"].ToString());
                        sysConfig.mobileNbrsToAlert = dataReader["mobileNbrsToAlert"] == DBNull.Value ? "" : dataReader["mobileNbrsToAlert"].ToString();
                    }
                }
                connection.Close();
                if (isTrace == true)
                {
                    Log("getSysConfig", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getSysConfig", "END", "Returned Configuration : " + serializeToJSON(sysConfig), DateTime.Now);

                return sysConfig;
            }
            catch (Exception ex)
            {
                Log("getSysConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the newest SMS_Config row, with the password as stored; an empty table gives a
        /// default object, an exception gives null.
        /// </summary>
        public SMSConfig getSMSConfig()
        {
            SMSConfig smsConfig = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;
            try
            {
                Log("getSMSConfig", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                smsConfig = new SMSConfig();
                string sqlText = "select top 1 * from SMS_Config order by id desc";
                command.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("getSMSConfig", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                command.CommandText = sqlText;

                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        smsConfig.ID = dataReader["ID"] == DBNull.Value ? 0 : int.Parse(dataReader["ID"].ToString());
                        smsConfig.SMSSender = dataReader["SMSSender"] == DBNull.Value ? "" : dataReader["SMSSender"].ToString();
                        smsConfig.SMSPassword = dataReader["SMSPassword"] == DBNull.Value ? "" : dataReader["SMSPassword"].ToString();
                        smsConfig.SMSUsername = dataReader["SMSUsername"] == DBNull.Value ? "" : dataReader["SMSUsername"].ToString();
                        smsConfig.SMSSenderID = dataReader["SMSSenderID"] == DBNull.Value ? "" : dataReader["SMSSenderID"].ToString();
                    }
                }
                connection.Close();
                if (isTrace == true)
                {
                    Log("getSMSConfig", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getSMSConfig", "END", "Returned Configuration : " + serializeToJSON(smsConfig), DateTime.Now);

                return smsConfig;
            }
            catch (Exception ex)
            {
                Log("getSMSConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// True only for ON, ignoring case and surrounding spaces: " on " gives true, OFF or an
        /// empty status false.
        /// </summary>
        private bool doContinueProcess(string status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }
        /// <summary>
        /// Decides whether this instance should process now and supervises the group of instances
        /// in TrsfExec_SrvDetails. It first stamps this instance's heartbeat, then reads every
        /// instance: this one's ON status sets the result, and each instance whose heartbeat is
        /// older than srv_minutesToNotifyMaintenance is either taken over by priority, when
        /// srv_autoSwitch is on and it is ON, or reported through a notification, when
        /// srv_autoSwitch is off. Nothing here throws; errors leave the result computed so far.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool result = false;
            string updateRes = "";

            try
            {
                Log("checkSrvMaintenanceAndProcess", "START", "service name = " + srvName, DateTime.Now);

                // Stamped before the list is read, so this instance's own row looks fresh and is
                // not treated as stalled; if the stamp fails, this instance may appear stalled to
                // itself and to the others.
                updateRes = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                // updateService returns True, False or error; both failure values are only logged
                // and the check goes on.
                if (updateRes.Trim().ToLower().Equals("error") || updateRes.Trim().ToLower().Equals("false"))
                {
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update dateProcessed for " + srvName, DateTime.Now);

                }


                // Null on a database error, which the else branch at the end treats like an empty
                // list.
                List<WindowsServiceDescription> services = gettorreRioServicesDetails();

                if (services != null && services.Count != 0)
                {
                    foreach (WindowsServiceDescription service in services)
                    {
                       
                        // Names compare without case or surrounding spaces. The guard keeps a true
                        // result once set, whether it came from this row or from a takeover
                        // earlier in the loop.
                        if (service.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            if (result == false)
                                result = doContinueProcess(service.srv_status);
                        }

                        if (srv_autoSwitch)
                        {
                            // Stalled and ON: with 10 minutes and a heartbeat at 09:00, an ON
                            // service qualifies from 09:10, and a row never stamped reads as
                            // DateTime.MinValue and qualifies for any non-negative minutes
                            // setting. A stalled service that is OFF is neither taken over nor
                            // reported in this mode.
                            if (service.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now && service.srv_status.Trim().ToUpper().Equals("ON"))
                            {

                                // Unlike the comparison above, Find matches srvName exactly,
                                // including case; the takeover is decided from this instance's own
                                // priority, not the stalled one's.
                                WindowsServiceDescription wsdCurr = services.Find(s => s.srv_name == srvName);
                                string switchRes = "";
                                if (wsdCurr != null)
                                {
                                    // Priority 1 takes over at once: updateService sets this
                                    // instance ON and the stalled one OFF in one batch.
                                    if (wsdCurr.priority == 1)
                                    {
                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_TrsfExec SERVICES STATUS BEFORE SWITCH", serializeToJSON(services), DateTime.Now);

                                        switchRes = updateService("srv_status", "ON", service.srv_name);

                                        if (switchRes.Trim().ToLower().Equals("error") || switchRes.Trim().ToLower().Equals("false"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + service.srv_name, DateTime.Now);
                                        }
                                        // Processing is allowed even when the status update
                                        // failed.
                                        result = true;

                                    }
                                    else if (wsdCurr.priority == 0)
                                    {
                                        // Priority 0, which is also what a NULL priority becomes,
                                        // never takes over.
                                        Log("checkSrvMaintenanceAndProcess", "ERROR", "Invalid Priority 0 for current service srvname = " + srvName, DateTime.Now);
                                    }
                                    else
                                    {
                                        // Any other priority n takes over only if every priority
                                        // from 1 to n-1 is stalled too. With n 3, priority 1
                                        // stalled and priority 2 fresh, the loop stops at 2 with
                                        // false and nothing changes; with priority 1 stalled and
                                        // no priority 2 row, the missing priority counts as down
                                        // and the switch happens. Only heartbeats are checked
                                        // here, not ON or OFF status.
                                        bool areHigherPrioritiesDown = false;
                                        WindowsServiceDescription wsdNext = null;
                                        for (int i = 1; i < wsdCurr.priority; i++)
                                        {
                                            // Find takes the first row with that priority if
                                            // several share it.
                                            wsdNext = services.Find(s => s.priority == i);

                                            if (wsdNext != null )
                                            { 
                                                if (wsdNext.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                {
                                                    areHigherPrioritiesDown = true;
                                                }
                                                else
                                                {
                                                    areHigherPrioritiesDown = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // Written for each missing priority below n, on
                                                // every call that reaches this loop.
                                                Log("checkSrvMaintenanceAndProcess", "WARNING", "Invalid Priority Sequence - No services with priority between 1 and " + (wsdCurr.priority-1) + " were found and current service priority is not 1 - Current service will be turned ON", DateTime.Now);
                                                areHigherPrioritiesDown = true;
                                            }
                                        }

                                        if (areHigherPrioritiesDown)
                                        {
                                            switchRes = updateService("srv_status", "ON", service.srv_name);

                                            if (switchRes.Trim().ToLower().Equals("error") || switchRes.Trim().ToLower().Equals("false"))
                                            {
                                                Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + service.srv_name, DateTime.Now);
                                            }
                                            result = true;
                                        }
                                    }

                                    // updateService reports True only when rows changed, so a
                                    // failed or no-op switch sends no notification.
                                    if (switchRes.Trim().ToLower().Equals("true"))
                                    {
                                        // Reread only to log the state after the switch.
                                        List<WindowsServiceDescription> servicesAfter = gettorreRioServicesDetails();

                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_TrsfExec SERVICES STATUS AFTER SWITCH", servicesAfter == null ? "GetsKash_TrsfExecServicesDetailsReturned NULL" : serializeToJSON(servicesAfter), DateTime.Now);

                                        ModuleNotification notification = new ModuleNotification();

                                        notification.subject = "Service " + srvName + " Maintenance";
                                        // Days, Hours and Minutes are the components of the
                                        // elapsed TimeSpan, so a gap of 26 h 5 min reads 1 Days 2
                                        // Hours 5 Minutes.
                                        notification.body = "AutoSwitch Mode " + (srv_autoSwitch?"ON":"OFF") + " : Service " 
                                            + service.srv_name 
                                            + " not running since " 
                                            + (DateTime.Now - service.srv_dateProcessed).Days 
                                            + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours  + " Hours "
                                            + (DateTime.Now- service.srv_dateProcessed).Minutes
                                            + " Minutes. Service " + srvName 
                                            + " is turned ON instead at priority : " 
                                            + wsdCurr.priority;

                                        notification.date = DateTime.Now;
                                        notification.module_name = "ixriRio_TrsfExec";
                                        notification.priority = 1;

                                        // pushBOModuleNotification returns True, False or error.
                                        string notifRes=pushBOModuleNotification(notification);

                                        // Either failure value only changes which log line
                                        // follows; the check continues.
                                        if(notifRes.ToLower().Trim().Equals("false") || notifRes.ToLower().Equals("error"))
                                        {

                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service "
                                            + service.srv_name
                                            + " not running since "
                                            + (DateTime.Now - service.srv_dateProcessed).Days
                                            + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours "
                                            + (DateTime.Now - service.srv_dateProcessed).Minutes
                                            + " Minutes. Service " + srvName
                                            + " is turned ON instead at priority : "
                                            + wsdCurr.priority, DateTime.Now);
                                        }
                                        else
                                        {
                                            // Written with event type ERROR as well, told apart by
                                            // the NOTIFIED prefix.
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " +(srv_autoSwitch?"ON":"OFF") + " : Service "
                                            + service.srv_name
                                            + " not running since "
                                            + (DateTime.Now - service.srv_dateProcessed).Days
                                            + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours "
                                            + (DateTime.Now - service.srv_dateProcessed).Minutes
                                            + " Minutes. Service " + srvName
                                            + " is turned ON instead at priority : "
                                            + wsdCurr.priority, DateTime.Now);
                                        }
                                      
                                    
                                    }
                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt find current service with srvname = " + srvName, DateTime.Now);
                                }
                            }

                        }

                        else
                        {
                           
                            // With auto-switch off, every stalled service is reported whatever its
                            // status, OFF ones included, and the notice repeats on every call for
                            // as long as the service stays stalled.
                            if (service.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                {
                                    ModuleNotification notification = new ModuleNotification();

                                notification.subject = "Service Maintenance";
                                // Names the stalled service and its current status, since no
                                // takeover happens in this mode.
                                notification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service "
                                    + service.srv_name
                                    + " not running since "
                                    + (DateTime.Now - service.srv_dateProcessed).Days
                                    + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours "
                                    + (DateTime.Now - service.srv_dateProcessed).Minutes
                                    + " Minutes. Service " + service.srv_name
                                    + " status is currently " + service.srv_status;

                               
                                    notification.date = DateTime.Now;
                                    notification.module_name = "ixriRio_TrsfExec";
                                    notification.priority = 1;

                                string notifRes = pushBOModuleNotification(notification);

                                if (notifRes.ToLower().Trim().Equals("false") || notifRes.ToLower().Equals("error"))
                                {

                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service "
                                    + service.srv_name
                                    + " not running since "
                                    + (DateTime.Now - service.srv_dateProcessed).Days
                                    + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours "
                                    + (DateTime.Now - service.srv_dateProcessed).Minutes
                                    + " Minutes. Service " + service.srv_name
                                    + " status is currently " + service.srv_status, DateTime.Now);
                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode "+ (srv_autoSwitch ? "ON" : "OFF") + " : Service "
                                    + service.srv_name
                                    + " not running since "
                                    + (DateTime.Now - service.srv_dateProcessed).Days
                                    + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours "
                                    + (DateTime.Now - service.srv_dateProcessed).Minutes
                                    + " Minutes. Service " + service.srv_name
                                    + " status is currently " + service.srv_status, DateTime.Now);
                                }

                            }

                        }
                    }
                }
                else
                {
                    // With no service rows the result stays false, so this instance does not
                    // process.
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Process will not run : services list nullOrEmpty", DateTime.Now);

                }


                Log("checkSrvMaintenanceAndProcess", "END", "Is Service On = " + result, DateTime.Now);


                return result;

            }
            catch (Exception ex)
            {
                // Returns the result reached before the exception, which may already be true.
                Log("checkSrvMaintenanceAndProcess", "ERROR", "Is Service On = " + result + " - Exception message : " + ex.Message, DateTime.Now);

                return result;
            }
        }

        /// <summary>
        /// Inserts a notification row into Modules_Notifications in the logs database, flagged as a
        /// pop-up and unread, and returns True when an id comes back, or error on any exception.
        /// </summary>
        public string pushBOModuleNotification(ModuleNotification notification)
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("pushBOModuleNotification", "START", "notification : " + serializeToJSON(notification), DateTime.Now);

                connection = new SqlConnection(LogConString);
                command = new SqlCommand();

                string sqlText = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead,dateGenerated) "
                + " output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead,@dateGenerated) ";
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();

                command.Parameters.AddWithValue("@module_name", notification.module_name);
                command.Parameters.AddWithValue("@subject", notification.subject);
                command.Parameters.AddWithValue("@body", notification.body);
                command.Parameters.AddWithValue("@priority", notification.priority);
                // notification.date goes in as a DateTime, while dateGenerated below is stored as
                // 17-digit text.
                command.Parameters.AddWithValue("@date", notification.date);
                command.Parameters.AddWithValue("@isNotificationPopUp", true);
                command.Parameters.AddWithValue("@isRead", false);
                command.Parameters.AddWithValue("@dateGenerated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                int resultOfPushToDB = (int)command.ExecuteScalar();
                connection.Close();

                string result = (resultOfPushToDB >= 1).ToString();

                if (isTrace == true)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushBOModuleNotification", "END", "Notification Added :  " + result + ", GeneratedID : " + resultOfPushToDB, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("pushBOModuleNotification", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }


        }
        /// <summary>
        /// Sets one column on this instance's row in TrsfExec_SrvDetails; with downSrvName given,
        /// the same batch also sets that service's srv_status to OFF. It returns True when any row
        /// changed, False when none did and error on an exception.
        /// </summary>
        private string updateService(String field, String value, string downSrvName = "")
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("updateService", "START", "Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName 
                    + (downSrvName.Equals("")?"": ", downSrvName  = " + downSrvName), DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();


                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("updateService", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                if (downSrvName.Equals(""))
                {
                    // field becomes the column name in the statement text, so it must be an
                    // existing column such as srv_status or srv_dateProcessed; only the value and
                    // the names travel as parameters.
                    string sqlText = "update TrsfExec_SrvDetails set " + field + " =@value where srv_name=@srvName";
                    command.CommandText = sqlText;
                    command.Parameters.Clear();

                    command.Parameters.AddWithValue("@value", value);
                    command.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // Two UPDATE statements sent as one batch; ExecuteNonQuery then reports the
                    // rows of both together, so True may mean only one of them changed a row.
                    string sqlText = "update TrsfExec_SrvDetails set " + field + " =@value where srv_name=@srvName"
                              + "\r\n                              update TrsfExec_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    command.CommandText = sqlText;
                    command.Parameters.Clear();

                    command.Parameters.AddWithValue("@value", value);
                    command.Parameters.AddWithValue("@OFF", "OFF");
                    command.Parameters.AddWithValue("@srvName", srvName);
                    command.Parameters.AddWithValue("@downSrvName", downSrvName);

                }
                int result = command.ExecuteNonQuery();
                connection.Close();

                string res = (result >= 1).ToString();

                if (isTrace == true)
                {
                    Log("updateService", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateService", "END", "Update Status : " + res, DateTime.Now);

                return res;

            }
            catch (Exception ex)
            {
                Log("updateService", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }


        }

        /// <summary>
        /// Reads every TrsfExec_SrvDetails row into a list; an empty table gives an empty list and
        /// an exception null.
        /// </summary>
        private List<WindowsServiceDescription> gettorreRioServicesDetails()
        {
            List<WindowsServiceDescription> services = null;
            WindowsServiceDescription service = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;

            try
            {
                Log("getsKash_TrsfExecServicesDetails", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                services = new List<WindowsServiceDescription>();

                string sqlText = "select * from TrsfExec_SrvDetails ";
                command.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("getsKash_TrsfExecServicesDetails", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }
                command.CommandText = sqlText;

                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        service = new WindowsServiceDescription();
                        service.id = dataReader["id"] == DBNull.Value ? 0 : int.Parse(dataReader["id"].ToString());
                        // Both stamps use the 17-digit yyyyMMddHHmmssfff form written by
                        // checkSrvMaintenanceAndProcess; NULL or empty gives DateTime.MinValue,
                        // which counts as stalled.
                        service.srv_dateCreated = dataReader["srv_dateCreated"] == DBNull.Value ? DateTime.MinValue : dataReader["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dataReader["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        service.srv_dateProcessed = dataReader["srv_dateProcessed"] == DBNull.Value ? DateTime.MinValue : dataReader["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dataReader["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        service.srv_name = dataReader["srv_name"] == DBNull.Value ? "" : dataReader["srv_name"].ToString();
                        service.srv_status = dataReader["srv_status"] == DBNull.Value ? "" : dataReader["srv_status"].ToString();
                        service.srv_TreatedBy = dataReader["srv_TreatedBy"] == DBNull.Value ? 0 : int.Parse(dataReader["srv_TreatedBy"].ToString());
                        // A NULL priority becomes 0, the value the takeover logic refuses.
                        service.priority = dataReader["priority"] == DBNull.Value ? 0 : int.Parse(dataReader["priority"].ToString());
                       
                        services.Add(service);

                    }
                }
                connection.Close();
                if (isTrace == true)
                {
                    Log("getsKash_TrsfExecServicesDetails", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getsKash_TrsfExecServicesDetails", "END", "Returned services : " + serializeToJSON(services), DateTime.Now);
                return services;
            }
            catch (Exception ex)
            {
                Log("getsKash_TrsfExecServicesDetails", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the SysAccounts rows whose status equals active under the database's collation;
        /// an exception gives null.
        /// </summary>
        public List<SysAccount> getSysAccounts()
        {
            List<SysAccount> accounts = null;
            SysAccount account = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;

            try
            {
                Log("getSysAccounts", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                accounts = new List<SysAccount>();

                string sqlText = "select * from SysAccounts where status = @status";
                command.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("getSysAccounts", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@status", "active");

                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        account = new SysAccount();
                        account.id = dataReader["ID"] == DBNull.Value ? 0 : int.Parse(dataReader["ID"].ToString());
                        account.Description = dataReader["Description"] == DBNull.Value ? "" : dataReader["Description"].ToString();
                        account.AccountNo = dataReader["AccountNo"] == DBNull.Value ? "" : dataReader["AccountNo"].ToString();
                        account.Balance = dataReader["Balance"] == DBNull.Value ? decimal.Zero : decimal.Parse(dataReader["Balance"].ToString());
                        account.Status = dataReader["Status"] == DBNull.Value ? "" : dataReader["Status"].ToString();
                        // DateChanged uses the 15-digit two-digit-year form.
                        account.DateChanged = dataReader["DateChanged"] == DBNull.Value ? DateTime.MinValue : dataReader["DateChanged"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dataReader["DateChanged"].ToString(), "yyMMddHHmmssfff", null);

                        accounts.Add(account);

                    }
                }
                connection.Close();

                if (isTrace == true)
                {
                    Log("getSysAccounts", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getSysAccounts", "END", "Returned list : " + serializeToJSON(accounts), DateTime.Now);
                return accounts;
            }
            catch (Exception ex)
            {
                Log("getSysAccounts", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }


        public string updateTransactionReconciliationStatus(string tranSimID, int reconciliationStatus)
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("updateTransactionReconciliationStatus", "START", "Parameters : tranSimID = " + tranSimID + ", reconciliationStatus = " + reconciliationStatus, DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();

                string sqlText = "";

                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("updateTransactionReconciliationStatus", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                if (tranSimID.Contains(","))
                {
                    // Each id gets its own parameter, so only placeholders, never the ids
                    // themselves, enter the SQL text.
                    string[] tranSimIDs = tranSimID.Split(',');
                    List<string> paramNames = new List<string>();
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    for (int c = 0; c < tranSimIDs.Length; c++)
                    {
                        paramNames.Add("@tranSimID" + c);
                        command.Parameters.AddWithValue("@tranSimID" + c, tranSimIDs[c].Trim());
                    }
                    sqlText = "Update transactions set isReconciled=@isReconciled where transimID in (" +
                        string.Join(",", paramNames) + ") ";
                    command.CommandText = sqlText;
                }

                else
                {
                    sqlText = "Update transactions set isReconciled=@isReconciled where transimID=@tranSimID ";
                    command.CommandText = sqlText;
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@isReconciled", reconciliationStatus);
                    command.Parameters.AddWithValue("@tranSimID", tranSimID);

                }
                int result = command.ExecuteNonQuery();
                connection.Close();

                // True when at least one row changed, even if some ids matched nothing.
                string res = (result >= 1).ToString();

                if (isTrace == true)
                {
                    Log("updateTransactionReconciliationStatus", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateTransactionReconciliationStatus", "END", "Rows Affected : " + result.ToString(), DateTime.Now);

                return res;
            }
            catch (Exception ex)
            {
                Log("updateTransactionReconciliationStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }


        #region ------- SMS Functions

        /// <summary>
        /// Sends one SMS through the SOAP service at SMSSender and returns true only when the
        /// reply's first #!#-separated field is 0. A number list containing a comma goes through
        /// broadcast and a single number through templateSMS; a message over 160 characters also
        /// carries the hex form from GetLongMessage. Any exception, including an empty or null
        /// reply, returns false.
        /// </summary>
        public bool SendDirectSMS(string strMobile, string Message)
        {
            // Process-wide, like the same setting in callWebService.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                if (isTrace == true)
                {
                    Log("SendSmS", "START", "Sending SMS : " + Message + " to MobileNo: " + strMobile, DateTime.Now);
                }

                // A new client per send, pointed at SMSSender and given the user name and
                // decrypted password in its authentication header.
                ElbaridService ws = new ElbaridService();

                ws.Url = SMSSender;


                AuthHeader authHeader = new AuthHeader();
                authHeader.username = SMSUsername;
                AESEncDecryption service = new AESEncDecryption();
                // The stored password is encrypted and is decrypted here on every send.
                authHeader.password = service.AesDecryptString(SMSPassword, "");
                ws.AuthHeaderValue = authHeader;

                String[] separatingStrings = { "#!#" };
                Sms lobjSMS = new Sms();

                // The limit is inclusive: 160 characters go as type 1, 161 as type 2 with the
                // extra field.
                if (Message.Length > 160)
                {
                    lobjSMS.unicodeMessage = GetLongMessage(Message);
                    lobjSMS.sms_type_id = "2";
                }
                else
                {
                    lobjSMS.sms_type_id = "1";
                }
                lobjSMS.phoneNumber = strMobile;
                // The plain text is sent in both cases, next to the hex field for long messages.
                lobjSMS.message = Message;
                lobjSMS.priority = "1";
                lobjSMS.notify = "1";
                lobjSMS.senderId = SMSSenderID;
                lobjSMS.vbApp = "SoapRequest";
                // 17-digit stamp of the send time.
                lobjSMS.vbIdTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                if (isTrace == true)
                {
                    Log("SendSmS", "lobjSMS", serializeToJSON(lobjSMS), DateTime.Now);

                }
                // Any comma marks a list of numbers.
                string result = strMobile.Contains(",") ? ws.broadcast(lobjSMS) : ws.templateSMS(lobjSMS);

                bool isSent;
                // A reply such as 0#!#anything counts as sent; a reply whose first field differs
                // from 0 does not.
                if (result.Split(separatingStrings, StringSplitOptions.RemoveEmptyEntries)[0] == "0")
                {
                    isSent = true;
                }
                else
                {
                    isSent = false;
                }
               
                if (isTrace == true)
                {
                    Log("SendSmS", "END", "SMS Sent to MobileNo: " + strMobile, DateTime.Now);

                }
                return isSent;
            }
            catch (Exception ex)
            {
                if (isTrace == true)
                {
                    Log("SendSmS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);

                }
                return false;
            }
        }


        /// <summary>
        /// Turns a message into concatenated hex segments of 153 characters each, up to six; every
        /// segment holds the header text, a 0, the total segment count and its own index before its
        /// characters. For 400 characters the count is ceiling(400/153) = 3 and the segments cover
        /// characters 1–153, 154–306 and 307–400, indexed 01, 02 and 03. Under 153 characters no
        /// segment is built and the result is empty, and any exception is logged and also gives an
        /// empty string.
        /// </summary>
        public string GetLongMessage(string strMessage)
        {
            int i;
            string sHex;
            string strUDL;
            long lCharCode;

            string strHeader;
            string strPart1;
            string strPart2;
            string strPart3;
            string strPart4;
            string strPart5;
            string strPart6;

            string sChar = "";
            strHeader = "050003C8";
            strUDL = null;

            strPart1 = "";
            strPart2 = "";
            strPart3 = "";
            strPart4 = "";
            strPart5 = "";
            strPart6 = "";

            sChar = "";

            //To check the length of the message and accordingly split in parts and send
            try
            {
                long lLooper;
                long lMessageLength;
                lMessageLength = Microsoft.VisualBasic.Strings.Len(strMessage);
                // Count of segments as text: 153 characters give 1, 154 give 2. It follows a
                // literal 0 in each segment, so it fills one digit only while the count stays
                // below 10.
                strUDL = Math.Ceiling((double)lMessageLength / 153).ToString();

                // Inclusive here but exclusive in the later blocks: exactly 153 characters build
                // only the first segment.
                if (strMessage.Length >= 153)
                {
                    for (i = 1; i <= 153; i++)
                    {
                        sChar = strMessage.Substring(i - 1, 1);
                        // Asc gives the character's code in the current code page: A becomes 65,
                        // written in hex as 41; a newline's 10 becomes A and is padded to 0A.
                        lCharCode = Microsoft.VisualBasic.Strings.Asc(sChar);
                        sHex = Microsoft.VisualBasic.Conversion.Hex(lCharCode);
                        if (sHex.Length < 2)
                        {
                            sHex = "0" + sHex;
                        }
                        strPart1 = strPart1 + sHex;
                    }
                    // Only the first segment carries the extra prefix in front of the header.
                    strPart1 = "000040" + strHeader + "0" + strUDL + "01" + strPart1;
                }

                //-----------------------------------
                if (strMessage.Length > 153)
                {
                    // Caps the second segment at character 306; shorter messages end where the
                    // text ends.
                    if (strMessage.Length >= 306)
                    {
                        lLooper = 306;
                    }
                    else
                    {
                        lLooper = strMessage.Length;
                    }

                    for (i = 154; i <= lLooper; i++)
                    {
                        sChar = strMessage.Substring(i - 1, 1);
                        lCharCode = Microsoft.VisualBasic.Strings.Asc(sChar);
                        sHex = Microsoft.VisualBasic.Conversion.Hex(lCharCode);
                        if (sHex.Length < 2)
                        {
                            sHex = "0" + sHex;
                        }
                        strPart2 = strPart2 + sHex;
                    }
                    // Later segments start directly with the header.
                    strPart2 = strHeader + "0" + strUDL + "02" + strPart2;
                }

                //---------------------------
                if (strMessage.Length > 306)
                {
                    if (strMessage.Length >= 459)
                    {
                        lLooper = 459;
                    }
                    else
                    {
                        lLooper = strMessage.Length;
                    }

                    for (i = 307; i <= lLooper; i++)
                    {
                        sChar = strMessage.Substring(i - 1, 1);
                        lCharCode = Microsoft.VisualBasic.Strings.Asc(sChar);
                        sHex = Microsoft.VisualBasic.Conversion.Hex(lCharCode);
                        if (sHex.Length < 2)
                        {
                            sHex = "0" + sHex;
                        }
                        strPart3 = strPart3 + sHex;
                    }
                    strPart3 = strHeader + "0" + strUDL + "03" + strPart3;
                }

                //----------------------------------
                if (strMessage.Length > 459)
                {
                    if (strMessage.Length >= 612)
                    {
                        lLooper = 612;
                    }
                    else
                    {
                        lLooper = strMessage.Length;
                    }

                    for (i = 460; i <= lLooper; i++)
                    {
                        sChar = strMessage.Substring(i - 1, 1);
                        lCharCode = Microsoft.VisualBasic.Strings.Asc(sChar);
                        sHex = Microsoft.VisualBasic.Conversion.Hex(lCharCode);
                        if (sHex.Length < 2)
                        {
                            sHex = "0" + sHex;
                        }
                        strPart4 = strPart4 + sHex;
                    }
                    strPart4 = strHeader + "0" + strUDL + "04" + strPart4;
                }

                //------------------------------------
                if (strMessage.Length > 612)
                {
                    if (strMessage.Length >= 765)
                    {
                        lLooper = 765;
                    }
                    else
                    {
                        lLooper = strMessage.Length;
                    }

                    for (i = 613; i <= lLooper; i++)
                    {
                        sChar = strMessage.Substring(i - 1, 1);
                        lCharCode = Microsoft.VisualBasic.Strings.Asc(sChar);
                        sHex = Microsoft.VisualBasic.Conversion.Hex(lCharCode);
                        if (sHex.Length < 2)
                        {
                            sHex = "0" + sHex;
                        }
                        strPart5 = strPart5 + sHex;
                    }
                    strPart5 = strHeader + "0" + strUDL + "05" + strPart5;
                }

                //--------------------------------------
                if (strMessage.Length > 765)
                {

                    // The sixth segment has no cap and takes everything from character 766 to the
                    // end, so it can be longer than 153 characters.
                    for (i = 766; i <= strMessage.Length; i++)
                    {
                        sChar = strMessage.Substring(i - 1, 1);
                        lCharCode = Microsoft.VisualBasic.Strings.Asc(sChar);
                        sHex = Microsoft.VisualBasic.Conversion.Hex(lCharCode);
                        if (sHex.Length < 2)
                        {
                            sHex = "0" + sHex;
                        }
                        strPart6 = strPart6 + sHex;
                    }
                    strPart6 = strHeader + "0" + strUDL + "06" + strPart6;
                }

                // Empty parts add nothing, so the result holds only the segments the message
                // length reached.
                string strFinal = strPart1 + strPart2 + strPart3 + strPart4 + strPart5 + strPart6;
                return strFinal.TrimEnd();
            }
            catch (Exception ex)
            {
                Log("GetLongMessage", "Error", "Exception Message : " + ex.Message, DateTime.Now);
                return "";
            }

        }

        #endregion


        #region transactions
        /// <summary>
        /// Reads the isProduction flag of this instance's row in TrsfExec_SrvDetails and returns it
        /// as True or False; no row or a NULL flag gives an empty string and an exception gives
        /// error.
        /// </summary>
        public string isServiceOnProduction()
        {
            string res = "";
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;

            try
            {
                Log("isServiceOnProduction", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();

                string sqlText = "select * from TrsfExec_SrvDetails where srv_name=@srvName ";
                command.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("isServiceOnProduction", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@srvName", srvName);

                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        // If several rows share the name, the last one read wins.
                        res = dataReader["isProduction"] == DBNull.Value ? "" : bool.Parse(dataReader["isProduction"].ToString()).ToString();
                    }
                }
                connection.Close();

                if (isTrace == true)
                {
                    Log("isServiceOnProduction", "DBConnection", "Closed", DateTime.Now);
                }

                Log("isServiceOnProduction", "END", "Returned isServiceOnProduction : " + res, DateTime.Now);
                return res;
            }
            catch (Exception ex)
            {
                Log("isServiceOnProduction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns every Utilities row with its key, value and isProduction flag; an exception
        /// gives null.
        /// </summary>
        public List<Utility> getAppUtilities()
        {
            List<Utility> utilities = null;
            Utility utility = null;
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dataReader = null;

            try
            {
                Log("getAppUtilities", "START", "No Parameters are available", DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();
                utilities = new List<Utility>();

                string sqlText = "select * from Utilities";
                command.Connection = connection;
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("getAppUtilities", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@status", "active");

                dataReader = command.ExecuteReader();

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        utility = new Utility();
                        utility.id = dataReader["id"] == DBNull.Value ? 0 : int.Parse(dataReader["id"].ToString());
                        utility.utilityKey = dataReader["utilityKey"] == DBNull.Value ? "" : dataReader["utilityKey"].ToString();
                        utility.utilityValue = dataReader["utilityValue"] == DBNull.Value ? "" : dataReader["utilityValue"].ToString();
                        // A NULL flag reads as false, so such a row counts as not production.
                        utility.isProduction = dataReader["isProduction"] == DBNull.Value ? false : bool.Parse(dataReader["isProduction"].ToString());
                      
                        utilities.Add(utility);

                    }
                }
                connection.Close();

                if (isTrace == true)
                {
                    Log("getAppUtilities", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getAppUtilities", "END", "Returned Utilities : " + serializeToJSON(utilities), DateTime.Now);
                return utilities;
            }
            catch (Exception ex)
            {
                Log("getAppUtilities", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a payment request from transaction, makes sure a token is available, posts the
        /// request with up to five attempts and, when the reply carries a PaymentId, stores it with
        /// pushPaymentToDB and submits it with submitPayment. The returned text tells how far it
        /// got: token missing, empty or unparsable reply, initiation only, initiation and
        /// submission, or the same with a warning when the stored reply could not be updated; any
        /// exception gives error.
        /// </summary>
        public string initiatePayment(Transaction transaction)
        {
            string result = "Payment Initiation Not Completed";
            try
            {
                Log("initiatePayment", "START", "Transaction : " + serializeToJSON(transaction), DateTime.Now);

                AESEncDecryption aesService = new AESEncDecryption();

                // A nested object of empty strings sent with every request.
                Russia russia = new Russia()
                {
                    BenBankCentralBankAccount = "",
                    BeneficiaryType = "",
                    BIKCode = "",
                    IIN = "",
                    KPP = "",
                    VOCode = ""
                };
                // The receiver's account is stored encrypted and becomes the beneficiary IBAN
                // after decryption; the bank name is converted to Latin capitals.
                BeneficiaryDetails benDetails = new BeneficiaryDetails()
                {
                    BeneficiaryAddress = "",
                    BeneficiaryBankAddress = "",
                    BeneficiaryBankBIC = transaction.BIC,
                    BeneficiaryName = transaction.ReceiverName,
                    BeneficiaryBankBranch = "",
                    BeneficiaryBankName = convertGreekToLatin(transaction.BankName),
                    BeneficiaryIBAN = aesService.AesDecryptString(transaction.ReceiverAccount.ToUpper().Trim(), "<ACCOUNT_AES_KEY>"),
                    Russia = russia

                };

                // At most ten characters of the converted sender name: ABCDEFGHIJKL becomes
                // ABCDEFGHIJ, while a shorter name stays whole.
                string senderLatinName = convertGreekToLatin(transaction.SenderName);
                string senderShortName = senderLatinName.Length > 10 ? senderLatinName.Substring(0, 10) : senderLatinName;

                // ChargingOption is empty when the converted bank name contains the literal tested
                // on that line and OUR otherwise. DetailsofPayment uses the converted reason only
                // when it is non-empty and under 19 characters: reason Rent gives RENT- followed
                // by the short name, while a missing reason or one of 19 or more characters gives
                // the fixed text written there before the short name. TranSimID serves as both
                // EndToEndId and InstrId, the paying IBAN is the decrypted account number from
                // setAccounts, and ValueDate is today as yyyy-MM-dd.
                PaymentRequest payRequest = new PaymentRequest()
                {
                    BeneficiaryDetails = benDetails,
                    ChargingOption = benDetails.BeneficiaryBankName.ToUpper().Contains("ASTRO")?"": "OUR",
                    ContactPhoneNumber = ContactPhoneNumber,
                    DetailsofPayment =  !(!string.IsNullOrEmpty(transaction.ReasonForTransfer) && transaction.ReasonForTransfer.Length<19) ?"From ixriRio Wallet-"+senderShortName :  convertGreekToLatin(transaction.ReasonForTransfer) + "-" + senderShortName,
                    EndToEndId = transaction.TranSimID.ToString(),
                    InstrId = transaction.TranSimID.ToString(),
                    InstructedAmount = transaction.Amount,
                    InstructedCCY = transaction.Currency,
                    IntermediaryBankBIC = "",
                    PaymentIBAN = aesService.AesDecryptString(IXRIRIOAccountNo, ""),
                    ValueDate = DateTime.Now.ToString("yyyy-MM-dd")
                };

                // With no cached token, getExistingToken looks in the database and, failing that,
                // fetches a new one; a cached but expired token is renewed directly. The outcome
                // is checked through APIToken below.
                if (APIToken == null)
                {
                    getExistingToken();
                }
                else
                {
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) < DateTime.Now)
                    {
                        createAPIToken();
                    }
                }
                if (APIToken != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    // token_type and access_token joined by a space, such as Bearer followed by
                    // the token.
                    headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);
                    // The client id of the active environment goes in a second header alongside
                    // the token.
                    headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);

                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "POST",
                        requireAuthorization = true,
                        URL = isProduction ? PRODUCTION_POSTInitiatePayment : POSTInitiatePayment,
                        headers = headers,
                        body = serializeToJSON(payRequest)
                    };
                    PaymentResponse payResponse = null;

                    // isFinished holds whether to call again, so it starts true to make the first
                    // call.
                    bool isFinished = true;
                    int nbrOfLoops = 0;

                    //here we keep apicalling in case of error "2900"=> app not ready meaning the account has many authorization request on the flow
                    while (isFinished) {
                        callWebService(ref api);
                        nbrOfLoops++;
                        // Another call follows only while the reply contains that error code or
                        // the text Unknown Error and fewer than five calls were made: three such
                        // replies then a good one make four calls, and five such replies stop the
                        // loop with the last one kept. The attempts follow each other without any
                        // pause.
                        isFinished = (api.response.Contains("\"ErrorCode\":\"2900\"") 
                            || api.response.Contains("Unknown Error") ) && nbrOfLoops < 5;

                    }
                    if (isTrace == true)
                    {
                        Log("initiatePayment", "Api Call", "Nbr Of Trials : " + nbrOfLoops +"- final Response = "+api.response, DateTime.Now);
                    }
                    try
                    {
                        // Error text or any other non-JSON reply throws and gives the unparsable
                        // result; JSON without a PaymentId gives the empty-response result.
                        payResponse = deserializeJSON<PaymentResponse>(api.response);
                        if (payResponse == null || string.IsNullOrEmpty(payResponse.PaymentId))
                        {
                            result = "Payment Initiation Empty response";
                            if (isTrace == true)
                        {
                            Log("initiatePayment", "Api Call", "Empty Response", DateTime.Now);
                        }
                         }
                        else
                        {
                            result = "Payment Initiation Completed Only";
                            // TranSimID links the stored payment to its transaction; the insert's
                            // result is only logged, so submission goes ahead even if storing
                            // failed.
                            string resPush2DB = pushPaymentToDB(payResponse, transaction.TranSimID.ToString());

                            if (isTrace == true)
                            {
                                Log("initiatePayment", "PushPayment", "Status : " + resPush2DB, DateTime.Now);
                            }

                            // Always submits with the fixed OTP written on this line.
                            string resSubmit = submitPayment(payResponse.PaymentId, "1234");

                            // Any other submission result keeps the initiation-only text set
                            // above.
                            if (resSubmit.Equals("success"))
                            {
                                result = "Payment Initiation And Submission Completed";                                    
                            }
                            else if (resSubmit.Equals("warning"))
                            {
                                result = "Payment Initiation And Submission Completed With WARNING";
                            }
                        }
                    }
                    catch(Exception  )
                    {
                        result = "Error in Payment Initiation - Response Not Parsable";
                    }
                }
                else
                {
                    // Neither getExistingToken nor createAPIToken left a token.
                    result = "Token is null";
                }


                

                Log("initiatePayment", "END", "Returned : " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("initiatePayment", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);

                return "error";
            }
        }

        /// <summary>
        /// Upper-cases text and, when it holds any character outside the Latin letters, digits,
        /// space and the punctuation / ? : ( ) . , ' + and -, rewrites Greek letters as Latin ones
        /// through three ordered blocks of replacements. A null text throws NullReferenceException
        /// at ToUpper, which initiatePayment turns into error.
        /// </summary>
        private string convertGreekToLatin(string text)
        {
            Log("convertGreekToLatin", "Start", "strWord: " + text, DateTime.Now);

            string ExpApiText = text.ToUpper();

            // Tested on the original text, so lower-case Latin input also passes and comes back
            // only upper-cased.
            Regex regex = new Regex("^[a-zA-Z0-9/?:().,'+ \\-]*$");
            Match match = regex.Match(text);
            if (!match.Success)
            {
                // Pairs and triples come before single letters, because once a letter is mapped
                // alone its combination can no longer be found: ΟΥ must become U before Ο and Υ
                // become O and I.
                ExpApiText = ExpApiText.Replace("ΑΙ", "E");
                ExpApiText = ExpApiText.Replace("ΕΙ", "I");
                ExpApiText = ExpApiText.Replace("ΟΙ", "I");
                ExpApiText = ExpApiText.Replace("ΥΙ", "I");
                ExpApiText = ExpApiText.Replace("ΟΥ", "U");
                // ΑΥ, ΕΥ and ΗΥ before these consonants become AF, EF and IF, leaving the
                // consonant in Greek for the single-letter rules below; every other ΑΥ, ΕΥ and ΗΥ
                // becomes AV, EV and IV a few lines down.
                ExpApiText = ExpApiText.Replace("ΑΥΘ", "AFΘ");
                ExpApiText = ExpApiText.Replace("ΕΥΘ", "EFΘ");
                ExpApiText = ExpApiText.Replace("ΗΥΘ", "IFΘ");
                ExpApiText = ExpApiText.Replace("ΑΥΚ", "AFΚ");
                ExpApiText = ExpApiText.Replace("ΕΥΚ", "EFΚ");
                ExpApiText = ExpApiText.Replace("ΗΥΚ", "IFΚ");
                ExpApiText = ExpApiText.Replace("ΑΥΞ", "AFΞ");
                ExpApiText = ExpApiText.Replace("ΕΥΞ", "EFΞ");
                ExpApiText = ExpApiText.Replace("ΗΥΞ", "IFΞ");
                ExpApiText = ExpApiText.Replace("ΑΥΠ", "AFΠ");
                ExpApiText = ExpApiText.Replace("ΕΥΠ", "EFΠ");
                ExpApiText = ExpApiText.Replace("ΗΥΞ", "IFΠ");
                ExpApiText = ExpApiText.Replace("ΑΥΠ", "AFΠ");
                ExpApiText = ExpApiText.Replace("ΕΥΠ", "EFΠ");
                ExpApiText = ExpApiText.Replace("ΗΥΠ", "IFΠ");
                ExpApiText = ExpApiText.Replace("ΑΥΣ", "AFΣ");
                ExpApiText = ExpApiText.Replace("ΕΥΣ", "EFΣ");
                ExpApiText = ExpApiText.Replace("ΗΥΣ", "IFΣ");
                ExpApiText = ExpApiText.Replace("ΑΥΦ", "AFΦ");
                ExpApiText = ExpApiText.Replace("ΕΥΦ", "EFΦ");
                ExpApiText = ExpApiText.Replace("ΗΥΦ", "IFΦ");
                ExpApiText = ExpApiText.Replace("ΑΥΧ", "AFΧ");
                ExpApiText = ExpApiText.Replace("ΕΥΧ", "EFΧ");
                ExpApiText = ExpApiText.Replace("ΗΥΧ", "IFΧ");
                ExpApiText = ExpApiText.Replace("ΑΥΨ", "AFΨ");
                ExpApiText = ExpApiText.Replace("ΕΥΨ", "EFΨ");
                ExpApiText = ExpApiText.Replace("ΗΥΨ", "IFΨ");
                ExpApiText = ExpApiText.Replace("ΑΥ", "AV");
                ExpApiText = ExpApiText.Replace("ΕΥ", "EV");
                ExpApiText = ExpApiText.Replace("ΗΥ", "IV");
                ExpApiText = ExpApiText.Replace("ΓΓ", "NG");
                ExpApiText = ExpApiText.Replace("ΓΚ", "NG");
                ExpApiText = ExpApiText.Replace("ΓΧ", "NH");
                ExpApiText = ExpApiText.Replace("ΜΠ", "B");
                ExpApiText = ExpApiText.Replace("ΝΤ", "D");
                ExpApiText = ExpApiText.Replace("ΣΛ", "ZL");
                ExpApiText = ExpApiText.Replace("ΤΖ", "TJ");
                ExpApiText = ExpApiText.Replace("ΤΘ", "TTH");
                // Single letters come last within the block; lower-case Greek never reaches here,
                // since the whole text was upper-cased first.
                ExpApiText = ExpApiText.Replace("Α", "A");
                ExpApiText = ExpApiText.Replace("Β", "V");
                ExpApiText = ExpApiText.Replace("Γ", "G");
                ExpApiText = ExpApiText.Replace("Δ", "D");
                ExpApiText = ExpApiText.Replace("Ε", "E");
                ExpApiText = ExpApiText.Replace("Ζ", "Z");
                ExpApiText = ExpApiText.Replace("Η", "I");
                ExpApiText = ExpApiText.Replace("Θ", "TH");
                ExpApiText = ExpApiText.Replace("Ι", "I");
                ExpApiText = ExpApiText.Replace("Κ", "K");
                ExpApiText = ExpApiText.Replace("Λ", "L");
                ExpApiText = ExpApiText.Replace("Μ", "M");
                ExpApiText = ExpApiText.Replace("Ν", "N");
                ExpApiText = ExpApiText.Replace("Ξ", "X");
                ExpApiText = ExpApiText.Replace("Ο", "O");
                ExpApiText = ExpApiText.Replace("Π", "P");
                ExpApiText = ExpApiText.Replace("Ρ", "R");
                ExpApiText = ExpApiText.Replace("Σ", "S");
                ExpApiText = ExpApiText.Replace("Τ", "T");
                ExpApiText = ExpApiText.Replace("Υ", "I");
                ExpApiText = ExpApiText.Replace("Φ", "F");
                ExpApiText = ExpApiText.Replace("Χ", "CH");
                ExpApiText = ExpApiText.Replace("Ψ", "PS");
                ExpApiText = ExpApiText.Replace("Ω", "O");
                // Accented capitals become plain Greek capitals here, after the single-letter
                // rules have run, so they are still Greek at the end of this block.
                ExpApiText = ExpApiText.Replace("Ά", "Α");
                ExpApiText = ExpApiText.Replace("Έ", "Ε");
                ExpApiText = ExpApiText.Replace("Ή", "Η");
                ExpApiText = ExpApiText.Replace("Ί", "Ι");
                ExpApiText = ExpApiText.Replace("Ό", "Ο");
                ExpApiText = ExpApiText.Replace("Ώ", "Ω");
                // Maps the Latin capitals back to Greek, so the whole text, Latin letters from the
                // input included, is Greek again before the third block repeats the first. A
                // letter such as Ά therefore ends up as A: it becomes Α at the accent step, stays
                // Greek through this block and turns into A in the third block.
                ExpApiText = ExpApiText.Replace("A", "Α");
                ExpApiText = ExpApiText.Replace("B", "Β");
                ExpApiText = ExpApiText.Replace("G", "Γ");
                ExpApiText = ExpApiText.Replace("D", "Δ");
                ExpApiText = ExpApiText.Replace("E", "Ε");
                ExpApiText = ExpApiText.Replace("Z", "Ζ");
                ExpApiText = ExpApiText.Replace("TH", "Θ");
                ExpApiText = ExpApiText.Replace("I", "Ι");
                ExpApiText = ExpApiText.Replace("K", "Κ");
                ExpApiText = ExpApiText.Replace("L", "Λ");
                ExpApiText = ExpApiText.Replace("M", "Μ");
                ExpApiText = ExpApiText.Replace("N", "Ν");
                ExpApiText = ExpApiText.Replace("X", "Χ");
                ExpApiText = ExpApiText.Replace("O", "Ο");
                ExpApiText = ExpApiText.Replace("P", "Π");
                ExpApiText = ExpApiText.Replace("R", "Ρ");
                ExpApiText = ExpApiText.Replace("S", "Σ");
                ExpApiText = ExpApiText.Replace("T", "Τ");
                ExpApiText = ExpApiText.Replace("I", "Υ");
                ExpApiText = ExpApiText.Replace("F", "Φ");
                ExpApiText = ExpApiText.Replace("CH", "Χ");
                ExpApiText = ExpApiText.Replace("PS", "Ψ");
                ExpApiText = ExpApiText.Replace("O", "Ω");
                // Repeats the first block on the now Greek text. A Latin B from the input travels
                // B to Β to V, and a Greek Χ travels CH to Χ to X, since this block maps Χ to X
                // before its later Χ to CH rule.
                ExpApiText = ExpApiText.Replace("ΑΙ", "E");
                ExpApiText = ExpApiText.Replace("ΕΙ", "I");
                ExpApiText = ExpApiText.Replace("ΟΙ", "I");
                ExpApiText = ExpApiText.Replace("ΥΙ", "I");
                ExpApiText = ExpApiText.Replace("ΟΥ", "U");
                ExpApiText = ExpApiText.Replace("ΑΥΘ", "AFΘ");
                ExpApiText = ExpApiText.Replace("ΕΥΘ", "EFΘ");
                ExpApiText = ExpApiText.Replace("ΗΥΘ", "IFΘ");
                ExpApiText = ExpApiText.Replace("ΑΥΚ", "AFΚ");
                ExpApiText = ExpApiText.Replace("ΕΥΚ", "EFΚ");
                ExpApiText = ExpApiText.Replace("ΗΥΚ", "IFΚ");
                ExpApiText = ExpApiText.Replace("ΑΥΞ", "AFΞ");
                ExpApiText = ExpApiText.Replace("ΕΥΞ", "EFΞ");
                ExpApiText = ExpApiText.Replace("ΗΥΞ", "IFΞ");
                ExpApiText = ExpApiText.Replace("ΑΥΠ", "AFΠ");
                ExpApiText = ExpApiText.Replace("ΕΥΠ", "EFΠ");
                ExpApiText = ExpApiText.Replace("ΗΥΞ", "IFΠ");
                ExpApiText = ExpApiText.Replace("ΑΥΠ", "AFΠ");
                ExpApiText = ExpApiText.Replace("ΕΥΠ", "EFΠ");
                ExpApiText = ExpApiText.Replace("ΗΥΠ", "IFΠ");
                ExpApiText = ExpApiText.Replace("ΑΥΣ", "AFΣ");
                ExpApiText = ExpApiText.Replace("ΕΥΣ", "EFΣ");
                ExpApiText = ExpApiText.Replace("ΗΥΣ", "IFΣ");
                ExpApiText = ExpApiText.Replace("ΑΥΦ", "AFΦ");
                ExpApiText = ExpApiText.Replace("ΕΥΦ", "EFΦ");
                ExpApiText = ExpApiText.Replace("ΗΥΦ", "IFΦ");
                ExpApiText = ExpApiText.Replace("ΑΥΧ", "AFΧ");
                ExpApiText = ExpApiText.Replace("ΕΥΧ", "EFΧ");
                ExpApiText = ExpApiText.Replace("ΗΥΧ", "IFΧ");
                ExpApiText = ExpApiText.Replace("ΑΥΨ", "AFΨ");
                ExpApiText = ExpApiText.Replace("ΕΥΨ", "EFΨ");
                ExpApiText = ExpApiText.Replace("ΗΥΨ", "IFΨ");
                ExpApiText = ExpApiText.Replace("ΑΥ", "AV");
                ExpApiText = ExpApiText.Replace("ΕΥ", "EV");
                ExpApiText = ExpApiText.Replace("ΗΥ", "IV");
                ExpApiText = ExpApiText.Replace("ΓΓ", "NG");
                ExpApiText = ExpApiText.Replace("ΓΚ", "NG");
                ExpApiText = ExpApiText.Replace("ΓΧ", "NH");
                ExpApiText = ExpApiText.Replace("ΜΠ", "B");
                ExpApiText = ExpApiText.Replace("ΝΤ", "D");
                ExpApiText = ExpApiText.Replace("ΣΛ", "ZL");
                ExpApiText = ExpApiText.Replace("ΤΖ", "TJ");
                ExpApiText = ExpApiText.Replace("ΤΘ", "TTH");
                ExpApiText = ExpApiText.Replace("Α", "A");
                ExpApiText = ExpApiText.Replace("Β", "V");
                ExpApiText = ExpApiText.Replace("Γ", "G");
                ExpApiText = ExpApiText.Replace("Δ", "D");
                ExpApiText = ExpApiText.Replace("Ε", "E");
                ExpApiText = ExpApiText.Replace("Ζ", "Z");
                ExpApiText = ExpApiText.Replace("Η", "I");
                ExpApiText = ExpApiText.Replace("Θ", "TH");
                ExpApiText = ExpApiText.Replace("Ι", "I");
                ExpApiText = ExpApiText.Replace("Κ", "K");
                ExpApiText = ExpApiText.Replace("Λ", "L");
                ExpApiText = ExpApiText.Replace("Μ", "M");
                ExpApiText = ExpApiText.Replace("Ν", "N");
                ExpApiText = ExpApiText.Replace("Χ", "X");
                ExpApiText = ExpApiText.Replace("Ο", "O");
                ExpApiText = ExpApiText.Replace("Π", "P");
                ExpApiText = ExpApiText.Replace("Ρ", "R");
                ExpApiText = ExpApiText.Replace("Σ", "S");
                ExpApiText = ExpApiText.Replace("Τ", "T");
                ExpApiText = ExpApiText.Replace("Υ", "I");
                ExpApiText = ExpApiText.Replace("Φ", "F");
                ExpApiText = ExpApiText.Replace("Χ", "CH");
                ExpApiText = ExpApiText.Replace("Ψ", "PS");
                ExpApiText = ExpApiText.Replace("Ω", "O");
            }
            Log("convertGreekToLatin", "End", "Returned: " + ExpApiText, DateTime.Now);


            return ExpApiText;
        }

        /// <summary>
        /// Inserts the initiation reply into External_Payments, tagged ExternalTransfer and linked
        /// to a transaction by MapToTrans, with nested parts stored as JSON text. It returns True
        /// when an id comes back and error on any exception, a null payment included.
        /// </summary>
        public string pushPaymentToDB(PaymentResponse payment, string MapToTrans)
        {

            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("pushPaymentToDB", "START", "MapToTrans : "+MapToTrans+", payment : " + serializeToJSON(payment), DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();

                string sqlText = "insert into External_Payments (PaymentType, MapToTrans, PaymentId, PaymentStatus, PaymentIBAN, ContactPhoneNumber, TotalAmount, TotalAmountCCY, ExchangeRate, ExpiryDate, ResponseMessage, BeneficiaryDetails, TransactionDetails, Charges,Auth, TransactionHistoryList,DateCreated, DateModified) "
+ " output inserted.id values (@PaymentType, @MapToTrans, @PaymentId, @PaymentStatus, @PaymentIBAN, @ContactPhoneNumber, @TotalAmount, @TotalAmountCCY, @ExchangeRate, @ExpiryDate, @ResponseMessage, @BeneficiaryDetails, @TransactionDetails, @Charges, @Auth, @TransactionHistoryList,@DateCreated, @DateModified) ";
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("pushPaymentToDB", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();


                command.Parameters.AddWithValue("@PaymentType", "ExternalTransfer");

                // Null values go in as DBNull.Value because AddWithValue with null sends no
                // parameter at all and the INSERT would fail.
                if (MapToTrans == null)
                {
                    command.Parameters.AddWithValue("@MapToTrans", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@MapToTrans", MapToTrans);
                }

                if (payment.PaymentId == null)
                {
                    command.Parameters.AddWithValue("@PaymentId", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@PaymentId", payment.PaymentId);
                }
                if (payment.PaymentStatus == null)
                {
                    command.Parameters.AddWithValue("@PaymentStatus", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@PaymentStatus", payment.PaymentStatus);
                }
                if (payment.PaymentIBAN == null)
                {
                    command.Parameters.AddWithValue("@PaymentIBAN", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@PaymentIBAN", payment.PaymentIBAN);
                }
                if (payment.ContactPhoneNumber == null)
                {
                    command.Parameters.AddWithValue("@ContactPhoneNumber", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ContactPhoneNumber", payment.ContactPhoneNumber);
                }
                if (payment.TotalAmountCCY == null)
                {
                    command.Parameters.AddWithValue("@TotalAmountCCY", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@TotalAmountCCY", payment.TotalAmountCCY);
                }
                if (payment.ExpiryDate == null)
                {
                    command.Parameters.AddWithValue("@ExpiryDate", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ExpiryDate", payment.ExpiryDate);
                }
                if (payment.ResponseMessage == null)
                {
                    command.Parameters.AddWithValue("@ResponseMessage", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ResponseMessage", payment.ResponseMessage);
                }
                if (payment.ExchangeRate == null)
                {
                    command.Parameters.AddWithValue("@ExchangeRate", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ExchangeRate", payment.ExchangeRate);
                }
                // TotalAmount is always added as it is, without a null check.
                command.Parameters.AddWithValue("@TotalAmount", payment.TotalAmount);

                if (payment.BeneficiaryDetails == null)
                {
                    command.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value);
                }
                else
                {
                    // Nested objects are serialized with the shared serializer and stored as text.
                    command.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(payment.BeneficiaryDetails));
                }

                if (payment.TransactionDetails == null)
                {
                    command.Parameters.AddWithValue("@TransactionDetails", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(payment.TransactionDetails));
                }

                if (payment.Charges == null)
                {
                    command.Parameters.AddWithValue("@Charges", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@Charges", serializeToJSON(payment.Charges));
                }
                if (payment.TransactionHistoryList == null)
                {
                    command.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(payment.TransactionHistoryList));
                }
                if (payment.Authorization == null)
                {
                    command.Parameters.AddWithValue("@Auth", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@Auth", serializeToJSON(payment.Authorization));
                }

                // Creation and modification stamps start equal, in the 17-digit form.
                command.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                command.Parameters.AddWithValue("@DateModified", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                int resultOfPushToDB = (int)command.ExecuteScalar();
                connection.Close();

                string result = (resultOfPushToDB >= 1).ToString();

                if (isTrace == true)
                {
                    Log("pushPaymentToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushPaymentToDB", "END", "Payment Added :  " + result + ", GeneratedID : " + resultOfPushToDB, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("pushPaymentToDB", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Posts the OTP for an initiated payment to the submission endpoint, retrying like
        /// initiatePayment, and on a reply with a PaymentId writes it over the stored payment with
        /// updatePaymentResponse. It returns success, warning when that update did not report
        /// exactly one row, descriptive text for a missing token or an empty or unparsable reply,
        /// and error on an exception.
        /// </summary>
        public string submitPayment(string PaymentId, string OTP)
        {
            string result = "Payment Submission Not Completed";
            try
            {
                Log("submitPayment", "START", "PaymentId : "+PaymentId+", OTP : "+OTP, DateTime.Now);

                // Same token handling as in initiatePayment; when called from there the token was
                // normally just checked.
                if (APIToken == null)
                {
                    getExistingToken();
                }
                else
                {
                    if (DateTime.ParseExact(APIToken.expires_in, "yyyyMMddHHmmssfff", null) < DateTime.Now)
                    {
                        createAPIToken();
                    }
                }
                if (APIToken != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("X-IBM-Client-Id", isProduction ? PRODUCTION_client_id : client_id);
                    headers.Add("Authorization", APIToken.token_type + " " + APIToken.access_token);

                    // The body is built by concatenation: OTP 1234 gives {"OTP":"1234"}.
                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "POST",
                        requireAuthorization = true,
                        URL = isProduction ? PRODUCTION_POSTSubmitPayment : POSTSubmitPayment,
                        headers = headers,
                        body = "{\"OTP\":\"" + OTP + "\"}"
                    };
                    // The path's PaymentID word is replaced with the real id, matching case
                    // exactly.
                    api.URL = api.URL.Replace("PaymentID", PaymentId);


                    PaymentResponse payResponse =null;
                    bool isFinished = true;
                    int nbrOfLoops = 0;

                    //here we keep apicalling in case of error "2900"=> app not ready meaning the account has many authorization request on the flow
                    while (isFinished)
                    {
                        callWebService(ref api);
                        nbrOfLoops++;
                        // Same retry rule as in initiatePayment: at most five calls in a row with
                        // no pause.
                        isFinished = (api.response.Contains("\"ErrorCode\":\"2900\"") 
                            || api.response.Contains("Unknown Error")) && nbrOfLoops < 5;

                    }
                    if (isTrace == true)
                    {
                        Log("submitPayment", "Api Call", "Nbr Of Trials : " + nbrOfLoops + "- final Response = " + api.response, DateTime.Now);
                    }
                    try
                    {
                        payResponse = deserializeJSON<PaymentResponse>(api.response);
                        if (payResponse == null || string.IsNullOrEmpty(payResponse.PaymentId))
                        {
                            result = "Payment Submission Empty response";
                            if (isTrace == true)
                            {
                                Log("submitPayment", "Api Call", "Empty Response", DateTime.Now);
                            }
                        }
                        else
                        {
                            result = "success";
                            string updateRes = updatePaymentResponse(payResponse);
                            // updatePaymentResponse returns True for exactly one row, False
                            // otherwise, or error, so anything but True makes the result a
                            // warning.
                            if (!updateRes.ToLower().Equals("true"))
                            {
                                result = "warning";
                            }
                        }
                    }
                    catch (Exception )
                    {
                        result = "Error in Payment Submission - Response Not Parsable";
                    }
                }
                else
                {
                    result = "Token is null";
                }

                Log("submitPayment", "END", "Returned : " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("submitPayment", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                return "error";
            }
        }

        /// <summary>
        /// Sets the status of the payment with the given PaymentId and stamps DateModified on the
        /// database server's clock in the same 17-digit form; returns True only when exactly one
        /// row changed.
        /// </summary>
        public string updatePaymentStatus(String paymentId, string paymentStatus)
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("updatePaymentStatus", "START", "Parameters : paymentId= " + paymentId + ", paymentStatus = "+ paymentStatus, DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();

                string sqlText = "update  External_Payments set PaymentStatus=@PaymentStatus,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("updatePaymentStatus", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();

                command.Parameters.AddWithValue("@PaymentStatus", paymentStatus);
                command.Parameters.AddWithValue("@PaymentId", paymentId);
                int resultOfPushToDB = command.ExecuteNonQuery();
                connection.Close();

                string result = (resultOfPushToDB == 1).ToString();

                if (isTrace == true)
                {
                    Log("updatePaymentStatus", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updatePaymentStatus", "END", "Payment ID : " + paymentId + ", updated? : " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("updatePaymentStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the stored payment's status, message and nested JSON parts with a newer
        /// reply, matched by PaymentId, and stamps DateModified on the server's clock. It returns
        /// True only for exactly one matched row; a reply with no PaymentStatus fails the UPDATE,
        /// since AddWithValue with null sends no parameter, and gives error.
        /// </summary>
        public string updatePaymentResponse(PaymentResponse paymentResponse)
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("updatePaymentResponse", "START", "Parameters : " + serializeToJSON(paymentResponse), DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();

                string sqlText = "update  External_Payments set PaymentStatus=@PaymentStatus, ResponseMessage=@ResponseMessage,BeneficiaryDetails = @BeneficiaryDetails, TransactionDetails=@TransactionDetails, Charges=@Charges, Auth=@Auth, TransactionHistoryList=@TransactionHistoryList,DateModified=format(getDate(),'yyyyMMddHHmmssfff') where PaymentId=@PaymentId";
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("updatePaymentResponse", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();

                command.Parameters.AddWithValue("@PaymentStatus", paymentResponse.PaymentStatus);
                command.Parameters.AddWithValue("@PaymentId", paymentResponse.PaymentId);

                if (paymentResponse.ResponseMessage == null)
                {
                    command.Parameters.AddWithValue("@ResponseMessage", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@ResponseMessage", paymentResponse.ResponseMessage);
                }

           
                if (paymentResponse.BeneficiaryDetails == null)
                {
                    command.Parameters.AddWithValue("@BeneficiaryDetails", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@BeneficiaryDetails", serializeToJSON(paymentResponse.BeneficiaryDetails));
                }

                if (paymentResponse.TransactionDetails == null)
                {
                    command.Parameters.AddWithValue("@TransactionDetails", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@TransactionDetails", serializeToJSON(paymentResponse.TransactionDetails));
                }

                if (paymentResponse.Charges == null)
                {
                    command.Parameters.AddWithValue("@Charges", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@Charges", serializeToJSON(paymentResponse.Charges));
                }
                if (paymentResponse.TransactionHistoryList == null)
                {
                    command.Parameters.AddWithValue("@TransactionHistoryList", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@TransactionHistoryList", serializeToJSON(paymentResponse.TransactionHistoryList));
                }
                if (paymentResponse.Authorization == null)
                {
                    command.Parameters.AddWithValue("@Auth", DBNull.Value);
                }
                else
                {
                    command.Parameters.AddWithValue("@Auth", serializeToJSON(paymentResponse.Authorization));
                }

                int resultOfPushToDB = command.ExecuteNonQuery();
                connection.Close();

                string result = (resultOfPushToDB == 1).ToString();

                if (isTrace == true)
                {
                    Log("updatePaymentResponse", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updatePaymentResponse", "END", "Payment ID : " + paymentResponse.PaymentId + ", updated? : " + result, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("updatePaymentResponse", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Marks the External_Transfer row whose TUN equals the given id as sent; returns True only
        /// when exactly one row changed.
        /// </summary>
        public string updateExternalTransferStatus(string transimID)
        {
            SqlCommand command = null;
            SqlConnection connection = null;

            try
            {
                Log("updateExternalTransferStatus", "START", "Parameters : transimID= " + transimID, DateTime.Now);

                connection = new SqlConnection(conString);
                command = new SqlCommand();

                string sqlText = "update  External_Transfer set isSent=@isSent where TUN=@TUN";
                command.Connection = connection;

                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
                if (isTrace == true)
                {
                    Log("updateExternalTransferStatus", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }

                command.CommandText = sqlText;

                command.Parameters.Clear();

                // isSent is only ever set to true here.
                command.Parameters.AddWithValue("@isSent", true);
                command.Parameters.AddWithValue("@TUN", transimID);
                int resultOfPushToDB = command.ExecuteNonQuery();
                connection.Close();

                string result = (resultOfPushToDB == 1).ToString();

                if (isTrace == true)
                {
                    Log("updateExternalTransferStatus", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateExternalTransferStatus", "END", "transimID  : " + transimID + ", rows affected : " + resultOfPushToDB, DateTime.Now);
                return result;
            }
            catch (Exception ex)
            {
                Log("updateExternalTransferStatus", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Sends one e-mail through the SMTP server named in MAIL_Parameters, with SSL on and the
        /// sender address as user name, attaching files from a comma-separated path list named by a
        /// matching comma-separated name list. It returns false when no parameter row exists or on
        /// any exception.
        /// </summary>
        public bool SendNewMailReport(string to, string subject, string body, string AttachementPath = "", string AttName = "")
        {
            // The full body and attachment list are written to the log.
            Log("SendNewMailReport", "START", "to = " + to + ", subject = " + subject + ", Body = " + body + ", AttachementPath = " + AttachementPath + ",AttachementName = " + AttName, DateTime.Now);

            // Created outside the try, so a malformed connection string throws to the caller.
            SqlConnection connection = new SqlConnection(conString);
            bool Res = false;

            try
            {
                string MAIL_FROM = "";
                string SMTP_IP = "";
                int SMTP_PORT = 0;
                string SMTP_PASSWORD = "";


                // TOP 1 without ORDER BY takes any one row, so the table is expected to hold a
                // single row.
                string Query = "select top 1 SMTP_IP, SMTP_Port, MAIL_FROM from MAIL_Parameters";
                SqlCommand command = new SqlCommand(Query, connection);
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
                if (isTrace == true)
                {
                    Log("SendNewMailReport", "DBConnection", "Opened", DateTime.Now);
                    connection.Open();
                }
                else
                {
                    connection.Open();
                }


                SqlDataReader dataReader = command.ExecuteReader();
                if (dataReader.HasRows && dataReader.Read())
                {
                    SMTP_IP = dataReader["SMTP_IP"].ToString();
                    MAIL_FROM = dataReader["MAIL_FROM"].ToString();
                    SMTP_PORT = int.Parse(dataReader["SMTP_Port"].ToString());
                    SMTP_PASSWORD = "<SMTP_PASSWORD>";

                    // Closed before sending, so no database connection stays open during the SMTP
                    // exchange; closing also ends the reader.
                    connection.Close();



                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // The to text may hold several addresses separated by commas.
                    System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage(MAIL_FROM, to, subject, body);


                    System.IO.FileStream fs = null;

                    if (!string.IsNullOrEmpty(AttachementPath))
                    {

                        // Paths and names pair by position: a.pdf,b.csv with names A,B attaches
                        // a.pdf as A and b.csv as B. Fewer names than paths throws
                        // IndexOutOfRangeException and the method returns false.
                        string[] pathArray = AttachementPath.Split(new string[] { "," }, StringSplitOptions.None);
                        string[] attNameArray = AttName.Split(new string[] { "," }, StringSplitOptions.None);
                        for (int c = 0; c < pathArray.Count(); c++)
                        {
                            // A missing or locked file throws here and the method returns false
                            // without sending.
                            fs = System.IO.File.OpenRead(pathArray[c]);
                            System.Net.Mail.Attachment Attachement = new System.Net.Mail.Attachment(fs, attNameArray[c]);
                            message.Attachments.Add(Attachement);
                        }
                    }


                    System.Net.Mail.SmtpClient mailClient = new System.Net.Mail.SmtpClient(SMTP_IP, SMTP_PORT);
                    // The sender address doubles as the SMTP user name.
                    mailClient.Credentials = new System.Net.NetworkCredential(MAIL_FROM, SMTP_PASSWORD);

                    mailClient.EnableSsl = true;

                    mailClient.Send(message);
                    // Disposing the message also disposes its attachments and the file streams
                    // opened for them.
                    message.Dispose();

                    Res = true;
                }
                else
                {
                    // No MAIL_Parameters row, so nothing is sent.
                    Res = false;
                }


                Log("SendNewMailReport", "END", "Returned  : " + Res.ToString(), DateTime.Now);

                return Res;
            }
            catch (Exception ex)
            {
                Log("SendNewMailReport", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return false;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }

        }
       
    }
}
