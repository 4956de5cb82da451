/*
 * Tests a console program end to end by launching its built ZZConsole.dll with dotnet in a fresh
 * temporary folder that holds a config.ini, with a stub folder placed first on PATH so commands
 * the program starts resolve to scripts. The Run helper waits for the quit prompt, lets the
 * program run, sends q, then returns stdout and the single .htm log from time_out_log. Most tests
 * vary only the config lines and check text in the output or the log. One test also reads rows the
 * program wrote to a MySQL database, and the last test calls the INIClass checks directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

namespace ALNOVIK
{
    public class ZZConsoleTests
    {
        /// <summary>
        /// Runs the built program in a new folder holding config and time_out_log/, with stubs/ first
        /// (or the given folder) on PATH; types q after it has run for the given time and returns its
        /// output and its log.
        /// </summary>
        static (string output, string log) Run(string config, int millis, string path = null)
        {
            string dir = Directory.CreateTempSubdirectory("zzconsole").FullName;
            File.WriteAllText(Path.Combine(dir, "config.ini"), config);
            Directory.CreateDirectory(Path.Combine(dir, "time_out_log"));
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ZZConsole.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            string stubs = path ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            // The colon separator assumes a Unix PATH; putting the stub folder first means its
            // executables are found before any system ones with the same name.
            start.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using Process p = Process.Start(start);
            var output = new System.Text.StringBuilder();
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            while (!output.ToString().Contains("按 'q'键回车退出程序.") && !p.HasExited) Thread.Sleep(50);
            Thread.Sleep(millis);
            p.StandardInput.WriteLine("q");
            Assert.True(p.WaitForExit(30000), "the program did not end on q");
            // The parameterless wait is also needed because it lets the asynchronous stdout
            // handler finish receiving redirected output.
            p.WaitForExit();
            string[] logs = Directory.GetFiles(Path.Combine(dir, "time_out_log"), "*.htm");
            // Exactly one .htm file must exist, even when nothing was logged.
            Assert.Single(logs);
            string log = File.ReadAllText(logs[0]);
            Directory.Delete(dir, true);
            return (output.ToString(), log);
        }

        [Fact]
        public void StartsReadsConfigCreatesLogAndQuits()
        {
            // With 0 ms, q follows the prompt at once, so only the startup echo of each config
            // line (each followed by a newline) and an empty log are checked.
            var (output, log) = Run("13800138000,13900139000\n127.0.0.1\n<$D$>\n<$T$>abc\n", 0);
            foreach (string entry in new[] { "13800138000", "13900139000", "127.0.0.1", "<$D$>", "<$T$>abc" })
                Assert.Contains(entry + "\n", output);
            Assert.Equal("", log);
        }

        [Fact]
        public void PingsEachAddressAndLogsFailures()
        {
            var (output, log) = Run("<$D$>1000\n<$T$>1\n127.0.0.1\n255.255.255.255\n127.0.0.1/8\n", 3500);
            Assert.Contains("127.0.0.1--OK", output);
            Assert.Contains("<td>255.255.255.255</td>", log);
            // Per INIClassRules, IsCorrectIP rejects the /8 form, so that entry is expected to
            // produce no log row.
            Assert.DoesNotContain("127.0.0.1/8</td>", log);
            Assert.DoesNotContain("<td>127.0.0.1</td>", log);
        }

        [Fact]
        public void HostAnsweringItsLastRetryIsNotCounted()
        {
            // A cmd.exe whose first two pings (the check's own) fail and whose later pings answer.
            string flaky = Directory.CreateTempSubdirectory("flaky").FullName;
            // The script reads two stdin lines, appends a line to a calls file beside itself, and
            // reports no loss only after more than two calls.
            File.WriteAllText(Path.Combine(flaky, "cmd.exe"), "#!/usr/bin/env bash\nread -r a; read -r b; echo >> \"${0%/*}/calls\"\n" +
                "if [ $(wc -l < \"${0%/*}/calls\") -gt 2 ]; then echo '(0% loss)'; else echo 'Request timed out.'; fi\n");
            File.SetUnixFileMode(Path.Combine(flaky, "cmd.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The custom folder replaces the default stub folder on PATH.
            var (_, log) = Run("13800138000\n127.0.0.1\n<$S$>127.0.0.2\n<$T$>1\n<$D$>1000\n", 1500, flaky);
            Directory.Delete(flaky, true);
            Assert.Contains("<td>127.0.0.1</td>", log);
            // AlertWithoutSmsServerIsLoggedAsError shows that this <$S$> address yields the SMS
            // error once an alert is tried, so its absence means no alert was attempted.
            Assert.DoesNotContain("短信服务出错", log);
        }

        [Fact]
        public void AlertsOnFirstFailureAndEveryAmountTimes()
        {
            // Random numbers keep database rows from earlier runs out of the query.
            string mobiles = "138" + Random.Shared.Next(10000000, 99999999) + ",139" + Random.Shared.Next(10000000, 99999999);
            var (_, log) = Run(mobiles + "\n255.255.255.255\n<$S$>127.0.0.1\n<$T$>1\n<$A$>2\n<$D$>1000\n", 3500);
            // Splitting at "<table" gives one fragment per logged failure of the host; the alert
            // text must appear on fragments 0, 2, 4 and so on.
            string[] rows = log.Split("<table").Where(row => row.Contains("<td>255.255.255.255</td>")).ToArray();
            Assert.True(rows.Length >= 3, log);
            for (int i = 0; i < rows.Length; i++)
                Assert.Equal(i % 2 == 0, rows[i].Contains("警告短信已经发送给：" + mobiles));

            using var connection = new MySqlConnection("server=127.0.0.1;User id=im;Pwd=<password>;Database=im;charset=utf8mb4");
            connection.Open();
            var select = new MySqlCommand("select sm_id, content from api_mt_gmoa where mobiles = @mobiles", connection);
            select.Parameters.AddWithValue("@mobiles", mobiles);
            int sent = 0;
            using (var reader = select.ExecuteReader())
                for (; reader.Read(); sent++)
                    Assert.Equal("000 255.255.255.255服务器连接失败！", reader.GetString(0) + " " + reader.GetString(1));
            // One SMS row is expected per alerted fragment, for example 3 fragments give 2 rows
            // and 4 give 2.
            Assert.Equal((rows.Length + 1) / 2, sent);
        }

        [Fact]
        public void AlertWithoutSmsServerIsLoggedAsError()
        {
            var (_, log) = Run("13800138000\n255.255.255.255\n<$S$>127.0.0.2\n<$T$>1\n<$D$>1000\n", 1500);
            Assert.Contains("短信服务出错，不能发送短信！", log);
        }

        [Fact]
        public void INIClassRules()
        {
            INIClass ini = new INIClass();
            Assert.True(ini.IsCorrectIP("127.0.0.1"));
            // These are rejected: three parts, a marker prefix, five parts, an octet over 255 and
            // a slash suffix.
            foreach (string ip in new[] { "127.0.0", "<$S$>127.0.0.1", "127.0.0.1.5", "256.1.1.1", "127.0.0.1/8" })
                Assert.False(ini.IsCorrectIP(ip), ip);
            Assert.True(ini.IsINT("13800138000"));
            Assert.False(ini.IsINT(""));
            Assert.False(ini.IsINT("12a"));
            Assert.True(INIClass.IsNumeric("1234567890"));
            // 2234567890 lies above int.MaxValue (2147483647), whereas 1234567890 fits, so
            // IsNumeric is expected to accept only values in int range, negative ones included.
            Assert.False(INIClass.IsNumeric("2234567890"));
            Assert.True(INIClass.IsNumeric("-1234567890"));
            Assert.False(INIClass.IsNumeric("-2234567890"));
            Assert.False(INIClass.IsNumeric(""));
            Assert.False(INIClass.IsNumericArray(null));
            Assert.False(INIClass.IsNumericArray(new string[0]));
            Assert.False(INIClass.IsNumericArray(new[] { "1", "x" }));
            // The array check accepts "2.5", so it is expected to allow decimals.
            Assert.True(INIClass.IsNumericArray(new[] { "1", "2.5" }));
        }
    }
}
