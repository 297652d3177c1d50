/*
 * Appends timestamped lines to log files in a LOGS folder next to the running assembly, optionally
 * echoing them to the console. The default constructor fixes a dated general log, a dated success
 * log and an undated exception log. Every file write catches and drops its own exceptions, so a
 * failed log write does not reach the caller.
 */
using System;

namespace TorlaTra
{
	class LogFile
	{
		private string filepath;
		private string succpath;
		private string exceptionfilepath;

		public LogFile()
		{
			System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();

			if (!System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executingAssembly.Location), "LOGS")))
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executingAssembly.Location), "LOGS"));
			}

			// The date suffix is taken once here, so an instance kept past midnight keeps writing
			// to the earlier day's file.
			filepath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executingAssembly.Location), "LOGS", executingAssembly.GetName().Name + DateTime.Now.ToString("_yyyyMMdd") + ".log");
			exceptionfilepath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executingAssembly.Location), "LOGS", executingAssembly.GetName().Name + @"_Exception.log");
			succpath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(executingAssembly.Location), "LOGS", executingAssembly.GetName().Name + DateTime.Now.ToString("_yyyyMMdd") + @"_Succ.log");

		}

		/// <summary>
		/// Only the general log path is set here; the exception and success paths are left unset.
		/// </summary>
		public LogFile(string filepath)
		{
			this.filepath = filepath;
		}

		public void WriteLine(string msg)
		{
			try
			{
				System.IO.File.AppendAllText(filepath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
			}
			catch (Exception)
			{
				
			}
		}

		public void WriteLineConsole(string msg)
		{

			// An empty message gets no '- ' prefix and comes out as a blank console line and a
			// timestamp-only log line.
			if (msg.Length > 0)
			{
				msg = "- " + msg;
			}


            Console.WriteLine(msg);

			WriteLine(msg);
		}

		/// <summary>
		/// Console출력은 '- ' + <code>format</code>을 출력한다.
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void WriteLineConsole(string format, params object[] args)
		{
			if (format.Length > 0)
			{
				format = "- " + format;
			}

			// Unlike the single-string overload, this one writes only to the console and not to
			// the log file.
			Console.WriteLine(string.Format(format, args));
		}



		public void WriteLineExceptionError(string msg, string exMessage)
		{
			try
			{
				System.IO.File.AppendAllText(exceptionfilepath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine + exMessage + Environment.NewLine);
			}
			catch (Exception)
			{
			}
		}

		public void WriteLineSucc(string msg)
		{
			try
			{
				System.IO.File.AppendAllText(succpath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
			}
			catch (Exception)
			{
			}
		}

		public void LogFileExists()
		{
			// The three header lines are written only when the file does not exist yet, and each
			// gets its own timestamp.
			if (!System.IO.File.Exists(filepath))
			{
				WriteLine("");
				WriteLine("[NOMOAL MONITORING]");
				WriteLine("");
			}
		}
	}
}
