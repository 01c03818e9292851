using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenteVik.Tests
{
    /// <summary>
    /// The task, drive-security, replication and live-commenting jobs, and the gateway's public
    /// calls, through the Nucleus service stand-ins.
    /// </summary>
    public class NucleusCallTests
    {
        /// <summary>
        /// Splits the whole journal into one entry per "=== " marker and keeps, in journal order,
        /// the entries whose text contains the given service or call name.
        /// </summary>
        private static string[] Calls(string sService)
        {
            return TestDatabase.Journal().Split(new[] { "=== " }, StringSplitOptions.RemoveEmptyEntries).Where(s => s.Contains(sService)).ToArray();
        }

        [Fact]
        public void AutoScheduleTasksStartsTheDueTasksGroupedByWbsAndScheduler()
        {
            // Tasks 10 and 12 started yesterday, and task 11 starts in 2 days under option 2 with
            // 3 days. Task 13 starts in 5 days, task 14 has option 0, and task 20 has no options
            // of its own while its header WBS 2 carries option 1 and user cid. The expected
            // outcome is that 10, 11, 12 and 20 start and 13 and 14 stay.
            TestDatabase.Reset(
                "INSERT INTO WBS_HEADER (WBS_ID, ORDER_ID, AUTO_SCH_OPTION, NO_OF_DAYS, AUTO_SCHEDULED_BY) VALUES (1, 5, NULL, NULL, NULL), (2, 5, 1, 0, 'cid')",
                "INSERT INTO WBS_DETAILS (TASK_ID, WBS_ID, STATUS, AUTO_SCH_OPTION, NO_OF_DAYS, AUTO_SCHEDULED_BY, FORECAST_START_DATE) VALUES"
                + " (10, 1, 0, 1, 0, 'ann', localtimestamp - interval '1 day'), (11, 1, 0, 2, 3, 'ann', localtimestamp + interval '2 day'),"
                + " (12, 1, 0, 1, 0, 'bob', localtimestamp - interval '1 day'), (13, 1, 0, 1, 0, 'ann', localtimestamp + interval '5 day'),"
                + " (14, 1, 0, 0, 0, 'ann', localtimestamp - interval '1 day'), (20, 2, 0, NULL, NULL, NULL, localtimestamp - interval '1 day')");

            // The second run still reports 1, but the journal must hold only three scheduling
            // calls afterwards, so tasks started by the first run are not started again.
            Assert.Equal(1, TestDatabase.Run("AutoScheduleTasks", out _, out string sErr));
            Assert.Equal(1, TestDatabase.Run("AutoScheduleTasks", out _, out _));

            string[] asCalls = Calls("TaskScheduleAndStartWorkflow");
            Assert.Equal(3, asCalls.Length);
            // Reduces each call to "user taskids": the word after the call name, then the TASK_ID
            // values found in the call, sorted as strings. For example, ann's call carrying tasks
            // 10 and 11 becomes "ann 10,11", and the three keys are sorted so call order does not
            // matter.
            Assert.Equal(new[] { "ann 10,11", "bob 12", "cid 20" }, asCalls.Select(s => Regex.Match(s, @"TaskScheduleAndStartWorkflow (\w+)").Groups[1].Value + " "
                + string.Join(",", Regex.Matches(s, @"<TASK_ID>(\d+)</TASK_ID>").Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(t => t))).OrderBy(s => s));
            // In TASK_ID order 10, 11, 12, 13, 14, 20, only the started tasks move to status 1.
            // Task 13 is not yet due and task 14 has option 0, so both keep status 0.
            Assert.Equal(new object[] { 1, 1, 1, 0, 0, 1 }, TestDatabase.Query("SELECT STATUS FROM WBS_DETAILS ORDER BY TASK_ID").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void UpdateWrenchDriveSecurityMovesDocumentsAndGrantsUsersTheirDriveFolders()
        {
            // Every user's authentication row is seeded with the domain name the test process runs
            // under rather than a fixed name.
            string sDomain = Environment.UserDomainName;
            // Drive letter W on server 1 stands for the share \\srv\share. The four affectivity
            // rows cover object types 1 to 4: document 100 in order 5, order 5 for login 7 (ann),
            // login 8 (bob) and genealogy 3 for login 9 (cid). Order 5 and genealogy 3 have static
            // folders, and order 5 also has a log folder.
            TestDatabase.Reset(
                "INSERT INTO SERVER_MST (SERVER_ID, DISABLED, WRENCH_DRIVE_SHARED_PATH, WRENCH_DRIVE_LETTER) VALUES (1, 0, '\\\\srv\\share', 'W')",
                "INSERT INTO WRENCH_DRIVE_AFFECTIVITY (WS_ID, OBJECT_ID, OBJECT_TYPE, OPERATION_ID, ORDER_ID, LOGIN_ID) VALUES"
                + " (1, 100, 1, 1, 5, 0), (2, 5, 2, 1, 5, 7), (3, 0, 3, 1, 0, 8), (4, 3, 4, 1, 0, 9)",
                "INSERT INTO WRENCH_DRIVE_AFFECTIVITY_STATUS (WS_ID, SERVER_ID, STATUS) VALUES (1, 1, 0), (2, 1, 0), (3, 1, 0), (4, 1, 0)",
                "INSERT INTO DOC_INFO (IDOC_ID, FILE_ID, ORDER_ID) VALUES (100, 5, 5)",
                "INSERT INTO FILE_INDEX (FILE_ID, VAULT_TYPE, VAULT_PATH) VALUES (5, 1, 'W:\\Old\\plan.pdf')",
                "INSERT INTO WRENCH_DRIVE_PATH_STATIC (ORDER_ID, GENO_KEY, STATIC_PATH) VALUES (5, NULL, 'W:\\Harbour'), (NULL, 3, 'W:\\Roads')",
                "INSERT INTO WRENCH_DRIVE_PATH_LOG (ORDER_ID, GENO_KEY, FOLDER_PATH) VALUES (5, NULL, 'W:\\Harbour\\Log')",
                "INSERT INTO USER_MSTR (LOGIN_ID, LOGIN_NAME) VALUES (7, 'ann'), (8, 'bob'), (9, 'cid')",
                "INSERT INTO USER_AUTHENTICATION_DETAILS (LOGIN_NAME, DOMAIN_MACID, WINDOWS_USER_NAME) VALUES ('ann', '" + sDomain + "', 'DOM\\ann'), ('bob', '" + sDomain + "', 'DOM\\bob'), ('cid', '" + sDomain + "', 'DOM\\cid')",
                "INSERT INTO ORDER_RESOURCES (ORDER_ID, LOGIN_NAME) VALUES (5, 'ann')",
                "INSERT INTO USERS_IN_GROUP (GROUP_CODE, LOGIN_NAME) VALUES (4, 'bob')",
                "INSERT INTO SEC_GENEALOGY_USER_GRP (USER_GROUP_ID, GENO_KEY, CAN_VIEW_WORK_IN_PROGRESS) VALUES (4, 3, 1)",
                "INSERT INTO SEC_GENEALOGY_USER (LOGIN_NAME, GENO_KEY, CAN_VIEW_WORK_IN_PROGRESS) VALUES ('cid', 3, 1)");

            Assert.Equal(1, TestDatabase.Run("UpdateWrenchDriveSecurity", out _, out _));

            // DOC_INFO gives document 100 both file 5 and order 5, so this checks only that
            // exactly one document call ends in 5, not which of the two ids it carries.
            Assert.Single(Calls("Document.ManageWrenchDriveDocument 5"));
            // All directory-security calls are joined into one string, so the checks below do not
            // depend on which call carried which path or user.
            string sSecurity = Calls("Utility.ApplyWindowsSecurityToDirectory").Aggregate("", (a, b) => a + b);
            // The C# literal is \\srv\share\Harbour: the static path W:\Harbour with its drive
            // letter replaced by the server's shared path.
            Assert.Contains("<DIRECTORY_PATH>\\\\srv\\share\\Harbour</DIRECTORY_PATH>", sSecurity);
            Assert.Contains("<DIRECTORY_PATH>\\\\srv\\share\\Harbour\\Log</DIRECTORY_PATH>", sSecurity);
            Assert.Contains("<DIRECTORY_PATH>\\\\srv\\share\\Roads</DIRECTORY_PATH>", sSecurity);
            Assert.Contains("<WINDOWS_USER_NAME>DOM\\ann</WINDOWS_USER_NAME>", sSecurity);
            Assert.Contains("<WINDOWS_USER_NAME>DOM\\cid</WINDOWS_USER_NAME>", sSecurity);
            // COUNT(*) comes back as a long, hence 0L. No status row is left at 0, so all four
            // affectivity rows were processed.
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM WRENCH_DRIVE_AFFECTIVITY_STATUS WHERE STATUS = 0"));
        }

        [Fact]
        public void ProcessingReplicationRequestsSendsThisServersPendingReplicasOnce()
        {
            // Files 5, 6 and 7 live on server 1. Replica 5 is pending (status 0) on server 2,
            // whose parent is server 1. Replica 6 already has status 2. Replica 7 is pending on
            // server 3, whose parent 9 is not a seeded server.
            TestDatabase.Reset(
                "INSERT INTO SERVER_MST (SERVER_ID, DISABLED, ALLOW_REPLICATION, SERVER_TYPE, PARENT_SERVER_ID) VALUES (1, 0, 1, 1, NULL), (2, 0, 1, 2, 1), (3, 0, 1, 2, 9)",
                "INSERT INTO FILE_INDEX (FILE_ID, SERVER_ID) VALUES (5, 1), (6, 1), (7, 1)",
                "INSERT INTO FILE_REPLICA (FILE_ID, SERVER_ID, STATUS) VALUES (5, 2, 0), (6, 2, 2), (7, 3, 0)");

            Assert.Equal(1, TestDatabase.Run("ProcessingReplicationRequests", out _, out _));
            // After two runs there must still be a single replication call, so the status written
            // by the first run keeps file 5 from being sent again.
            Assert.Equal(1, TestDatabase.Run("ProcessingReplicationRequests", out _, out _));

            string[] asCalls = Calls("Document.ProcessReplicationRequest");
            Assert.Single(asCalls);
            // The one call names only file 5, so replicas 6 and 7 are left out.
            Assert.Equal(new[] { "5" }, Regex.Matches(asCalls[0], @"<FILE_ID>(\d+)</FILE_ID>").Cast<Match>().Select(m => m.Groups[1].Value));
            // After sending, file 5's replica moves from status 0 to status 3.
            Assert.Equal(3, TestDatabase.Scalar("SELECT STATUS FROM FILE_REPLICA WHERE FILE_ID = 5"));
        }

        /// <summary>
        /// Sets the SMTP sender, server and port. Both live-commenting tests pass this as their
        /// first Reset statement.
        /// </summary>
        private const string Smtp = "UPDATE SYS_CONFIG SET SMTP_SENDER_ID = 'wrench', SMTP_SERVER_NAME = 'localhost', SMTP_PORT = 25";

        [Fact]
        public void LiveCommentingExpiryAlertRemindsTheUsersOfAnExpiringSessionOnce()
        {
            // Viewer type 1 selects the BB_ session tables. Session S1 expires in 2 days with a
            // 2-day reminder, so it is due; S2 expires in 9 days, so it is not. S1 has internal
            // user bob and external user Carl, who has a mail address, and it holds document D-100
            // on server 1.
            TestDatabase.Reset(Smtp, "INSERT INTO CONFIG_LIVE_COMMENT_SESSION (VIEWER_TYPE_ID) VALUES (1)",
                "INSERT INTO BB_SESSIONS (SESSION_ID, SESSION_NAME, SESSION_CREATED_BY, SESSION_EXPIRY, EXPIRY_REMIND, MAIL_NOTIFY) VALUES"
                + " ('S1', 'Review', 'ann', localtimestamp + interval '2 day', 2, 0), ('S2', 'Later', 'ann', localtimestamp + interval '9 day', 2, 0)",
                "INSERT INTO BB_SESSIONS_USERS (SESSION_ID, USER_NAME, EXT_USER, MAILID) VALUES ('S1', 'bob', 0, ''), ('S1', 'Carl', 1, 'carl@partner.test'), ('S2', 'dan', 0, '')",
                "INSERT INTO BB_CONFIGURATION (BB_ALLOW_SEND_INVITE) VALUES (1)",
                "INSERT INTO SERVER_MST (SERVER_ID, SERVER_URL) VALUES (1, 'http://localhost/Wrench/View.aspx')",
                "INSERT INTO DOC_INFO (IDOC_ID, SRV_ID, INT_REV_NO, VERSION_NO, DOC_NO, DOC_DESCRIPTION) VALUES (100, 1, 0, 1, 'D-100', 'Plan')",
                "INSERT INTO BB_SESSION_OBJECTS (SESSION_ID, IDOC_ID) VALUES ('S1', 100)");

            Assert.Equal(1, TestDatabase.Run("SendLiveCommentingExpiryAlert", out _, out _));
            // Two runs must still yield exactly the two S1 mails, which matches MAIL_NOTIFY being
            // set to 1 on S1 by the first run.
            Assert.Equal(1, TestDatabase.Run("SendLiveCommentingExpiryAlert", out _, out _));

            DataTable oMails = TestDatabase.Mails();
            // The internal user is mailed by user name with EXT_MAIL_PENDING 0. The external user
            // is mailed at their MAILID with EXT_MAIL_PENDING 1.
            Assert.Equal(new[] { "bob 0", "carl@partner.test 1" }, oMails.Rows.Cast<DataRow>().Select(r => r["MAIL_TO"] + " " + r["EXT_MAIL_PENDING"]).OrderBy(s => s));
            Assert.Equal("Bluebeam session 'Review' is expiring soon", oMails.Rows[0]["SUBJECT"]);
            Assert.Contains("D-100", oMails.Rows[0]["MESSAGE"].ToString());
            // The message links the document through the server URL of document 100's SRV_ID,
            // followed by a query string.
            Assert.Contains("<a href=\"http://localhost/Wrench/View.aspx?", oMails.Rows[0]["MESSAGE"].ToString());
            // In SESSION_ID order, S1 is flagged as notified and S2, which is not yet due, is left
            // at 0.
            Assert.Equal(new object[] { 1, 0 }, TestDatabase.Query("SELECT MAIL_NOTIFY FROM BB_SESSIONS ORDER BY SESSION_ID").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void LiveCommentingExpiryAlertOfTheViewerRemindsTheSessionResources()
        {
            // Viewer type 3 selects the LIVE_COMMENT_SESSION tables, which refer to users by
            // USER_ID. Session 7 was created by user 1 (ann), expires in 1 day with a 1-day
            // reminder, and has user 2 (bob) as its only resource.
            TestDatabase.Reset(Smtp, "INSERT INTO CONFIG_LIVE_COMMENT_SESSION (VIEWER_TYPE_ID) VALUES (3)",
                "INSERT INTO USER_MSTR (USER_ID, LOGIN_NAME, USER_NAME, EXT_MAIL_ID, USERDISABLED) VALUES (1, 'ann', 'Ann', 'ann@x', 0), (2, 'bob', 'Bob', 'bob@x', 0)",
                "INSERT INTO LIVE_COMMENT_SESSION (SESSION_ID, SESSION_NAME, CREATED_BY, EXPIRY_DATE, REMINDER_DAYS) VALUES (7, 'Markup', 1, localtimestamp + interval '1 day', 1)",
                "INSERT INTO LIVE_COMMENT_SESSION_RESOURCES (SESSION_ID, USER_ID) VALUES (7, 2)",
                "INSERT INTO DOC_INFO (IDOC_ID, SRV_ID, INT_REV_NO, VERSION_NO, DOC_NO, DOC_DESCRIPTION) VALUES (100, 1, 0, 1, 'D-100', 'Plan')",
                "INSERT INTO LIVE_COMMENT_SESSION_FILES (SESSION_ID, RELATED_IDOC_ID) VALUES (7, 100)");

            Assert.Equal(1, TestDatabase.Run("SendLiveCommentingExpiryAlert", out _, out _));
            Assert.Equal(1, TestDatabase.Run("SendLiveCommentingExpiryAlert", out _, out _));

            DataTable oMails = TestDatabase.Mails();
            // Only the resource is mailed, not the creator, and the address is the login name
            // rather than EXT_MAIL_ID.
            Assert.Equal(new[] { "bob" }, oMails.Rows.Cast<DataRow>().Select(r => r["MAIL_TO"].ToString()));
            Assert.Equal("Session 'Markup' is expiring soon", oMails.Rows[0]["SUBJECT"]);
            // The send date is stored as today's date with no time part, so it compares equal to
            // DateTime.Today.
            Assert.Equal(DateTime.Today, TestDatabase.Scalar("SELECT EXPIRY_MAIL_SEND_DATE FROM LIVE_COMMENT_SESSION"));
        }

        [Fact]
        public void PublicServiceCallsReachTheirServices()
        {
            // No seed rows are needed; these calls are checked only through the journal and their
            // return values.
            TestDatabase.Reset();
            Nucleus_GateWay oGateWay = new Nucleus_GateWay();
            DataSet oDs = new DataSet();
            string sErr = "";
            // Each public call returns Success. The journal records the login and the event's
            // integer value, which is why the check at the end casts the enum.
            Assert.Equal(Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success,
                oGateWay.ProcessWBSNotification("ann", Enumerators.NucleusEnumerators.WorkbreakdownStructure.NotificationEvent.OnDelayForecastedFinishDateTask, ref oDs, ref sErr));
            Assert.Equal(Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success, oGateWay.ProcessDocumentEscalation("bob", ref oDs, ref sErr));
            // This single call produces two journal entries, a weightage calculation and a
            // percentage update, both for WBS 4.
            Assert.Equal(Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success, oGateWay.ProcessUpdateWBSPercentage(4, ref sErr));
            DataSet oRelease = new DataSet();
            // ReleaseDocs reads the document ids from an INPUT_MAIN table with an IDOC_ID column.
            // Here that is the one string value "100", which reaches the journal as an IDOC_ID
            // tag.
            oRelease.Tables.Add("INPUT_MAIN").Columns.Add("IDOC_ID");
            oRelease.Tables[0].Rows.Add("100");
            Assert.Equal(1, oGateWay.ReleaseDocs(ref oRelease, ref sErr));
            DataSet oEmpty = new DataSet();
            // A DataSet with no INPUT_MAIN table is rejected with -1 and the message below.
            Assert.Equal(-1, oGateWay.ReleaseDocs(ref oEmpty, ref sErr));
            Assert.Equal("No document is given.", sErr);

            string sJournal = TestDatabase.Journal();
            Assert.Contains("WorkBreakdownStructure.ProcessWBSNotification ann " + (int)Enumerators.NucleusEnumerators.WorkbreakdownStructure.NotificationEvent.OnDelayForecastedFinishDateTask, sJournal);
            Assert.Contains("Document.ProcessDocumentEscalation bob", sJournal);
            Assert.Contains("WorkBreakdownStructure.CalculateCustomerWeightage 4", sJournal);
            Assert.Contains("WorkBreakdownStructure.UpdateWBSPercentage 4", sJournal);
            Assert.Contains("<IDOC_ID>100</IDOC_ID>", sJournal);
        }

        [Fact]
        public void LinkTaskProjectCorrespondenceRecordsTheLink()
        {
            TestDatabase.Reset();
            string sErr = "";
            // The seven arguments land in CORR_ID 9, PARENT_CORR_ID 8, GROUP_CORR_ID 7, OBJECT_ID
            // 10, OBJECT_TYPE 1, GROUP_CAPTION and REPLIED_BY, as the row check below shows.
            Assert.Equal(1, new Nucleus_GateWay().Link_Task_Project_Correspondence(9, 8, 7, 10, 1, "Re: plan", "ann", ref sErr));
            // This call, with object id 0 and no user, still returns 1, yet Single below shows it
            // adds no second row.
            Assert.Equal(1, new Nucleus_GateWay().Link_Task_Project_Correspondence(9, 8, 7, 0, 1, "ignored", "", ref sErr));
            Assert.Equal(new object[] { 9, 8, 7, "Re: plan", 1, 10, "ann" },
                TestDatabase.Query("SELECT CORR_ID, PARENT_CORR_ID, GROUP_CORR_ID, GROUP_CAPTION, OBJECT_TYPE, OBJECT_ID, REPLIED_BY FROM DOC_CORRESPONDENCE_DET").Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void GenerateNumberBuildsTheNumberFromTheTemplateBlocks()
        {
            // Template 3 has two blocks. Position 1 is a manual block of length 4 with default
            // PRJ, followed by the separator "-". Position 2 is a serial block of length 4 whose
            // next number is 41.
            TestDatabase.Reset(
                "INSERT INTO NGEN_BLOCK_MASTER (BLOCK_ID, BLOCK_TYPE, LENGTH, DEFAULT_VALUE) VALUES (1, 'MANUAL', 4, 'PRJ'), (2, 'SERIAL', 4, NULL)",
                "INSERT INTO NGEN_TEMPLATE_DETAILS (TEMPLATE_ID, BLOCK_ID, POSITION, SEPERATOR, NEXT_NO) VALUES (3, 1, 1, '-', NULL), (3, 2, 2, NULL, 41)");
            Nucleus_GateWay oGateWay = new Nucleus_GateWay();
            DataSet oDs = new DataSet();
            string sErr = "";
            // The schema call fills the DataSet with empty input tables. Rows are then added by
            // position, so the values must follow that schema's column order.
            Assert.Equal(1, oGateWay.GetSchemaGenerateNumber(ref oDs, ref sErr));
            oDs.Tables["INPUT_MAIN"].Rows.Add("1", "3");
            // The value HBR is given for block 1 and replaces the block's default PRJ in the
            // result.
            oDs.Tables["INPUT_BLOCK_DETAILS"].Rows.Add("1", "1", "HBR");
            Assert.Equal(1, oGateWay.GenerateNumber(ref oDs, ref sErr));
            // The number is HBR, then the separator "-", then 41 padded to the block length 4 as
            // 0041.
            Assert.Equal("HBR-0041", oDs.Tables["INPUT_MAIN"].Rows[0]["GEN_NO"]);
            // Generating a number advances the serial block's NEXT_NO from 41 to 42.
            Assert.Equal(42, TestDatabase.Scalar("SELECT NEXT_NO FROM NGEN_TEMPLATE_DETAILS WHERE BLOCK_ID = 2"));
        }
    }
}
