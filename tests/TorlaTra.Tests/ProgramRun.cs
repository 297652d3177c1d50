/*
 * Stages an installed copy of TorlaTra in a fresh temp folder, rebuilds torlatra_test and runs the
 * program. Tests can watch its console output and query the database. The constructor prepares
 * files and data, Start launches the process and a reader thread, and WaitForRest and Close pace
 * the run by output text. Dispose kills any leftover process and deletes the folder. Parallel
 * tests are turned off because every run drops and recreates the same torlatra_test database.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaTra.Tests
{
    /// <summary>
    /// TorlaTra as a user installs and starts it: a copy of the build with its CSA folder, its
    /// TorlaTra.exe.config pointed at the test database torlatra_test (loaded from db/schema.sql),
    /// run by mono under the display of Xvfb.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// A new Guid per instance, so runs never share files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torlatra-" + Guid.NewGuid().ToString("N"));
        readonly string m_connectionString;
        readonly StringBuilder m_output = new StringBuilder();
        Process m_process;

        public ProgramRun(string _setupSql)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "CSA"));
            foreach (string file in Directory.GetFiles(bin, "*.dll"))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            File.Copy(Path.Combine(bin, "TorlaTra.exe"), Path.Combine(Dir, "TorlaTra.exe"));
            File.Copy(Path.Combine(bin, "CSA", "csa.exe"), Path.Combine(Dir, "CSA", "csa.exe"));
            // Relies on the config holding exactly "Database=torlatra;"; otherwise the copy keeps
            // its original database.
            string config = File.ReadAllText(Path.Combine(bin, "TorlaTra.exe.config")).Replace("Database=torlatra;", "Database=torlatra_test;");
            File.WriteAllText(Path.Combine(Dir, "TorlaTra.exe.config"), config);

            // Taken from the rewritten config, so it already names torlatra_test.
            m_connectionString = Regex.Match(config, "connectionString=\"([^\"]*)\"").Groups[1].Value;
            // The database is cleared so the connection can open before torlatra_test exists.
            MySqlConnectionStringBuilder server = new MySqlConnectionStringBuilder(m_connectionString) { Database = "" };
            using (MySqlConnection conn = new MySqlConnection(server.ConnectionString))
            {
                conn.Open();
                // One batch: drop, create, select, the schema, then the caller's seed SQL, so the
                // seed lands in fresh tables.
                new MySqlCommand("DROP DATABASE IF EXISTS torlatra_test; CREATE DATABASE torlatra_test CHARACTER SET utf8mb4; USE torlatra_test; "
                    + File.ReadAllText(Path.Combine(bin, "schema.sql")) + _setupSql, conn).ExecuteNonQuery();
            }
        }

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "TorlaTra.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Makes the program's Korean output match the UTF-8 decoding on this side.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            m_process = Process.Start(info);
            // Reads one character at a time, so text without a trailing newline shows up at once;
            // as a background thread it does not keep the host alive.
            new Thread(() =>
            {
                int c;
                while ((c = m_process.StandardOutput.Read()) != -1)
                    lock (m_output) m_output.Append((char)c);
            }) { IsBackground = true }.Start();
        }

        public string Output
        {
            // The lock gives a whole snapshot while the reader thread is appending.
            get { lock (m_output) return m_output.ToString(); }
        }

        /// <summary>Waits until the loop has begun its rest after the given pass (1, 2, …).</summary>
        public void WaitForRest(int _pass)
        {
            DateTime until = DateTime.Now.AddSeconds(150);
            // Counts every 휴식중 in the whole output, e.g. WaitForRest(2) returns once the second
            // one appears.
            while (Regex.Matches(Output, "휴식중").Count < _pass)
            {
                // Fails with the output so far if 150 s pass or the program has already ended.
                Assert.True(DateTime.Now < until && !m_process.HasExited, "no rest after pass " + _pass + ":\n" + Output);
                Thread.Sleep(200);
            }
        }

        /// <summary>Forced close: sets the option, clicks the message box's OK and waits for the end.</summary>
        public int Close()
        {
            // The program is expected to end once this option becomes '1', showing a message box
            // first.
            Exec("UPDATE options SET optvalue = '1' WHERE optname = '실시간CMS강제종료'");
            DateTime until = DateTime.Now.AddSeconds(150);
            while (!m_process.WaitForExit(1000))
            {
                Assert.True(DateTime.Now < until, "the loop didn't end:\n" + Output);
                // Clicks the OK window once the farewell text appears, repeating each second until
                // the process exits.
                if (Output.Contains("강제 종료됩니다"))
                    Process.Start("xdotool", "search --onlyvisible --name ^OK$ mousemove --window %1 10 10 click 1").WaitForExit();
            }
            return m_process.ExitCode;
        }

        /// <summary>
        /// Opens a fresh connection for each statement, so no state is kept between calls.
        /// </summary>
        public void Exec(string _sql)
        {
            using (MySqlConnection conn = new MySqlConnection(m_connectionString))
            {
                conn.Open();
                new MySqlCommand(_sql, conn).ExecuteNonQuery();
            }
        }

        public DataTable Table(string _sql)
        {
            using (MySqlConnection conn = new MySqlConnection(m_connectionString))
            using (MySqlDataAdapter da = new MySqlDataAdapter(_sql, conn))
            {
                DataTable dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        public string Scalar(string _sql)
        {
            DataTable dt = Table(_sql);
            // Null when there are no rows; a database NULL becomes an empty string through
            // Convert.ToString.
            return dt.Rows.Count == 0 ? null : Convert.ToString(dt.Rows[0][0]);
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, e.g. after a failed wait, then
            // removes the whole copy.
            if (m_process != null && !m_process.HasExited)
                m_process.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
