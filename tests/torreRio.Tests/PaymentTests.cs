using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace torreRio.Tests
{
    [Collection("stand-ins")]
    public class PaymentTests
    {
        private readonly StandIns standIns;

        public PaymentTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Reset();
        }

        /// <summary>
        /// External_Transfer keys transfers by TUN as text, so the numeric id is passed as a
        /// string.
        /// </summary>
        private static object IsSent(long tranSimId)
        {
            return StandIns.Scalar(StandIns.Main, "select isSent from External_Transfer where TUN = @tun", tranSimId.ToString());
        }

        [Fact]
        public void An_ASTRO_transfer_is_paid_end_to_end_with_Greek_names_transliterated_and_the_token_reused()
        {
            // Greek name, bank and description. The body sent to the bank carries them
            // transliterated: ASTRO ΤΡΑΠΕΖΑ becomes ASTRO TRAPEZA, and description plus name
            // become ENIKIO XANTHI-THEODOROS with a trailing space.
            StandIns.AddTransfer(5001, "ΘΕΟΔΩΡΟΣ ΦΩΤΙΟΥ", "ASTRO ΤΡΑΠΕΖΑ", 25.50m, "Ενοίκιο Ξάνθη");
            StandIns.Tick();

            Assert.Equal(true, IsSent(5001));
            object[] payment = StandIns.Query(StandIns.Main, "select MapToTrans, PaymentStatus, TotalAmount, TransactionDetails from External_Payments").Single();
            Assert.Equal(new object[] { "5001", "SUBMITTED", 25.50m }, payment.Take(3));
            Assert.Contains("TransactionId", (string)payment[3]);
            List<object[]> requests = StandIns.Query(StandIns.Logs, "select URL, httpStatus, response from ExPay_API_Requests order by id");
            Assert.Equal(3, requests.Count);
            // The token and initiate calls come first. The third submits a payment id of P
            // followed by digits.
            Assert.Equal(new[] { "/oauth2/token OK", "/payments/initiate Created" }, requests.Take(2).Select(r => r[0] + " " + r[1]));
            Assert.Matches("^/payments/P\\d+/submit OK$", requests[2][0] + " " + requests[2][1]);
            // Skip(1) leaves out the token call; the other responses were logged as JSON.
            Assert.All(requests.Skip(1), r => Assert.StartsWith("{", (string)r[2]));
            string token = (string)StandIns.Scalar(StandIns.Main, "select access_token from ExPay_API_Tokens");
            // Request bodies, headers and responses are joined with the web-service log lines, so
            // the client secret, the password and the issued access token can be checked as absent
            // from all of them.
            string logged = string.Join(" ", StandIns.Query(StandIns.Logs, "select body, headers, response from ExPay_API_Requests").SelectMany(r => r))
                + string.Join(" ", StandIns.Query(StandIns.Logs, "select description from TrsfExec_Logs where eventName in ('callWebService', 'pushAPIRequestToDB', 'updateAPIRequestResponse')").SelectMany(r => r));
            foreach (string secret in new[] { "torrerio-secret", "torrerio-password", token })
                Assert.DoesNotContain(secret, logged);
            Assert.Equal(1, StandIns.Scalar(StandIns.Main, "select count(*) from ExPay_API_Tokens"));
            Assert.Contains("Subject: Ext Trsf Execution", File.ReadAllText(standIns.Mails().Single()));
            Assert.EndsWith("External Transfers Executed", File.ReadAllText(standIns.Mails().Single()).TrimEnd());

            Dictionary<string, object> sent = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(standIns.Bank.InitiateBodies.Single());
            Dictionary<string, object> beneficiary = (Dictionary<string, object>)sent["BeneficiaryDetails"];
            Assert.Equal("ASTRO TRAPEZA", beneficiary["BeneficiaryBankName"]);
            Assert.Equal("CY17002001280000001200527600", beneficiary["BeneficiaryIBAN"]);
            Assert.Equal("CY17002001280000001200527600", sent["PaymentIBAN"]);
            Assert.Equal("ENIKIO XANTHI-THEODOROS ", sent["DetailsofPayment"]);
            Assert.Equal("", sent["ChargingOption"]);

            // The next tick, with no token in memory, takes the stored one.
            Global.getInstance().APIToken = null;
            StandIns.AddTransfer(5002, "MARIA", "ASTRO BANK", 10m, "");
            StandIns.Tick();

            Assert.Equal(true, IsSent(5002));
            Assert.Single(standIns.Bank.Calls, c => c.EndsWith("/oauth2/token"));
            Assert.Equal(1, StandIns.Scalar(StandIns.Main, "select count(*) from ExPay_API_Tokens"));
            Assert.Equal("From ixriRio Wallet-MARIA", new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(standIns.Bank.InitiateBodies.Last())["DetailsofPayment"]);
        }

        [Fact]
        public void A_transfer_to_another_bank_outside_scheduledTime_stays_pending_and_is_counted_in_the_mail()
        {
            // With scheduledTime '-1', only the ASTRO BANK transfer is sent. The PIRAEUS BANK one
            // stays unsent, never appears in an initiate body and is counted in the mail as 1
            // interbank transfer pending.
            StandIns.Execute(StandIns.Main, "update TrsfExec_Config set scheduledTime = '-1'");
            StandIns.AddTransfer(5001, "MARIA", "ASTRO BANK", 10m, "Rent");
            StandIns.AddTransfer(5002, "NIKOS", "PIRAEUS BANK", 20m, "Rent");
            StandIns.Tick();

            Assert.Equal(true, IsSent(5001));
            Assert.Equal(false, IsSent(5002));
            Assert.EndsWith("External Transfers Executed. 1 interbank transfer(s) pending", File.ReadAllText(standIns.Mails().Single()).TrimEnd());
            Assert.DoesNotContain(standIns.Bank.InitiateBodies, b => b.Contains("PIRAEUS"));
        }

        [Fact]
        public void A_payment_the_bank_refuses_is_notified_left_unsent_and_holds_back_the_mail()
        {
            StandIns.AddTransfer(5001, "MARIA", "ASTRO BANK", 0m, "Rent");
            StandIns.Tick();

            Assert.Equal(false, IsSent(5001));
            Assert.Equal(new object[] { "Standing Order", "Payment Initiation Empty response" },
                StandIns.Query(StandIns.Logs, "select module_name, body from Modules_Notifications").Single());
            object[] refused = StandIns.Query(StandIns.Logs, "select httpStatus, response from ExPay_API_Requests where URL = '/payments/initiate'").Single();
            Assert.Equal("BadRequest", refused[0]);
            Assert.Contains("\"ErrorCode\":\"1001\"", (string)refused[1]);
            Assert.Empty(standIns.Mails());
        }

        [Fact]
        public void With_the_production_flag_on_the_PRODUCTION_settings_are_used()
        {
            // With isProduction 1, the Utilities rows marked isProduction = 1 supply client_id,
            // client_secret, username and password. The secret holds &, =, + and %, and the
            // payment still goes through.
            StandIns.Execute(StandIns.Main, "update TrsfExec_SrvDetails set isProduction = 1");
            foreach (string[] setting in new[] { new[] { "client_id", "prod-client" }, new[] { "client_secret", "prod&secret=+%" }, new[] { "username", "prod-user" }, new[] { "password", "prod-password" } })
                StandIns.Execute(StandIns.Main, "update Utilities set utilityValue = @value where utilityKey = @key and isProduction = 1", setting[1], setting[0]);
            StandIns.AddTransfer(5001, "MARIA", "ASTRO BANK", 10m, "Rent");
            StandIns.Tick();

            Assert.Equal(true, IsSent(5001));
            Assert.Equal(3, standIns.ProductionBank.Calls.Count);
            Assert.Empty(standIns.Bank.Calls);
        }
    }
}
