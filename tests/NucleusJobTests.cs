/*
 * Exercises the gateway's mail, workflow and task jobs by starting each one by name through
 * TestDatabase.Run. Shared seed constants describe project 5, its WBS task 10, document 100 and
 * two users with calendars, and tests combine these with their own rows. Most jobs run twice, and
 * the queued mails, journal entries and status columns must show each alert was sent once. The
 * checks read the MAIL_BOX rows through TestDatabase.Mails and the service calls through
 * TestDatabase.Journal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenteVik.Tests
{
    /// <summary>
    /// The Nucleus mail, workflow and task jobs of the gateway, started by name as the program
    /// starts them or called as their callers call them.
    /// </summary>
    public class NucleusJobTests
    {
        /// <summary>
        /// Project 5 supplies the &lt;&lt;Project ID&gt;&gt; and &lt;&lt;Project
        /// Description&gt;&gt; macro values, which render as P-5 and Harbour.
        /// </summary>
        private const string Project = "INSERT INTO ORDER_MASTER (ORDER_ID, ORDER_NO, ORDER_DESCRIPTION, ORDER_SHORT_DESCRIPTION) VALUES (5, 'P-5', 'Harbour', 'Harb')";
        /// <summary>
        /// Holds several statements separated by semicolons in one Reset argument. Task 10 in WBS 1
        /// (genealogy 3) has status 1, forecast start and finish tomorrow, and actual start and
        /// finish three days ago.
        /// </summary>
        private const string Task = "INSERT INTO WBS_HEADER (WBS_ID, ORDER_ID, WBS_REF_NO, WBS_NAME) VALUES (1, 5, 'W-1', 'Civil');"
            + "INSERT INTO GENEALOGY (GENO_KEY, GENEALOGY_STRING) VALUES (3, 'Civil/Roads');"
            + "INSERT INTO WBS_DETAILS (TASK_ID, WBS_ID, GENO_KEY, STATUS, TASK_NAME, DOC_NO, FORECAST_START_DATE, FORECAST_FINISH_DATE, ACT_START_DATE, ACT_FINISH_DATE)"
            + " VALUES (10, 1, 3, 1, 'Design', 'T-10', localtimestamp + interval '1 day', localtimestamp + interval '1 day', localtimestamp - interval '3 day', localtimestamp - interval '3 day')";
        private const string Document = "INSERT INTO DOC_INFO (IDOC_ID, ORDER_ID, DOC_NO, DOC_DESCRIPTION) VALUES (100, 5, 'D-100', 'Plan')";
        /// <summary>
        /// Gives ann and bob calendar 1, both as users and as resources of order 5.
        /// </summary>
        private const string Calendars = "INSERT INTO USER_MSTR (USER_ID, LOGIN_NAME, CALENDAR_ID) VALUES (1, 'ann', 1), (2, 'bob', 1);"
            + "INSERT INTO ORDER_RESOURCES (ORDER_ID, LOGIN_NAME, CALENDAR_ID) VALUES (5, 'ann', 1), (5, 'bob', 1)";

        /// <summary>
        /// Lists the MAIL_TO values in the mail table's row order; callers sort or deduplicate when
        /// order should not count.
        /// </summary>
        private static string[] Recipients(DataTable oMails)
        {
            return oMails.Rows.Cast<DataRow>().Select(r => r["MAIL_TO"].ToString()).ToArray();
        }

        /// <summary>
        /// A job counts as successful only when TestDatabase.Run returns exactly 1; the two out
        /// values are discarded.
        /// </summary>
        private static bool Run(string sJob)
        {
            return TestDatabase.Run(sJob, out _, out _) == 1;
        }

        [Fact]
        public void CoresEscalationsMailTheNotificationUsersOnTheirDates()
        {
            // Correspondence 1 is due today with an on-date alert, so ann is mailed.
            // Correspondence 2 is 3 days late with a 3-day after alert, so bob is mailed.
            // Correspondence 3 is due in 5 days with a 5-day before alert, so cid is mailed.
            // Correspondence 4 is only 2 days late against a 3-day after alert, so dan gets
            // nothing.
            TestDatabase.Reset(
                "INSERT INTO DOC_CORRESPONDENCE (CORR_ID, IDOC_ID, REPLY_REQUIRED, REPLY_STATUS, EXPECTED_REPLY_RECEIPT_DATE) VALUES"
                + " (1, 100, 1, 0, localtimestamp), (2, 100, 1, 0, localtimestamp - interval '3 day'), (3, 100, 1, 0, localtimestamp + interval '5 day'), (4, 100, 1, 0, localtimestamp - interval '2 day')",
                "INSERT INTO CORR_NOTIFICATION (CORR_ID, ON_REPLY_DATE, DAYS_AFTER_REPLY_DATE, DAYS_BEFORE_REPLY_DATE, SUBJECT, MESSGE) VALUES"
                + " (1, 1, 0, 0, 'Reply due', 'Due today'), (2, 0, 3, 0, 'Reply late', 'Late'), (3, 0, 0, 5, 'Reply soon', 'Soon'), (4, 0, 3, 0, 'Not yet', 'x')",
                "INSERT INTO CORR_NOTIFICATION_USERS (CORR_ID, LOGIN_NAME) VALUES (1, 'ann'), (2, 'bob'), (3, 'cid'), (4, 'dan')");

            Assert.True(Run("GetMail_Nucleus.CORES_Escalations"));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann Reply due", "bob Reply late", "cid Reply soon" }, oMails.Rows.Cast<DataRow>().Select(r => r["MAIL_TO"] + " " + r["SUBJECT"]).OrderBy(s => s));
            // The configured message text, here Late, opens the body of bob's mail.
            Assert.StartsWith("Late", oMails.Select("MAIL_TO = 'bob'")[0]["MESSAGE"].ToString());
            Assert.Equal("ADMIN", TestDatabase.Scalar("SELECT DISTINCT MAIL_FROM FROM MAIL_BOX"));
        }

        [Fact]
        public void MomEscalationsMailTheContactAndCountTheAlerts()
        {
            // Item 1 is due in 2 hours and escalates to ann every 24 hours, at most once
            // (NO_OF_ALERTS 1), with no alerts sent yet. Its actionee bob is not expected to
            // receive a mail.
            TestDatabase.Reset(
                "INSERT INTO MOM_DETAILS (MOM_ID, ITEM_ID, ITEM_DESCRIPTION, COMP_DATE) VALUES (1, 1, 'Send drawings', localtimestamp + interval '2 hour')",
                "INSERT INTO MOM_ESCAL (MOM_ID, ITEM_ID, LOGIN_NAME, ALERT_INTERVAL, NO_OF_ALERTS, ALERT_COUNT, STATUS) VALUES (1, 1, 'ann', 24, 1, 0, 1)",
                "INSERT INTO MOM_AI_ACTIONEE (MOM_ID, ITEM_ID, ACTIONEE) VALUES (1, 1, 'bob')");

            Assert.True(Run("GetMail_Nucleus.MOM_Escalations"));
            // After two runs there must still be a single mail, matching ALERT_COUNT reaching the
            // limit of 1.
            Assert.True(Run("GetMail_Nucleus.MOM_Escalations"));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann" }, Recipients(oMails));
            Assert.Equal("MOM Delayed", oMails.Rows[0]["SUBJECT"]);
            // The pattern allows any run of spaces around the colon in the message layout.
            Assert.Matches("ITEM DESCRIPTION +: +Send drawings", oMails.Rows[0]["MESSAGE"].ToString());
            Assert.Equal(1, TestDatabase.Scalar("SELECT ALERT_COUNT FROM MOM_ESCAL"));
        }

        [Fact]
        public void WfEscalationsMailTheStageResourceAndTheEscalationUsersWithCopies()
        {
            // Workflow run 1 on task 10 has an open routing (50) to bob at stage 2, Review, whose
            // plan finish was 2 days ago under rule 70. Mail configs 9 and 8 for that stage name
            // user 11 (boss), group 5 (gus) and user 12 (chief).
            TestDatabase.Reset(Project, Task, Calendars,
                "INSERT INTO USER_MSTR (USER_ID, LOGIN_NAME) VALUES (11, 'boss'), (12, 'chief')",
                "INSERT INTO WBS_TASK_RULES (RULE_ID, TASK_ID, STAGE_NAME, PLAN_FINISH_DATE) VALUES (70, 10, 'Review', localtimestamp - interval '2 day')",
                "INSERT INTO WF_RUN (RUN_ID, WF_TEAM_ID, OBJECT_TYPE, OBJECT_ID, STATUS) VALUES (1, 7, 'TSK', 10, 0)",
                "INSERT INTO WF_TEAM_STAGE_DET (WF_TEAM_ID, STAGE_ID, STAGE_NAME, ESC_MAIL_MODE) VALUES (7, 2, 'Review', 1)",
                "INSERT INTO WF_RUN_STAGE_RES_LIST (RUN_ID, STAGE_ID, LOGIN_NAME) VALUES (1, 2, 'bob')",
                "INSERT INTO WF_RUN_ROUTING_HISTORY (RUN_ID, ROUTING_ID, ROUTING_SUB_ID, STATUS, GUIDED_UNGUIDED, SENT_TO, SENT_TO_STAGE_ID, ROUTE_SUB_TYPE) VALUES"
                + " (1, 50, 0, 0, 1, 'bob', 2, 0), (1, 48, 0, 1, 1, 'bob', 2, 0), (1, 49, 0, 1, 1, 'bob', 2, 0)",
                "INSERT INTO WF_MAIL_CONFIG (WF_MAIL_CONFIG_ID, WF_TEAM_ID, DESTINATION_STAGE_ID, MAIL_OPERATION_ID, OBJECT_TYPE, NOTIFICATION_DUE_HOURS) VALUES (9, 7, 2, 23, 1, 2), (8, 7, 2, 23, 1, 1)",
                "INSERT INTO WF_MAIL_NOTIFICATION_RESOURCE (WF_MAIL_CONFIG_ID, RESOURCE_TYPE, NOTIFICATION_RESOURCE_ID) VALUES (9, 1, 11), (8, 1, 12), (9, 2, 5)",
                "INSERT INTO USERS_IN_GROUP (GROUP_CODE, LOGIN_NAME) VALUES (5, 'gus')", "INSERT INTO ORDER_RESOURCES (ORDER_ID, LOGIN_NAME) VALUES (5, 'gus')");

            Assert.True(Run("GetMail_Nucleus.WF_Escalations"));
            Assert.True(Run("GetMail_Nucleus.WF_Escalations"));

            DataTable oMails = TestDatabase.Mails();
            // After two runs the expected recipients are bob, boss, gus and chief twice, which
            // shows no run adds duplicates beyond these.
            Assert.Equal(new[] { "bob", "boss", "chief", "chief", "gus" }, Recipients(oMails).OrderBy(s => s));
            Assert.Equal("The following task is delayed based on Planned Completion date",
                oMails.Rows.Cast<DataRow>().First(r => r["MAIL_TO"].ToString() == "bob").ItemArray[1]);
            Assert.Contains("Send for your information", oMails.Rows.Cast<DataRow>().Select(r => r["SUBJECT"].ToString()));
            // Four escalation recipients are recorded against mail type 1 and plan rule 70.
            Assert.Equal(4L, TestDatabase.Scalar("SELECT COUNT(*) FROM WF_MAIL_ESCAL_USERS WHERE MAIL_TYPE = 1 AND PLAN_ID = 70"));
        }

        [Theory]
        [InlineData("WF_GuidedAlerts", "GUIDED_UNGUIDED = 1, ROUTE_SUB_TYPE = 5")]
        [InlineData("WF_UnguidedAlerts", "GUIDED_UNGUIDED = 0, ROUTE_SUB_TYPE = 0")]
        public void WfAlertsMailTheReceiverAndSetTheAlertStatusThroughTheWorkflow(string sOperation, string sKind)
        {
            // The UPDATE applies the theory's guided or unguided routing kind to both rows. Bob's
            // alert time passed an hour ago, while cid's is an hour away.
            TestDatabase.Reset(Project, Document,
                "INSERT INTO WF_RUN (RUN_ID, WF_TEAM_ID, OBJECT_TYPE, OBJECT_ID) VALUES (1, 1, 'DOC', 100)",
                "INSERT INTO WF_RUN_ROUTING_HISTORY (RUN_ID, ROUTING_ID, ROUTING_SUB_ID, SENT_TO, ALERT_DATE, ALERT_STATUS) VALUES"
                + " (1, 50, 0, 'bob', localtimestamp - interval '1 hour', 0), (1, 51, 0, 'cid', localtimestamp + interval '1 hour', 0)",
                "UPDATE WF_RUN_ROUTING_HISTORY SET " + sKind);

            Assert.True(Run("GetMail_Nucleus." + sOperation));
            Assert.True(Run("GetMail_Nucleus." + sOperation));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "bob" }, Recipients(oMails));
            Assert.Equal("Workflow Alert", oMails.Rows[0]["SUBJECT"]);
            Assert.Contains("DOCUMENT NUMBER       : D-100", oMails.Rows[0]["MESSAGE"].ToString());
            // In ROUTING_ID order, bob's routing 50 is marked alerted and cid's routing 51 is
            // untouched.
            Assert.Equal(new object[] { 1, 0 }, TestDatabase.Query("SELECT ALERT_STATUS FROM WF_RUN_ROUTING_HISTORY ORDER BY ROUTING_ID").Rows.Cast<DataRow>().Select(r => r[0]));
            // Exactly one status update went through the workflow service with operation 16, even
            // though the job ran twice.
            Assert.Single(Regex.Matches(TestDatabase.Journal(), "Workflow.WFProcess 16"));
        }

        [Fact]
        public void WbsDaysBeforeAlertMailsEachDueNotificationWithItsTemplateAndMacros()
        {
            // Ann is subscribed to task 10 for 2 days before start, 0 before finish, 1 after
            // start, 5 after finish, on start and on completion. Three templates exist: one for
            // event 4 with macros, and plain ones for events 1 and 7.
            TestDatabase.Reset(Project, Task, Calendars,
                "INSERT INTO WBS_NOTIFICATION (TASK_ID, LOGIN_NAME, DAYS_BEFORE_START, DAYS_BEFORE_START_STATUS, DAYS_BEFORE_FINISH, DAYS_BEFORE_FINISH_STATUS,"
                + " DAYS_AFTER_START, DAYS_AFTER_START_STATUS, DAYS_AFTER_FINISH, DAYS_AFTER_FINISH_STATUS, ONSTART, ONSTART_STATUS, ONCOMPLETION, ONCOMPLETION_STATUS)"
                + " VALUES (10, 'ann', 2, 0, 0, 0, 1, 0, 5, 0, 1, 0, 1, 0)",
                "INSERT INTO WBS_NOTIFICATION_CONTENTS (WBS_ID, MAIL_EVENT, MAIL_SUBJECT, MAIL_MESSAGE) VALUES"
                + " (1, 4, 'Start of <<Task Name>>', 'Project <<Project ID>>: <<Project Description>>'), (1, 1, 'Started', 'On start'), (1, 7, 'Finished', 'After finish')");

            Assert.True(Run("GetMail_Nucleus.WBS_DaysBeforeAlert"));
            Assert.True(Run("GetMail_Nucleus.WBS_DaysBeforeAlert"));

            DataTable oMails = TestDatabase.Mails();
            // Templated macros resolve from the task and project. One due alert without a matching
            // template gets a default subject carrying the actual start date, three days ago, in
            // dd-MMM-yyyy form.
            Assert.Equal(new[] { "Start of Design", "Started", "The following task started on " + DateTime.Now.AddDays(-3).ToString("dd-MMM-yyyy") },
                oMails.Rows.Cast<DataRow>().Select(r => r["SUBJECT"].ToString()));
            Assert.StartsWith("Project P-5: Harbour", oMails.Rows[0]["MESSAGE"].ToString());
            Assert.Equal(new[] { "ann" }, Recipients(oMails).Distinct());
            // Only the alerts that fired are flagged: before start, after start and on start.
            // Before finish, after finish (finished 3 days ago against 5) and on completion stay
            // at 0.
            Assert.Equal(new object[] { 1, 0, 1, 0, 1, 0 }, TestDatabase.Query("SELECT DAYS_BEFORE_START_STATUS, DAYS_BEFORE_FINISH_STATUS, DAYS_AFTER_START_STATUS,"
                + " DAYS_AFTER_FINISH_STATUS, ONSTART_STATUS, ONCOMPLETION_STATUS FROM WBS_NOTIFICATION").Rows[0].ItemArray);
        }

        [Fact]
        public void WbsDelayNotificationMailsEachDelayOnceThroughTheMailService()
        {
            // The task is made late: its forecast finish was yesterday and it has no actual
            // finish. Only ann has ONDELAY set.
            TestDatabase.Reset(Project, Task, "UPDATE WBS_DETAILS SET FORECAST_FINISH_DATE = localtimestamp - interval '1 day', ACT_FINISH_DATE = NULL",
                "INSERT INTO WBS_NOTIFICATION (TASK_ID, LOGIN_NAME, ONDELAY, ONDELAY_STATUS) VALUES (10, 'ann', 1, 0), (10, 'bob', 0, 0)");

            Assert.True(Run("GetMail_Nucleus.WBS_DelayNotification"));
            Assert.True(Run("GetMail_Nucleus.WBS_DelayNotification"));

            DataTable oMails = TestDatabase.Mails();
            Assert.Equal(new[] { "ann" }, Recipients(oMails));
            // Subject and message are joined so the task name may appear in either one.
            Assert.Contains("Design", oMails.Rows[0]["SUBJECT"].ToString() + oMails.Rows[0]["MESSAGE"]);
            Assert.Equal(1, TestDatabase.Scalar("SELECT ONDELAY_STATUS FROM WBS_NOTIFICATION WHERE LOGIN_NAME = 'ann'"));
        }

        [Fact]
        public void SendExternalMailsAsksTheMailServiceToSendTheQueue()
        {
            // With no seed rows, the job still calls the mail service with operation 1, MAIL_ID -1
            // and EXT_MAIL_TYPE 2.
            TestDatabase.Reset();
            Assert.True(Run("SendExternalMails_Nucleus"));
            string sJournal = TestDatabase.Journal();
            Assert.Contains("Mail.MailOperations 1", sJournal);
            Assert.Contains("<MAIL_ID>-1</MAIL_ID>", sJournal);
            Assert.Contains("<EXT_MAIL_TYPE>2</EXT_MAIL_TYPE>", sJournal);
        }

        [Fact]
        public void WorkflowAutoSendSendsEachUsersOverdueAutoRoutesOnce()
        {
            // Routings 50 and 60 (ann) and 61 (bob) are auto routes whose plan date was 2 days
            // ago. Routing 62 (cid) is not due for 2 days.
            TestDatabase.Reset(
                "INSERT INTO WF_RUN (RUN_ID, WF_TEAM_ID) VALUES (1, 7), (2, 7)",
                "INSERT INTO WF_TEAM_STAGE_DET (WF_TEAM_ID, STAGE_ID, IS_COND, STAGE_TYPE, AUTO_ROUTE) VALUES (7, 2, 0, 1, 1)",
                "INSERT INTO WF_RUN_ROUTING_HISTORY (RUN_ID, ROUTING_ID, SENT_BY, SENT_TO_STAGE_ID, STATUS, ROUTE_SUB_TYPE, PLAN_DATE, AUTO_CLOSE_ATTEMPT) VALUES"
                + " (1, 50, 'ann', 2, 0, 2, localtimestamp - interval '2 day', 0), (2, 60, 'ann', 2, 0, 2, localtimestamp - interval '2 day', 0),"
                + " (2, 61, 'bob', 2, 0, 2, localtimestamp - interval '2 day', 0), (2, 62, 'cid', 2, 0, 2, localtimestamp + interval '2 day', 0)");

            Assert.True(Run("WorkflowAutoSend"));
            // The second run finds nothing due, so it does not return 1.
            Assert.False(Run("WorkflowAutoSend"));

            string[] asCalls = TestDatabase.Journal().Split(new[] { "=== " }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, asCalls.Length);
            Assert.All(asCalls, s => Assert.Contains("Workflow.WFProcess 20", s));
            // With ann's call carrying 50 and 60 and bob's carrying 61, the sum is 2 + 1 - 1 = 2.
            Assert.Equal(2, Regex.Matches(asCalls[0] + asCalls[1], "<ROUTING_ID>(50|60)</ROUTING_ID>").Count + Regex.Matches(asCalls[0] + asCalls[1], "<ROUTING_ID>61</ROUTING_ID>").Count - 1);
            // Routings 50, 60 and 61 are marked as auto-close attempts; 62 is not.
            Assert.Equal(3L, TestDatabase.Scalar("SELECT COUNT(*) FROM WF_RUN_ROUTING_HISTORY WHERE AUTO_CLOSE_ATTEMPT = 1"));
        }

        [Theory]
        [InlineData("WFAlertBeforePlanFinish")]
        [InlineData("WFAlertAfterPlanFinish")]
        public void PlanFinishAlertsCallTheWorkflowService(string sJob)
        {
            TestDatabase.Reset();
            Assert.True(Run(sJob));
            // Each job is recorded in the journal under the workflow service with its own name.
            Assert.Contains("Workflow." + sJob, TestDatabase.Journal());
        }
    }
}
