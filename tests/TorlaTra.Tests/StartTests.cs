/*
 * Runs TorlaTra with one office and no accounts for one pass. Checks the office report and the
 * default options, then forces the close. Finally checks the exit code, the farewell line in the
 * console and daily log, and that no client connection was aborted.
 */
using System;
using System.IO;
using Xunit;

namespace TorlaTra.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoopInsertsOptionsReportsOfficeAndEndsOnForcedClose()
        {
            using (ProgramRun run = new ProgramRun("INSERT INTO office (compname) VALUES ('계좌없는사업장');"))
            {
                // Snapshot of the server's Aborted_clients counter before the program connects.
                string aborted = run.Table("SHOW GLOBAL STATUS LIKE 'Aborted_clients'").Rows[0][1].ToString();
                run.Start();
                run.WaitForRest(1);

                Assert.Contains("사업장 : [계좌없는사업장]에 등록된 연동계좌가 없습니다.", run.Output);
                // The seed inserts no options, so these are the defaults the program itself adds:
                // 0, 1 and 0.
                Assert.Equal("0", run.Scalar("SELECT optvalue FROM options WHERE optname = '실시간CMS강제종료'"));
                Assert.Equal("1", run.Scalar("SELECT optvalue FROM options WHERE optname = '실시간CMS_일자조정'"));
                Assert.Equal("0", run.Scalar("SELECT optvalue FROM options WHERE optname = '실시간CMS_입급자명기준'"));

                Assert.Equal(0, run.Close());

                string line = "- MJ관리자 권한으로 강제 종료됩니다.(원인 파악용 - 1)";
                Assert.Contains(line, run.Output);
                Assert.Contains(line, File.ReadAllText(Path.Combine(run.Dir, "LOGS", "TorlaTra" + DateTime.Now.ToString("_yyyyMMdd") + ".log")));
                // the database was closed before the end, not dropped with the process
                Assert.Equal(aborted, run.Table("SHOW GLOBAL STATUS LIKE 'Aborted_clients'").Rows[0][1].ToString());
            }
        }
    }
}
