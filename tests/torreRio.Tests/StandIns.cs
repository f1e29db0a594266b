/*
 * Starts, once per test collection, a SQL Server endpoint backed by SQLite files, two bank API
 * servers and a Python SMTP process on fixed local ports. It also gives tests static helpers to
 * run parameterised SQL against them. The constructor finds the repository root by its db scripts,
 * makes a private temporary folder and starts everything. Reset must run before each test to
 * rebuild the databases and point their bank URLs, mail port and timer delay at these ports.
 * Dispose stops the servers and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BankApiStandIn;
using SqlServerStandIn;
using Xunit;

namespace torreRio.Tests
{
    /// <summary>
    /// Starts the stand-ins on the ports of the tests' App.config: SQL Server (databases made from
    /// db/ in a folder of their own), the test and the production bank, and the mail server.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Fixed ports; the two bank ports keep test and production traffic apart, so each server's
        /// Calls shows which mode the service used.
        /// </summary>
        public const int SqlPort = 14330, BankPort = 18085, ProductionBankPort = 18086, MailPort = 18025;
        public const string Main = "TrsfExecution", Logs = "Logs";
        // 'CY17002001280000001200527600', made by the README's openssl command under <ACCOUNT_AES_KEY>:
        // printf '%s' 'CY17002001280000001200527600' | openssl enc -aes-256-cbc -pbkdf2 -iter 10000 -md sha256 -salt -pass 'pass:<ACCOUNT_AES_KEY>' -base64 -A
        public const string EncryptedIban = "U2FsdGVkX18MeP5K/E6+K1HOg3CuUJqqX1Iz4A/yfjkL1EvZ7vtXgnT1J0LhXtax";

        public readonly BankApi Bank = new BankApi();
        /// <summary>
        /// Gets its own credentials, with characters that are special in URL encoding, so tests can
        /// tell which credential set the service sent.
        /// </summary>
        public readonly BankApi ProductionBank = new BankApi { ClientId = "prod-client", ClientSecret = "prod&secret=+%", Username = "prod-user", Password = "prod-password" };
        public readonly string Maildir;
        private readonly string dataFolder;
        private readonly TdsServer sql;
        private readonly Process mail;

        public StandIns()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "db", "TrsfExecution.sql"))) root = Path.GetDirectoryName(root);
            // A fresh GUID-named folder per fixture keeps the database files and mail of separate
            // runs apart.
            dataFolder = Path.Combine(Path.GetTempPath(), "torreRio-tests-" + Guid.NewGuid().ToString("N"));
            Maildir = Path.Combine(dataFolder, "maildir");
            Directory.CreateDirectory(dataFolder);

            // SQL traffic on SqlPort is served from SQLite files in dataFolder, built from the
            // scripts in db/.
            sql = new TdsServer(SqlPort, new SqliteBackend(dataFolder, Path.Combine(root, "db")));
            sql.Start();
            Bank.Start(BankPort);
            ProductionBank.Start(ProductionBankPort);
            string tls = Path.Combine(root, "data", "mail-tls");
            // With UseShellExecute false, python3 starts directly with the quoted paths as
            // arguments; the TLS certificate and key come from data/mail-tls.
            mail = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "\"" + Path.Combine(root, "stubs", "mail", "smtp_standin.py") + "\" --port " + MailPort + " --maildir \"" + Maildir
                + "\" --cert \"" + Path.Combine(tls, "localhost.crt") + "\" --key \"" + Path.Combine(tls, "localhost.key") + "\"") { UseShellExecute = false });
            // Polls the mail port up to 100 times, 100 ms apart (about 10 s), until the Python
            // process accepts a connection; if it never does, the constructor still returns.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", MailPort)) break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>Fresh databases from db/, pointed at the tests' bank and mail ports; no token in memory.</summary>
        public void Reset()
        {
            // Pooled connections are dropped first, so none stays attached to the database files
            // about to be deleted.
            SqlConnection.ClearAllPools();
            foreach (string file in Directory.GetFiles(dataFolder, "*.sqlite")) File.Delete(file);
            foreach (string file in Mails()) File.Delete(file);
            Bank.Calls.Clear();
            Bank.InitiateBodies.Clear();
            ProductionBank.Calls.Clear();
            // Rows with isProduction 0 and 1 get the two bank ports, so each bank mode of the
            // service reaches its own server.
            Execute(Main, "update Utilities set utilityValue = @url where utilityKey = 'astroBankApiURL' and isProduction = 0", "http://localhost:" + BankPort);
            Execute(Main, "update Utilities set utilityValue = @url where utilityKey = 'astroBankApiURL' and isProduction = 1", "http://localhost:" + ProductionBankPort);
            Execute(Main, "update MAIL_Parameters set SMTP_Port = @port", MailPort);
            // Both delays far beyond a test run, and apart: the configured one and defaultTimerDelay (3600000).
            Execute(Main, "update TrsfExec_Config set srv_MsTimeDelay = 1800000");
            // Clears the cached API token, so the next tick starts without one.
            Global.getInstance().APIToken = null;
        }

        /// <summary>One tick of the service, as its timer runs it.</summary>
        public static void Tick()
        {
            // Calls the timer handler directly with a null sender and null arguments, on a new
            // instance each time.
            new torreRio().WorkProcess(null, null);
        }

        /// <summary>
        /// Returns the number of rows the server reports as affected.
        /// </summary>
        public static int Execute(string database, string sql, params object[] values)
        {
            using (SqlConnection connection = Open(database))
                return Command(connection, sql, values).ExecuteNonQuery();
        }

        public static List<object[]> Query(string database, string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection connection = Open(database))
            using (SqlDataReader reader = Command(connection, sql, values).ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    // GetValues fills the array in column order; SQL NULLs arrive as DBNull.Value,
                    // not null.
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static object Scalar(string database, string sql, params object[] values)
        {
            // Returns the first column of the first row, or null when the query returns no rows.
            return Query(database, sql, values).Select(r => r[0]).FirstOrDefault();
        }

        /// <summary>The descriptions of the log rows of one event name and type.</summary>
        public static List<string> Logged(string eventName, string eventType)
        {
            return Query(Logs, "select description from TrsfExec_Logs where eventName = @name and eventType = @type order by id", eventName, eventType)
                .Select(r => (string)r[0]).ToList();
        }

        /// <summary>A pending transfer: a transactions row and its unsent External_Transfer row.</summary>
        public static void AddTransfer(long tranSimId, string senderName, string bankName, decimal amount, string reason)
        {
            // The receiver account is stored encrypted as EncryptedIban; TranSimID here and TUN
            // below carry the same id, which links the two rows.
            Execute(Main, "insert into transactions (TranID, TranSimID, Type, Status, SenderID, SenderName, ReceiverName, ReceiverAccount, Amount, Currency, TimeStampCreated) "
                + "values (1, @id, 'EXT', 'OK', 7, @sender, 'MARIA KOSTA', @account, @amount, 'EUR', '261201100000000')", tranSimId, senderName, EncryptedIban, amount);
            Execute(Main, "insert into External_Transfer (TUN, BankName, BIC, ReasonForTransfer) values (@tun, @bank, 'ASTRCY2N', @reason)", tranSimId.ToString(), bankName, reason);
        }

        /// <summary>The files of the messages the mail stand-in saved.</summary>
        public string[] Mails()
        {
            string folder = Path.Combine(Maildir, "new");
            // Returns an empty array while the new folder does not exist yet.
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        private static SqlConnection Open(string database)
        {
            SqlConnection connection = new SqlConnection("Data Source=127.0.0.1," + SqlPort + ";Initial Catalog=" + database + ";User ID=test;Password=test");
            connection.Open();
            return connection;
        }

        private static SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            SqlCommand command = new SqlCommand(sql, connection);
            // Values bind by position to the @names in the order they occur in the SQL, one value
            // per occurrence; in Logged, @name takes eventName and @type takes eventType.
            System.Text.RegularExpressions.MatchCollection names = System.Text.RegularExpressions.Regex.Matches(sql, @"@\w+");
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue(names[i].Value, values[i]);
            return command;
        }

        public void Dispose()
        {
            // Pools are cleared before the SQL server stops, then each bank server and the mail
            // process are shut down.
            SqlConnection.ClearAllPools();
            sql.Stop();
            Bank.Stop();
            ProductionBank.Stop();
            if (!mail.HasExited) mail.Kill();
            // An IOException while deleting the folder is ignored, so disposal still finishes.
            try { Directory.Delete(dataFolder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
