using System;
using System.IO;
using System.Linq;
using Xunit;

namespace torreRio.Tests
{
    [Collection("stand-ins")]
    public class DatabaseJobTests
    {
        private readonly StandIns standIns;

        public DatabaseJobTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Reset();
        }

        private static string Status(string srvName)
        {
            return (string)StandIns.Scalar(StandIns.Main, "select srv_status from TrsfExec_SrvDetails where srv_name = @name", srvName);
        }

        /// <summary>
        /// Adds a priority 1, non-production torreRio_0 row whose creation and processing stamps
        /// are a fixed value, not the time of the run, so the autoswitch tests below see it
        /// reported as not running since that stamp.
        /// </summary>
        private static void AddStaleInstance(string status)
        {
            StandIns.Execute(StandIns.Main, "insert into TrsfExec_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority, isProduction) "
                + "values ('torreRio_0', @status, '20260801000000000', '20260801000000000', 0, 1, 0)", status);
        }

        [Fact]
        public void Log_writes_a_row_falls_back_to_the_text_file_beside_the_executable_and_returns_when_neither_can_be_written()
        {
            Global global = Global.getInstance();
            string line = "to the file " + Guid.NewGuid();
            // Goes to the Logs database through the current LogConString and is checked at the end
            // of the test.
            global.Log("TEST", "ROW", "to the database", DateTime.Now);

            // The fallback file is expected beside the executable under TrsfExec_Logs, in year,
            // month and day folders, named after the day: TrsfExec_Logs/yyyy/MM/dd/dd.txt.
            DateTime now = DateTime.Now;
            string file = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "TrsfExec_Logs",
                now.ToString("yyyy"), now.ToString("MM"), now.ToString("dd"), now.ToString("dd") + ".txt");
            string logs = global.LogConString;
            // Loopback port 1 with a one-second connect timeout makes the database write fail
            // quickly, so the next line goes to the text file.
            global.LogConString = "Data Source=127.0.0.1,1;Initial Catalog=Logs;User ID=test;Password=test;Connect Timeout=1";
            try
            {
                global.Log("TEST", "FILE", line, DateTime.Now);
                Assert.Contains("eventName : TEST, eventType : FILE, description : \"" + line + "\"", File.ReadAllText(file));

                // A text file that cannot be written either: the line is lost, and Log returns.
                File.Delete(file);
                // A directory at the file's path means the path can no longer be opened as a file,
                // so the fallback fails as well.
                Directory.CreateDirectory(file);
                // If Log never returned, Join would give false after 30 seconds and fail the
                // assertion; the background flag keeps such a thread from holding the process
                // open.
                System.Threading.Thread logging = new System.Threading.Thread(() => global.Log("TEST", "LOST", line, DateTime.Now)) { IsBackground = true };
                logging.Start();
                Assert.True(logging.Join(30000));
            }
            finally
            {
                global.LogConString = logs;
                if (Directory.Exists(file)) Directory.Delete(file);
            }

            // Only the first line reached the Logs database; the FILE line, written while the
            // connection string was broken, is absent there. The LOST line is not checked.
            Assert.Equal(new[] { "to the database" }, StandIns.Logged("TEST", "ROW"));
            Assert.Empty(StandIns.Logged("TEST", "FILE"));
        }

        [Fact]
        public void A_tick_reads_the_whole_settings_chain_and_a_missing_piece_falls_back_to_the_default_delay()
        {
            StandIns.Tick();

            // Every step of the settings chain must have logged exactly one END row.
            foreach (string step in new[] { "getTrsfExecConfig", "checkSrvMaintenanceAndProcess", "getSysConfig", "getSMSConfig", "getSysAccounts", "isServiceOnProduction", "getAppUtilities", "getTransfersHistory" })
                Assert.Single(StandIns.Logged(step, "END"));
            // 1800000 ms is 30 minutes.
            Assert.Equal("isProcesSON = True NEXT TICK = 2 IN 1800000 ms", StandIns.Logged("PROCESS", "OUT").Single());
            // The tick stamps this instance's srv_dateProcessed with a value that starts with
            // today's yyyyMMdd.
            Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), (string)StandIns.Scalar(StandIns.Main, "select srv_dateProcessed from TrsfExec_SrvDetails where srv_name = 'torreRio_1'"));

            // Without SysConfig rows the second tick logs an error and falls back to 3600000 ms,
            // one hour. getSMSConfig still has only the END from the first tick, so the second
            // tick stopped before reaching it.
            StandIns.Execute(StandIns.Main, "delete from SysConfig");
            StandIns.Tick();

            Assert.Equal(new[] { "Couldn't get sys config from DB" }, StandIns.Logged("PROCESS", "ERROR"));
            Assert.Equal("isProcesSON = True NEXT TICK = 2 IN 3600000 ms", StandIns.Logged("PROCESS", "OUT").Last());
            Assert.Single(StandIns.Logged("getSMSConfig", "END"));
        }

        [Fact]
        public void An_account_list_without_IXRIRIO_aborts_the_tick_before_the_production_flag()
        {
            // Every account description is overwritten, so none contains IXRIRIO. The tick then
            // logs an exception, never starts isServiceOnProduction and writes no PROCESS OUT
            // line, so it ends before scheduling the next tick.
            StandIns.Execute(StandIns.Main, "update SysAccounts set Description = 'settlement account'");
            StandIns.Tick();

            Assert.StartsWith("Exception Message : ", StandIns.Logged("PROCESS", "ERROR").Single());
            Assert.Empty(StandIns.Logged("isServiceOnProduction", "START"));
            Assert.Empty(StandIns.Logged("PROCESS", "OUT"));
        }

        [Fact]
        public void An_OFF_instance_stamps_its_date_and_processes_nothing()
        {
            // With every instance OFF, the tick still sets srv_dateProcessed but reports
            // isProcesSON False and never reaches getSysConfig.
            StandIns.Execute(StandIns.Main, "update TrsfExec_SrvDetails set srv_status = 'OFF'");
            StandIns.Tick();

            Assert.Equal("isProcesSON = False NEXT TICK = 2 IN 1800000 ms", StandIns.Logged("PROCESS", "OUT").Single());
            Assert.Empty(StandIns.Logged("getSysConfig", "START"));
            Assert.NotNull(StandIns.Scalar(StandIns.Main, "select srv_dateProcessed from TrsfExec_SrvDetails where srv_name = 'torreRio_1'"));
        }

        [Fact]
        public void With_autoswitch_a_stale_ON_instance_of_priority_1_is_taken_over_and_notified()
        {
            // torreRio_1 starts OFF at priority 2 while the stale torreRio_0 is ON at priority 1.
            // The tick turns torreRio_0 OFF and torreRio_1 ON, notifies under module
            // ixriRio_TrsfExec, and runs the whole chain through getTransfersHistory in the same
            // tick.
            StandIns.Execute(StandIns.Main, "update TrsfExec_SrvDetails set srv_status = 'OFF', priority = 2 where srv_name = 'torreRio_1'");
            AddStaleInstance("ON");
            StandIns.Tick();

            Assert.Equal("OFF", Status("torreRio_0"));
            Assert.Equal("ON", Status("torreRio_1"));
            string body = (string)StandIns.Scalar(StandIns.Logs, "select body from Modules_Notifications where module_name = 'ixriRio_TrsfExec'");
            Assert.StartsWith("AutoSwitch Mode ON : Service torreRio_0 not running since ", body);
            Assert.EndsWith("Service torreRio_1 is turned ON instead at priority : 2", body);
            Assert.Single(StandIns.Logged("getTransfersHistory", "END"));
        }

        [Fact]
        public void Without_autoswitch_a_stale_instance_is_only_notified()
        {
            // With srv_autoSwitch 0, the same stale setup only produces a notification: both
            // statuses stay as they were, and torreRio_1, still OFF, does not process.
            StandIns.Execute(StandIns.Main, "update TrsfExec_Config set srv_autoSwitch = 0");
            StandIns.Execute(StandIns.Main, "update TrsfExec_SrvDetails set srv_status = 'OFF', priority = 2 where srv_name = 'torreRio_1'");
            AddStaleInstance("ON");
            StandIns.Tick();

            Assert.Equal("ON", Status("torreRio_0"));
            Assert.Equal("OFF", Status("torreRio_1"));
            string body = (string)StandIns.Scalar(StandIns.Logs, "select body from Modules_Notifications");
            Assert.StartsWith("AutoSwitch Mode OFF : Service torreRio_0 not running since ", body);
            Assert.EndsWith("Service torreRio_0 status is currently ON", body);
            Assert.Equal("isProcesSON = False NEXT TICK = 2 IN 1800000 ms", StandIns.Logged("PROCESS", "OUT").Single());
        }
    }
}
