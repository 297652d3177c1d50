// Stand-in for CSA's csa.exe, the vendor's bank-inquiry module, which can't be had here.
// It reads the request Junmun.txt from its own folder (aNumber, sStartDate, sEndDate), takes that
// account's transactions between those dates from ledger.txt beside it, and writes result.txt.
// ledger.txt: one transaction a line, tab-separated:
//   account number, date yyyyMMdd (or yyyy-MM-dd, passed on as it is), order, depositor name, deposit, withdrawal, note, branch, CMS code
// An account that the ledger doesn't hold gets the error answer: 0, -1200, a message.
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Csa
{
    static class Program
    {
        static string Field(string _request, string _name)
        {
            return Regex.Match(_request, "<" + _name + ">(.*?)</" + _name + ">").Groups[1].Value;
        }

        static void Main()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string request = File.ReadAllText(Path.Combine(dir, "Junmun.txt"), Encoding.Default);
            string number = Field(request, "aNumber");
            string start = Field(request, "sStartDate");
            string end = Field(request, "sEndDate");

            string ledger = Path.Combine(dir, "ledger.txt");
            bool known = false;
            StringBuilder table = new StringBuilder("<TABLE>");
            foreach (string line in File.Exists(ledger) ? File.ReadAllLines(ledger, Encoding.Default) : new string[0])
            {
                string[] f = line.Split('\t');
                if (f.Length < 9 || f[0].Replace("-", "") != number) continue;
                known = true;
                if (string.CompareOrdinal(f[1].Replace("-", ""), start) < 0 || string.CompareOrdinal(f[1].Replace("-", ""), end) > 0) continue;

                table.Append("<DATA>");
                string[] tags = { "Gubun", "Save", "Pay", "Order", "Date", "Item", "Where", "Addition2" };
                string[] values = { f[3], f[4], f[5], f[2], f[1], f[6], f[7], f[8] };
                for (int i = 0; i < tags.Length; i++)
                    table.Append("<" + tags[i] + ">" + SecurityElement.Escape(values[i]) + "</" + tags[i] + ">");
                table.Append("</DATA>");
            }
            table.Append("</TABLE>");

            string result = known
                ? "1" + Environment.NewLine + table + Environment.NewLine
                : "0" + Environment.NewLine + "-1200" + Environment.NewLine + "등록되지 않은 계좌입니다. 자동조회를 중지합니다." + Environment.NewLine;
            File.WriteAllText(Path.Combine(dir, "result.txt"), result, Encoding.Default);
        }
    }
}
