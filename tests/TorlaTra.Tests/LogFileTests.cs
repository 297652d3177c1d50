/*
 * Checks that LogFile writes exception entries to a fixed TorlaTra_Exception.log and success lines
 * to a per-day _Succ.log, both in the LOGS folder beside the assembly.
 */
using System;
using System.IO;
using Xunit;

namespace TorlaTra.Tests
{
    public class LogFileTests
    {
        [Fact]
        public void ExceptionAndSuccessLinesLandInTheirOwnFiles()
        {
            string logs = Path.Combine(Path.GetDirectoryName(typeof(LogFile).Assembly.Location), "LOGS");
            string exceptionLog = Path.Combine(logs, "TorlaTra_Exception.log");
            string succLog = Path.Combine(logs, "TorlaTra" + DateTime.Now.ToString("_yyyyMMdd") + "_Succ.log");
            // A fresh Guid makes the lines unique, so text left in the same files by earlier runs
            // cannot satisfy the checks.
            string mark = Guid.NewGuid().ToString();

            LogFile log = new LogFile();
            log.WriteLineExceptionError("오류 " + mark, "상세 " + mark);
            log.WriteLineSucc("성공 " + mark);

            // The message and its detail are expected on consecutive lines.
            Assert.Contains("오류 " + mark + Environment.NewLine + "상세 " + mark, File.ReadAllText(exceptionLog));
            Assert.DoesNotContain("성공 " + mark, File.ReadAllText(exceptionLog));
            Assert.Contains("성공 " + mark, File.ReadAllText(succLog));
        }
    }
}
