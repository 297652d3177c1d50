/*
 * Runs an endless polling loop that reads control values from the options table and then handles
 * each office whose hidden flag is 0, roughly once a minute. For each office it loads the bankbook
 * accounts with buse = 1 and autoyn = 0. For each account it writes a request to Junmun.txt, runs
 * csa.exe, parses the XML reply in result.txt and inserts rows not already present into bank_log.
 * After each account's rows are stored, the office's unchecked deposits are matched to customers,
 * either by CMS account code or by depositor name, amount and memo. Each match becomes a receive
 * entry through RecvPayTable, and its bank_log row gets chk = 1. Static fields carry the option
 * values and the current office's bankbook table between calls, so the option setters run before
 * collection and CmsCollect must fill m_dtBankbook before SetBankLog or SelectBankLog read it.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

namespace TorlaTra
{
    public class CmsAutoMain
    {
        /// <summary>
        /// 관리할 사업장의 테이블
        /// </summary>
        private static DataTable m_dtOffice = null;
        /// <summary>
        /// Bankbook rows of the office currently being processed. CmsCollect sets it to null and
        /// reloads it per office, and both SetBankLog and SelectBankLog iterate it, so it only
        /// matches the current office after CmsCollect has returned true for that office.
        /// </summary>
        private static DataTable m_dtBankbook = null;
        /// <summary>
        /// Set to true by SetOptionPointManage when the 포인트관리 option equals its literal. Nothing in
        /// this class assigns false, so once set it stays true for the rest of the process. When
        /// true, BankbookCmsRecvSave_Det computes savepoint.
        /// </summary>
        private static bool m_bPointManage = false;
        /// <summary>
        /// Day offset added to today to get the start of the query window used by CreateSendXML and
        /// SelectBankLog. SetBfDayNum stores the option value negated: an option of 3 gives -3, so
        /// the window runs from three days ago to today. The value 1 is restored before every read
        /// and stays when the option is missing or not numeric.
        /// </summary>
        private static int m_iBfDayNum = 1;
        /// <summary>
        /// Chooses the matching mode. When false, only accounts whose bkname equals the literal in
        /// CmsCollect are queried, and deposits are matched by the CMS code read from Addition2.
        /// When true, every enabled account is queried, and deposits are matched by depositor name,
        /// balance and memo, with a small-difference discount.
        /// </summary>
        private static bool m_bOnlyGubunYn = false;

        /// <summary>
        /// Loops until CompulsionClose sees the stop flag. Each pass rereads the DB version and
        /// option values, runs one collection pass over all offices, then idles.
        /// Program.CloseMainDb is reached only after the stop flag breaks the loop.
        /// </summary>
        public static void CmsAutoStart()
        {
            int i = 0;

            while (true)
            {
                //강제종료 체크
                if (CompulsionClose()) break;

                // These are reread at the top of every pass, so edits in the options and dbversion
                // tables take effect on the next pass without a restart. The version controls
                // which bank_log columns are read and written; the other two set the date window
                // and the matching mode.
                SetDbVersion();
                SetBfDayNum();
                SetOnlyGubunYn();
                bool bret = false;

                // One-second pause before the pass work starts.
                System.Threading.Thread.Sleep(1000);

                // CMS 계좌 갱신 시간일 때
                if (bret)
                {
                    Console.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 알디스모듈 점검시간입니다");

                    for (i = 0; i < 59; i++)
                    {
                        Console.Write(".");
                        System.Threading.Thread.Sleep(1000);
                    }

                    DBSession();

                    Console.Write("\n");
                }
                else
                {
                    // One full pass: for every listed office, collect the bank history and then
                    // register the deposits.
                    AutoCmsStart_New();

                    Console.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 휴식중");
                    // Idles for about 59 seconds and prints one dot per second as a console
                    // progress indicator. Together with the one-second pause above, a new pass
                    // starts roughly a minute after the previous one ends.
                    for (i = 0; i < 59; i++)
                    {
                        Console.Write(".");
                        System.Threading.Thread.Sleep(1000);
                    }

                    // Sends the trivial query in DBSession after the idle wait, so the connection
                    // sees activity between passes.
                    DBSession();
                    Console.Write("\n");
                }
            }

            Program.CloseMainDb();
        }

        /// <summary>
        /// Runs SELECT '1' FROM DUAL through ExecuteNonQuerySilent and ignores the outcome. Its
        /// only effect is to touch the database connection.
        /// </summary>
        public static void DBSession()
        {
            string strSql = string.Empty;
            strSql = "SELECT '1' FROM DUAL";
            GVar.Db.ExecuteNonQuerySilent(strSql);
        }

        /// <summary>
        /// 강제종료 체크
        /// </summary>
        /// <returns></returns>
        static bool CompulsionClose()
        {
            string strSql = string.Empty;
            DataTable dt = null;

            // Reads the stop flag. A missing row is created with '0', and only the exact text "1"
            // stops the loop. A null table from the query is treated as keep running.
            strSql = "SELECT optvalue FROM options AS a WHERE a.optname = '실시간CMS강제종료'";
            dt = GVar.Db.GetDataTable(strSql, true, true);
            if (dt == null) return false;
            if (dt.Rows.Count == 0)
            {
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO options (optname, optvalue) VALUES('실시간CMS강제종료', '0')");
                dt = null;
                return false;
            }

            if (dt.Rows[0]["optvalue"].ToString() == "1")
            {
                // Writes the message to the log and then shows a modal MessageBox. The box blocks
                // this thread until someone dismisses it, so the loop ends only after that click.
                GVar.logGlobal.WriteLineConsole("MJ관리자 권한으로 강제 종료됩니다.(원인 파악용 - 1)");
                MessageBox.Show("MJ관리자 권한으로 강제 종료됩니다.(원인 파악용 - 1)");
                dt = null;
                return true;
            }

            dt = null;
            return false;
        }

        /// <summary>
        /// Stores dbversion.ver as text in Program.m_sDbVersion. InsertBankLog and SelectBankLog
        /// int.Parse it and add the dealnote and position columns when it is greater than 148, so
        /// it must be numeric and set before any collection.
        /// </summary>
        static void SetDbVersion()
        {
            string strSql = string.Empty;
            strSql = "SELECT ver FROM dbversion AS a";
            Program.m_sDbVersion = GVar.Db.ExecuteScalar(strSql, true);
        }

        static void SetBfDayNum()
        {
            string strSql = string.Empty;
            DataTable dt = null;

            // Reset before the read, so a failed query or a missing row falls back to 1 instead of
            // keeping the previous pass's offset.
            m_iBfDayNum = 1;
            strSql = "SELECT optvalue FROM options AS a WHERE a.optname = '실시간CMS_일자조정'";
            dt = GVar.Db.GetDataTable(strSql, true, true);

            if (dt == null)
                return;

            if (dt.Rows.Count == 0)
            {
                // A missing option row is created with '1', which the next pass turns into an
                // offset of -1 (yesterday to today).
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO options (optname, optvalue) VALUES('실시간CMS_일자조정', '1')");
            }
            else if (dt.Rows[0]["optvalue"].ToString() != "" && IsValidateNumber(dt.Rows[0]["optvalue"].ToString()))
            {
                // The text must be non-empty and pass IsValidateNumber before it is parsed.
                // Example: the text "2" parses to 2 and is negated to -2, so the window starts two
                // days before today.
                m_iBfDayNum = int.Parse(dt.Rows[0]["optvalue"].ToString());
                m_iBfDayNum = m_iBfDayNum * -1;
            }

            dt = null;
        }

        static void SetOnlyGubunYn()
        {
            string strSql = string.Empty;
            DataTable dt = null;

            // Cleared every pass, so the mode follows the current option value and does not keep
            // last pass's choice.
            m_bOnlyGubunYn = false;
            strSql = "SELECT optvalue FROM options AS a WHERE a.optname = '실시간CMS_입급자명기준'";
            dt = GVar.Db.GetDataTable(strSql, true, true);

            if (dt == null)
                return;

            if (dt.Rows.Count == 0)
            {
                // A missing option row is created with '0', which keeps the CMS-code mode.
                GVar.Db.ExecuteNonQuerySilent("INSERT INTO options (optname, optvalue) VALUES('실시간CMS_입급자명기준', '0')");
            }
            else if (dt.Rows[0]["optvalue"].ToString() != "" && IsValidateNumber(dt.Rows[0]["optvalue"].ToString()))
            {
                // Only the exact text "1" turns on name mode. Any other numeric text, such as "0"
                // or "2", leaves it off.
                if (dt.Rows[0]["optvalue"].ToString() == "1")
                    m_bOnlyGubunYn = true;
                else
                    m_bOnlyGubunYn = false;
            }

            dt = null;
        }

        /// <summary>
        /// Accepts text that double.TryParse reads with NumberStyles.Any and invariant formatting,
        /// which allows signs, separators and exponents. It then rejects text that is only the
        /// parsed number plus a leading plus sign. Example: "+5" parses to 5, removing "5" leaves
        /// "+", so the result is false. "5" leaves "", so it stays true.
        /// </summary>
        static private bool IsValidateNumber(string _sText)
        {
            bool result = false;
            double retNum;

            result = double.TryParse(_sText, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);

            if (result)
            {
                if (_sText.Replace(retNum.ToString(), "") == "+")
                    result = false;
            }
            return result;
        }


        /// <summary>
        /// One collection pass. The point-manage flag is refreshed first, because
        /// BankbookCmsRecvSave_Det reads it while registering deposits during the office loop.
        /// </summary>
        static void AutoCmsStart_New()
        {
            SetOptionPointManage();
            CmsCalculate_Detail();
        }

        static void SetOptionPointManage()
        {
            string strSql = string.Empty;
            string sVersion = string.Empty;

            // ExecuteScalar returns the option value as text. An empty result leaves
            // m_bPointManage unchanged, and only the single literal compared below sets it to
            // true.
            strSql = "SELECT a.optvalue FROM options AS a WHERE a.optname = '포인트관리'";
            sVersion = GVar.Db.ExecuteScalar(strSql, true);
            if (sVersion == "") return;

            if (sVersion == "2973")
                m_bPointManage = true;
        }

        /// <summary>
        /// Reloads the office list, then for each office calls CmsCollect to load its accounts and
        /// SetBankLog to collect and register them. It returns true on every path, and its caller
        /// ignores the result.
        /// </summary>
        static bool CmsCalculate_Detail()
        {
            #region --- 변수 ---
            int i = 0;
            #endregion
            SetOffTable();

            // A failed or empty office query means nothing is processed this pass.
            if (m_dtOffice == null) return true;
            if (m_dtOffice.Rows.Count == 0) return true;

            for (i = 0; i < m_dtOffice.Rows.Count; i++)
            {
                DataRow drOffice = m_dtOffice.Rows[i];
                // CmsCollect also returns false when its query throws or returns null, so this
                // message appears in those cases too, not only when the office has no accounts.
                if (CmsCollect(drOffice) == false)
                {
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 사업장 : [" + drOffice["compname"] + "]에 등록된 연동계좌가 없습니다.");
                }
                else
                {
                    // ocode comes from the office query as text and is parsed to an int for the
                    // bank_log and receive steps.
                    SetBankLog(int.Parse(drOffice["ocode"].ToString()));
                }
            }

            return true;
        }

        /// <summary>
        /// 이 아래서부터 실제 CSA 통신 및 데이터 처리
        /// </summary>
        static void SetBankLog(int _iOcode)
        {
            DataTable dt = null;
            DataTable dtSche = null;

            string sSql = string.Empty;

            string sPath = string.Empty;
            string edate = string.Empty;
            string firstdate = string.Empty;
            string lastdate = string.Empty;

            // The CSA folder under the application base directory holds csa.exe and the two
            // exchange files. Junmun.txt carries the request and result.txt the reply.
            sPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSA");

            // Querying bank_log with code "-1" produces a.code = -1. The table is used as a
            // container with bank_log's column layout, including the constant cmscode column, and
            // parsed reply rows are added to it.
            dt = GVar.Db.GetDataTable(SelectBankLog(-1, "-1", "", "", "", "", true, true, true), true, true);
            // One request/response cycle per account in m_dtBankbook. The file checks below use
            // return, so a file error stops the remaining accounts of this office. Error replies
            // from csa.exe use continue and move on to the next account.
            for (int r = 0; r < m_dtBankbook.Rows.Count; r++)
            {
                DataRow dr = m_dtBankbook.Rows[r];
                System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 계좌번호 : [" + dr["number"] + "] 계좌조회중...");

                //마지막 조회일 가져오기
                edate = GVar.Db.GetMaxData("bankbook", "edate", "code = " + dr["code"], false);

                string sXml_Send = string.Empty;
                string sXml_Backup = string.Empty;
                // Builds two versions of the request. The unmasked one is written to Junmun.txt.
                // The backup version replaces non-empty pwd, idnum, bpwd and ipwd values with
                // ****** and is only appended to the backup log.
                sXml_Send = CreateSendXML(dr);
                sXml_Backup = CreateSendXML(dr, true);

                string sSendFile = Path.Combine(sPath, "Junmun.txt");
                string sResultFile = Path.Combine(sPath, "result.txt");

                // 신호파일이 있으면 지워줌
                if (System.IO.File.Exists(sSendFile))
                {
                    System.IO.File.Delete(sSendFile);
                    if (System.IO.File.Exists(sSendFile))
                    {
                        System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 은행계좌 접수오류");
                        return;
                    }
                }

                // The request is written with Encoding.Default, and result.txt is read back below
                // with the same encoding.
                System.IO.File.WriteAllText(sSendFile, sXml_Send, Encoding.Default);

                // 신호파일이 있으면 지워줌
                if (System.IO.File.Exists(sResultFile))
                {
                    System.IO.File.Delete(sResultFile);
                    if (System.IO.File.Exists(sResultFile))
                    {
                        System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 은행계좌 접수오류");
                        return;
                    }
                }

                // Confirms the request file actually exists after the write before starting
                // csa.exe.
                if (!System.IO.File.Exists(sSendFile))
                {
                    System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 은행계좌 접수오류");
                    return;
                }

                string CsaFile = Path.Combine(sPath, "csa.exe");
                if (!(System.IO.File.Exists(CsaFile)))
                {
                    System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 은행계좌 접수오류 csa.exe 파일 없음");
                    return;
                }

                // Starts csa.exe with no arguments and blocks on WaitForExit. The two files are
                // the only exchange between the processes.
                System.Diagnostics.ProcessStartInfo oInfo = new System.Diagnostics.ProcessStartInfo();
                oInfo.FileName = CsaFile;

                System.Diagnostics.Process p = null;
                try
                {
                    p = System.Diagnostics.Process.Start(oInfo);
                    p.WaitForExit();
                }
                catch (System.Exception e)
                {
                    if (p != null)
                        p.Close();
                    System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 은행계좌 접수오류" + e.Message);
                }

                if (!System.IO.File.Exists(sResultFile))
                {
                    System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 은행계좌 접수오류");
                    return;
                }

                // Holds the first six lines of an error reply. Line index 1 carries the code and
                // index 2 the message shown or stored.
                string[] arrResult = new string[6];
                string text = string.Empty;
                string result_text = string.Empty;
                bool bCsaError = false;

                using (StreamReader reader = new StreamReader(sResultFile, System.Text.Encoding.Default))
                {
                    while ((text = reader.ReadLine()) != null)
                    {
                        result_text = text;

                        // Any non-empty line starting with "0" marks the reply as an error. The
                        // file is reopened from the start and its first six lines are copied; the
                        // index stops after 5. If no such line appears, result_text ends up
                        // holding the file's last line, which is the only text parsed as data.
                        if (result_text != "" && result_text.Substring(0, 1) == "0")
                        {
                            long index = 0;
                            using (StreamReader reader2 = new StreamReader(sResultFile, System.Text.Encoding.Default))
                            {
                                while ((text = reader2.ReadLine()) != null)
                                {
                                    result_text = text;

                                    arrResult[index] = result_text;
                                    index++;
                                    if (index > 5)
                                        break;
                                }
                            }

                            // Code "-1400" prints only the message line. Any other error code
                            // prints all six captured lines.
                            if (arrResult[1] == "-1400")
                            {
                                System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + arrResult[2]);
                            }
                            else
                            {
                                System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                                    string.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}\r\n{5}\r\n", arrResult[0], arrResult[1], arrResult[2], arrResult[3], arrResult[4], arrResult[5]));
                            }

                            // CSA 응답값이 -1200 일 땐, 자동연동 disable
                            if (arrResult[1] == "-1200")
                            {
                                // Sets autoyn = 1 and stores the reply message. CmsCollect selects
                                // only autoyn = 0, so the account drops out of every later pass
                                // until that flag is changed back.
                                SetBankBookAutoYn(dr, arrResult[2]);
                            }
                            bCsaError = true;
                            break;
                        }
                    }
                }

                // Error replies skip to the next account and never touch bank_log or edate.
                if (bCsaError) continue;

                // Regex.Split removes the "<TABLE>" tag, so it is put back in front of the second
                // piece. Text before the first tag is kept only in arrSplit[0] for the backup log.
                // If the line holds the tag twice, only the text between the first and second
                // occurrence is kept.
                string[] arrSplit = System.Text.RegularExpressions.Regex.Split(result_text, "<TABLE>");
                if (arrSplit.Length < 2)
                {
                    System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 계좌 조회결과가 형식에 맞지 않습니다.");
                    continue;
                }

                result_text = "<TABLE>" + arrSplit[1];
                // Cleans characters that would stop LoadXml before the document is parsed.
                result_text = ReplaceSpecialChar(result_text);

                XmlDocument xmldoc = new XmlDocument();
                // With XmlResolver set to null, LoadXml does not fetch external entities or DTDs
                // named in the reply.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(result_text);
                // The element lists are read in parallel by index: the i-th Gubun, Save, Pay,
                // Order, Date, Item and Where describe one transaction. The loop below therefore
                // requires each list to have at least as many entries as Order.
                XmlNodeList nodeTable = xmldoc.GetElementsByTagName("TABLE");
                XmlNodeList nodeGubun;
                XmlNodeList nodeSave;
                XmlNodeList nodePay;
                XmlNodeList nodeOrder;
                XmlNodeList nodeDate;
                XmlNodeList nodeItem;
                XmlNodeList nodeWhere;
                XmlNodeList nodeCode = null;

                // On first use the reply file is copied whole. Later replies are appended with a
                // timestamp, the masked request, the prefix text and the cleaned XML.
                string sBackupFile = Path.Combine(sPath, "result_back.txt");
                if (!System.IO.File.Exists(sBackupFile))
                {
                    System.IO.File.Copy(sResultFile, sBackupFile);
                }
                else
                {
                    string saveText = string.Empty;
                    saveText = "\r\n\r\n" + "날짜: " + DateTime.Now.ToString("yy-MM-dd_hh:mm:ss") + "\r\n" + sXml_Backup +
                        "\r\n" + arrSplit[0] + result_text;

                    System.IO.File.AppendAllText(sBackupFile, saveText, System.Text.Encoding.Default);
                }

                nodeGubun = xmldoc.GetElementsByTagName("Gubun");
                nodeSave = xmldoc.GetElementsByTagName("Save");
                nodePay = xmldoc.GetElementsByTagName("Pay");
                nodeOrder = xmldoc.GetElementsByTagName("Order");
                nodeDate = xmldoc.GetElementsByTagName("Date");
                nodeItem = xmldoc.GetElementsByTagName("Item");
                nodeWhere = xmldoc.GetElementsByTagName("Where");

                // In CMS-code mode, accounts whose bkname matches either literal read their CMS
                // codes from the Addition2 elements. In name mode nodeCode stays null and no
                // cmscode is set.
                if (m_bOnlyGubunYn == false)
                {
                    if (dr["bkname"].ToString() == "기업은행" || dr["bkname"].ToString() == "기업")
                        nodeCode = xmldoc.GetElementsByTagName("Addition2");
                }

                // Parsing proceeds only when TABLE has text. Then either there are no Order
                // elements, in which case no rows are added, or the first Date is neither blank
                // nor "0".
                if (nodeTable[0].InnerText != "")
                {
                    if (nodeOrder.Count <= 0 ||
                        (nodeDate[0].InnerText.Trim() != "" && nodeDate[0].InnerText.Trim() != "0"))
                    {
                        for (int i = 0; i < nodeOrder.Count; i++)
                        {
                            DataRow row = dt.NewRow();

                            row["gubun"] = nodeGubun[i].InnerText;
                            // Commas are removed before conversion: "1,500" becomes 1500.
                            // Unparseable or empty text becomes 0 through ConvertToDouble.
                            row["save"] = ConvertToDouble(nodeSave[i].InnerText.Replace(",", ""));
                            row["pay"] = ConvertToDouble(nodePay[i].InnerText.Replace(",", ""));
                            row["bkorder"] = nodeOrder[i].InnerText;
                            row["dealdate"] = nodeDate[i].InnerText;
                            row["dealnote"] = nodeItem[i].InnerText;
                            row["position"] = nodeWhere[i].InnerText;
                            row["number"] = dr["number"];

                            if (m_bOnlyGubunYn == false)
                            {
                                // cmscode is filled only when Addition2 elements exist. Otherwise
                                // the column keeps its empty default, and the CMS step later skips
                                // rows with an empty code.
                                if (nodeCode != null && nodeCode.Count != 0)
                                    row["cmscode"] = nodeCode[i].InnerText;
                            }

                            dt.Rows.Add(row);
                        }

                        // 변경할 MaxDate가 없으면 저장하지 않는다.
                        if (dt.Rows.Count > 0)
                        {
                            // The first and last parsed dealdate bound the existing-row lookup, so
                            // the lookup covers the reply's range only when the reply lists
                            // transactions in date order.
                            firstdate = dt.Rows[0]["dealdate"].ToString();
                            lastdate = dt.Rows[dt.Rows.Count - 1]["dealdate"].ToString();

                            // Loads the rows of this office, bank and account already in bank_log
                            // between the first and last dates, for the duplicate check below.
                            dtSche = GVar.Db.GetDataTable(SelectBankLog(_iOcode, "", dr["bkname"].ToString(), dr["number"].ToString(), firstdate, lastdate, false, false, false), true, true);

                            bool saveflag = true;
                            foreach (DataRow dr1 in dt.Rows)
                            {
                                // A parsed row is inserted only when no stored row has the same
                                // dealdate and bkorder text. Example: a row with date D and order
                                // "3" that was saved on a previous pass is skipped; order "4" on
                                // date D is inserted.
                                saveflag = true;
                                foreach (DataRow dr2 in dtSche.Rows)
                                {
                                    if (dr1["dealdate"].ToString() == dr2["dealdate"].ToString()
                                        && dr1["bkorder"].ToString() == dr2["bkorder"].ToString())
                                    {
                                        saveflag = false;
                                        break;
                                    }
                                }

                                if (saveflag)
                                {
                                    InsertBankLog(dr1, dr["bkname"].ToString(), dr["number"].ToString(), dr["code"].ToString());
                                }
                            }
                        }

                        if (lastdate != "")
                        {
                            string lastdate2 = lastdate;
                            bool bUpdateEdate = true;

                            // Dates without dashes are treated as yyyyMMdd and rewritten as
                            // yyyy-MM-dd so Convert.ToDateTime can read them. Example: a value
                            // like 2024XXYY becomes 2024-XX-YY. The UPDATE below still writes
                            // lastdate in its original form.
                            if (!lastdate.Contains("-"))
                            {
                                lastdate2 = lastdate.Substring(0, 4) + "-" + lastdate.Substring(4, 2) + "-" + lastdate.Substring(6, 2);
                            }

                            // 마지막 조회일 체크
                            if (edate != "" && !edate.Contains("-"))
                            {
                                // The stored edate is normalised the same way before comparing.
                                edate = edate.Substring(0, 4) + "-" + edate.Substring(4, 2) + "-" + edate.Substring(6, 2);
                            }

                            if (edate != "")
                            {
                                DateTime dtsEdate = Convert.ToDateTime(edate);
                                // edate only moves forward. When the stored date is equal to or
                                // later than the newest reply date, bUpdateEdate stays false and
                                // the bankbook row is left alone.
                                if (dtsEdate.CompareTo(Convert.ToDateTime(lastdate2)) >= 0) //작거나 :-1 같으면 :0 크면 :1
                                {
                                    bUpdateEdate = false;
                                }
                            }

                            // 조회일이 조회일 갱신일보다 작으면 > 다음 범위 부터 조회하기 위하여 갱신일을 넘긴다
                            if (bUpdateEdate)
                            {
                                sSql = "UPDATE bankbook SET edate = '" + lastdate + "' WHERE code = " + dr["code"];
                                GVar.Db.ExecuteNonQuerySilent(sSql);
                            }
                        }

                        // The count is every row parsed from this reply, including rows skipped as
                        // already present in bank_log.
                        System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 계좌번호 : [" + dr["number"] + "] : " + dt.Rows.Count.ToString() + "건 수집");

                        #region -- bank_sync 데이터에 입금처리를 한 후 bank_log에 인서트 --

                        // The parsed rows are copied into dtSche. dt is then cleared, keeping its
                        // columns, so the next account starts empty. Refresh_Sheet_BankLog uses
                        // the copy to attach CMS codes while registering deposits for this office.
                        dtSche = null;
                        dtSche = dt.Copy();
                        dt.Clear();
                        Refresh_Sheet_BankLog(_iOcode, dtSche);

                        #endregion

                        // Half-second pause after each account whose reply had content, before the
                        // next csa.exe run.
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }

        static void SetBankBookAutoYn(DataRow _nRow, string _sMsg)
        {
            string sSql = string.Empty;

            // The message text is escaped with CnvSQLData before it is embedded. The row is chosen
            // by the bankbook code of the account whose reply carried -1200.
            sSql = "UPDATE bankbook AS a SET";
            sSql = sSql + " a.autoyn = 1";
            sSql = sSql + " , a.automsg = '" + CnvSQLData(_sMsg) + "'";
            sSql = sSql + " WHERE";
            sSql = sSql + " a.code = " + _nRow["code"];

            GVar.Db.ExecuteNonQuerySilent(sSql);
        }

        /// <summary>
        /// Reloads every bank_log row of the office for the default window, from today plus
        /// m_iBfDayNum to today, across all accounts in m_dtBankbook. It then hands them to one of
        /// the two registration paths. Rows from earlier passes whose chk is still 0 are therefore
        /// picked up again while they stay inside the window.
        /// </summary>
        static void Refresh_Sheet_BankLog(int _iOcode, DataTable _dtCMS = null)
        {
            string sSql = string.Empty;
            DataTable dt = null;
            sSql = SelectBankLog(_iOcode, "", "", "", "", "", true, true, true);
            try
            {
                dt = GVar.Db.GetDataTable(sSql, true, true);
            }
            catch (System.Exception e)
            {
                // A query exception is logged and the method returns, so no deposits are
                // registered for this account's pass.
                System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 저장된 내역 조회 오류 " + e.Message);
                return;
            }

            // Nothing in the window means there is nothing to register.
            if (dt.Rows.Count == 0) return;

            sSql = string.Empty;

            // 기업은행에서만 addition2를 사용하므로 따로 체크를 안해줘도 된다
                if (m_bOnlyGubunYn == false)
                {
                    // bank_log has no stored CMS code; the query returns '' AS cmscode. Codes are
                    // copied from the freshly parsed rows when dealdate, bkorder and number all
                    // match, only for rows whose bkname equals the literal. Rows from other
                    // accounts or older passes keep '' and are filtered out later by the
                    // empty-code check.
                    foreach (DataRow row in dt.Rows)
                    {
                        if(row["bkname"].ToString() == "기업은행")
                        {
                            foreach (DataRow row2 in _dtCMS.Rows)
                            {
                                if (row["dealdate"].ToString().Equals(row2["dealdate"].ToString()) &&
                                    row["bkorder"].ToString().Equals(row2["bkorder"].ToString()) &&
                                    row["number"].ToString().Equals(row2["number"].ToString()))
                                {
                                    row["cmscode"] = row2["cmscode"];
                                }
                            }
                        }
                    }
                    // CMS-code path. Deposits are matched to customers by the customer's
                    // cms_acntnumber.
                    BankbookCmsRecvSave_Main(dt, _iOcode);
                }
                else
                {
                    //신한 및 기업은행 외 
                    BankbookGubunRecvSave_Main(dt, _iOcode);
                }
        }

        /// <summary>
        /// Adds the customer columns to the bank_log rows, finds customers whose cms_acntnumber,
        /// with dashes removed, equals a row's cmscode, and then registers each qualifying deposit
        /// through BankbookCmsRecvSave_Det. A failed registration leaves chk at 0 with no
        /// bank_sync_fail row, so the deposit is tried again on later passes while it remains in
        /// the date window.
        /// </summary>
        static void BankbookCmsRecvSave_Main(DataTable _dataTable, int _iOcode)
        {
            string strSql = string.Empty;

            int i;
            string sCmsCodes = string.Empty;
            int iFinalCounter = 0;


            if (_dataTable == null) return;
            if (_dataTable.Rows.Count == 0) return;

            // The table comes fresh from GetDataTable on each call, so adding these columns does
            // not clash with earlier calls. ccode is a string column whose default -1 is read back
            // as "-1", meaning no customer matched. curn_baln_sale stays 0 on this path; Det reads
            // it only in name mode.
            DataColumn col = null;
            col = new DataColumn("ccode", typeof(string));
            col.DefaultValue = -1;
            _dataTable.Columns.Add(col);

            col = new DataColumn("compname", typeof(string));
            _dataTable.Columns.Add(col);

            col = new DataColumn("dc", typeof(double));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);

            col = new DataColumn("pointindex", typeof(int));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);

            col = new DataColumn("pointcash", typeof(double));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);

            col = new DataColumn("curn_baln_sale", typeof(double));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);


            //cms계좌번호를 쿼리 조건으로 묶기 위한 로직
            for (i = 0; i < _dataTable.Rows.Count; i++)
            {
                if (sCmsCodes != "")
                    sCmsCodes = sCmsCodes + ",";

                sCmsCodes = sCmsCodes + "'" + CnvSQLData(_dataTable.Rows[i]["cmscode"].ToString().Replace("-", "")) + "'";
            }

            if (sCmsCodes == string.Empty)
                return;

            // Both sides are compared without dashes, so "12-34" in customer data matches a reply
            // code "1234". GROUP BY collapses duplicate customer rows with identical values.
            strSql = "SELECT code AS ccode, REPLACE(cms_acntnumber, '-', '') AS cms_acntnumber";
            strSql = strSql + ", compname, curn_baln_sale, pointindex, pointcash";
            strSql = strSql + " FROM customer WHERE REPLACE(cms_acntnumber, '-', '') in (" + sCmsCodes + ")";
            strSql = strSql + " GROUP BY code, REPLACE(cms_acntnumber, '-', '')";
            strSql = strSql + ", compname, curn_baln_sale, pointindex, pointcash";

            DataTable dt = GVar.Db.GetDataTable(strSql, true, true);

            bool bCms = false;
            if(dt != null && dt.Rows.Count > 0)
            {
                // Each bank row takes the first customer whose normalised account number equals
                // its code. bCms becomes true if at least one row matched, and unmatched rows keep
                // ccode "-1".
                foreach (DataRow  dr in _dataTable.Rows)
                {
                    foreach (DataRow drChk in dt.Rows)
                    {
                        if (drChk["cms_acntnumber"].ToString().Equals(dr["cmscode"].ToString().Replace("-", "")))
                        {
                            dr["ccode"] = drChk["ccode"];
                            dr["compname"] = drChk["compname"];
                            dr["pointindex"] = drChk["pointindex"];
                            dr["pointcash"] = drChk["pointcash"];
                            bCms = true;
                            break;
                        }      
                    }
                }
            }

            //CMS계좌 연동계좌가 없는경우 입금처리 건너뜀
            if (bCms == false)
            {
                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " CMS계좌 연동계좌 없습니다.");
                return;
            }

            for (i = 0; i < _dataTable.Rows.Count; i++)
            {
                DataRow row = _dataTable.Rows[i];
                // Registers only rows still unchecked (chk "0") that have a non-empty code, a
                // matched customer and a non-zero deposit. Withdrawal-only rows with save 0 are
                // left alone.
                if (row["chk"].ToString() == "0" && row["cmscode"].ToString().Replace("-", "") != ""
                    && row["ccode"].ToString() != "-1" && Convert.ToDouble(row["save"]) != 0)
                {
                    if (BankbookCmsRecvSave_Det(row, _iOcode))
                        iFinalCounter++;
                }
            }

            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + iFinalCounter.ToString() + "건의 입금자료 처리");
        }

        /// <summary>
        /// Name-mode path. Each unchecked deposit row with a non-zero save and no bank_sync_fail
        /// record goes through GetCustSearch. It is registered only when the returned customer
        /// query yields exactly one row.
        /// </summary>
        static void BankbookGubunRecvSave_Main(DataTable _dataTable, int _iOcode)
        {
            int i;
            string strSql = string.Empty;
            int iFinalCounter = 0;
            DataTable dt = null;

            if (_dataTable == null) return;
            if (_dataTable.Rows.Count == 0) return;

            DataColumn col = null;
            // Same extra columns as the CMS path. Here curn_baln_sale is filled from the customer,
            // because Det uses it for the small-difference discount in this mode.
            col = new DataColumn("ccode", typeof(string));
            col.DefaultValue = -1;
            _dataTable.Columns.Add(col);

            col = new DataColumn("compname", typeof(string));
            _dataTable.Columns.Add(col);

            col = new DataColumn("dc", typeof(double));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);

            col = new DataColumn("pointindex", typeof(int));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);

            col = new DataColumn("pointcash", typeof(double));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);

            col = new DataColumn("curn_baln_sale", typeof(double));
            col.DefaultValue = 0;
            _dataTable.Columns.Add(col);

            for (i = 0; i < _dataTable.Rows.Count; i++)
            {
                DataRow row = _dataTable.Rows[i];
                if (row["chk"].ToString() == "0" && Convert.ToDouble(row["save"]) != 0)
                {
                    //입금실패 테이블에 해당 건이 있으면 입금처리 건너뜀
                    if (GVar.Db.GetRowCount("bank_sync_fail", "bank_code = " + row["code"], true) == 0)
                    {
                        dt = null;
                        // GetCustSearch returns an empty string after it has already written the
                        // failure to bank_sync_fail.
                        strSql = GetCustSearch(row);

                        if (strSql != "")
                        {
                            //쿼리 실행
                            dt = GVar.Db.GetDataTable(strSql, true, true);

                            // SetCustSearchSql filters on a single customer code, so one row is
                            // expected. With zero rows the deposit is skipped and no failure is
                            // recorded.
                            if (dt != null && dt.Rows.Count == 1)
                            {
                                row["ccode"] = dt.Rows[0]["ccode"];
                                row["compname"] = dt.Rows[0]["compname"];
                                row["pointindex"] = dt.Rows[0]["pointindex"];
                                row["pointcash"] = dt.Rows[0]["pointcash"];
                                row["curn_baln_sale"] = dt.Rows[0]["curn_baln_sale"];

                                if (BankbookCmsRecvSave_Det(row, _iOcode))
                                    iFinalCounter++;
                            }
                        }
                    }
                }
            }

            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + iFinalCounter.ToString() + "건의 입금자료 처리");
        }

        /// <summary>
        /// Three-step customer search for one deposit. Step 1 matches the depositor name (gubun) to
        /// one customer. If that gives several customers, step 2 keeps those whose curn_baln_sale
        /// equals the deposit. Step 3 looks for the position text in customer memos. The first step
        /// that isolates exactly one customer returns SetCustSearchSql's query; if none does, the
        /// collected reasons go to bank_sync_fail and "" is returned.
        /// </summary>
        static string GetCustSearch(DataRow _nRow)
        {
            string strSql = string.Empty;

            string strName = CnvSQLData(_nRow["gubun"].ToString());
            string strPos = CnvSQLData(_nRow["position"].ToString());
            bool bResult = false;
            string sLog = string.Empty;
            DataTable dt = null;

            //0단계 무조건 입금자명이 일치하는 거래처가 1건
            strSql = "SELECT";
            strSql = strSql + " a.code, a.compname, a.compalias, a.ceoname, a.bigo, a.curn_baln_sale";
            strSql = strSql + " FROM customer AS a";
            strSql = strSql + " WHERE";
            // Partial matches on four columns: a depositor text that appears anywhere in compname,
            // compalias, ceoname or bigo counts. An empty name becomes LIKE '%%', which matches
            // every customer with a non-null value in those columns, so the search moves on to the
            // balance step.
            strSql = strSql + " a.compname LIKE '%" + strName + "%'";
            strSql = strSql + " OR a.compalias LIKE '%" + strName + "%'";
            strSql = strSql + " OR a.ceoname LIKE '%" + strName + "%'";
            strSql = strSql + " OR a.bigo LIKE '%" + strName + "%'";
            dt = GVar.Db.GetDataTable(strSql, true, true);

            if (dt != null)
            {
                if (dt.Rows.Count == 0)
                {
                    bResult = false;
                    sLog = "1단계 실패: 입금자명("+ strName + ")과 일치하는 거래처가 없습니다.";
                }
                else if (dt.Rows.Count == 1)
                {
                    // Exactly one name match decides the customer without looking at the amount.
                    strSql = SetCustSearchSql(dt.Rows[0]["code"].ToString());
                    bResult = true;
                }
                else if (dt.Rows.Count > 1)
                {
                    bResult = false;

                    //2단계, 현미수금과 일치하는 건 검색
                    Double dSave = Convert.ToDouble(_nRow["save"]);

                    // Filters the candidates in memory for an exact balance equal to the deposit.
                    // Example: three candidates with balances 50000, 12000 and 50000. A deposit of
                    // 12000 selects one customer; a deposit of 50000 leaves two, so this step
                    // fails.
                    string sel = string.Format("curn_baln_sale = {0}", dSave);
                    DataRow[] foundRows;
                    foundRows = dt.Select(sel);

                    if (foundRows.Length == 0) sLog = "2단계 실패: 입금자명("+ strName + ")으로 "+ dt.Rows.Count.ToString() + "건이 검색되었으나, 입금액(" + dSave.ToString() + ")과 일치하는 현미수를 가진 거래처가 없습니다.";
                    else if (foundRows.Length == 1)
                    {
                        strSql = SetCustSearchSql(foundRows[0]["code"].ToString());
                        bResult = true;
                    }
                    else sLog = "2단계 실패: 입금자명(" + strName + ")과 입금액(" + dSave.ToString() + ")이 모두 일치하는 거래처가 " + foundRows.Length.ToString() + "건으로 특정할 수 없습니다.";
                }
            }
            else
            {
                bResult = false;
                sLog = "1단계 실패: 거래처 조회 쿼리 실행 중 오류가 발생했습니다.";
            }


            // The memo step runs after any earlier failure, including a failed first query. It
            // needs a non-blank position value and exactly one customer whose bigo contains it. On
            // success the earlier failure text is cleared.
            if (bResult == false)
            {
                //3단계 : 메모검색
                if (string.IsNullOrWhiteSpace(strPos))
                {
                    sLog += " / 3단계 미실행: 위치 값이 공백이라 메모 검색을 수행하지 않았습니다.";
                }
                else
                {
                    strSql = "SELECT";
                    strSql = strSql + " a.code";
                    strSql = strSql + " FROM customer AS a";
                    strSql = strSql + " WHERE";
                    strSql = strSql + " a.bigo LIKE '%" + strPos + "%'";
                    dt = GVar.Db.GetDataTable(strSql, true, true);

                    if (dt != null)
                    {
                        if (dt.Rows.Count == 1)
                        {
                            strSql = SetCustSearchSql(dt.Rows[0]["code"].ToString());
                            bResult = true;
                            sLog = String.Empty;
                        }
                        else if (dt.Rows.Count == 0)
                        {
                            sLog += " / 3단계 실패: 메모(위치: " + strPos + ")와 일치하는 거래처가 없습니다.";
                        }
                        else
                        {
                            sLog += " / 3단계 실패: 메모(위치: " + strPos + ")와 일치하는 거래처가 " + dt.Rows.Count.ToString() + "건으로 특정할 수 없습니다.";
                        }
                    }
                    else
                    {
                        sLog += " / 3단계 실패: 거래처 조회 쿼리 실행 중 오류가 발생했습니다.";
                    }
                }
            }


            // On total failure the returned query is emptied and the deposit is written to
            // bank_sync_fail with the accumulated reasons, which keeps it out of later passes.
            if (bResult == false)
            {
                strSql = string.Empty;
                InsertBankSyncFail(_nRow, sLog);
            }

            return strSql;
        }

        /// <summary>
        /// Builds the one-customer query whose ccode, compname, curn_baln_sale, pointindex and
        /// pointcash columns the name-mode caller copies into the bank row.
        /// </summary>
        static string SetCustSearchSql(string _sCode)
        {
            string strSql = string.Empty;
            strSql = "SELECT code AS ccode, compname, curn_baln_sale, pointindex, pointcash, curn_baln_sale" +
                     " FROM customer" +
                     " WHERE" +
                     " code = '" + _sCode + "'";

            return strSql;
        }
        /// <summary>
        /// Registers one deposit. It fills a new receive row built from the empty template, inserts
        /// it through RecvPayTable.InsertRow_Biz, and sets bank_log chk = 1 for the source row. It
        /// returns true only when the insert succeeds and the UPDATE affects at least one row.
        /// </summary>
        static bool BankbookCmsRecvSave_Det(DataRow _dMainRow, int _iOcode)
        {
            string strSql = string.Empty;
            DataRow drRow = null;
            RecvPayTable tbl = new RecvPayTable(GVar.Db);
            // GetEmptyDataTable supplies the receive column layout. The copy gives RecvPayTable a
            // table to create the new row from.
            DataTable dtEmpty = GetEmptyDataTable().Copy();

            drRow = tbl.GetNewRow(dtEmpty);

            //현미수금이 입금액보다 많고, 1000원 미만일때만 할인금액으로 처리해준다.
            double dDc = 0;
            // Name mode only. When the deposit is below the customer's balance and the gap is
            // under 1000, the gap becomes the discount. Example: balance 50500 and deposit 50000
            // give dc 500. Balance 52000 gives a gap of 2000, so dc stays 0.
            if (m_bOnlyGubunYn == true)
            {
                double dbSave = Convert.ToDouble(_dMainRow["save"]);
                double dbSale = Convert.ToDouble(_dMainRow["curn_baln_sale"]);

                if (dbSave < dbSale)
                {
                    double dResult = dbSale - dbSave;

                    if (dResult < 1000)
                    {
                        dDc = dResult;
                    }
                    else
                    {
                        dDc = 0;
                    }
                }
            }

            drRow["ocode"] = _iOcode;
            // Type 6 is the value GetEmptyDataTable's bankbook join requires, linking subcode to
            // the bankbook row.
            drRow["type"] = 6;
            drRow["amount"] = _dMainRow["save"];     //입금액
            drRow["dc"] = dDc;                       //할인

            drRow["fee"] = 0;
            drRow["savepoint"] = 0;
            drRow["usepoint"] = 0;
            drRow["ccode"] = _dMainRow["ccode"];
            // dealdate is read as yyyyMMdd text. Characters 0–3, 4–5 and 6–7 are joined with
            // dashes and converted to a DateTime.
            drRow["dealdate"] = Convert.ToDateTime(_dMainRow["dealdate"].ToString().Substring(0, 4) + "-" + _dMainRow["dealdate"].ToString().Substring(4, 2) + "-" + _dMainRow["dealdate"].ToString().Substring(6, 2));
            drRow["regucode"] = "00";                           //00
            drRow["deallistno"] = DBNull.Value;                 //DBNull.Value
            drRow["input_type"] = (int)Receive.input_type_e.실시간CMS; //80

            // Both values come from the bankbook row with this account number. submemo is "bkname
            // name(number)" cut to 30 characters by left().
            drRow["subcode"] = GVar.Db.ExecuteScalar("SELECT code FROM bankbook WHERE number = '" + _dMainRow["number"] + "'", true);
            drRow["submemo"] = GVar.Db.ExecuteScalar("SELECT left(concat(bkname, ' ', name, '(', number, ')'), 30) FROM bankbook WHERE number = '" + _dMainRow["number"] + "'", true);
            drRow["gcode"] = 0; //상품권
            drRow["b_logcode"] = _dMainRow["code"]; //은행 로그코드
            drRow["ret_pair_code"] = 0;
            drRow["userstype"] = "";

            // The stored balance is the customer's current curn_baln_sale minus everything this
            // entry settles. Example: balance 50500, amount 50000, fee 0, dc 500 and usepoint 0
            // give 0.
            drRow["curn_baln_sale"] = GetRecvPayPrice(drRow["ccode"].ToString()) - ((double)drRow["amount"] + (double)drRow["fee"] + (double)drRow["dc"] + (double)drRow["usepoint"]);

            // Points are earned only when the point option is on and the customer's pointindex is
            // 1. savepoint = round(save × pointcash / 100). Example: save 30000 with pointcash 2
            // gives 600.
            if (m_bPointManage == true)
            {
                // 포인트 관리 옵션사용시만
                if (ConvertToInt(_dMainRow["pointindex"].ToString()) == 1)
                    drRow["savepoint"] = Math.Round(ConvertToDouble(_dMainRow["save"].ToString()) * (ConvertToDouble(_dMainRow["pointcash"].ToString()) / 100));
            }

            

            /* 입금등록 */
            if (tbl.InsertRow_Biz(drRow, true, TableBase.BizMode.SALE, true) == false)
            {
                // In CMS-code mode the failure is only logged, so chk stays 0 and the deposit is
                // retried later. In name mode it is also written to bank_sync_fail, which stops
                // later attempts.
                if (m_bOnlyGubunYn == false)
                {
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 입금실패, CMS계좌[" + _dMainRow["cmscode"].ToString().Replace("-", "") + "]");
                }
                else
                {
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 입금처리시실패, 입금자명[" + _dMainRow["gubun"].ToString().Replace("-", "") + "]");
                    InsertBankSyncFail(_dMainRow, "입금처리시 오류가 발생한 자료입니다.");
                }
                return false;
            }

            /* 입금 처리된 건 bank_log에 반영 changed chk*/
            strSql = "UPDATE bank_log SET chk = 1";
            // Setting chk = 1 takes the row out of every later registration pass, because both
            // paths require chk "0".
            strSql = strSql + " WHERE code = " + _dMainRow["code"];

            // 입금처리 쿼리실행
            if (GVar.Db.ExecuteNonQuerySilent(strSql) > 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns a receive query joined to customer, local_user, bankbook and constrt, filtered
        /// on m.code = -1. Det uses it only for its column layout when creating the new receive
        /// row.
        /// </summary>
        private static DataTable GetEmptyDataTable()
        {
            string strSql = string.Empty;

            strSql = " select ";
            strSql = strSql + " m.code, m.dealdate, ";
            strSql = strSql + " m.ocode, m.ccode, c.compalias, c.compname, ";
            strSql = strSql + " m.amount, (m.amount + m.dc + m.usepoint + m.fee) AS total, m.dc, m.type, ";
            strSql = strSql + " m.fee, m.subcode, m.subMemo, ";
            strSql = strSql + " m.expiredate, m.regucode, ";
            strSql = strSql + " e3.name as charge_name, m.bigo, ";
            strSql = strSql + " m.deallistno, m.input_type, ";
            strSql = strSql + " bb.name as bkname, ";
            strSql = strSql + " m.`savepoint`, ";
            strSql = strSql + " m.usepoint, ";
            strSql = strSql + " m.amount + m.dc + m.usepoint as oldtot, ";
            strSql = strSql + " m.usepoint - m.`savepoint` as oldpoint, ";
            strSql = strSql + " m.gcode, ct.constname as constname, m.userstype,";
            strSql = strSql + " m.b_logcode, m.ret_pair_code, c.curn_baln_sale, c.curn_baln_buy";
            strSql = strSql + " from receive AS m ";
            strSql = strSql + " inner join customer AS c on m.ccode = c.code ";
            strSql = strSql + " left join local_user AS e3 on m.regucode = e3.code ";
            strSql = strSql + " LEFT JOIN bankbook AS bb on m.subcode = bb.code and m.type = 6";
            strSql = strSql + " LEFT JOIN constrt AS ct ON m.gcode = ct.code ";
            strSql = strSql + " where m.code = -1";

            return GVar.Db.GetDataTable(strSql, true, true);
        }
        /// <summary>
        /// Returns the customer's curn_baln_sale, or 0 when no customer row is found. An empty code
        /// is turned into -1 before the lookup; any other code must parse as an int.
        /// </summary>
        private static double GetRecvPayPrice(string _code)
        {
            string sSql = string.Empty;
            double baln = 0;

            if (_code == "") _code = "-1";

            sSql = " SELECT a.curn_baln_buy, a.curn_baln_sale FROM customer as a";
            sSql = sSql + " WHERE a.code = " + int.Parse(_code);

            DataTable dt = GVar.Db.GetDataTable(sSql, true, true);
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];

                double buy = double.Parse(dr["curn_baln_buy"].ToString());
                double sale = double.Parse(dr["curn_baln_sale"].ToString());

                baln = sale;
            }
            else
                baln = 0;

            return baln;
        }

        // bank_log에 입력한다
        static void InsertBankLog(DataRow _dr, string _bkname, string _acntnumber, string _bankbookcode)
        {
            string sSql = string.Empty;

            sSql = "INSERT INTO bank_log";
            sSql = sSql + " (bkname, number, dealdate, gubun, save, pay, bkorder";
            // dealnote and position are written only when the DB version is above 148, the same
            // threshold SelectBankLog uses when reading them back.
            if (int.Parse(Program.m_sDbVersion) > 148)
            {
                sSql = sSql + " , dealnote, position";
            }
            sSql = sSql + " )";
            sSql = sSql + " VALUES ( ";
            sSql = sSql + "  '" + _bkname + "'";
            sSql = sSql + ", '" + _acntnumber + "'";
            // The text fields pass through CnvSQLData, so quotes and backslashes in reply data are
            // doubled before being embedded.
            sSql = sSql + ", '" + CnvSQLData(_dr["dealdate"].ToString()) + "'";
            sSql = sSql + ", '" + CnvSQLData(_dr["gubun"].ToString()) + "'";
            sSql = sSql + ", " + _dr["save"];
            sSql = sSql + ", " + _dr["pay"];
            sSql = sSql + ", '" + CnvSQLData(_dr["bkorder"].ToString()) + "'";
            if (int.Parse(Program.m_sDbVersion) > 148)
            {
                sSql = sSql + ", '" + CnvSQLData(_dr["dealnote"].ToString()) + "'";
                sSql = sSql + ", '" + CnvSQLData(_dr["position"].ToString()) + "'";
            }
            sSql = sSql + ")";

            GVar.Db.ExecuteNonQuerySilent(sSql);
        }

        /// <summary>
        /// Builds the bank_log query joined to bankbook. With _code set, it filters on that code
        /// alone. Otherwise it filters by bank name, account number (dashes removed on both sides),
        /// dealdate window and, if given, office. The window defaults to today plus m_iBfDayNum
        /// through today, as yyyyMMdd text: an offset of -2 gives the day before yesterday through
        /// today.
        /// </summary>
        static string SelectBankLog(int _ocode = -1, string _code = "", string _sBknames = "", string _sNumbers = "", string _sDate = "", string _eDate = "", bool bGubun = true, bool bUseType = true, bool bRdoGubun = true)
        {
            string strSql = string.Empty;
            string sBknames = string.Empty;
            string sNumber = string.Empty;
            string sSDate = string.Empty;
            string sEDate = string.Empty;

            if (_sDate == "")
            {
                DateTime dtsFrom = DateTime.Today;
                dtsFrom = dtsFrom.AddDays(m_iBfDayNum);
                sSDate = dtsFrom.ToString("yyyyMMdd");

                dtsFrom = DateTime.Today;
                sEDate = dtsFrom.ToString("yyyyMMdd");
            }
            else
            {
                sSDate = _sDate;
                sEDate = _eDate;
            }

            // The default name and number lists come from every account in m_dtBankbook, so the
            // query covers all accounts of the current office unless single values are passed.
            for (int i = 0; i < m_dtBankbook.Rows.Count; i++)
            {
                DataRow dr = m_dtBankbook.Rows[i];
                sBknames = sBknames + "'" + dr["bkname"] + "',";
                sNumber = sNumber + "'" + dr["number"] + "',";
            }

            if (_sBknames == "")
            {
                // Removes the trailing comma left by the loop. Example: 'A','B', becomes 'A','B'.
                if (sBknames.Length > 0)
                    sBknames = sBknames.Substring(0, sBknames.Length - 1);
            }
            else
            {
                sBknames = "'" + _sBknames + "'";
            }

            if (_sNumbers == "")
            {
                if (sNumber.Length > 0)
                    sNumber = sNumber.Substring(0, sNumber.Length - 1);
            }
            else
            {
                sNumber = "'" + _sNumbers + "'";
            }

            strSql = "SELECT a.code, a.bkname, a.number, a.dealdate, a.gubun";

            if (int.Parse(Program.m_sDbVersion) > 148)
            {
                strSql = strSql + ", a.dealnote, a.position";
            }

            strSql = strSql + ", a.save, a.pay, a.bkorder, a.chk, b.code as bankbook_code, b.name as bankbook_name";
            // A constant empty cmscode column gives callers a slot to fill. Refresh_Sheet_BankLog
            // copies codes into it from the parsed reply in CMS-code mode.
            strSql = strSql + ", '' AS cmscode";
            strSql = strSql + " FROM bank_log AS a";
            strSql = strSql + " INNER JOIN bankbook AS b ON a.number = b.number";
            strSql = strSql + " WHERE ";

            if (_code != "")
            {
                strSql = strSql + " a.code = " + _code;
            }
            else
            {
                strSql = strSql + " a.bkname in (" + sBknames + ")";
                strSql = strSql + " AND REPLACE(a.number, '-', '') in (" + sNumber.Replace("-", "") + ")";
                strSql = strSql + " AND a.dealdate BETWEEN " + "'" + sSDate + "'" + " AND " + "'" + sEDate + "'";

                if (_ocode != -1)
                {
                    strSql = strSql + " AND b.ocode = " + _ocode;
                }
            }

            // Sorted by date, then bank, account and order, so deposits are registered oldest
            // first.
            strSql = strSql + " ORDER BY a.dealdate, a.bkname, a.number, a.bkorder";

            return strSql;
        }

        /// <summary>
        /// Loads the office's accounts that have buse = 1 and autoyn = 0, limited in CMS-code mode
        /// to one bank name. Several columns are converted by the database before they are
        /// returned, and CreateSendXML sends them. It returns false when the query throws, returns
        /// null or finds no rows.
        /// </summary>
        static bool CmsCollect(DataRow _nRow)
        {

            // Cleared first, so a failed query cannot leave the previous office's accounts in
            // place for SetBankLog.
            m_dtBankbook = null;
            string sSql = string.Empty;

            sSql = sSql + "SELECT a.code, a.name, a.number, convert(decode(pwd,'YOUR_DECODE_KEY') using utf8) as pwd, bid, convert(decode(bpwd,'YOUR_DECODE_KEY') using utf8) AS bpwd";
            sSql = sSql + ", convert(decode(idnum,'YOUR_DECODE_KEY') using utf8) as idnum, convert(decode(ipwd,'YOUR_DECODE_KEY') using utf8) as ipwd, part ";
            sSql = sSql + ", a.bkname";
            sSql = sSql + ", a.atype";
            sSql = sSql + " FROM bankbook AS a";
            sSql = sSql + " WHERE a.buse = 1";
            sSql = sSql + " AND a.ocode = " + _nRow["ocode"];
            sSql = sSql + " AND a.autoyn = 0";
            if (m_bOnlyGubunYn == false)
            {
                sSql = sSql + " AND a.bkname = '기업은행'";
            }
            sSql = sSql + " ORDER BY a.name";

            try
            {
                m_dtBankbook = GVar.Db.GetDataTable(sSql, true, true);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 쿼리오류" + e.Message);
                return false;
            }

            if (m_dtBankbook == null)
                return false;

            if (m_dtBankbook.Rows.Count == 0)
                return false;


            return true;
        }


        static void SetOffTable()
        {
            string sSql = string.Empty;

            // Only offices with hidden = 0 are listed, in code order, which is the order
            // CmsCalculate_Detail visits them.
            sSql = "SELECT a.code AS ocode, a.compname FROM office AS a WHERE a.hidden = 0 ORDER BY a.code";

            try
            {
                m_dtOffice = GVar.Db.GetDataTable(sSql, true, true);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 쿼리오류" + e.Message);
            }
        }

        /// <summary>
        /// Builds the request as a flat run of tags with no enclosing root element. With bBackUpUse
        /// true, non-empty pwd, idnum, bpwd and ipwd values are replaced by ****** so the logged
        /// copy does not contain them.
        /// </summary>
        static string CreateSendXML(DataRow dr, bool bBackUpUse = false)
        {
            string strResult = string.Empty;

            strResult = "";
            strResult = strResult + "<sCode>102</sCode>";
            strResult = strResult + "<sName>내역조회</sName>";
            // The bank name's code string goes through ConvertToInt, which drops leading zeros,
            // and then "88" is replaced by "26". Example: "003" gives "3", "088" gives "26", and
            // an unknown name's "000" gives "0".
            strResult = strResult + "<bCode>" + ConvertToInt(changeBankCode(dr["bkname"].ToString())).ToString().Replace("88", "26") + "</bCode>";
            strResult = strResult + "<bType>B</bType>";
            strResult = strResult + "<bName>" + dr["bkname"] + "</bName>";
            strResult = strResult + "<Idx>01</Idx>";
            strResult = strResult + "<aNumber>" + dr["number"].ToString().Replace("-", "") + "</aNumber>";

            // The part value decides which value is sent. When part is "0", pwd goes in aPwd and
            // abCertPass is empty. For any other part, aPwd is empty and ipwd goes in abCertPass.
            if (dr["part"].ToString() == "0")
            {
                if (bBackUpUse == false)
                {
                    strResult = strResult + "<aPwd>" + dr["pwd"] + "</aPwd>";
                }
                else
                {
                    if (dr["pwd"].ToString() != "")
                    {
                        strResult = strResult + "<aPwd>******</aPwd>";
                    }
                    else
                    {
                        strResult = strResult + "<aPwd></aPwd>";
                    }
                }
            }
            else
            {
                strResult = strResult + "<aPwd></aPwd>";
            }

            strResult = strResult + "<aType>" + dr["atype"] + "</aType>";
            strResult = strResult + "<aName>" + dr["bkname"] + "</aName>";
            strResult = strResult + "<aOwner>" + dr["name"] + "</aOwner>";

            if (bBackUpUse == false)
            {
                strResult = strResult + "<uIDNum>" + dr["idnum"] + "</uIDNum>";
            }
            else
            {
                if (dr["idnum"].ToString() != "")
                {
                    strResult = strResult + "<uIDNum>******</uIDNum>";
                }
                else
                {
                    strResult = strResult + "<uIDNum></uIDNum>";
                }
            }

            strResult = strResult + "<abID>" + dr["bid"] + "</abID>";

            if (bBackUpUse == false)
            {
                strResult = strResult + "<abPwd>" + dr["bpwd"] + "</abPwd>";
            }
            else
            {
                if (dr["bpwd"].ToString() != "")
                {
                    strResult = strResult + "<abPwd>******</abPwd>";
                }
                else
                {
                    strResult = strResult + "<abPwd></abPwd>";
                }
            }

            strResult = strResult + "<abCert></abCert>";

            if (dr["part"].ToString() == "0")
            {
                strResult = strResult + "<abCertPass></abCertPass>";
            }
            else
            {
                if (bBackUpUse == false)
                {
                    strResult = strResult + "<abCertPass>" + dr["ipwd"] + "</abCertPass>";
                }
                else
                {
                    if (dr["ipwd"].ToString() != "")
                    {
                        strResult = strResult + "<abCertPass>******</abCertPass>";
                    }
                    else
                    {
                        strResult = strResult + "<abCertPass></abCertPass>";
                    }
                }
            }

            // Same window as SelectBankLog's default: today plus m_iBfDayNum through today, both
            // as yyyyMMdd.
            strResult = strResult + "<sStartDate>";
            DateTime dtsFrom = DateTime.Today;
            dtsFrom = dtsFrom.AddDays(m_iBfDayNum);
            strResult = strResult + dtsFrom.ToString("yyyy-MM-dd").Replace("-", "") + "</sStartDate>";
            strResult = strResult + "<sEndDate>";
            dtsFrom = DateTime.Today;
            strResult = strResult + dtsFrom.ToString("yyyy-MM-dd").Replace("-", "") + "</sEndDate>";

            strResult = strResult + "<fSkipOutput>0</fSkipOutput><fSkipInput>0</fSkipInput>";
            strResult = strResult + "<ADDITION1>1</ADDITION1>";
            strResult = strResult + "<projCode>ralnetia</projCode>";
            strResult = strResult + "<userID>" + Program.G_USERID + "</userID>";

            return strResult;
        }

        /// <summary>
        /// Null or empty text gives 0. Otherwise double.TryParse with the current culture is used,
        /// and any text it rejects also gives 0.
        /// </summary>
        static double ConvertToDouble(string _value)
        {
            double dValue = 0;

            if (_value == null || _value == string.Empty)
            {
                dValue = 0;
            }
            else
            {
                if (!double.TryParse(_value, out dValue))
                    dValue = 0;
            }

            return dValue;
        }

        /// <summary>
        /// Prepares the reply for LoadXml. "&lt;주&gt;" becomes "(주)", and every "&amp;" is removed.
        /// Then each Gubun element's inner text is scanned. When the inner text contains "&lt;",
        /// that character becomes "&amp;lt;" and any "&gt;" becomes "&amp;gt;": "a&lt;b&gt;c" turns
        /// into "a&amp;lt;b&amp;gt;c". Each replacement applies to every occurrence of that inner
        /// text in the whole string.
        /// </summary>
        static string ReplaceSpecialChar(string sXML)
        {
            string result = sXML;

            result = result.Replace("<주>", "(주)");
            result = result.Replace("&", "");

            int iFirst, iEnd;
            string sGubunInner = string.Empty;
            string sGubunInner_r = string.Empty;

            iFirst = 0;
            iEnd = 0;
            while (true)
            {
                bool bchg = false;
                // Searching from iFirst + 1 never checks index 0. The input here starts with
                // "<TABLE>", so no Gubun tag can sit there.
                iFirst = result.IndexOf("<Gubun>", iFirst + 1);

                if (iFirst == -1)
                    break;

                iEnd = result.IndexOf("</Gubun>", iFirst + 1);

                sGubunInner = result.Substring(iFirst + 7, iEnd - iFirst - 7);
                if (sGubunInner != "" && sGubunInner.Contains("<"))
                {
                    sGubunInner_r = sGubunInner.Replace("<", "&lt;");
                    bchg = true;
                }

                if (sGubunInner_r != "" && sGubunInner.Contains(">"))
                {
                    sGubunInner_r = sGubunInner_r.Replace(">", "&gt;");
                    bchg = true;
                }

                if (bchg)
                {
                    result = result.Replace(sGubunInner, sGubunInner_r);
                }
            }

            return result;
        }

        /// <summary>
        /// Escapes text for a quoted SQL literal. Text is cut at the first NUL when the NUL appears
        /// after the first character, then single quotes and backslashes are doubled. Example:
        /// it's\x becomes it''s\\x.
        /// </summary>
        static string CnvSQLData(string _sData)
        {
            string result = _sData;
            if (result.IndexOf('\0') > 0)
                result = result.Substring(0, result.IndexOf('\0'));
            result = result.Replace("'", "''");

            result = result.Replace("\\", "\\\\");

            return result;
        }


        /// <summary>
        /// Parses with int.TryParse. When that fails, Boolean.TrueString gives 1 and everything
        /// else gives 0, including FalseString and null or empty input.
        /// </summary>
        static int ConvertToInt(string _value)
        {
            int iValue = 0;

            if (_value == null || _value == string.Empty)
            {
                iValue = 0;
            }
            else
            {
                if (!int.TryParse(_value, out iValue))
                {
                    if (_value == System.Boolean.TrueString)
                        iValue = 1;
                    else if (_value == System.Boolean.FalseString)
                        iValue = 0;
                }
            }

            return iValue;
        }


        /// <summary>
        /// Maps the listed bank name spellings to three-digit code strings, with several spellings
        /// sharing one code. The match is exact and case-sensitive except for the spelled-out
        /// variants, and any other name gives "000".
        /// </summary>
        static string changeBankCode(string bkname)
        {
            string result = "000";

            switch (bkname)
            {
                case "한국은행":
                    result = "001";
                    break;
                case "산업은행":
                case "한국산업은행":
                    result = "002";
                    break;
                case "기업은행":
                case "중소기업은행":
                    result = "003";
                    break;
                case "국민은행":
                    result = "004";
                    break;
                case "외환은행":
                    result = "005";
                    break;
                case "수협":
                    result = "007";
                    break;
                case "농협":
                case "NH농협":
                case "nh농협":
                    result = "011";
                    break;
                case "우리은행":
                    result = "020";
                    break;
                case "제일은행":
                case "SC제일은행":
                case "sc제일은행":
                    result = "023";
                    break;
                case "(구)신한은행":
                case "신한은행(구)":
                    result = "026";
                    break;
                case "씨티은행":
                case "시티은행":
                case "한미은행":
                case "한미(씨티)은행":
                    result = "027";
                    break;
                case "대구은행":
                    result = "031";
                    break;
                case "부산은행":
                    result = "032";
                    break;
                case "광주은행":
                    result = "034";
                    break;
                case "제주은행":
                    result = "035";
                    break;
                case "전북은행":
                    result = "037";
                    break;
                case "경남은행":
                    result = "039";
                    break;
                case "새마을금고":
                case "새마을":
                    result = "045";
                    break;
                case "신협":
                    result = "048";
                    break;
                case "우체국":
                    result = "071";
                    break;
                case "하나은행":
                    result = "081";
                    break;
                case "신한은행":
                    result = "088";
                    break;
                case "케이벵크":
                    result = "089";
                    break;
                case "카카오뱅크":
                    result = "090";
                    break;
            }

            return result;
        }

        /// <summary>
        /// 입금처리에 실패한 건은 bank_sync_fail 테이블에 인서트
        /// </summary>
        static void InsertBankSyncFail(DataRow _dr, string _sMsg)
        {
            string sSql = string.Empty;


            // A row is inserted only when none exists for this bank_log code, so repeated failures
            // keep the first recorded reason. bankbook_code and bankbook_name come from
            // SelectBankLog's join columns, and data_created is set by now().
            if (GVar.Db.GetRowCount("bank_sync_fail", "bank_code = " + _dr["code"], true) == 0)
            {
                sSql = "INSERT INTO bank_sync_fail";
                sSql = sSql + " (bank_code, bkname, number, dealdate, gubun, save, pay, failbigo, bankbook_code, bankbook_name, data_created)";
                sSql = sSql + " VALUES ( ";
                sSql = sSql + _dr["code"];
                sSql = sSql + ", '" + _dr["bkname"] + "'";
                sSql = sSql + ", '" + _dr["number"] + "'";
                sSql = sSql + ", '" + CnvSQLData(_dr["dealdate"].ToString()) + "'";
                sSql = sSql + ", '" + CnvSQLData(_dr["gubun"].ToString()) + "'";
                sSql = sSql + ", " + _dr["save"];
                sSql = sSql + ", " + _dr["pay"];
                sSql = sSql + ", '" + _sMsg + "'";
                sSql = sSql + ", " + _dr["bankbook_code"];
                sSql = sSql + ", '" + _dr["bankbook_name"] + "'";
                sSql = sSql + ", now()";
                sSql = sSql + ")";

                GVar.Db.ExecuteNonQuerySilent(sSql);
            }
        }
    }
}
