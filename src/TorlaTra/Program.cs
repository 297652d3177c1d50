/*
 * Starts the program: reads UserID and the TorlaTra connection string from the app config, sets up
 * the log and database in GVar that other code shares, then hands control to
 * CmsAutoMain.CmsAutoStart.
 */
using System.Configuration;
using MjLib.DB;

namespace TorlaTra
{
    static class Program
    {
        public static string m_sDbVersion = string.Empty;
        public static string G_USERID = string.Empty;

        static void Main(string[] args)
        {
            G_USERID = ConfigurationManager.AppSettings["UserID"];

            GVar.logGlobal = new LogFile();
            GVar.logGlobal.LogFileExists();
            GVar.Db = new Database(ConfigurationManager.ConnectionStrings["TorlaTra"].ConnectionString);

            CmsAutoMain.CmsAutoStart();
        }

        /// <summary>
        /// Closes the shared database opened in Main.
        /// </summary>
        public static void CloseMainDb()
        {
            GVar.Db.Close();
        }
    }
}
