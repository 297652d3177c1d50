/*
 * Runs TorlaTra once against a seeded database and a bank ledger, then checks what its three
 * passes left behind. DepositRun is shared through IClassFixture and builds the whole run in its
 * constructor. It writes the seed SQL and ledger.txt, makes a change between rests, then forces
 * the close and keeps the exit code. The facts only read tables and the CSA folder afterwards, so
 * their order does not matter.
 */
using System;
using System.IO;
using Xunit;

namespace TorlaTra.Tests
{
    /// <summary>
    /// One run of the loop over three passes: CMS code mode; depositor name mode;
    /// name mode again after a customer that matches the failed deposit was added.
    /// In pass 1 the unknown account 가계좌 comes first; 나라계좌's bank gives its dates with dashes.
    /// </summary>
    public sealed class DepositRun : IDisposable
    {
        public static readonly string Today = DateTime.Today.ToString("yyyyMMdd");
        public static readonly string Yesterday = DateTime.Today.AddDays(-1).ToString("yyyyMMdd");
        /// <summary>
        /// The dashed form is what bankbook 4's edate is expected to end as, unchanged from its
        /// ledger line.
        /// </summary>
        public static readonly string TodayDashed = DateTime.Today.ToString("yyyy-MM-dd");
        public readonly ProgramRun Run;
        public readonly int ExitCode;

        public DepositRun()
        {
            // Pass 1 runs in CMS code mode because 실시간CMS_입급자명기준 starts at '0'. Customers 1 and 2
            // hold CMS codes that equal the ledger's codes only once dashes are ignored, on one
            // side or the other.
            Run = new ProgramRun(@"
INSERT INTO options VALUES ('실시간CMS강제종료', '0'), ('실시간CMS_일자조정', '1'), ('실시간CMS_입급자명기준', '0'), ('포인트관리', '2973');
INSERT INTO office (compname) VALUES ('본사');
INSERT INTO bankbook (code, ocode, name, bkname, number, pwd, idnum, edate) VALUES
 (1, 1, '나계좌', '기업은행', '123-456-789', ENCODE('1234', 'YOUR_DECODE_KEY'), ENCODE('8001011234567', 'YOUR_DECODE_KEY'), NULL),
 (2, 1, '가계좌', '기업은행', '999-000-111', NULL, NULL, NULL),
 (3, 1, '다계좌', '국민은행', '555-66-777', ENCODE('5678', 'YOUR_DECODE_KEY'), NULL, NULL),
 (4, 1, '나라계좌', '신한은행', '777-88-999', NULL, NULL, '" + Yesterday + @"');
INSERT INTO customer (code, compname, bigo, cms_acntnumber, curn_baln_sale, pointindex, pointcash) VALUES
 (1, '한빛상사', '', '111-222-33', 300000, 1, 1),
 (2, '대한상회', '', '44455566', 50000, 0, 1),
 (3, '가나상사', '', '', 50500, 0, 0),
 (4, '김철수', '', '', 30000, 0, 0),
 (5, '김철수', '', '', 20000, 0, 0),
 (6, '다라상회', '역삼지점 거래처', '', 70000, 0, 0);");

            // Columns are account, date, order, depositor, deposit, withdrawal, note, branch and
            // CMS code. The second line's account lacks dashes but still belongs to 123-456-789.
            // 999-000-111 has no lines and gets the unknown-account answer.
            File.WriteAllLines(Path.Combine(Run.Dir, "CSA", "ledger.txt"), new[]
            {
                "123-456-789\t" + Yesterday + "\t1\t한빛상사\t100000\t0\t입금\t역삼\t11122233",
                "123456789\t" + Today + "\t1\t(주)대한\t50,000\t0\t입금\t강남\t444-555-66",
                "777-88-999\t" + TodayDashed + "\t1\t출금\t0\t5000\t출금\t\t",
                "555-66-777\t" + Today + "\t1\t가나상사\t50000\t0\t입금\t\t",
                "555-66-777\t" + Today + "\t2\t김철수\t20000\t0\t입금\t\t",
                "555-66-777\t" + Today + "\t3\t이영희\t70000\t0\t입금\t역삼지점\t",
                "555-66-777\t" + Today + "\t4\t박무명\t10000\t0\t입금\t\t",
                "555-66-777\t" + Today + "\t5\t출금\t0\t3000\t출금\t\t",
            });

            Run.Start();
            Run.WaitForRest(1);
            // Switches to name mode only after pass 1 has begun its rest, so pass 2 is the first
            // pass to see it.
            Run.Exec("UPDATE options SET optvalue = '1' WHERE optname = '실시간CMS_입급자명기준'");
            Run.WaitForRest(2);
            // Customer 7 has the name and amount of the deposit that found no customer in pass 2,
            // and exists only from pass 3 on.
            Run.Exec("INSERT INTO customer (code, compname, curn_baln_sale) VALUES (7, '박무명', 10000)");
            Run.WaitForRest(3);
            ExitCode = Run.Close();
        }

        public void Dispose()
        {
            Run.Dispose();
        }
    }

    public class DepositTests : IClassFixture<DepositRun>
    {
        readonly ProgramRun m_run;

        public DepositTests(DepositRun _fixture)
        {
            m_run = _fixture.Run;
            // Every fact fails at once if the forced close did not end with exit code 0.
            Assert.Equal(0, _fixture.ExitCode);
        }

        /// <summary>
        /// Balance and points as one string, e.g. "200000/1000".
        /// </summary>
        string Customer(int _code)
        {
            return m_run.Scalar("SELECT CONCAT(curn_baln_sale, '/', curnpoint) FROM customer WHERE code = " + _code);
        }

        [Fact]
        public void BankInquiryKeepsNewTransactionsAndMovesEdate()
        {
            // 8 is every ledger line of the three known accounts (2 + 1 + 5), each saved once
            // despite three passes.
            Assert.Equal("8", m_run.Scalar("SELECT COUNT(*) FROM bank_log"));
            Assert.Equal("2", m_run.Scalar("SELECT COUNT(*) FROM bank_log WHERE number = '123-456-789'"));
            // The ledger's "50,000" is expected to be stored without the comma, with the branch in
            // position.
            Assert.Equal("50000/0/강남", m_run.Scalar("SELECT CONCAT(save, '/', pay, '/', position) FROM bank_log WHERE gubun = '(주)대한'"));
            Assert.Equal(DepositRun.Today, m_run.Scalar("SELECT edate FROM bankbook WHERE code = 1"));
            Assert.Equal(DepositRun.TodayDashed, m_run.Scalar("SELECT edate FROM bankbook WHERE code = 4"));

            // the last request (다계좌) with its bank code, decoded password and date range; its copy masked
            string request = File.ReadAllText(Path.Combine(m_run.Dir, "CSA", "Junmun.txt"));
            Assert.Contains("<bCode>4</bCode>", request);
            Assert.Contains("<aNumber>55566777</aNumber><aPwd>5678</aPwd>", request);
            // 다계좌 has no edate, yet its range is expected to run from yesterday to today.
            Assert.Contains("<sStartDate>" + DepositRun.Yesterday + "</sStartDate><sEndDate>" + DepositRun.Today + "</sEndDate>", request);
            string back = File.ReadAllText(Path.Combine(m_run.Dir, "CSA", "result_back.txt"));
            Assert.Contains("<aPwd>******</aPwd>", back);
            // The plain password must not appear anywhere in the copy.
            Assert.DoesNotContain("<aPwd>5678</aPwd>", back);
        }

        [Fact]
        public void UnknownAccountTurnsAutomaticInquiryOff()
        {
            // Only the account csa.exe answered with 0 and -1200 is switched off, with that
            // answer's message.
            Assert.Equal("1/등록되지 않은 계좌입니다. 자동조회를 중지합니다.", m_run.Scalar("SELECT CONCAT(autoyn, '/', automsg) FROM bankbook WHERE code = 2"));
            Assert.Equal("0", m_run.Scalar("SELECT autoyn FROM bankbook WHERE code = 1"));
        }

        [Fact]
        public void CmsCodeDepositsAreBookedOnce()
        {
            // Type 6, input_type 80 (실시간CMS), the full 100000 and no dc, linked to its bank_log
            // row through b_logcode.
            Assert.Equal("6/80/100000/0", m_run.Scalar("SELECT CONCAT(r.type, '/', r.input_type, '/', r.amount, '/', r.dc) FROM receive r JOIN bank_log b ON r.b_logcode = b.code WHERE r.ccode = 1 AND b.gubun = '한빛상사'"));
            // One receive only, although passes 2 and 3 read the same ledger again.
            Assert.Equal("1", m_run.Scalar("SELECT COUNT(*) FROM receive WHERE ccode = 2 AND amount = 50000"));
            // 300000 − 100000 = 200000.
            Assert.Equal("200000/1000", Customer(1));
            // 50000 − 50000 = 0.
            Assert.Equal("0/0", Customer(2));
            Assert.Equal("0", m_run.Scalar("SELECT COUNT(*) FROM bank_log WHERE number = '123-456-789' AND chk <> 1"));
        }

        [Fact]
        public void DepositorNameDepositsFollowTheThreeStages()
        {
            // Five receives: customers 1, 2, 3, 5 and 6. Withdrawals and the unmatched deposit are
            // not booked.
            Assert.Equal("5", m_run.Scalar("SELECT COUNT(*) FROM receive"));
            // Balance 50500 against a 50000 deposit: the 500 left over is written to dc, so
            // customer 3 ends at 0.
            Assert.Equal("50000/500", m_run.Scalar("SELECT CONCAT(amount, '/', dc) FROM receive WHERE ccode = 3"));
            Assert.Equal("0/0", Customer(3));
            // Customers 4 and 5 share a name. The 20000 deposit is expected to go to customer 5,
            // whose balance equals it.
            Assert.Equal("30000/0", Customer(4));
            Assert.Equal("0/0", Customer(5));
            // No customer has this depositor's name. Customer 6 takes the 70000 deposit whose
            // branch 역삼지점 appears in its bigo.
            Assert.Equal("0/0", Customer(6));
            // Still 10000: pass 3 did not book the deposit, although the customer now exists.
            Assert.Equal("10000/0", Customer(7));

            // One failure row, not one per pass.
            Assert.Equal("1", m_run.Scalar("SELECT COUNT(*) FROM bank_sync_fail"));
            Assert.StartsWith("1단계 실패: 입금자명(박무명)과 일치하는 거래처가 없습니다. / 3단계 미실행", m_run.Scalar("SELECT failbigo FROM bank_sync_fail WHERE gubun = '박무명'"));
            Assert.Equal("0", m_run.Scalar("SELECT chk FROM bank_log WHERE gubun = '박무명'"));
        }
    }
}
