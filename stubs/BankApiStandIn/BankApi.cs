// Stand-in for the bank's REST API, for local runs and tests: not the bank. Token (OAuth password
// grant), initiate payment and submit payment, with tokens and payments kept in memory.
// Usage: BankApiStandIn.exe [--port 8085] [--client-id ..] [--client-secret ..] [--username ..]
//        [--password ..] [--token-lifetime 3600]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace BankApiStandIn
{
    public class BankApi
    {
        public string ClientId = "torrerio-client";
        public string ClientSecret = "torrerio-secret";
        public string Username = "torrerio";
        public string Password = "torrerio-password";
        public int TokenLifetimeSeconds = 3600;

        /// <summary>Every request as "METHOD path", in order, for a look at what was called.</summary>
        public readonly List<string> Calls = new List<string>();
        /// <summary>The JSON bodies of the initiate payment calls, in order.</summary>
        public readonly List<string> InitiateBodies = new List<string>();

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, Dictionary<string, object>> payments = new Dictionary<string, Dictionary<string, object>>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private int nextPayment = 1000;

        public static void Main(string[] args)
        {
            BankApi api = new BankApi();
            int port = 8085;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--client-id": api.ClientId = args[i + 1]; break;
                    case "--client-secret": api.ClientSecret = args[i + 1]; break;
                    case "--username": api.Username = args[i + 1]; break;
                    case "--password": api.Password = args[i + 1]; break;
                    case "--token-lifetime": api.TokenLifetimeSeconds = int.Parse(args[i + 1]); break;
                }
            }
            api.Start(port);
            Console.WriteLine("Bank API stand-in listening on http://localhost:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = request.Url.AbsolutePath;
            int status;
            object answer;
            lock (this)
            {
                Calls.Add(request.HttpMethod + " " + path);
                Match submit = Regex.Match(path, @"/payments/([^/]+)/submit$");
                if (request.HttpMethod != "POST")
                    answer = Refusal(405, "405", "Only POST is served", out status);
                else if (path.EndsWith("/oauth2/token"))
                    answer = Token(HttpUtility.ParseQueryString(body), out status);
                else if (!Authorized(request))
                    answer = Refusal(401, "401", "Missing, unknown or expired bearer token, or wrong X-IBM-Client-Id", out status);
                else if (path.EndsWith("/payments/initiate"))
                {
                    InitiateBodies.Add(body);
                    answer = Initiate(body, out status);
                }
                else if (submit.Success)
                    answer = Submit(submit.Groups[1].Value, body, out status);
                else
                    answer = Refusal(404, "404", "No such resource " + path, out status);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static object Refusal(int httpStatus, string errorCode, string message, out int status)
        {
            status = httpStatus;
            return new Dictionary<string, object> { { "ErrorCode", errorCode }, { "ErrorMessage", message } };
        }

        private object Token(System.Collections.Specialized.NameValueCollection form, out int status)
        {
            if (form["client_id"] != ClientId || form["client_secret"] != ClientSecret || form["grant_type"] != "password"
                || string.IsNullOrEmpty(form["scope"]) || form["username"] != Username || form["password"] != Password)
                return Refusal(401, "401", "invalid_client or invalid_grant", out status);

            string token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.Now.AddSeconds(TokenLifetimeSeconds);
            status = 200;
            return new Dictionary<string, object>
            {
                { "token_type", "Bearer" },
                { "access_token", token },
                { "expires_in", TokenLifetimeSeconds },
                { "scope", form["scope"] },
                { "refresh_Token", Guid.NewGuid().ToString("N") },
                { "refresh_token_expires_in", (TokenLifetimeSeconds * 24).ToString(CultureInfo.InvariantCulture) },
                { "consented_on", DateTimeOffset.Now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) }
            };
        }

        private bool Authorized(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            DateTime expiry;
            return authorization.StartsWith("Bearer ")
                && tokens.TryGetValue(authorization.Substring(7), out expiry) && expiry > DateTime.Now
                && request.Headers["X-IBM-Client-Id"] == ClientId;
        }

        private object Initiate(string body, out int status)
        {
            Dictionary<string, object> payment;
            decimal amount;
            try
            {
                payment = json.Deserialize<Dictionary<string, object>>(body);
                amount = payment.ContainsKey("InstructedAmount") ? Convert.ToDecimal(payment["InstructedAmount"], CultureInfo.InvariantCulture) : 0;
            }
            catch (Exception) { return Refusal(400, "1000", "Body is not a JSON payment request", out status); }

            Dictionary<string, object> beneficiary = payment.ContainsKey("BeneficiaryDetails") ? payment["BeneficiaryDetails"] as Dictionary<string, object> : null;
            string error = string.IsNullOrEmpty(Text(payment, "PaymentIBAN")) ? "PaymentIBAN is missing"
                : beneficiary == null || string.IsNullOrEmpty(Text(beneficiary, "BeneficiaryIBAN")) ? "BeneficiaryIBAN is missing"
                : string.IsNullOrEmpty(Text(beneficiary, "BeneficiaryBankBIC")) ? "BeneficiaryBankBIC is missing"
                : amount <= 0 ? "InstructedAmount must be above zero"
                : !Regex.IsMatch(Text(payment, "InstructedCCY"), "^[A-Z]{3}$") ? "InstructedCCY is not a currency"
                : null;
            if (error != null) return Refusal(400, "1001", error, out status);

            string id = "P" + (nextPayment++).ToString(CultureInfo.InvariantCulture);
            Dictionary<string, object> answer = new Dictionary<string, object>
            {
                { "PaymentId", id },
                { "PaymentStatus", "PENDING_SUBMISSION" },
                { "PaymentIBAN", Text(payment, "PaymentIBAN") },
                { "ContactPhoneNumber", Text(payment, "ContactPhoneNumber") },
                { "TotalAmount", amount },
                { "TotalAmountCCY", Text(payment, "InstructedCCY") },
                { "ExchangeRate", "1" },
                { "ExpiryDate", DateTime.Now.AddMinutes(30).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) },
                { "ResponseMessage", "Payment initiated, awaiting submission" },
                { "BeneficiaryDetails", beneficiary },
                { "Charges", new Dictionary<string, object> { { "ChargingOption", Text(payment, "ChargingOption") }, { "Amount", 0m }, { "Currency", Text(payment, "InstructedCCY") } } }
            };
            payments[id] = answer;
            status = 201;
            return answer;
        }

        private object Submit(string id, string body, out int status)
        {
            Dictionary<string, object> payment;
            if (!payments.TryGetValue(id, out payment)) return Refusal(404, "2404", "Unknown payment " + id, out status);
            if ((string)payment["PaymentStatus"] != "PENDING_SUBMISSION") return Refusal(409, "2409", "Payment " + id + " is already submitted", out status);

            Dictionary<string, object> otp;
            try { otp = json.Deserialize<Dictionary<string, object>>(body); }
            catch (Exception) { otp = null; }
            if (otp == null || string.IsNullOrEmpty(Text(otp, "OTP"))) return Refusal(400, "2400", "OTP is missing", out status);

            payment["PaymentStatus"] = "SUBMITTED";
            payment["ResponseMessage"] = "Payment submitted";
            payment["TransactionDetails"] = new Dictionary<string, object>
            {
                { "TransactionId", "T" + id.Substring(1) },
                { "ValueDate", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "DebitAmount", payment["TotalAmount"] },
                { "DebitCurrency", payment["TotalAmountCCY"] }
            };
            status = 200;
            return payment;
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }
    }
}
