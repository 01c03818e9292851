/*
 * AutoFetchMails is run against a local POP3 server, whose Maildir folders the tests fill and
 * count directly. Setup returns the seed SQL: the fetch server settings, an empty vault, project 5
 * with its mailbox, and user bob. Mailbox must then put the raw mails in place before the job
 * runs. Other tests call SaveMailDetails and SaveMailDetails1 directly with a DataSet built by the
 * private CreateMailDataSet through reflection. The document service calls are then read from
 * TestDatabase.Journal.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenteVik.Tests
{
    /// <summary>
    /// AutoFetchMails against the loopback POP3 server of the test command (scripts/pop3).
    /// </summary>
    public class MailFetchTests
    {
        /// <summary>
        /// The two mailbox logins: order 5's mailbox and genealogy 4's mailbox.
        /// </summary>
        private const string Project = "project@wrench.test", Genealogy = "genealogy@wrench.test";

        private static string Maildir(string sUser)
        {
            return Path.Combine("/tmp/wrench-pop3/mail", sUser, "Maildir");
        }

        /// <summary>
        /// Empties the mailbox and puts the given raw mails in it.
        /// </summary>
        private static void Mailbox(string sUser, params string[] asMails)
        {
            // Both new and cur are cleared so that no mail from an earlier test stays in the box.
            foreach (string sFolder in new[] { "new", "cur" })
                foreach (string sFile in Directory.GetFiles(Path.Combine(Maildir(sUser), sFolder)))
                    File.Delete(sFile);
            // Ticks plus the index keep the file names unique within one call. Lines are rewritten
            // with CRLF endings, as mail lines require.
            for (int i = 0; i < asMails.Length; i++)
                File.WriteAllText(Path.Combine(Maildir(sUser), "new", DateTime.Now.Ticks + "." + i + ".test"), asMails[i].Replace("\n", "\r\n"));
        }

        /// <summary>
        /// Both folders are counted, so a mail the server has delivered but kept still counts.
        /// </summary>
        private static int MailCount(string sUser)
        {
            return Directory.GetFiles(Path.Combine(Maildir(sUser), "new")).Length + Directory.GetFiles(Path.Combine(Maildir(sUser), "cur")).Length;
        }

        private const string Plain = "From: Harbour Office <office@harbour.test>\nTo: bob@wrench.test\nCc: carl@partner.test\nSubject: Quay wall drawings\n"
            + "Date: Mon, 07 Dec 2026 10:15:00 +0000\nMessage-ID: <1@harbour.test>\nContent-Type: text/plain\n\nPlease find the quay wall drawings.\n";
        /// <summary>
        /// A multipart mail with a text part and one base64 attachment, survey.txt.
        /// </summary>
        private const string WithAttachment = "From: office@harbour.test\nTo: bob@wrench.test\nSubject: Survey report\nDate: Tue, 08 Dec 2026 09:00:00 +0000\n"
            + "Message-ID: <2@harbour.test>\nMIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"b1\"\n\n--b1\nContent-Type: text/plain\n\nThe survey is attached.\n"
            + "--b1\nContent-Type: application/octet-stream; name=\"survey.txt\"\nContent-Disposition: attachment; filename=\"survey.txt\"\nContent-Transfer-Encoding: base64\n\n"
            + "c3VydmV5IGRhdGE=\n--b1--\n";

        /// <summary>
        /// iDeleteMails becomes order 5's DELETE_MAILS, and sPassword its mailbox password, so
        /// callers can test a kept mailbox or a failed login. The vault is deleted and recreated to
        /// drop files from earlier runs. This also creates the wrench-tests folder that
        /// FetchedMails writes into, so FetchedMails needs Setup to have run first.
        /// </summary>
        private static string[] Setup(int iDeleteMails, string sPassword = "project-secret")
        {
            string sVault = Path.Combine(Path.GetTempPath(), "wrench-tests", "mail-vault");
            if (Directory.Exists(sVault))
                Directory.Delete(sVault, true);
            Directory.CreateDirectory(sVault);
            return new[] {
                "UPDATE SYS_CONFIG SET MAIL_FETCH_SERVER_NAME = '127.0.0.1', MAIL_FETCH_PORT = 1110",
                "INSERT INTO SERVER_MST (SERVER_ID, SERVER_VAULT_PATH, SERVER_URL) VALUES (1, '" + sVault + "', 'http://localhost/Wrench/WrenchENTService.asmx')",
                "INSERT INTO CUSTOMER_MSTR (CUSTOMER_CODE, NAME) VALUES ('C1', 'Port authority')",
                "INSERT INTO ORDER_MASTER (ORDER_ID, ORDER_NO, CUSTOMER, AUTO_FETCH_MAILS, ORDER_STATUS, MAIL_GENO_KEY, LINK_REPLY, MAIL_ID, MAIL_PASSWORD, DELETE_MAILS)"
                + " VALUES (5, 'P-5', 'C1', 1, 0, 3, 1, '" + Project + "', '" + sPassword + "', " + iDeleteMails + ")",
                "INSERT INTO DP_LEVEL_DOC (GENO_KEY, ADD_AS_RELEASED) VALUES (3, 1)",
                "INSERT INTO ORDER_RESOURCES (ORDER_ID, LOGIN_NAME) VALUES (5, 'ADMIN')",
                "INSERT INTO USER_MSTR (LOGIN_NAME, EXT_MAIL_ID, USERDISABLED) VALUES ('bob', 'bob@wrench.test', 0)" };
        }

        /// <summary>
        /// The two mails become documents numbered 1 and 2 under the "Temporary-CORR-P-5-" prefix.
        /// Each is stored with the bare sender address, without the display name. Three FILE_INDEX
        /// rows are expected, one holding the attachment, and the vault file must hold its decoded
        /// text. With DELETE_MAILS 1 the mailbox ends empty. No PARENT_CORR_ID is journaled,
        /// because neither mail is a reply.
        /// </summary>
        [Fact]
        public void AutoFetchMailsStoresProjectMailAsCorrespondenceAndEmptiesTheMailbox()
        {
            TestDatabase.Reset(Setup(1));
            Mailbox(Project, Plain, WithAttachment);

            Assert.Equal(1, TestDatabase.Run("AutoFetchMails", out string sLog, out string sErr));

            Assert.Equal(0, MailCount(Project));
            DataTable oDocs = TestDatabase.Query("SELECT DI.DOC_NO, DC.MAIL_FROM, DC.MAIL_SUBJECT FROM DOC_INFO DI JOIN DOC_CORRESPONDENCE DC ON DC.IDOC_ID = DI.IDOC_ID ORDER BY DI.DOC_NO");
            Assert.Equal(new[] { "Temporary-CORR-P-5-1 office@harbour.test Quay wall drawings", "Temporary-CORR-P-5-2 office@harbour.test Survey report" },
                oDocs.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
            Assert.Equal(3L, TestDatabase.Scalar("SELECT COUNT(*) FROM FILE_INDEX"));
            Assert.Equal("survey.txt", TestDatabase.Scalar("SELECT ORIGINAL_F_NAME FROM DOC_INFO_ASSO"));
            Assert.Equal("survey data", File.ReadAllText(TestDatabase.Scalar("SELECT FI.VAULT_PATH FROM FILE_INDEX FI JOIN DOC_INFO_ASSO DA ON DA.FILE_ID = FI.FILE_ID").ToString()));
            Assert.Equal(2L, TestDatabase.Scalar("SELECT COUNT(*) FROM PROJECT_MAIL_DETAILS WHERE ORDER_ID = 5 AND EMAIL_ID = '" + Project + "'"));
            Assert.Equal(2L, TestDatabase.Scalar("SELECT COUNT(*) FROM DOC_CORRESPONDENCE_DET WHERE OBJECT_TYPE = 5 AND OBJECT_ID = 5"));
            Assert.NotEqual(DBNull.Value, TestDatabase.Scalar("SELECT MAIL_FETCH_ON FROM ORDER_RESOURCES"));
            Assert.DoesNotContain("<PARENT_CORR_ID>", TestDatabase.Journal());
        }

        /// <summary>
        /// With DELETE_MAILS 0 both mails stay on the server. The second run recognises them and
        /// logs that they already exist, so DOC_CORRESPONDENCE keeps two rows.
        /// </summary>
        [Fact]
        public void AutoFetchMailsStoresAMailOnlyOnceWhenTheMailboxKeepsIt()
        {
            TestDatabase.Reset(Setup(0));
            Mailbox(Project, Plain, WithAttachment);

            Assert.Equal(1, TestDatabase.Run("AutoFetchMails", out _, out _));
            Assert.Equal(1, TestDatabase.Run("AutoFetchMails", out string sLog, out _));

            Assert.Equal(2, MailCount(Project));
            Assert.Equal(2L, TestDatabase.Scalar("SELECT COUNT(*) FROM DOC_CORRESPONDENCE"));
            Assert.Contains("Mail Already existing in Wrench", sLog);
        }

        /// <summary>
        /// Order 5's fetching is switched off, so only genealogy 4's mailbox is read. Template 9
        /// joins the TEXT block "CORR", the separator '-', and the SERIAL block padded to length 4
        /// from 41, giving CORR-0041. The subject's ':', '/' and '?' each become a space, giving
        /// the double and trailing spaces in the file name. bob's address maps to login bob, while
        /// the unknown Cc address is kept as it is.
        /// </summary>
        [Fact]
        public void AutoFetchMailsOfAGenealogyNumbersByTemplateAndMapsRecipientsToLogins()
        {
            TestDatabase.Reset(Setup(1).Concat(new[] {
                "INSERT INTO DP_LEVEL_DOC (GENO_KEY, AUTO_FETCH_MAILS, IN_MAIL_ID, PASSWORD, DELETE_MAILS, GENO_CORRES, ADD_AS_RELEASED, CORR_SOURCE, DOC_NUM_TMPL_ID)"
                + " VALUES (4, 1, '" + Genealogy + "', 'genealogy-secret', 1, 1, 1, 1, 9)",
                "INSERT INTO NGEN_BLOCK_MASTER (BLOCK_ID, BLOCK_TYPE, LENGTH, DEFAULT_VALUE) VALUES (1, 'TEXT', 4, 'CORR'), (2, 'SERIAL', 4, NULL)",
                "INSERT INTO NGEN_TEMPLATE_DETAILS (TEMPLATE_ID, BLOCK_ID, POSITION, SEPERATOR, NEXT_NO) VALUES (9, 1, 1, '-', NULL), (9, 2, 2, NULL, 41)",
                "UPDATE ORDER_MASTER SET AUTO_FETCH_MAILS = 0" }).ToArray());
            Mailbox(Genealogy, Plain.Replace("Subject: Quay wall drawings", "Subject: Quay: wall/drawings?"));

            Assert.Equal(1, TestDatabase.Run("AutoFetchMails", out _, out _));

            Assert.Equal(0, MailCount(Genealogy));
            Assert.Equal("CORR-0041", TestDatabase.Scalar("SELECT DOC_NO FROM DOC_INFO WHERE GENO_KEY = 4"));
            Assert.Equal("Quay  wall drawings .html", TestDatabase.Scalar("SELECT SOURCE_LOCATION FROM FILE_INDEX"));
            Assert.Equal(1L, TestDatabase.Scalar("SELECT COUNT(*) FROM GENO_FETCH_MAIL WHERE GENO_KEY = 4 AND MAIL_FETCH_ON IS NOT NULL"));
            string sJournal = TestDatabase.Journal();
            Assert.Contains("<MAIL_TO>bob</MAIL_TO>", sJournal);
            Assert.Contains("<MAIL_CC>carl@partner.test</MAIL_CC>", sJournal);
            Assert.Contains("<RECIPIENTS>bob</RECIPIENTS>", sJournal);
        }

        /// <summary>
        /// Login fails, so the mail stays on the server and no document is made. The job still
        /// returns 1 and logs that it finished.
        /// </summary>
        [Fact]
        public void AutoFetchMailsWithAWrongPasswordStoresNothing()
        {
            TestDatabase.Reset(Setup(1, "wrong"));
            Mailbox(Project, Plain);

            Assert.Equal(1, TestDatabase.Run("AutoFetchMails", out string sLog, out _));

            Assert.Equal(1, MailCount(Project));
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM DOC_INFO"));
            Assert.Contains("Fetchmail Finished", sLog);
        }

        /// <summary>
        /// The fetched-mail tables of CreateMailDataSet with one mail to bob for each subject, as
        /// FetchMail fills them.
        /// </summary>
        private static DataSet FetchedMails(SchedulerTools oTools, params string[] asSubjects)
        {
            // CreateMailDataSet is private, so it is reached by reflection. SHORT_MESSAGE is then
            // added to MailDetails by hand.
            DataSet oMails = new DataSet();
            typeof(SchedulerTools).GetMethod("CreateMailDataSet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(oTools, new object[] { oMails, "" });
            oMails.Tables["MailDetails"].Columns.Add("SHORT_MESSAGE");
            for (int i = 0; i < asSubjects.Length; i++)
            {
                // Each mail gets its own HTML body file, and MailID counts from 1. RECEIVEDTIME is
                // text and SentOn a DateTime, both set one second apart per mail.
                string sBody = Path.Combine(Path.GetTempPath(), "wrench-tests", "body" + i + ".html");
                File.WriteAllText(sBody, "<p>Quay wall</p>");
                DataRow oMail = oMails.Tables["MailDetails"].NewRow();
                oMail["MailID"] = i + 1;
                oMail["UNIQUE_MAIL_ID"] = "uid-" + i;
                oMail["SenderName"] = "office@harbour.test";
                oMail["Subject"] = asSubjects[i];
                oMail["TO"] = "bob@wrench.test";
                oMail["CC"] = "";
                oMail["RECEIVEDTIME"] = "2026-12-07 10:15:0" + i;
                oMail["SentOn"] = new DateTime(2026, 12, 7, 10, 15, i);
                oMail["MAILFILEPATH"] = sBody;
                oMail["SHORT_MESSAGE"] = "Quay wall";
                oMails.Tables["MailDetails"].Rows.Add(oMail);
            }
            return oMails;
        }

        /// <summary>
        /// For each AddDocument call in the journal, the process ids of its correspondence recipients.
        /// </summary>
        private static string[] RecipientProcessIds()
        {
            // The journal is split into entries at "=== ". For each AddDocument entry, the
            // distinct PROCESS_ID values under CORRESPONDENCE_RECIPIENTS are joined with commas,
            // giving one string per saved document.
            return TestDatabase.Journal().Split(new[] { "=== " }, StringSplitOptions.RemoveEmptyEntries).Where(s => s.Contains("Document.AddDocument"))
                .Select(s => string.Join(",", Regex.Matches(s, @"<CORRESPONDENCE_RECIPIENTS>\s*<PROCESS_ID>(\d+)<").Cast<Match>().Select(m => m.Groups[1].Value).Distinct())).ToArray();
        }

        /// <summary>
        /// Calling SaveMailDetails1 directly numbers the document "CORR-P-5-1", without the
        /// "Temporary-" prefix the fetch path uses. It also records one PROJECT_MAIL_DETAILS row.
        /// </summary>
        [Fact]
        public void SaveMailDetails1StoresTheFetchedMailsToo()
        {
            TestDatabase.Reset(Setup(0));
            SchedulerTools oTools = new SchedulerTools();
            DataSet oMails = FetchedMails(oTools, "Quay wall drawings");
            string sErr = "", sLog = "";
            Rebex.Net.Pop3 oPop3 = new Rebex.Net.Pop3();

            Assert.Equal(1, oTools.SaveMailDetails1(0, ref oPop3, ref oMails, 3, 5, 5, 0, Project, ref sLog, ref sErr));

            Assert.Equal(new object[] { "CORR-P-5-1", "Quay wall drawings" }, TestDatabase.Query("SELECT DI.DOC_NO, DC.MAIL_SUBJECT FROM DOC_INFO DI JOIN DOC_CORRESPONDENCE DC ON DC.IDOC_ID = DI.IDOC_ID").Rows[0].ItemArray);
            Assert.Equal(1L, TestDatabase.Scalar("SELECT COUNT(*) FROM PROJECT_MAIL_DETAILS"));
        }

        /// <summary>
        /// The same two-mail case runs first through the fetch job and then, after a fresh Reset,
        /// through SaveMailDetails1 directly. Both paths are expected to send AddDocument process
        /// ids "1" and then "2". This shows that a document's recipients are not carried over into
        /// the next mail's call.
        /// </summary>
        [Fact]
        public void EachSavedMailGoesToTheDocumentServiceWithItsOwnRecipients()
        {
            string[] asGenealogy = Setup(1).Concat(new[] {
                "INSERT INTO DP_LEVEL_DOC (GENO_KEY, AUTO_FETCH_MAILS, IN_MAIL_ID, PASSWORD, DELETE_MAILS, GENO_CORRES, ADD_AS_RELEASED, CORR_SOURCE)"
                + " VALUES (4, 1, '" + Genealogy + "', 'genealogy-secret', 1, 1, 0, 1)",
                "INSERT INTO GENEALOGY (GENO_KEY, LEVEL_CODE) VALUES (4, 'G4')", "UPDATE ORDER_MASTER SET AUTO_FETCH_MAILS = 0" }).ToArray();
            TestDatabase.Reset(asGenealogy);
            Mailbox(Genealogy, Plain, WithAttachment);

            Assert.Equal(1, TestDatabase.Run("AutoFetchMails", out _, out _));
            Assert.Equal(new[] { "1", "2" }, RecipientProcessIds());

            TestDatabase.Reset(asGenealogy);
            SchedulerTools oTools = new SchedulerTools();
            DataSet oMails = FetchedMails(oTools, "Quay wall drawings", "Survey report");
            string sErr = "", sLog = "";
            Rebex.Net.Pop3 oPop3 = new Rebex.Net.Pop3();

            Assert.Equal(1, oTools.SaveMailDetails1(0, ref oPop3, ref oMails, 4, 10, 5, 0, Genealogy, ref sLog, ref sErr));
            Assert.Equal(new[] { "1", "2" }, RecipientProcessIds());
        }

        [Fact]
        public void SavingAMailFailsWhenItsDocumentNumberCannotBeMade()
        {
            // Numbers ending in "1A" are seeded in both the temporary and the final form. With
            // these in place, both save methods are expected to return -1 with the same error and
            // to add no DOC_INFO row, leaving the count at 2.
            TestDatabase.Reset(Setup(0).Concat(new[] { "INSERT INTO DOC_INFO (IDOC_ID, ORDER_ID, DOC_NO) VALUES (1, 5, 'Temporary-CORR-P-5-1A'), (2, 5, 'CORR-P-5-1A')" }).ToArray());
            SchedulerTools oTools = new SchedulerTools();
            DataSet oMails = FetchedMails(oTools, "Quay wall drawings"), oMails1 = FetchedMails(oTools, "Quay wall drawings");
            string sErr = "", sErr1 = "", sLog = "";
            Rebex.Net.Pop3 oPop3 = new Rebex.Net.Pop3();

            Assert.Equal(-1, oTools.SaveMailDetails(0, ref oPop3, ref oMails, 3, 5, 5, 0, 0, Project, 0, ref sLog, ref sErr));
            Assert.Equal(-1, oTools.SaveMailDetails1(0, ref oPop3, ref oMails1, 3, 5, 5, 0, Project, ref sLog, ref sErr1));
            Assert.Equal(new[] { "Failed to generate correspondence document number." }, new[] { sErr, sErr1 }.Distinct());
            Assert.Equal(2L, TestDatabase.Scalar("SELECT COUNT(*) FROM DOC_INFO"));
        }
    }
}
