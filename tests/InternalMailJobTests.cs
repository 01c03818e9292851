/*
 * Each scheduled job is started by name through TestDatabase.Run after TestDatabase.Reset seeds
 * the tables from SQL statements. The outcome is then read back through TestDatabase.Mails, Query
 * and Scalar. The tests expect Run to return 1 when a job completes and -1, with error text, when
 * it fails. Every date is set relative to localtimestamp, so the due and not-due cases hold
 * whenever the suite runs. Several tests run a job a second or third time to show that a status or
 * count column stops it from mailing again.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace ZenteVik.Tests
{
    /// <summary>
    /// The scheduled jobs that write internal mail (MAIL_BOX, MAIL_RECIPIENTS) or run server
    /// procedures, started by name as the program starts them.
    /// </summary>
    public class InternalMailJobTests
    {
        /// <summary>
        /// Order 5 is the project that the WBS, workflow and escalation rows hang from. Its
        /// description is what the delay mail shows as the project name.
        /// </summary>
        private const string Project = "INSERT INTO ORDER_MASTER (ORDER_ID, ORDER_NO, ORDER_DESCRIPTION) VALUES (5, 'P-5', 'Harbour')";
        /// <summary>
        /// Task 10 sits under WBS header 1 of order 5. Its forecast dates lie one day ahead and its
        /// actual dates three days back. The delay test and all four days jobs reuse this one row,
        /// and each of them expects a 2-day setting on it to be due.
        /// </summary>
        private const string Task = "INSERT INTO WBS_HEADER (WBS_ID, ORDER_ID, WBS_REF_NO, WBS_NAME) VALUES (1, 5, 'W-1', 'Civil');"
            + "INSERT INTO WBS_DETAILS (TASK_ID, WBS_ID, TASK_NAME, FORECAST_START_DATE, FORECAST_FINISH_DATE, ACT_START_DATE, ACT_FINISH_DATE)"
            + " VALUES (10, 1, 'Design', localtimestamp + interval '1 day', localtimestamp + interval '1 day', localtimestamp - interval '3 day', localtimestamp - interval '3 day')";
        /// <summary>
        /// Document 100 of order 5, whose DOC_NO is the number the workflow mails quote.
        /// </summary>
        private const string Document = "INSERT INTO DOC_INFO (IDOC_ID, ORDER_ID, DOC_NO, DOC_DESCRIPTION) VALUES (100, 5, 'D-100', 'Plan')";

        /// <summary>
        /// Returns MAIL_TO of each mail row in the order Mails returns them. Tests that cannot rely
        /// on that order sort the result before comparing.
        /// </summary>
        private static string[] Recipients(DataTable oMails)
        {
            return oMails.Rows.Cast<DataRow>().Select(r => r["MAIL_TO"].ToString()).ToArray();
        }

        /// <summary>
        /// Five correspondences each take a different path. Row 1 is due at 23:59 today, so it
        /// stays on today's date at any run time, and it is flagged ON_REPLY_DATE. Row 2 is 3 days
        /// late and set for 3 days after. Row 3 is due in 5 days and set for 5 days before. Row 4
        /// is 3 days late but set for 2 days after, so it is not due. Row 5 has REPLY_STATUS 1.
        /// Only ann, bob and cid are expected to be mailed, in that order.
        /// </summary>
        [Fact]
        public void CorrespondenceNotificationMailsOnTheReplyDateAndTheDaysAfterAndBefore()
        {
            TestDatabase.Reset(
                "INSERT INTO DOC_CORRESPONDENCE (CORR_ID, REPLY_REQUIRED, REPLY_STATUS, EXPECTED_REPLY_RECEIPT_DATE) VALUES"
                + " (1, 1, 0, date_trunc('day', localtimestamp) + interval '23 hour 59 minute'), (2, 1, 0, localtimestamp - interval '3 day'),"
                + " (3, 1, 0, localtimestamp + interval '5 day'), (4, 1, 0, localtimestamp - interval '3 day'), (5, 1, 1, localtimestamp - interval '3 day')",
                "INSERT INTO CORR_NOTIFICATION (CORR_ID, ON_REPLY_DATE, DAYS_AFTER_REPLY_DATE, DAYS_BEFORE_REPLY_DATE, SUBJECT, MESSGE) VALUES"
                + " (1, 1, 0, 0, 'Reply due', 'Due today'), (2, 0, 3, 0, 'Reply late', 'Three days late'), (3, 0, 0, 5, 'Reply soon', 'Due in five days'),"
                + " (4, 0, 2, 0, 'Not today', 'x'), (5, 0, 3, 0, 'Replied', 'x')",
                "INSERT INTO CORR_NOTIFICATION_USERS (CORR_ID, LOGIN_NAME) VALUES (1, 'ann'), (2, 'bob'), (3, 'cid'), (4, 'dan'), (5, 'eve')");

            Assert.Equal(1, TestDatabase.Run("CorrespondenceNotification", out string sLog, out string sErr));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann", "bob", "cid" }, Recipients(oMails));
            Assert.Equal(new[] { "Reply due", "Reply late", "Reply soon" }, oMails.Rows.Cast<DataRow>().Select(r => r["SUBJECT"].ToString()));
            // The text seeded into CORR_NOTIFICATION's MESSGE column arrives in the mail's MESSAGE
            // column.
            Assert.Equal("Three days late", oMails.Rows[1]["MESSAGE"]);
            Assert.Contains("Mails Send : 3", sLog);
        }

        /// <summary>
        /// The notification is neither on the reply date nor given DAYS_AFTER_REPLY_DATE or
        /// DAYS_BEFORE_REPLY_DATE. The job is expected to stop with -1 and a non-empty error rather
        /// than skip the row.
        /// </summary>
        [Fact]
        public void CorrespondenceNotificationFailsOnANotificationWithoutItsDays()
        {
            TestDatabase.Reset("INSERT INTO DOC_CORRESPONDENCE (CORR_ID, REPLY_REQUIRED, REPLY_STATUS, EXPECTED_REPLY_RECEIPT_DATE) VALUES (1, 1, 0, localtimestamp - interval '3 day')",
                "INSERT INTO CORR_NOTIFICATION (CORR_ID, ON_REPLY_DATE, SUBJECT, MESSGE) VALUES (1, 0, 'Reply late', 'Late')",
                "INSERT INTO CORR_NOTIFICATION_USERS (CORR_ID, LOGIN_NAME) VALUES (1, 'ann')");

            Assert.Equal(-1, TestDatabase.Run("CorrespondenceNotification", out _, out string sErr));
            Assert.NotEmpty(sErr);
        }

        /// <summary>
        /// ann's row has ONDELAY_STATUS 0 and bob's has 1. The first run mails only ann and sets
        /// her status to 1. The second run therefore finds nothing and logs that no notification is
        /// pending.
        /// </summary>
        [Fact]
        public void WbsDelayNotificationMailsOnceAndSetsItsStatus()
        {
            TestDatabase.Reset(Project, Task,
                "INSERT INTO WBS_NOTIFICATION (TASK_ID, LOGIN_NAME, ONDELAY, ONDELAY_STATUS) VALUES (10, 'ann', 1, 0), (10, 'bob', 1, 1)");

            Assert.Equal(1, TestDatabase.Run("WBS_DelayNotification", out string sLog, out _));
            Assert.Equal(1, TestDatabase.Run("WBS_DelayNotification", out string sSecondLog, out _));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann" }, Recipients(oMails));
            Assert.Equal("Task Delayed", oMails.Rows[0]["SUBJECT"]);
            Assert.Contains("TASK NAME : Design", oMails.Rows[0]["MESSAGE"].ToString());
            Assert.Contains("Project Name : Harbour", oMails.Rows[0]["MESSAGE"].ToString());
            Assert.Equal(1, TestDatabase.Scalar("SELECT ONDELAY_STATUS FROM WBS_NOTIFICATION WHERE LOGIN_NAME = 'ann'"));
            Assert.Contains("Mails Send : 1", sLog);
            Assert.Contains("No active notification pending", sSecondLog);
        }

        /// <summary>
        /// Each case names a job, its days column, the subject it writes, and a days value for cid
        /// that must not be due. That value is 0 for the two before jobs and 5 for the two after
        /// jobs; the after jobs read dates three days back, and 3 is less than 5.
        /// </summary>
        [Theory]
        [InlineData("WBS_Days_BeforeStart_Notification", "DAYS_BEFORE_START", "Task start notification", 0)]
        [InlineData("WBS_Days_BeforeFinish_Notification", "DAYS_BEFORE_FINISH", "Task completion notification", 0)]
        [InlineData("WBS_Days_AfterStart_Notification", "DAYS_AFTER_START", "Task started", 5)]
        [InlineData("WBS_Days_AfterFinish_Notification", "DAYS_AFTER_FINISH", "Task completed", 5)]
        public void WbsDaysNotificationsMailEachDueRowOnce(string sJob, string sDays, string sSubject, int iNotDueDays)
        {
            TestDatabase.Reset(Project, Task,
                "INSERT INTO WBS_NOTIFICATION (TASK_ID, LOGIN_NAME, " + sDays + ", " + sDays + "_STATUS) VALUES (10, 'ann', 2, 0), (10, 'bob', 2, 1), (10, 'cid', " + iNotDueDays + ", 0)");

            Assert.Equal(1, TestDatabase.Run(sJob, out _, out _));
            Assert.Equal(1, TestDatabase.Run(sJob, out _, out _));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann" }, Recipients(oMails));
            Assert.Equal(sSubject, oMails.Rows[0]["SUBJECT"]);
            Assert.Equal(1, TestDatabase.Scalar("SELECT " + sDays + "_STATUS FROM WBS_NOTIFICATION WHERE LOGIN_NAME = 'ann'"));
        }

        /// <summary>
        /// Routings 50 and 51 share sub-id 5, have a past alert date and are pending (status 0 and
        /// NULL). Routing 52's alert date is an hour ahead, and routing 53 is marked guided. The
        /// expected mails go to ann once, as the one sender of both routings, and to bob and cid.
        /// The expected statuses become 1, 1, 0, 0.
        /// </summary>
        [Fact]
        public void WfAlertsUnguidedMailEachDistinctSenderAndReceiverAndSetTheAlertStatus()
        {
            TestDatabase.Reset(Project, Document,
                "INSERT INTO WF_RUN (RUN_ID, OBJECT_TYPE, OBJECT_ID) VALUES (1, 'DOC', 100)",
                "INSERT INTO WF_RUN_ROUTING_HISTORY (RUN_ID, ROUTING_ID, FROM_ROUT_SUB_ID, SENT_BY, SENT_TO, ALERT_DATE, ALERT_STATUS, GUIDED_UNGUIDED) VALUES"
                + " (1, 50, 5, 'ann', 'bob', localtimestamp - interval '1 hour', 0, 0), (1, 51, 5, 'ann', 'cid', localtimestamp - interval '1 hour', NULL, 0),"
                + " (1, 52, 6, 'ann', 'dan', localtimestamp + interval '1 hour', 0, 0), (1, 53, 7, 'ann', 'eve', localtimestamp - interval '1 hour', 0, 1)");

            Assert.Equal(1, TestDatabase.Run("WF_Alerts_UnGuided", out string sLog, out _));
            Assert.Equal(1, TestDatabase.Run("WF_Alerts_UnGuided", out _, out _));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann", "bob", "cid" }, Recipients(oMails).OrderBy(s => s));
            Assert.All(oMails.Rows.Cast<DataRow>(), r => Assert.Equal("Workflow Alert", r["SUBJECT"]));
            Assert.Contains("DOC NO. : D-100", oMails.Rows[0]["MESSAGE"].ToString());
            // COALESCE reads the NULL status of routing 53 as 0, so all four rows compare as
            // numbers in ROUTING_ID order.
            Assert.Equal(new object[] { 1, 1, 0, 0 }, TestDatabase.Query("SELECT COALESCE(ALERT_STATUS, 0) FROM WF_RUN_ROUTING_HISTORY ORDER BY ROUTING_ID").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Contains("Mails Send : 3", sLog);
        }

        /// <summary>
        /// Only routing 60 has GUIDED_UNGUIDED 1. Its sender ann and receiver bob are the only
        /// recipients expected. Routing 61, with flag 0, brings neither cid nor a second mail to
        /// ann. The run's object is task 10, so the message carries the task name.
        /// </summary>
        [Fact]
        public void WfAlertsGuidedMailSenderAndReceiverOfEachRouting()
        {
            TestDatabase.Reset(Project, Task,
                "INSERT INTO WF_RUN (RUN_ID, OBJECT_TYPE, OBJECT_ID) VALUES (1, 'TSK', 10)",
                "INSERT INTO WF_RUN_ROUTING_HISTORY (RUN_ID, ROUTING_ID, FROM_ROUT_SUB_ID, SENT_BY, SENT_TO, ALERT_DATE, ALERT_STATUS, GUIDED_UNGUIDED) VALUES"
                + " (1, 60, 0, 'ann', 'bob', localtimestamp - interval '1 hour', 0, 1), (1, 61, 0, 'cid', 'ann', localtimestamp - interval '1 hour', 0, 0)");

            Assert.Equal(1, TestDatabase.Run("WF_Alerts_Guided", out _, out _));
            Assert.Equal(1, TestDatabase.Run("WF_Alerts_Guided", out _, out _));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann", "bob" }, Recipients(oMails).OrderBy(s => s));
            Assert.Contains("TASK NAME : Design", oMails.Rows[0]["MESSAGE"].ToString());
            Assert.Equal(1, TestDatabase.Scalar("SELECT ALERT_STATUS FROM WF_RUN_ROUTING_HISTORY WHERE ROUTING_ID = 60"));
        }

        /// <summary>
        /// Runs 1 and 2 wait at stage 2 for documents 100 and 101, under teams 7 and 8. Each team
        /// has a mail config with operation 23, and both configs point at user 11, 'boss'. Config 9
        /// has no template, so its mail uses the built subject and text. Config 10 uses template
        /// 3's subject and message as they stand. The second run adds no mail.
        /// </summary>
        [Fact]
        public void WfEscalUsersMailsTheConfiguredUsersOnceWithTheTemplateOrTheBuiltText()
        {
            TestDatabase.Reset(Project, Document,
                "INSERT INTO DOC_INFO (IDOC_ID, ORDER_ID, DOC_NO, DOC_DESCRIPTION) VALUES (101, 5, 'D-101', 'Survey')",
                "INSERT INTO WF_RUN (RUN_ID, WF_TEAM_ID, OBJECT_TYPE, OBJECT_ID) VALUES (1, 7, 'DOC', 100), (2, 8, 'DOC', 101)",
                "INSERT INTO WF_RUN_STAGE_STATUS (RUN_ID, STAGE_ID, ROUTING_ID, STATUS) VALUES (1, 2, 50, 0), (2, 2, 60, 0)",
                "INSERT INTO WF_TEAM_STAGE_DET (WF_TEAM_ID, STAGE_ID, STAGE_NAME, TIME_ALLOT) VALUES (7, 2, 'Review', 1.30), (8, 2, 'Review', 1.30)",
                "INSERT INTO WF_MAIL_CONFIG (WF_MAIL_CONFIG_ID, WF_TEAM_ID, DESTINATION_STAGE_ID, MAIL_OPERATION_ID, OBJECT_TYPE, NOTIFICATION_DUE_HOURS, MAIL_TEMPLATE_ID)"
                + " VALUES (9, 7, 2, 23, 0, 2.15, NULL), (10, 8, 2, 23, 0, 2.15, 3)",
                "INSERT INTO TEMPLATE_HEADER (TEMPLATE_ID, SUBJECT, MESSAGE) VALUES (3, 'Survey overdue', 'Please advance the survey')",
                "INSERT INTO WF_MAIL_NOTIFICATION_RESOURCE (WF_MAIL_CONFIG_ID, RESOURCE_TYPE, NOTIFICATION_RESOURCE_ID) VALUES (9, 1, 11), (10, 1, 11)",
                "INSERT INTO USER_MSTR (USER_ID, LOGIN_NAME) VALUES (11, 'boss')",
                "INSERT INTO WF_RUN_ROUTING_HISTORY (RUN_ID, ROUTING_ID, ROUTING_SUB_ID, SENT_DATE, STATUS) VALUES"
                + " (1, 50, 0, localtimestamp - interval '2 day', 0), (2, 60, 0, localtimestamp - interval '2 day', 0)");

            Assert.Equal(1, TestDatabase.Run("WF_Escal_Users", out string sLog, out _));
            Assert.Equal(1, TestDatabase.Run("WF_Escal_Users", out _, out _));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "boss", "boss" }, Recipients(oMails));
            DataRow oBuilt = oMails.Rows.Cast<DataRow>().Single(r => r["SUBJECT"].ToString() == "Workflow Escalation Alert");
            // Only the leading "1." of the delay is checked, not the digits that follow.
            Assert.Contains("DELAY IN DAYS : 1.", oBuilt["MESSAGE"].ToString());
            Assert.Contains("DOC NO. : D-100", oBuilt["MESSAGE"].ToString());
            DataRow oTemplate = oMails.Rows.Cast<DataRow>().Single(r => r["SUBJECT"].ToString() == "Survey overdue");
            Assert.Equal("Please advance the survey", oTemplate["MESSAGE"]);
            // COUNT(*) comes back as a long, hence 2L. One WF_MAIL_ESCAL_USERS row per run is
            // expected for boss after both job runs.
            Assert.Equal(2L, TestDatabase.Scalar("SELECT COUNT(*) FROM WF_MAIL_ESCAL_USERS WHERE LOGIN_NAME = 'boss'"));
            Assert.Contains("Mails Send : 2", sLog);
        }

        /// <summary>
        /// Each item allows 2 alerts to ann. Item 1 is due in two hours and item 2 in three days.
        /// Across three runs only item 1 is expected to be mailed, and only twice. Its ALERT_COUNT
        /// ends at 2 while item 2's stays 0.
        /// </summary>
        [Fact]
        public void MomEscalUsersMailsUntilTheNumberOfAlertsIsReached()
        {
            TestDatabase.Reset(
                "INSERT INTO MOM_DETAILS (MOM_ID, ITEM_ID, ITEM_DESCRIPTION, COMP_DATE) VALUES (1, 1, 'Send drawings', localtimestamp + interval '2 hour'), (1, 2, 'Later', localtimestamp + interval '3 day')",
                "INSERT INTO MOM_ESCAL (MOM_ID, ITEM_ID, LOGIN_NAME, ALERT_INTERVAL, NO_OF_ALERTS, ALERT_COUNT, STATUS) VALUES (1, 1, 'ann', 24, 2, 0, 1), (1, 2, 'ann', 24, 2, 0, 1)",
                "INSERT INTO MOM_AI_ACTIONEE (MOM_ID, ITEM_ID, ACTIONEE) VALUES (1, 1, 'bob'), (1, 2, 'bob')");

            // The third run is expected to add nothing, because item 1 has reached NO_OF_ALERTS.
            for (int i = 0; i < 3; i++)
                Assert.Equal(1, TestDatabase.Run("MOM_Escal_Users", out _, out _));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann", "ann" }, Recipients(oMails));
            Assert.Equal("Mom Delayed", oMails.Rows[0]["SUBJECT"]);
            Assert.Contains("ITEM DESCRIPTION : Send drawings", oMails.Rows[0]["MESSAGE"].ToString());
            Assert.Contains("ACTIONEE : bob", oMails.Rows[0]["MESSAGE"].ToString());
            Assert.Equal(new object[] { 2, 0 }, TestDatabase.Query("SELECT ALERT_COUNT FROM MOM_ESCAL ORDER BY ITEM_ID").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        /// <summary>
        /// bob keeps mail for 30 days and ann has no limit. Mail 1 is 40 days old and mail 2 is 10
        /// days old.
        /// </summary>
        [Fact]
        public void MoveMailsToDeleteFolderMovesMailsOlderThanTheUsersDays()
        {
            TestDatabase.Reset("INSERT INTO USER_MSTR (LOGIN_NAME, AUTO_MAIL_DEL_DAYS) VALUES ('bob', 30), ('ann', NULL)",
                "INSERT INTO MAIL_BOX (MAIL_ID, MAIL_FROM, DATE_SENT) VALUES (1, 'ann', localtimestamp - interval '40 day'), (2, 'ann', localtimestamp - interval '10 day')",
                "INSERT INTO MAIL_RECIPIENTS (MAIL_ID, MAIL_TO, FOLDER_ID, MAIL_STATUS) VALUES (1, 'bob', 1, 0), (2, 'bob', 1, 0), (1, 'ann', 1, 0)");

            Assert.Equal(1, TestDatabase.Run("MoveMailsToDeleteFolder", out string sLog, out _));

            DataTable oRows = TestDatabase.Query("SELECT MAIL_ID, MAIL_TO, FOLDER_ID, MAIL_STATUS, DELETED_BY FROM MAIL_RECIPIENTS ORDER BY MAIL_ID, MAIL_TO");
            // Rows in order (1, ann), (1, bob), (2, bob) flatten to folder/status pairs (1,0),
            // (3,2), (1,0). Only bob's copy of the 40-day-old mail moves to folder 3 with status
            // 2.
            Assert.Equal(new object[] { 1, 0, 3, 2, 1, 0 }, oRows.Rows.Cast<DataRow>().SelectMany(r => new[] { r["FOLDER_ID"], r["MAIL_STATUS"] }));
            Assert.Equal("bob", oRows.Rows[1]["DELETED_BY"]);
            Assert.Contains("Mails Deleted Successfully.", sLog);
        }

        /// <summary>
        /// The part after the colon is an operation list. "12;DELETE" is refused with an error and
        /// leaves both rows pending. No list also leaves both pending, with a sum of 2. "12, 13"
        /// keeps mail 1 (operation 12) pending and clears mail 2 (operation 20).
        /// </summary>
        [Fact]
        public void MailSendExternalMailsKeepsOnlyTheListedOperationsPending()
        {
            TestDatabase.Reset("INSERT INTO MAIL_BOX (MAIL_ID, OPERATION_ID) VALUES (1, 12), (2, 20)",
                "INSERT INTO MAIL_RECIPIENTS (MAIL_ID, MAIL_TO, EXT_MAIL_PENDING) VALUES (1, 'ann', 1), (2, 'ann', 1)");

            Assert.Equal(-1, TestDatabase.Run("Mail_SendExternalMails:12;DELETE", out _, out string sErr));
            Assert.Equal("Invalid operation list.", sErr);
            Assert.Equal(2L, TestDatabase.Scalar("SELECT SUM(EXT_MAIL_PENDING) FROM MAIL_RECIPIENTS"));
            Assert.Equal(1, TestDatabase.Run("Mail_SendExternalMails", out _, out _));
            Assert.Equal(2L, TestDatabase.Scalar("SELECT SUM(EXT_MAIL_PENDING) FROM MAIL_RECIPIENTS"));

            Assert.Equal(1, TestDatabase.Run("Mail_SendExternalMails:12, 13", out _, out _));

            Assert.Equal(new object[] { 1, 0 }, TestDatabase.Query("SELECT EXT_MAIL_PENDING FROM MAIL_RECIPIENTS ORDER BY MAIL_ID").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        /// <summary>
        /// Both procedure jobs run on an empty seed, and each is expected to log the same "Items
        /// Archived" text.
        /// </summary>
        [Theory]
        [InlineData("ArchiveOutboxItems")]
        [InlineData("ObsoleteDocument")]
        public void ServerProceduresRunAndLogSuccess(string sJob)
        {
            TestDatabase.Reset();
            Assert.Equal(1, TestDatabase.Run(sJob, out string sLog, out _));
            Assert.Contains("Items Archived", sLog);
        }
    }
}
