/*
 * Runs one scheduled pass of e-mail alerts, picked by eOperationType: correspondence reply
 * reminders, MOM escalations, workflow stage delay escalations, workflow routing alerts, or task
 * notifications. Each branch builds SQL text, reads candidate rows with SchedulerTools.GetData,
 * builds a subject and body for each row, adds recipient rows to the shared oMailDs table and
 * calls SendMail_Nucleus. Every branch except the correspondence one then marks the alert as sent
 * so the same row is not selected again. It does this by raising a counter or flag with
 * ExecuteSQL, by inserting a WF_MAIL_ESCAL_USERS row, or by batching ALERT_STATUS updates into one
 * workflow WFProcess call prepared by GetSchema. A non-empty sLoginName limits each query to that
 * user, and any exception is logged to a file, added to sError and makes the method return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Windows.Forms;


namespace ZenteVik
{
    public partial class Nucleus_GateWay
    {
        /// <summary>
        /// Returns true when the chosen pass reaches the end of the switch without an exception. It
        /// also returns true early from the MOM branch when that query returns nothing. A failed
        /// send does not change the result; SendMail_Nucleus reports its own problems through the
        /// same sError list, passed by ref. sError must not be null, because the catch block and
        /// both workflow alert branches add to it. sLoginName must also not be null: its Trim runs
        /// inside the try, so a null ends in the catch and returns false.
        /// </summary>
        public bool GetMail_Nucleus(Enumerators.MailOperation eOperationType, string sLoginName, List<string> sError)
        {
            // One SchedulerTools instance serves every GetData read and ExecuteSQL write in this
            // pass.
            SchedulerTools oSchTools = new SchedulerTools();

            // ds holds the main candidate rows of whichever query ran last; each new GetData call
            // passes it by ref and replaces its contents.
            DataSet ds = null;
            // Gets two result tables per task in the WBS branches: table 0 from the
            // routing-history query and table 1 from the WBS_NOTIFICATION_CONTENTS query.
            DataSet dsSenderDetails = null;
            // Recipient list for one correspondence row, read from CORR_NOTIFICATION_USERS.
            DataSet dsEM = null;
            // Holds the one-cell COUNT(*) result used in the workflow escalation branch to see
            // whether a mail was already recorded.
            DataSet oEscalDS = null;
            // Recipient set handed to every SendMail_Nucleus call. Its first table has a
            // LOGIN_NAME column and an integer CC column.
            DataSet oMailDs = null;

            // Built below with the LOGIN_NAME and CC columns. It is the first table of oMailDs.
            DataTable oEmailTableSchema = null;
            // Scratch row reused each time a recipient is appended to oMailDs.Tables[0].
            DataRow oDrow = null;

            // Each statement batch is passed to SchedulerTools as an array. The list is set to
            // null after use and rebuilt before the next call.
            List<string> sSql;
            // Plain-text lines gathered for one mail body before they are handed to AlignText.
            List<string> sMailLines;
            string sSqlStatement = string.Empty;
            string sAppName = string.Empty;
            string sSection = string.Empty;
            // sMail_Body is rebuilt for every row. sDbError is passed by ref to every
            // SchedulerTools call.
            string sMail_Body = string.Empty, sProcessInfo = string.Empty, sDbError = string.Empty;
            // schTime receives the correspondence reply date and the MOM completion date. delTime
            // receives the workflow plan or forecast date and the current time in the on-start
            // template. When TryParse fails, the out value is DateTime.MinValue.
            DateTime schTime, delTime;
            // Receives the status of each GetData, ExecuteSQL, GetSchema and WFProcess call.
            // Branches compare it against different thresholds: > 0, == 1 or == -1.
            int iRetVal = -1;
            // bReturn turns true only after the switch completes. bAlertCondition is worked out
            // again for each correspondence row.
            bool bReturn = false, bAlertCondition = false, bstate = false;

            // Filled by GetSchema with the input tables that WFProcess expects for UpdateRoutingDetails.
            DataSet oDsInput = new DataSet();
            // Filled by the workflow GetSchema and WFProcess calls. In the alert branches it is
            // copied into sError when WFProcess returns -1.
            string[] sErrMsg = null;
            // Running PROCESS_ID shared by an INPUT_MAIN row and its matching
            // INPUT_ROUTING_DETAILS row. It starts at 0, so the first queued row gets 1.
            int iProcID = 0;
            // Parsed from each alert row before it is queued. int.TryParse sets them to 0 when a
            // column does not parse, so the starting -1 never reaches the workflow input.
            int iRunID = -1, iRoutID = -1, iRSubID = -1;
            // One-element array passed by ref to ExecuteSQL. The code below does not read it.
            int[] iModified = new int[1];

            try
            {
                // Application name passed to every SendMail_Nucleus call in this method.
                sAppName = "Wrench Admin";
                // Created once before the switch. The correspondence, MOM, guided, unguided and
                // delay branches add their first statement to this instance, while the other
                // queries build a new list first.
                sSql = new List<string>();
                // Email setup
                oEmailTableSchema = new DataTable();
                // Every recipient row sets CC to 0 for the main addressee. Only the workflow
                // escalation branch adds rows with CC 1, taken from the ESCALATION_CC_USER list.
                oEmailTableSchema.Columns.Add("CC", typeof(int));
                oEmailTableSchema.Columns.Add("LOGIN_NAME", typeof(string));
                // Commits the column setup before the table is added to the dataset.
                oEmailTableSchema.AcceptChanges();

                oMailDs = new DataSet();
                // oMailDs stays the same object for the whole pass, except in the correspondence
                // branch, which can point it at dsEM.
                oMailDs.Tables.Add(oEmailTableSchema);
                oMailDs.AcceptChanges();

                // Only one case runs per call. A value with no case skips every query and still
                // reaches bReturn = true.
                switch (eOperationType)
                {
                    // Correspondence pass: finds open reply-required correspondence and mails its
                    // notification users on the reply date, a set number of days before it, or a
                    // set number of days after it.
                    case Enumerators.MailOperation.CORES_Escalations:
                        sSection = "Correspondence escalations";
                        sProcessInfo = "Process : Checking for Correspondence escalations\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        // Selects correspondence that needs a reply, still has REPLY_STATUS 0 and
                        // has an expected reply date. ISNULL turns missing day offsets into 0, so
                        // the double.Parse calls below always get a number. CONVERT style 101
                        // renders the reply date as mm/dd/yyyy text, which DateTime.TryParse reads
                        // back later using the current culture.
                        sSqlStatement = "*, SELECT DISTINCT ON_REPLY_DATE AS SEND_MAIL_ON_REPLY_DATE, ISNULL(DAYS_AFTER_REPLY_DATE,0) AS DAYS_WHEN_DELAYED, ISNULL(DAYS_BEFORE_REPLY_DATE,0) AS DAYS_BEFORE_REPLY_DATE,       " +
                                                        "CORR_NOTIFICATION.SUBJECT, CORR_NOTIFICATION.MESSGE,CONVERT(VARCHAR,EXPECTED_REPLY_RECEIPT_DATE,101) AS RCV_BACK_DATE,CORR_NOTIFICATION.CORR_ID ,IDOC_ID      " +
                                                        "FROM DOC_CORRESPONDENCE " +
                                                        "INNER JOIN CORR_NOTIFICATION ON DOC_CORRESPONDENCE.CORR_ID = CORR_NOTIFICATION.CORR_ID " +
                                                        "AND REPLY_REQUIRED=1 AND EXPECTED_REPLY_RECEIPT_DATE IS NOT NULL AND REPLY_STATUS=0";
                        // With a login name, an extra inner join keeps only correspondence that
                        // this user is subscribed to in CORR_NOTIFICATION_USERS. Single quotes are
                        // doubled so the name stays inside the SQL string literal.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += "\r\n                                    " +
                             "INNER JOIN CORR_NOTIFICATION_USERS CNU ON CNU.CORR_ID=CORR_NOTIFICATION.CORR_ID       " +
                             "AND CNU.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";

                        sSql.Add(sSqlStatement);

                        // This branch treats any positive return value as success and checks the
                        // dataset before looping.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        // Clears the list so the per-row recipient query below starts from a fresh
                        // list.
                        sSql = null;

                        // Any failed call, missing table or empty table skips the loop, and the
                        // branch ends with no mail sent.
                        if (iRetVal > 0 && ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            // Each row is one correspondence notification. Its three date tests
                            // below can each raise the alert flag.
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // Cleared before the tests so a result from the previous row
                                // cannot carry over.
                                bAlertCondition = false;
                                // First test: the reply date is today and SEND_MAIL_ON_REPLY_DATE
                                // is 1. A DBNull column is not a C# null, so ?? does not replace
                                // it; DBNull prints as an empty string and fails the comparison.
                                // If the date text does not parse, schTime is DateTime.MinValue
                                // and this test fails at once.
                                if (DateTime.TryParse((ds.Tables[0].Rows[Row]["RCV_BACK_DATE"]).ToString(), out schTime) && schTime.Date.Equals(System.DateTime.Now.Date) &&
                                    (ds.Tables[0].Rows[Row]["SEND_MAIL_ON_REPLY_DATE"] ?? "0").ToString() == "1")
                                    bAlertCondition = true;


                                //Send Escalation date
                                if (schTime.Date.CompareTo(System.DateTime.Now.Date) < 0 && (System.DateTime.Now.Date).Equals(schTime.AddDays(double.Parse((ds.Tables[0].Rows[Row]["DAYS_WHEN_DELAYED"]).ToString() ?? "0"))))
                                    bAlertCondition = true;

                                //Alert user 
                                if (schTime.Date.CompareTo(System.DateTime.Now.Date) > 0 && (System.DateTime.Now.Date).Equals(schTime.AddDays(-double.Parse((ds.Tables[0].Rows[Row]["DAYS_BEFORE_REPLY_DATE"]).ToString()))))
                                    bAlertCondition = true;

                                // Any of the checks above can set the flag for this row.
                                if (bAlertCondition)
                                {
                                    // Reads every subscribed login for this correspondence. The
                                    // constant 0 CC column matches the oMailDs schema, so these
                                    // rows can be imported or used directly. CORR_ID is added
                                    // without quotes, as a number.
                                    sSqlStatement = "*, SELECT LOGIN_NAME, 0 CC FROM CORR_NOTIFICATION_USERS WHERE CORR_ID=" + (ds.Tables[0].Rows[Row]["CORR_ID"]).ToString();


                                    sSql = new List<string>();
                                    sSql.Add(sSqlStatement);

                                    //Get User Email Id
                                    iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsEM, ref sDbError);

                                    // When recipients exist and a login name was given that
                                    // appears among them, only that user's row is imported into
                                    // oMailDs's own table. In every other case oMailDs is pointed
                                    // at dsEM and mails every subscribed user. The mail uses the
                                    // notification's SUBJECT and MESSGE, with the document from
                                    // IDOC_ID as its object. The send result is not checked in
                                    // this branch, and no sent marker is written.
                                    if (iRetVal > 0 && dsEM != null && dsEM.Tables.Count > 0 && dsEM.Tables[0].Rows.Count > 0)
                                    {

                                        //Select user in Database                                  
                                        if (sLoginName.Trim().Length > 0 && dsEM.Tables[0].Select("LOGIN_NAME = '" + sLoginName.Replace("'", "''") + "'").Length > 0)
                                            oMailDs.Tables[0].ImportRow(dsEM.Tables[0].Select("LOGIN_NAME = '" + sLoginName.Replace("'", "''") + "'")[0]);

                                        else
                                            oMailDs = dsEM;

                                        //Send Email
                                        bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Document, Convert.ToInt32((ds.Tables[0].Rows[Row]["IDOC_ID"]).ToString() ?? "0"),
                                                            Enumerators.ExternalMailList.Correspondance_Notification, oMailDs, sAppName, (ds.Tables[0].Rows[Row]["SUBJECT"]).ToString(),
                                                            (ds.Tables[0].Rows[Row]["MESSGE"]).ToString(), null, 0, ref sError, 0);
                                        // Clears the flag after sending. The top of the loop
                                        // clears it again for the next row as well.
                                        bAlertCondition = false;

                                    }
                                }
                            }
                        }


                        // No status is written for correspondence, so a row that matches a date
                        // test is mailed again if the pass runs again on the same day.
                        break;
                    // MOM pass: mails escalation users about meeting items whose completion date
                    // is within the alert window, up to NO_OF_ALERTS times per user and item.
                    case Enumerators.MailOperation.MOM_Escalations:

                        // Progress text. It is set here and overwritten by later passes.
                        sProcessInfo = "Process : Checking for MOM escalations\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        sSection = "MOM Delayed";
                        // The DATEADD condition selects an item once now plus ALERT_INTERVAL hours
                        // reaches COMP_DATE, so items that are already late also qualify. Example:
                        // ALERT_INTERVAL 24 with COMP_DATE 10 hours ahead gives now+24h ≥
                        // COMP_DATE, so the item is selected. The statement stops in the middle of
                        // the MOM_ESCAL join, so the optional login test can still be added to
                        // that join's ON clause.
                        sSqlStatement = "*, SELECT MOM_AI_ACTIONEE.ACTIONEE, MOM_ESCAL.LOGIN_NAME, MOM_ESCAL.ALERT_INTERVAL, MOM_ESCAL.NO_OF_ALERTS,      " +
                                            "MOM_ESCAL.MOM_ID, MOM_ESCAL.ITEM_ID, MOM_DETAILS.ITEM_DESCRIPTION, MOM_DETAILS.COMP_DATE      " +
                                            "FROM MOM_DETAILS       " +
                                            "INNER JOIN MOM_ESCAL ON  MOM_DETAILS.MOM_ID = MOM_ESCAL.MOM_ID  AND  MOM_DETAILS.ITEM_ID = MOM_ESCAL.ITEM_ID AND        " +
                                            "DATEADD(hour, MOM_ESCAL.ALERT_INTERVAL, GETDATE()) >= MOM_DETAILS.COMP_DATE ";


                        // Added before the MOM_AI_ACTIONEE join text so the condition belongs to
                        // the MOM_ESCAL join and limits escalation rows to this login.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND MOM_ESCAL.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";

                        // Only active escalations (STATUS 1) whose ALERT_COUNT is still below
                        // NO_OF_ALERTS are returned. This is what caps the number of mails sent.
                        sSqlStatement += " INNER JOIN MOM_AI_ACTIONEE ON  MOM_DETAILS.MOM_ID = MOM_AI_ACTIONEE.MOM_ID       " +
                                            "AND  MOM_DETAILS.ITEM_ID = MOM_AI_ACTIONEE.ITEM_ID        " +
                                            "WHERE  MOM_ESCAL.STATUS = 1 AND  MOM_ESCAL.ALERT_COUNT < MOM_ESCAL.NO_OF_ALERTS";
                        sSql.Add(sSqlStatement);

                        // iRetVal is not checked in this branch; only the dataset contents decide
                        // what happens next.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;

                        // This early return skips bReturn = true but returns true directly. The
                        // finally block still runs.
                        if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                            return true;

                        // Each row pairs one escalation login with one actionee of the item. An
                        // item with several actionees gives several rows for the same login.
                        for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                        {
                            // COMP_DATE is parsed only to print it in the body.
                            DateTime.TryParse((ds.Tables[0].Rows[Row]["COMP_DATE"]).ToString(), out schTime);

                            // The body lists the item description, the actionee and the scheduled
                            // time. AlignText gets these lines and ":" as the marker character,
                            // and its result becomes the mail text.
                            sMailLines = new List<string>();
                            sMailLines.Add("The following mom is delayed");
                            sMailLines.Add("ITEM DESCRIPTION: " + (ds.Tables[0].Rows[Row]["ITEM_DESCRIPTION"]).ToString());
                            sMailLines.Add("ACTIONEE:  " + (ds.Tables[0].Rows[Row]["ACTIONEE"]).ToString());
                            // Uses a 12-hour clock with a dot between hours and minutes and an
                            // AM/PM designator, for example 07.30PM after the day/month/year part.
                            sMailLines.Add("SCHEDULED DATE : " + schTime.ToString("dd/MM/yyyy hh.mmtt"));
                            sMail_Body = AlignText(sMailLines, ":");

                            // The escalation login is added as the main recipient, CC 0.
                            oDrow = oMailDs.Tables[0].NewRow();
                            oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                            oDrow["CC"] = 0;
                            oMailDs.Tables[0].Rows.Add(oDrow);

                            // The mail uses the "MOM Delayed" subject and the MOM_ID as its object
                            // ID. Convert.ToInt32 throws on text that is not a number, which sends
                            // the whole pass to the catch.
                            bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Minutes, Convert.ToInt32((ds.Tables[0].Rows[Row]["MOM_ID"]).ToString() ?? "0"),
                                                Enumerators.ExternalMailList.MOM_EscalUsers, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                            // The counter goes up only when the send returns true, so a failed
                            // send is retried on the next pass.
                            if (bstate)
                            {
                                sSql = new List<string>();
                                // Raises ALERT_COUNT for this item and login only. Example: with
                                // NO_OF_ALERTS 3, passes that see counts 0, 1 and 2 send mail; the
                                // third successful send brings it to 3, and the query filter then
                                // excludes the row.
                                sSql.Add("UPDATE MOM_ESCAL SET ALERT_COUNT = ALERT_COUNT + 1       " +
                                                "WHERE MOM_ID=" + ds.Tables[0].Rows[Row]["MOM_ID"].ToString() + " AND ITEM_ID=" + ds.Tables[0].Rows[Row]["ITEM_ID"].ToString() + " AND LOGIN_NAME='" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'");

                                // The ExecuteSQL result is not checked. If the update fails, the
                                // same alert is sent again next pass without the count going up.
                                iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);
                                sSql = null;
                            }
                        }

                        break;
                    // Workflow escalation pass, run in two stages: first against each stage's
                    // planned finish date (mail type 1), then against its forecast finish date
                    // (mail type 2). Each stage records its sends in WF_MAIL_ESCAL_USERS.
                    case Enumerators.MailOperation.WF_Escalations:
                        #region WF Escalation
                        //Compare Planned Finish Date with sysdate         
                        sProcessInfo = "Process : Checking whether the Workflow stages are completed on or before Planned Completion date\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        // UNION of three selects for open task workflow stages with no actual
                        // finish date in teams with ESC_MAIL_MODE 1. The first mails the stage's
                        // resources (ESCALATION 0, no CC) once the planned finish is before today.
                        // The second and third mail users configured for mail operation 23, either
                        // directly (RESOURCE_TYPE 1) or through group membership (RESOURCE_TYPE
                        // 2), with ESCALATION 1. They also build a comma-joined CC list of
                        // lower-threshold configured users plus ROUTE_SUB_TYPE 2 recipients; STUFF
                        // strips the leading comma. Configured rows fire when planned finish plus
                        // NOTIFICATION_DUE_HOURS falls on an earlier calendar day, since style 102
                        // yyyy.mm.dd strings sort by date.
                        sSqlStatement = "*, SELECT DISTINCT WFST.TASK_ID,WBS_DET.TASK_NAME, WF_RUN.RUN_ID,WFST.STAGE_NAME,OM.ORDER_NO,OM.ORDER_SHORT_DESCRIPTION AS ORDER_DESC,\r\n                                            WSRL.LOGIN_NAME,NULL ESCALATION_CC_USER,WFST.PLAN_FINISH_DATE,      " +
                                            "WBS_DET.DOC_NO,WBS_DET.CLIENT_DOC_NO,      " +
                                            "(SELECT GENEALOGY_STRING FROM GENEALOGY WHERE GENO_KEY=WBS_DET.GENO_KEY) AS GENEALOGY, WFRH.ROUTING_ID, 0 ROUTING_SUB_ID, WFST.RULE_ID PLAN_ID, 0 ESCALATION      " +
                                            "" +
                                            "FROM WBS_DETAILS WBS_DET       " +
                                            "INNER JOIN WBS_TASK_RULES WFST ON WFST.TASK_ID = WBS_DET.TASK_ID       " +
                                            "INNER JOIN WF_RUN ON WF_RUN.OBJECT_ID=WBS_DET.TASK_ID AND WF_RUN.OBJECT_TYPE='TSK' AND WF_RUN.STATUS=0       " +
                                            "INNER JOIN  WF_RUN_ROUTING_HISTORY WFRH ON WFRH.RUN_ID=WF_RUN.RUN_ID AND WFRH.STATUS = 0 AND WFRH.GUIDED_UNGUIDED = 1      " +
                                            "INNER JOIN WF_TEAM_STAGE_DET WFTS ON WF_RUN.WF_TEAM_ID=WFTS.WF_TEAM_ID       " +
                                            "AND WFST.STAGE_NAME=WFTS.STAGE_NAME       " +
                                            "INNER JOIN WF_RUN_STAGE_RES_LIST WSRL ON WSRL.RUN_ID = WF_RUN.RUN_ID AND WFTS.STAGE_ID=WSRL.STAGE_ID      " +
                                            "INNER JOIN WBS_HEADER WBS_HD ON WBS_HD.WBS_ID=WBS_DET.WBS_ID      " +
                                            "INNER JOIN ORDER_MASTER OM ON WBS_HD.ORDER_ID=OM.ORDER_ID      " +
                                            "" +
                                            "WHERE WBS_DET.STATUS <4  " +
                                            "AND WFST.PLAN_FINISH_DATE<CONVERT (NVARCHAR,GETDATE(),102) AND WFST.ACT_FINISH_DATE IS NULL        " +
                                            "AND WFTS.ESC_MAIL_MODE = 1      " +
                                            "" +
                                            "UNION      " +
                                            "" +
                                            "SELECT DISTINCT WFST.TASK_ID ,WBS_DET.TASK_NAME,WF_RUN.RUN_ID,WFST.STAGE_NAME,OM.ORDER_NO,OM.ORDER_SHORT_DESCRIPTION AS ORDER_DESC,\r\n                                            UM.LOGIN_NAME,ESC_CC.ESCALATION_CC_USER,WFST.PLAN_FINISH_DATE,      " +
                                            "WBS_DET.DOC_NO,WBS_DET.CLIENT_DOC_NO,      " +
                                            "    (SELECT GENEALOGY_STRING FROM GENEALOGY WHERE GENO_KEY=WBS_DET.GENO_KEY) AS GENEALOGY, WRRH.ROUTING_ID, 0 ROUTING_SUB_ID, WFST.RULE_ID PLAN_ID, 1 ESCALATION      " +
                                            "" +
                                            "    FROM WBS_DETAILS WBS_DET       " +
                                            "INNER JOIN WBS_TASK_RULES WFST ON WFST.TASK_ID = WBS_DET.TASK_ID      " +
                                            "INNER JOIN WF_RUN ON WF_RUN.OBJECT_ID=WBS_DET.TASK_ID AND WF_RUN.OBJECT_TYPE='TSK' AND WF_RUN.STATUS=0       " +
                                            "INNER JOIN WF_TEAM_STAGE_DET WFTS ON WFTS.WF_TEAM_ID = WF_RUN.WF_TEAM_ID       " +
                                            "AND WFST.STAGE_NAME=WFTS.STAGE_NAME \r\n                                            " +
                                            "INNER JOIN WF_MAIL_CONFIG WMC ON WMC.WF_TEAM_ID=WFTS.WF_TEAM_ID AND WMC.DESTINATION_STAGE_ID=WFTS.STAGE_ID AND WMC.MAIL_OPERATION_ID = 23\r\n" +
                                            "                       AND WMC.OBJECT_TYPE=CASE WHEN WF_RUN.OBJECT_TYPE='DOC' THEN 0 WHEN  WF_RUN.OBJECT_TYPE='TSK' THEN 1 END \r\n" +
                                            "                       INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT ON WMC.WF_MAIL_CONFIG_ID=WMT.WF_MAIL_CONFIG_ID AND WMT.RESOURCE_TYPE=1         " +
                                            "INNER JOIN USER_MSTR UM ON WMT.NOTIFICATION_RESOURCE_ID=UM.USER_ID     " +
                                            "INNER JOIN  WF_RUN_ROUTING_HISTORY WRRH ON WF_RUN.RUN_ID = WRRH.RUN_ID       " +
                                            "AND WRRH.STATUS = 0 AND WRRH.GUIDED_UNGUIDED = 1      " +
                                            "INNER JOIN WBS_HEADER WBS_HD ON WBS_HD.WBS_ID=WBS_DET.WBS_ID      " +
                                            "INNER JOIN ORDER_MASTER OM ON WBS_HD.ORDER_ID=OM.ORDER_ID      " +
                                            "INNER JOIN ORDER_RESOURCES ORES ON ORES.ORDER_ID=OM.ORDER_ID AND ORES.LOGIN_NAME = WRRH.SENT_TO       " +
                                            "OUTER APPLY\r\n" +
                                            "                                            (\r\n\t                                            SELECT STUFF((SELECT DISTINCT ','+LG.LOGIN_NAME\r\n                                                               FROM\r\n                                                                (\r\n                                                                    SELECT UM_CC.LOGIN_NAME\r\n\t                                                                FROM WF_MAIL_CONFIG WMC_CC INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT_CC ON WMC_CC.WF_MAIL_CONFIG_ID=WMT_CC.WF_MAIL_CONFIG_ID AND WMT_CC.RESOURCE_TYPE=1                  \r\n                     	                            \r\n\t\t\t                                                        INNER JOIN USER_MSTR UM_CC ON WMT_CC.NOTIFICATION_RESOURCE_ID=UM_CC.USER_ID   \r\n                                 \r\n\t                                                                WHERE \r\n\t                                                                WMC_CC.WF_TEAM_ID= WFTS.WF_TEAM_ID  AND WFTS.STAGE_ID = WMC_CC.DESTINATION_STAGE_ID AND WMC_CC.MAIL_OPERATION_ID=23    \r\n\t                                                                AND WMC_CC.NOTIFICATION_DUE_HOURS<WMC.NOTIFICATION_DUE_HOURS\r\n                                                                    UNION ALL\r\n                                                                    select SENT_TO FROM WF_RUN_ROUTING_HISTORY WFRRH \r\n                                                                     WHERE WFRRH.SENT_TO_STAGE_ID= WFTS.STAGE_ID\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tAND WFRRH.RUN_ID=WRRH.RUN_ID AND WFRRH.ROUTING_ID=WRRH.ROUTING_ID AND WFRRH.STATUS=0 AND WFRRH.ROUTE_SUB_TYPE=2\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t )LG\r\n\t                                            FOR XML PATH('')),1,1,'') ESCALATION_CC_USER\r\n                                            )ESC_CC                                            \r\n" +
                                            "WHERE WBS_DET.STATUS <4   \r\n                                            AND CONVERT(NVARCHAR(20),DATEADD(HOUR,WMC.NOTIFICATION_DUE_HOURS,WFST.PLAN_FINISH_DATE),102)<CONVERT(NVARCHAR(20),GETDATE(),102)        " +
                                            "AND WFST.ACT_FINISH_DATE IS NULL        " +
                                            "AND WFTS.ESC_MAIL_MODE = 1      " +
                                            "        " +
                                            "        UNION      " +
                                            "" +
                                            "SELECT DISTINCT WFST.TASK_ID,WBS_DET.TASK_NAME,WF_RUN.RUN_ID,WFST.STAGE_NAME,OM.ORDER_NO,OM.ORDER_SHORT_DESCRIPTION AS ORDER_DESC\r\n                                            ,UIG.LOGIN_NAME,ESC_CC.ESCALATION_CC_USER,WFST.PLAN_FINISH_DATE,      " +
                                            "WBS_DET.DOC_NO,WBS_DET.CLIENT_DOC_NO,      " +
                                            "(SELECT GENEALOGY_STRING FROM GENEALOGY WHERE GENO_KEY=WBS_DET.GENO_KEY) AS GENEALOGY, WRRH.ROUTING_ID, 0 ROUTING_SUB_ID, WFST.RULE_ID PLAN_ID, 1 ESCALATION      " +
                                            "        " +
                                            "FROM WBS_DETAILS WBS_DET      " +
                                            "INNER JOIN WBS_TASK_RULES WFST ON WFST.TASK_ID = WBS_DET.TASK_ID      " +
                                            "INNER JOIN WF_RUN ON WF_RUN.OBJECT_ID=WBS_DET.TASK_ID AND WF_RUN.OBJECT_TYPE='TSK' AND WF_RUN.STATUS=0      " +
                                            "INNER JOIN  WF_RUN_ROUTING_HISTORY WRRH ON WF_RUN.RUN_ID = WRRH.RUN_ID       " +
                                            "AND WRRH.STATUS = 0 AND WRRH.GUIDED_UNGUIDED = 1      " +
                                            "INNER JOIN WF_TEAM_STAGE_DET WFTS ON WFTS.WF_TEAM_ID = WF_RUN.WF_TEAM_ID AND WFTS.STAGE_NAME=WFST.STAGE_NAME      " +
                                            "INNER JOIN WF_MAIL_CONFIG WMC ON WMC.WF_TEAM_ID=WFTS.WF_TEAM_ID AND WMC.DESTINATION_STAGE_ID=WFTS.STAGE_ID AND WMC.MAIL_OPERATION_ID = 23\r\n" +
                                            "                        AND WMC.OBJECT_TYPE=CASE WHEN WF_RUN.OBJECT_TYPE='DOC' THEN 0 WHEN  WF_RUN.OBJECT_TYPE='TSK' THEN 1 END \r\n" +
                                            "INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT ON WMC.WF_MAIL_CONFIG_ID=WMT.WF_MAIL_CONFIG_ID AND WMT.RESOURCE_TYPE=2     " +
                                            "INNER JOIN USERS_IN_GROUP UIG ON UIG.GROUP_CODE= WMT.NOTIFICATION_RESOURCE_ID      " +
                                            "INNER JOIN WBS_HEADER WBS_HD ON WBS_HD.WBS_ID=WBS_DET.WBS_ID      " +
                                            "INNER JOIN ORDER_MASTER OM ON WBS_HD.ORDER_ID=OM.ORDER_ID      " +
                                            "INNER JOIN ORDER_RESOURCES ORES ON ORES.ORDER_ID=OM.ORDER_ID AND ORES.LOGIN_NAME = UIG.LOGIN_NAME \r\n" +
                                            "OUTER APPLY\r\n" +
                                            "                                            (\r\n\t                                            SELECT STUFF((SELECT DISTINCT ','+ LG.LOGIN_NAME\r\n                                                                FROM\r\n                                                                (\r\n                                                                    SELECT UIG_CC.LOGIN_NAME\r\n\t                                                                FROM WF_MAIL_CONFIG WMC_CC INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT_CC ON WMC_CC.WF_MAIL_CONFIG_ID=WMT_CC.WF_MAIL_CONFIG_ID AND WMT_CC.RESOURCE_TYPE=2                   \r\n                     	                            \r\n\t\t\t                                                        INNER JOIN USERS_IN_GROUP UIG_CC ON WMT_CC.NOTIFICATION_RESOURCE_ID=UIG_CC.GROUP_CODE                            \r\n\t                                                                WHERE WMC_CC.WF_TEAM_ID=  WFTS.WF_TEAM_ID  AND WFTS.STAGE_ID = WMC_CC.DESTINATION_STAGE_ID  AND WMC_CC.MAIL_OPERATION_ID = 23                                                               \r\n                                                                    AND WMC_CC.NOTIFICATION_DUE_HOURS<WMC.NOTIFICATION_DUE_HOURS\r\n                                                                    union all\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tselect SENT_TO FROM WF_RUN_ROUTING_HISTORY WFRRH \r\n                                                                    WHERE WFRRH.SENT_TO_STAGE_ID= WFTS.STAGE_ID\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tAND WFRRH.RUN_ID=WRRH.RUN_ID AND WFRRH.ROUTING_ID=WRRH.ROUTING_ID AND WFRRH.STATUS=0 AND WFRRH.ROUTE_SUB_TYPE=2\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t )LG\r\n\t                                            FOR XML PATH('')),1,1,'') ESCALATION_CC_USER\r\n                                            )ESC_CC\r\n" +
                                           "WHERE WBS_DET.STATUS <4    " +
                                           "AND CONVERT(NVARCHAR(20),DATEADD(HOUR,WMC.NOTIFICATION_DUE_HOURS,WFST.PLAN_FINISH_DATE),102)< CONVERT(NVARCHAR(20),GETDATE(),102)  AND WFST.ACT_FINISH_DATE IS NULL AND WFTS.ESC_MAIL_MODE = 1";

                        // A new list is needed because the earlier list was set to null or used by
                        // another case.
                        sSql = new List<string>();
                        sSql.Add(sSqlStatement);

                        // Any rows are processed whatever value GetData returns, as long as the
                        // dataset has rows.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;

                        // UNION has already removed exact duplicate rows across the three selects.
                        // The same login can still appear once per stage, routing or plan.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            // Each row is one login to mail about one task stage for one routing
                            // and plan.
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // Counts the earlier planned-date sends (MAIL_TYPE 1) for this
                                // login, routing and plan. ROUTING_SUB_ID is not part of this
                                // check; the query always returns 0 for it anyway.
                                sSqlStatement = "*, SELECT COUNT(*) FROM WF_MAIL_ESCAL_USERS WHERE LOGIN_NAME= '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "' AND ROUTING_ID = " + ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString() + " AND MAIL_TYPE = 1 AND PLAN_ID = " + ds.Tables[0].Rows[Row]["PLAN_ID"].ToString();

                                sSql = new List<string>();
                                sSql.Add(sSqlStatement);

                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref oEscalDS, ref sDbError);

                                // Only an exact return of 1 and a count of "0" lead to a mail. A
                                // failed lookup therefore sends nothing, and the user gets at most
                                // one planned-date mail per routing and plan.
                                if (iRetVal == 1 && oEscalDS != null && oEscalDS.Tables.Count > 0 && oEscalDS.Tables[0].Rows.Count > 0 && oEscalDS.Tables[0].Rows[0][0].ToString() == "0")
                                {
                                    // The ESCALATION constant from the query decides the heading:
                                    // 1 for configured escalation recipients, 0 for the stage's
                                    // own resources. The same heading is used as the subject.
                                    if (ds.Tables[0].Rows[Row]["ESCALATION"].ToString() == "1")
                                        sSection = "The following task is escalated to you based on Planned Completion date";
                                    else
                                        sSection = "The following task is delayed based on Planned Completion date";

                                    // The body fields come straight from the union row. The labels
                                    // are already padded, and AlignText also gets ":" as its
                                    // marker.
                                    sMailLines = new List<string>();
                                    sMailLines.Add(sSection);
                                    sMailLines.Add("Project Number           : " + ds.Tables[0].Rows[Row]["ORDER_NO"].ToString());
                                    sMailLines.Add("Project Description      : " + ds.Tables[0].Rows[Row]["ORDER_DESC"].ToString());
                                    sMailLines.Add("Task Name                : " + ds.Tables[0].Rows[Row]["TASK_NAME"].ToString());
                                    sMailLines.Add("Task Genealogy           : " + ds.Tables[0].Rows[Row]["GENEALOGY"].ToString());
                                    sMailLines.Add("Workflow Stage Name      : " + ds.Tables[0].Rows[Row]["STAGE_NAME"].ToString());
                                    sMailLines.Add("Document Number          : " + ds.Tables[0].Rows[Row]["DOC_NO"].ToString());
                                    sMailLines.Add("Client Document Number   : " + ds.Tables[0].Rows[Row]["CLIENT_DOC_NO"].ToString());
                                    // The planned date line is left out when the value does not
                                    // parse.
                                    if (DateTime.TryParse((ds.Tables[0].Rows[Row]["PLAN_FINISH_DATE"]).ToString(), out delTime))
                                        sMailLines.Add("Planned Completion Date  : " + delTime.ToString("dd/MM/yyyy hh.mmtt"));

                                    sMail_Body = AlignText(sMailLines, ":");

                                    // The row's login is the main recipient, CC 0.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);
                                    // ESCALATION_CC_USER is always in the select list. The first
                                    // select returns NULL there, DBNull prints as an empty string,
                                    // and RemoveEmptyEntries then gives an empty array, so no CC
                                    // rows are added. Example: "userA,userB" becomes two rows with
                                    // CC 1.
                                    if (ds.Tables[0].Columns.Contains("ESCALATION_CC_USER"))
                                    {
                                        string[] _arUser = ds.Tables[0].Rows[Row]["ESCALATION_CC_USER"].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (_arUser != null && _arUser.Length > 0)
                                        {
                                            for (int Mail = 0; Mail < _arUser.Length; Mail++)
                                            {
                                                oDrow = oMailDs.Tables[0].NewRow();
                                                oDrow["LOGIN_NAME"] = (_arUser[Mail]).ToString();
                                                oDrow["CC"] = 1;
                                                oMailDs.Tables[0].Rows.Add(oDrow);
                                            }
                                        }
                                    }
                                    // Sent as a Planned_Delay mail about the task. Convert.ToInt32
                                    // throws on a TASK_ID that is not a number.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                        Enumerators.ExternalMailList.Planned_Delay, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // The sent marker is written only after a successful send, so
                                    // a failed mail is tried again on the next pass.
                                    if (bstate)
                                    {
                                        //if mail is successfully sent add the Login name and routin id and status in wf_mail_escal_users and mail type=1
                                        //mail type 1 for completion date
                                        sSqlStatement = "IF NOT EXISTS( SELECT 1 FROM WF_MAIL_ESCAL_USERS WHERE LOGIN_NAME='" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "' AND ROUTING_ID=" + ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString()
                                                                        + "AND ROUTING_SUB_ID= " + ds.Tables[0].Rows[Row]["ROUTING_SUB_ID"].ToString() + " AND MAIL_TYPE=1 AND PLAN_ID=" + ds.Tables[0].Rows[Row]["PLAN_ID"].ToString() + ") INSERT INTO WF_MAIL_ESCAL_USERS(LOGIN_NAME,ROUTING_ID,ROUTING_SUB_ID, MAIL_TYPE, PLAN_ID) VALUES( '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''")
                                                                        + "'," + ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString() + "," + ds.Tables[0].Rows[Row]["ROUTING_SUB_ID"].ToString() + ",1," + ds.Tables[0].Rows[Row]["PLAN_ID"].ToString() + ")";

                                        sSql = new List<string>();
                                        sSql.Add(sSqlStatement);

                                        // The result is not checked. A failed insert leaves the
                                        // count at 0, so the mail would go out again.
                                        iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);
                                        sSql = null;
                                    }
                                }
                            }
                        }

                        //Compare Forecast Finish Date with sysdate         
                        sProcessInfo = "Process : Checking whether the Workflow stages are completed on or before Forecast Completion date\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        // This value is not used, because every row below sets sSection again
                        // before sending.
                        sSection = "MOM Delayed";

                        // Same three-part UNION as the planned-date query, but it compares
                        // WFST.FORECAST_FINISH_DATE and returns that column. The same rules apply:
                        // resources in the first part, configured users and groups in the other
                        // two, CC lists built the same way, and day-level comparison through style
                        // 102 text.
                        sSqlStatement = "*, SELECT DISTINCT WFST.TASK_ID,WBS_DET.TASK_NAME, WF_RUN.RUN_ID,WFST.STAGE_NAME,OM.ORDER_NO,OM.ORDER_SHORT_DESCRIPTION AS ORDER_DESC,\r\n                                            WSRL.LOGIN_NAME,null ESCALATION_CC_USER,WFST.FORECAST_FINISH_DATE,      " +
                                            "WBS_DET.DOC_NO,WBS_DET.CLIENT_DOC_NO,      " +
                                            "(SELECT GENEALOGY_STRING FROM GENEALOGY WHERE GENO_KEY=WBS_DET.GENO_KEY) AS GENEALOGY, WFRH.ROUTING_ID, 0 ROUTING_SUB_ID, WFST.RULE_ID PLAN_ID,  0 ESCALATION      " +
                                            "  " +
                                            "FROM WBS_DETAILS WBS_DET       " +
                                            "INNER JOIN WBS_TASK_RULES WFST ON WFST.TASK_ID = WBS_DET.TASK_ID       " +
                                            "INNER JOIN WF_RUN ON WF_RUN.OBJECT_ID=WBS_DET.TASK_ID AND WF_RUN.OBJECT_TYPE='TSK' AND WF_RUN.STATUS=0       " +
                                            "INNER JOIN  WF_RUN_ROUTING_HISTORY WFRH ON WFRH.RUN_ID=WF_RUN.RUN_ID AND WFRH.STATUS = 0 AND WFRH.GUIDED_UNGUIDED = 1      " +
                                            "INNER JOIN WF_TEAM_STAGE_DET WFTS ON WF_RUN.WF_TEAM_ID=WFTS.WF_TEAM_ID       " +
                                            " AND WFST.STAGE_NAME=WFTS.STAGE_NAME       " +
                                            "INNER JOIN WF_RUN_STAGE_RES_LIST WSRL ON WSRL.RUN_ID = WF_RUN.RUN_ID AND WFTS.STAGE_ID=WSRL.STAGE_ID      " +
                                            "INNER JOIN WBS_HEADER WBS_HD ON WBS_HD.WBS_ID=WBS_DET.WBS_ID      " +
                                            "INNER JOIN ORDER_MASTER OM ON WBS_HD.ORDER_ID=OM.ORDER_ID      " +
                                            "  " +
                                            "WHERE WBS_DET.STATUS <4  " +
                                            "AND WFST.FORECAST_FINISH_DATE < CONVERT (NVARCHAR,GETDATE(),102) AND WFST.ACT_FINISH_DATE IS NULL       " +
                                            "AND WFTS.ESC_MAIL_MODE = 1      " +
                                            "" +
                                            "UNION      " +
                                            "" +
                                             "SELECT DISTINCT WFST.TASK_ID,WBS_DET.TASK_NAME,WF_RUN.RUN_ID,WFST.STAGE_NAME,OM.ORDER_NO,OM.ORDER_SHORT_DESCRIPTION AS ORDER_DESC,\r\n                                            UM.LOGIN_NAME,ESC_CC.ESCALATION_CC_USER,WFST.FORECAST_FINISH_DATE,      " +
                                            "WBS_DET.DOC_NO,WBS_DET.CLIENT_DOC_NO,      " +
                                            "(SELECT GENEALOGY_STRING FROM GENEALOGY WHERE GENO_KEY=WBS_DET.GENO_KEY) AS GENEALOGY, WRRH.ROUTING_ID, 0 ROUTING_SUB_ID, WFST.RULE_ID PLAN_ID, 1 ESCALATION      " +
                                            "   " +
                                            "    FROM WBS_DETAILS WBS_DET       " +
                                            "INNER JOIN WBS_TASK_RULES WFST ON WFST.TASK_ID = WBS_DET.TASK_ID      " +
                                            "INNER JOIN WF_RUN ON WF_RUN.OBJECT_ID=WBS_DET.TASK_ID AND WF_RUN.OBJECT_TYPE='TSK' AND WF_RUN.STATUS=0       " +
                                            "INNER JOIN WF_TEAM_STAGE_DET WFTS ON WFTS.WF_TEAM_ID = WF_RUN.WF_TEAM_ID       " +
                                            " AND WFST.STAGE_NAME=WFTS.STAGE_NAME      " +
                                            "INNER JOIN WF_MAIL_CONFIG WMC ON WMC.WF_TEAM_ID=WFTS.WF_TEAM_ID AND WMC.DESTINATION_STAGE_ID=WFTS.STAGE_ID AND WMC.MAIL_OPERATION_ID=23\r\n" +
                                            "                       AND WMC.OBJECT_TYPE=CASE WHEN WF_RUN.OBJECT_TYPE='DOC' THEN 0 WHEN  WF_RUN.OBJECT_TYPE='TSK' THEN 1 END \r\n" +
                                            "                       INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT ON WMC.WF_MAIL_CONFIG_ID=WMT.WF_MAIL_CONFIG_ID AND WMT.RESOURCE_TYPE=1         " +
                                            "INNER JOIN USER_MSTR UM ON WMT.NOTIFICATION_RESOURCE_ID=UM.USER_ID      " +
                                            "INNER JOIN  WF_RUN_ROUTING_HISTORY WRRH ON WF_RUN.RUN_ID = WRRH.RUN_ID       " +
                                            "AND WRRH.STATUS = 0 AND WRRH.GUIDED_UNGUIDED = 1      " +
                                            "INNER JOIN WBS_HEADER WBS_HD ON WBS_HD.WBS_ID=WBS_DET.WBS_ID      " +
                                            "INNER JOIN ORDER_MASTER OM ON WBS_HD.ORDER_ID=OM.ORDER_ID      " +
                                            "INNER JOIN ORDER_RESOURCES ORES ON ORES.ORDER_ID=OM.ORDER_ID AND ORES.LOGIN_NAME = UM.LOGIN_NAME       " +
                                            "OUTER APPLY\r\n" +
                                            "                                            (\r\n\t                                            SELECT STUFF((SELECT DISTINCT ','+LG.LOGIN_NAME\r\n                                                               FROM\r\n                                                                (\r\n                                                                    SELECT UM_CC.LOGIN_NAME\r\n\t                                                                FROM WF_MAIL_CONFIG WMC_CC INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT_CC ON WMC_CC.WF_MAIL_CONFIG_ID=WMT_CC.WF_MAIL_CONFIG_ID AND WMT_CC.RESOURCE_TYPE=1                  \r\n                     	                            \r\n\t\t\t                                                        INNER JOIN USER_MSTR UM_CC ON WMT_CC.NOTIFICATION_RESOURCE_ID=UM_CC.USER_ID   \r\n                                 \r\n\t                                                                WHERE \r\n\t                                                                WMC_CC.WF_TEAM_ID= WFTS.WF_TEAM_ID  AND WFTS.STAGE_ID = WMC_CC.DESTINATION_STAGE_ID AND WMC_CC.MAIL_OPERATION_ID=23    \r\n\t                                                                AND WMC_CC.NOTIFICATION_DUE_HOURS<WMC.NOTIFICATION_DUE_HOURS\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tunion all\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tselect SENT_TO FROM WF_RUN_ROUTING_HISTORY WFRRH \r\n                                                                    WHERE WFRRH.SENT_TO_STAGE_ID= WFTS.STAGE_ID\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tAND WFRRH.RUN_ID=WRRH.RUN_ID AND WFRRH.ROUTING_ID=WRRH.ROUTING_ID AND WFRRH.STATUS=0 AND WFRRH.ROUTE_SUB_TYPE=2\r\n                                                                )LG\r\n\t                                            FOR XML PATH('')),1,1,'') ESCALATION_CC_USER\r\n                                            )ESC_CC\r\n" +
                                            "WHERE WBS_DET.STATUS <4    " +
                                            "AND CONVERT(NVARCHAR(20),DATEADD(HOUR,WMC.NOTIFICATION_DUE_HOURS,WFST.FORECAST_FINISH_DATE),102)<CONVERT(NVARCHAR(20),GETDATE(),102)        " +
                                            "AND WFST.ACT_FINISH_DATE IS NULL        " +
                                            "AND WFTS.ESC_MAIL_MODE = 1      " +
                                            "        " +
                                            "        UNION            " +
                                              "SELECT DISTINCT WFST.TASK_ID,WBS_DET.TASK_NAME,WF_RUN.RUN_ID,WFST.STAGE_NAME,OM.ORDER_NO,OM.ORDER_SHORT_DESCRIPTION AS ORDER_DESC\r\n                                            ,UIG.LOGIN_NAME,ESC_CC.ESCALATION_CC_USER,WFST.FORECAST_FINISH_DATE,      " +
                                            "WBS_DET.DOC_NO,WBS_DET.CLIENT_DOC_NO,      " +
                                            "(SELECT GENEALOGY_STRING FROM GENEALOGY WHERE GENO_KEY=WBS_DET.GENO_KEY) AS GENEALOGY, WRRH.ROUTING_ID, 0 ROUTING_SUB_ID, WFST.RULE_ID PLAN_ID, 1 ESCALATION      " +
                                            "        " +
                                            "FROM WBS_DETAILS WBS_DET      " +
                                            "INNER JOIN WBS_TASK_RULES WFST ON WFST.TASK_ID = WBS_DET.TASK_ID      " +
                                            "INNER JOIN WF_RUN ON WF_RUN.OBJECT_ID=WBS_DET.TASK_ID AND WF_RUN.OBJECT_TYPE='TSK' AND WF_RUN.STATUS=0      " +
                                            "INNER JOIN  WF_RUN_ROUTING_HISTORY WRRH ON WF_RUN.RUN_ID = WRRH.RUN_ID       " +
                                            "AND WRRH.STATUS = 0 AND WRRH.GUIDED_UNGUIDED = 1      " +
                                            "INNER JOIN WF_TEAM_STAGE_DET WFTS ON WFTS.WF_TEAM_ID = WF_RUN.WF_TEAM_ID AND WFTS.STAGE_NAME=WFST.STAGE_NAME      " +
                                            "INNER JOIN WF_MAIL_CONFIG WMC ON WMC.WF_TEAM_ID=WFTS.WF_TEAM_ID AND WMC.DESTINATION_STAGE_ID=WFTS.STAGE_ID AND WMC.MAIL_OPERATION_ID = 23\r\n" +
                                            "                        AND WMC.OBJECT_TYPE=CASE WHEN WF_RUN.OBJECT_TYPE='DOC' THEN 0 WHEN  WF_RUN.OBJECT_TYPE='TSK' THEN 1 END \r\n" +
                                            "INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT ON WMC.WF_MAIL_CONFIG_ID=WMT.WF_MAIL_CONFIG_ID AND WMT.RESOURCE_TYPE=2      " +
                                            "INNER JOIN USERS_IN_GROUP UIG ON UIG.GROUP_CODE= WMT.NOTIFICATION_RESOURCE_ID       " +
                                            "INNER JOIN WBS_HEADER WBS_HD ON WBS_HD.WBS_ID=WBS_DET.WBS_ID      " +
                                            "INNER JOIN ORDER_MASTER OM ON WBS_HD.ORDER_ID=OM.ORDER_ID      " +
                                            "INNER JOIN ORDER_RESOURCES ORES ON ORES.ORDER_ID=OM.ORDER_ID AND ORES.LOGIN_NAME = UIG.LOGIN_NAME  " +
                                             "OUTER APPLY\r\n" +
                                            "                                            (\r\n\t                                            SELECT STUFF((SELECT DISTINCT ','+ LG.LOGIN_NAME\r\n                                                                FROM\r\n                                                                (\r\n                                                                    SELECT UIG_CC.LOGIN_NAME\r\n\t                                                                FROM WF_MAIL_CONFIG WMC_CC INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT_CC ON WMC_CC.WF_MAIL_CONFIG_ID=WMT_CC.WF_MAIL_CONFIG_ID AND WMT_CC.RESOURCE_TYPE=2                   \r\n                     	                            \r\n\t\t\t                                                        INNER JOIN USERS_IN_GROUP UIG_CC ON WMT_CC.NOTIFICATION_RESOURCE_ID=UIG_CC.GROUP_CODE                            \r\n\t                                                                WHERE WMC_CC.WF_TEAM_ID=  WFTS.WF_TEAM_ID  AND WFTS.STAGE_ID = WMC_CC.DESTINATION_STAGE_ID  AND WMC_CC.MAIL_OPERATION_ID = 23                                                                \r\n                                                                    AND WMC_CC.NOTIFICATION_DUE_HOURS<WMC.NOTIFICATION_DUE_HOURS\r\n\t\t\t\t\t\t\t\t\t\t\t\t                    union all\r\n\t\t\t\t\t\t\t\t\t\t\t\t                    select SENT_TO FROM WF_RUN_ROUTING_HISTORY WFRRH \r\n                                                                        WHERE WFRRH.SENT_TO_STAGE_ID= WFTS.STAGE_ID\r\n\t\t\t\t\t\t\t\t\t\t\t\t                    AND WFRRH.RUN_ID=WRRH.RUN_ID AND WFRRH.ROUTING_ID=WRRH.ROUTING_ID AND WFRRH.STATUS=0 AND WFRRH.ROUTE_SUB_TYPE=2\r\n                                                                )LG\r\n\t                                            FOR XML PATH('')),1,1,'') ESCALATION_CC_USER\r\n                                            )ESC_CC\r\n" +
                                           "WHERE WBS_DET.STATUS <4    " +
                                           "AND CONVERT(NVARCHAR(20),DATEADD(HOUR,WMC.NOTIFICATION_DUE_HOURS,WFST.FORECAST_FINISH_DATE),102)< CONVERT(NVARCHAR(20),GETDATE(),102)  AND WFST.ACT_FINISH_DATE IS NULL AND WFTS.ESC_MAIL_MODE = 1";




                        // The forecast query runs even when the planned-date stage sent mail. A
                        // task can therefore get both a planned mail and a forecast mail.
                        sSql = new List<string>();
                        sSql.Add(sSqlStatement);

                        // Replaces ds with the forecast candidates. The planned-date rows are no
                        // longer needed.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;

                        // An empty forecast result ends the branch with no further work.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // The check looks only at MAIL_TYPE 2 rows. This keeps forecast
                                // sends separate from the planned-date sends recorded as type 1.
                                sSqlStatement = "*, SELECT COUNT(*) FROM WF_MAIL_ESCAL_USERS WHERE LOGIN_NAME= '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "' AND ROUTING_ID = " + ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString() + " AND MAIL_TYPE = 2 AND PLAN_ID = " + ds.Tables[0].Rows[Row]["PLAN_ID"].ToString();

                                sSql = new List<string>();
                                sSql.Add(sSqlStatement);

                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref oEscalDS, ref sDbError);

                                // As in the planned stage, a lookup that does not return exactly 1
                                // with a count of "0" sends nothing for this row.
                                if (iRetVal == 1 && oEscalDS != null && oEscalDS.Tables.Count > 0 && oEscalDS.Tables[0].Rows.Count > 0 && oEscalDS.Tables[0].Rows[0][0].ToString() == "0")
                                {
                                    // The heading reflects the forecast date and, through
                                    // ESCALATION, whether the user is an escalation recipient or a
                                    // stage resource.
                                    if (ds.Tables[0].Rows[Row]["ESCALATION"].ToString() == "1")
                                        sSection = "The following task is escalated to you based on Forecast Completion date";
                                    else
                                        sSection = "The following task is delayed based on Forecast Completion date";

                                    sMailLines = new List<string>();
                                    sMailLines.Add(sSection);
                                    sMailLines.Add("Project Number           : " + ds.Tables[0].Rows[Row]["ORDER_NO"].ToString());
                                    sMailLines.Add("Project Description      : " + ds.Tables[0].Rows[Row]["ORDER_DESC"].ToString());
                                    sMailLines.Add("Task Name                : " + ds.Tables[0].Rows[Row]["TASK_NAME"].ToString());
                                    sMailLines.Add("Task Genealogy           : " + ds.Tables[0].Rows[Row]["GENEALOGY"].ToString());
                                    sMailLines.Add("Workflow Stage Name      : " + ds.Tables[0].Rows[Row]["STAGE_NAME"].ToString());
                                    sMailLines.Add("Document Number          : " + ds.Tables[0].Rows[Row]["DOC_NO"].ToString());
                                    sMailLines.Add("Client Document Number   : " + ds.Tables[0].Rows[Row]["CLIENT_DOC_NO"].ToString());
                                    // The forecast date line is left out when the value does not
                                    // parse.
                                    if (DateTime.TryParse((ds.Tables[0].Rows[Row]["FORECAST_FINISH_DATE"]).ToString(), out delTime))
                                        sMailLines.Add("Forecast Completion Date : " + delTime.ToString("dd/MM/yyyy hh.mmtt"));


                                    sMail_Body = AlignText(sMailLines, ":");

                                    // The same recipient-building steps as the planned stage: the
                                    // main login with CC 0, then each CC name with CC 1.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);
                                    if (ds.Tables[0].Columns.Contains("ESCALATION_CC_USER"))
                                    {
                                        // Splits the comma-joined list from the OUTER APPLY. An
                                        // empty or NULL list adds no CC rows.
                                        string[] _arUser = ds.Tables[0].Rows[Row]["ESCALATION_CC_USER"].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (_arUser != null && _arUser.Length > 0)
                                        {
                                            for (int Mail = 0; Mail < _arUser.Length; Mail++)
                                            {
                                                oDrow = oMailDs.Tables[0].NewRow();
                                                oDrow["LOGIN_NAME"] = (_arUser[Mail]).ToString();
                                                oDrow["CC"] = 1;
                                                oMailDs.Tables[0].Rows.Add(oDrow);
                                            }
                                        }
                                    }

                                    // Sent as a Forecast_Delay mail about the task.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                        Enumerators.ExternalMailList.Forecast_Delay, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // Records MAIL_TYPE 2 only after a successful send, so a
                                    // failed forecast mail is retried next pass.
                                    if (bstate)
                                    {
                                        //if mail is successfully sent add the Login name and routin id and status in wf_mail_escal_users and mail type=2
                                        //mail type 2 for forecast date
                                        sSqlStatement = "IF NOT EXISTS( SELECT 1 FROM WF_MAIL_ESCAL_USERS WHERE LOGIN_NAME='" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "' AND ROUTING_ID=" + ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString()
                                                                        + "AND ROUTING_SUB_ID= " + ds.Tables[0].Rows[Row]["ROUTING_SUB_ID"].ToString() + " AND MAIL_TYPE=2 AND PLAN_ID= " + ds.Tables[0].Rows[Row]["PLAN_ID"].ToString() + ") INSERT INTO WF_MAIL_ESCAL_USERS(LOGIN_NAME,ROUTING_ID,ROUTING_SUB_ID, MAIL_TYPE, PLAN_ID)"
                                                                        + "VALUES( '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'," + ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString() + "," + ds.Tables[0].Rows[Row]["ROUTING_SUB_ID"].ToString() + ",2," + ds.Tables[0].Rows[Row]["PLAN_ID"].ToString() + ")";


                                        sSql = new List<string>();
                                        sSql.Add(sSqlStatement);

                                        // The result is not checked.
                                        iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);
                                        sSql = null;
                                    }
                                }
                            }

                        }


                        #endregion
                        break;
                    // Guided routing alerts: mails the recipient of each guided routing step whose
                    // ALERT_DATE has arrived and whose alert is not yet marked. All such steps are
                    // then marked in one workflow update.
                    case Enumerators.MailOperation.WF_GuidedAlerts:
                        sProcessInfo = "Process : Checking for workflow alerts guided\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        sSection = "Workflow Alert";
                        // A NULL ALERT_STATUS counts as not yet sent, the same as 0.
                        sSqlStatement = "*, SELECT DISTINCT WR.OBJECT_ID, WR.OBJECT_TYPE, WRH.SENT_TO AS LOGIN_NAME, WRH.FROM_ROUT_SUB_ID,WRH.ROUTING_ID,WRH.ROUTING_SUB_ID,WRH.RUN_ID       " +
                                        "FROM WF_RUN WR INNER JOIN WF_RUN_ROUTING_HISTORY WRH ON WR.RUN_ID = WRH.RUN_ID       " +
                                        "WHERE (WRH.ALERT_STATUS = 0 OR WRH.ALERT_STATUS IS NULL)";
                        // Limits the steps to those sent to this login.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WRH.SENT_TO= '" + sLoginName.Replace("'", "''") + "'";

                        // Only steps with an ALERT_DATE that has been reached and GUIDED_UNGUIDED
                        // 1 are returned. The unguided branch uses ROUTE_SUB_TYPE 0 instead.
                        sSqlStatement += " AND  WRH.ALERT_DATE IS NOT NULL AND (GETDATE()>= WRH.ALERT_DATE) AND WRH.GUIDED_UNGUIDED = 1 ";

                        sSql.Add(sSqlStatement);

                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;

                        // The schema is fetched only when there is at least one step to mark.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {

                            // Fills oDsInput with the input tables that UpdateRoutingDetails
                            // expects, including INPUT_MAIN and INPUT_ROUTING_DETAILS, using the
                            // class's workflow client and token.
                            iRetVal = oNucleusWorkflow.GetSchema(ref sToken, (int)Enumerators.Workflow_Operations.UpdateRoutingDetails, ref oDsInput, ref sErrMsg);

                            // A failed schema fetch throws before any mail is sent. The catch logs
                            // it, adds it to sError and returns false.
                            if (iRetVal == -1)
                            {
                                throw new Exception("Failed to get schema from server.");
                            }


                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {

                                // The body only names the object type taken from the routing row.
                                sMail_Body = "This is an automated mail set for the " + (ds.Tables[0].Rows[Row]["OBJECT_TYPE"]).ToString();

                                // Each step's SENT_TO login is the main recipient, CC 0.
                                oDrow = oMailDs.Tables[0].NewRow();
                                oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                oDrow["CC"] = 0;
                                oMailDs.Tables[0].Rows.Add(oDrow);

                                // OBJECT_TYPE is turned into an Objects value by
                                // Enumerators.GetObjectTypeCode, and OBJECT_ID becomes the mail's
                                // object ID.
                                bstate = SendMail_Nucleus(0, 0, (Enumerators.Objects)Enumerators.GetObjectTypeCode((ds.Tables[0].Rows[Row]["OBJECT_TYPE"]).ToString()), Convert.ToInt32((ds.Tables[0].Rows[Row]["OBJECT_ID"].ToString() ?? "0")),
                                                    Enumerators.ExternalMailList.Workflow_AlertGuided, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                // These IDs are read whether or not the send worked, so the step
                                // is marked below even when SendMail_Nucleus returned false.
                                int.TryParse(ds.Tables[0].Rows[Row]["RUN_ID"].ToString(), out iRunID);
                                int.TryParse(ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString(), out iRoutID);
                                int.TryParse(ds.Tables[0].Rows[Row]["ROUTING_SUB_ID"].ToString(), out iRSubID);


                                // Increments before use, so PROCESS_ID values run 1, 2, 3 for the
                                // rows in this pass.
                                iProcID = iProcID + 1;

                                // One INPUT_MAIN row per step ties the PROCESS_ID to the workflow
                                // run.
                                DataRow drMain = oDsInput.Tables["INPUT_MAIN"].NewRow();
                                drMain["PROCESS_ID"] = iProcID;
                                drMain["RUN_ID"] = iRunID;
                                oDsInput.Tables["INPUT_MAIN"].Rows.Add(drMain);

                                //Updating mail alert status in workflow
                                drMain = oDsInput.Tables["INPUT_ROUTING_DETAILS"].NewRow();
                                // The detail row shares the PROCESS_ID with its INPUT_MAIN row.
                                // Example: the third step writes PROCESS_ID 3 in both tables.
                                drMain["PROCESS_ID"] = iProcID;
                                drMain["ROUTING_ID"] = iRoutID;
                                drMain["ROUTING_SUB_ID"] = iRSubID;
                                // Setting ALERT_STATUS to 1 removes the step from this query's
                                // filter on later passes.
                                drMain["COLUMN_NAME"] = "ALERT_STATUS";
                                drMain["VALUE"] = "1";
                                oDsInput.Tables["INPUT_ROUTING_DETAILS"].Rows.Add(drMain);
                            }

                            // All flagged rows go to the workflow in one WFProcess call after the
                            // loop. A failure there is added to sError and does not throw.
                            if (oDsInput.Tables["INPUT_MAIN"].Rows.Count > 0)
                            {
                                // WFProcess takes the operation code by ref, so it needs a local
                                // variable.
                                int process = (int)Enumerators.Workflow_Operations.UpdateRoutingDetails;
                                // A single call applies every queued ALERT_STATUS change. If it
                                // fails, none of the steps is marked, and all of them are mailed
                                // again next pass.
                                iRetVal = oNucleusWorkflow.WFProcess(ref sToken, ref process, ref oDsInput, ref sErrMsg);
                                // Any return other than -1 is treated as success.
                                if (iRetVal == -1)
                                {
                                    // If WFProcess left sErrMsg null, AddRange throws
                                    // ArgumentNullException, and the catch then handles the
                                    // failure.
                                    sError.AddRange(sErrMsg);
                                }
                            }

                        }
                        break;
                    // Unguided routing alerts: the same flow as the guided case, but it selects
                    // steps with ROUTE_SUB_TYPE 0 and sends Workflow_AlertUnguided mail.
                    case Enumerators.MailOperation.WF_UnguidedAlerts:
                        sProcessInfo = "Process : Checking for workflow alerts Unguided\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        sSection = "Workflow Alert";
                        // Selects the same columns as the guided query. Unsent means ALERT_STATUS
                        // 0 or NULL.
                        sSqlStatement = "*, SELECT DISTINCT  WR.OBJECT_ID, WR.OBJECT_TYPE, WRH.SENT_TO AS LOGIN_NAME, WRH.FROM_ROUT_SUB_ID,WRH.ROUTING_ID,WRH.ROUTING_SUB_ID,WRH.RUN_ID           " +
                                        "FROM WF_RUN WR INNER JOIN WF_RUN_ROUTING_HISTORY WRH ON WR.RUN_ID = WRH.RUN_ID          " +
                                        "WHERE (WRH.ALERT_STATUS = 0 OR WRH.ALERT_STATUS IS NULL)";

                        // Limits the steps to those sent to this login.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WRH.SENT_TO='" + sLoginName.Replace("'", "''") + "'";

                        // ROUTE_SUB_TYPE 0 takes the place of the guided test GUIDED_UNGUIDED 1.
                        // An ALERT_DATE must be set and already reached.
                        sSqlStatement += " AND WRH.ALERT_DATE IS NOT NULL AND (GETDATE()>= WRH.ALERT_DATE) AND WRH.ROUTE_SUB_TYPE = 0";

                        sSql.Add(sSqlStatement);

                        // Only the dataset contents are checked before processing.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;

                        // The schema is fetched only when there are steps to mark.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {

                            // Gets fresh input tables for UpdateRoutingDetails. Only one case runs
                            // per call, so these tables start empty.
                            iRetVal = oNucleusWorkflow.GetSchema(ref sToken, (int)Enumerators.Workflow_Operations.UpdateRoutingDetails, ref oDsInput, ref sErrMsg);

                            // A failed schema fetch throws, and the catch ends the pass with
                            // false.
                            if (iRetVal == -1)
                            {
                                throw new Exception("Failed to get schema from server.");
                            }

                            // Each step is mailed and queued for marking, whether or not its send
                            // succeeds.
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {

                                // The body only names the object type.
                                sMail_Body = "This is an automated mail set for the " + (ds.Tables[0].Rows[Row]["OBJECT_TYPE"]).ToString();

                                // The step's SENT_TO login is the main recipient.
                                oDrow = oMailDs.Tables[0].NewRow();
                                oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                oDrow["CC"] = 0;
                                oMailDs.Tables[0].Rows.Add(oDrow);

                                // Uses the unguided mail list. The object type and ID come from
                                // the routing row.
                                bstate = SendMail_Nucleus(0, 0, (Enumerators.Objects)Enumerators.GetObjectTypeCode((ds.Tables[0].Rows[Row]["OBJECT_TYPE"]).ToString()), Convert.ToInt32((ds.Tables[0].Rows[Row]["OBJECT_ID"].ToString() ?? "0")),
                                                    Enumerators.ExternalMailList.Workflow_AlertUnguided, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                // A column that does not parse leaves the matching ID at 0.
                                int.TryParse(ds.Tables[0].Rows[Row]["RUN_ID"].ToString(), out iRunID);
                                int.TryParse(ds.Tables[0].Rows[Row]["ROUTING_ID"].ToString(), out iRoutID);
                                int.TryParse(ds.Tables[0].Rows[Row]["ROUTING_SUB_ID"].ToString(), out iRSubID);


                                // PROCESS_ID links the two input rows built for this step.
                                iProcID = iProcID + 1;

                                // The run row for this step.
                                DataRow drMain = oDsInput.Tables["INPUT_MAIN"].NewRow();
                                drMain["PROCESS_ID"] = iProcID;
                                drMain["RUN_ID"] = iRunID;
                                oDsInput.Tables["INPUT_MAIN"].Rows.Add(drMain);

                                //Updating mail alert status in workflow
                                drMain = oDsInput.Tables["INPUT_ROUTING_DETAILS"].NewRow();
                                drMain["PROCESS_ID"] = iProcID;
                                drMain["ROUTING_ID"] = iRoutID;
                                drMain["ROUTING_SUB_ID"] = iRSubID;
                                drMain["COLUMN_NAME"] = "ALERT_STATUS";
                                drMain["VALUE"] = "1";
                                oDsInput.Tables["INPUT_ROUTING_DETAILS"].Rows.Add(drMain);
                            }

                            // All steps are marked in one WFProcess call.
                            if (oDsInput.Tables["INPUT_MAIN"].Rows.Count > 0)
                            {
                                int process = (int)Enumerators.Workflow_Operations.UpdateRoutingDetails;
                                // Operation code passed through a local variable because WFProcess
                                // takes it by ref.
                                iRetVal = oNucleusWorkflow.WFProcess(ref sToken, ref process, ref oDsInput, ref sErrMsg);
                                // A failure adds the workflow messages to sError without throwing,
                                // so the method can still return true.
                                if (iRetVal == -1)
                                {
                                    sError.AddRange(sErrMsg);
                                }
                            }

                        }
                        break;
                    // Task notification pass, run as six stages in a fixed order: days before
                    // start, days before finish, on start, on completion, days after start and
                    // days after finish. Each stage mails once per notification and then sets that
                    // stage's status flag in WBS_NOTIFICATION to 1.
                    case Enumerators.MailOperation.WBS_DaysBeforeAlert:
                        // Progress text for the first stage. Each stage sets its own.
                        sProcessInfo = "Process : Checking for alert before task start\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

                        // The login filter goes into the LEFT JOIN's ON clause. Other users'
                        // notifications then get no detail row, and the INNER JOIN on WD.WBS_ID
                        // that follows drops them, so the result is still limited to this login.
                        sSqlStatement = "*, SELECT WN.LOGIN_NAME, WD.TASK_NAME, WN.TASK_ID , WH.WBS_REF_NO, WH.WBS_NAME, OM.ORDER_DESCRIPTION AS ORDER_NAME,OM.ORDER_NO, WD.FORECAST_START_DATE,WD.WBS_ID          " +
                                        "FROM WBS_NOTIFICATION WN          " +
                                        "LEFT OUTER JOIN WBS_DETAILS WD ON WN.TASK_ID = WD.TASK_ID ";
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WN.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";
                        // Each CROSS APPLY reads one calendar: the user's or their group's (UC),
                        // the user's order resource entry (PRC) and the system default (SC).
                        // ISNULL takes the first non-null of PRC, the order's own calendar, UC and
                        // SC. A CROSS APPLY with no row removes the notification, so the user
                        // needs an ORDER_RESOURCES row for the order. The start date and the
                        // negated DAYS_BEFORE_START go to dbo.WF_ESCALATION, and the row qualifies
                        // once GETDATE() reaches its result while DAYS_BEFORE_START_STATUS is
                        // still 0.
                        sSqlStatement += " INNER JOIN WBS_HEADER WH  ON WD.WBS_ID = WH.WBS_ID          " +
                                        "INNER JOIN ORDER_MASTER OM ON OM.ORDER_ID=WH.ORDER_ID          " +
                                        "CROSS APPLY (SELECT TOP 1 CALENDAR_ID FROM (SELECT LOGIN_NAME, CALENDAR_ID FROM USER_MSTR          " +
                                        "UNION SELECT LOGIN_NAME, CALENDAR_ID FROM USER_GROUP_MSTR UG          " +
                                        "INNER JOIN USERS_IN_GROUP UIG ON UIG.GROUP_CODE = UG.GROUP_CODE) AA           " +
                                        "WHERE WN.LOGIN_NAME = AA.LOGIN_NAME) UC   \r\n                        " +
                                        "CROSS APPLY ( SELECT TOP 1 CALENDAR_ID FROM \r\n                        " +
                                        "(SELECT LOGIN_NAME, CALENDAR_ID, ORDER_ID  FROM ORDER_RESOURCES)BB WHERE BB.LOGIN_NAME = WN.LOGIN_NAME AND BB.ORDER_ID = OM.ORDER_ID) PRC\r\n " +
                                        "cross apply ( SELECT TOP 1 CALENDAR_ID FROM \r\n                        " +
                                        "(SELECT CALENDAR_ID FROM SYS_CONFIG) CC) SC    \r\n\r\n" +
                                        "WHERE  " +
                                        "getdate() >= dbo.WF_ESCALATION(ISNULL(PRC.CALENDAR_ID, ISNULL(OM.CALENDAR_ID, ISNULL(UC.CALENDAR_ID, SC.CALENDAR_ID))), WD.FORECAST_START_DATE," +
                                        "(-WN.DAYS_BEFORE_START))          " +
                                        "AND  WN.DAYS_BEFORE_START_STATUS = 0 AND WD.FORECAST_START_DATE IS NOT NULL";


                        // The first statement of this case is added to the list created before the
                        // switch.
                        sSql.Add(sSqlStatement);

                        // The ds rows are only checked for content, not against iRetVal.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;
                        // With no candidates, the branch moves on to the before-finish stage.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            // Each row is one login's notification for one task.
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // Two statements go in one batch, so dsSenderDetails holds two
                                // tables: open routing IDs for the task, then the custom subject
                                // and message for mail event 4 of this WBS.
                                sSql = new List<string>();
                                sSql.Add("*, SELECT ISNULL(RH.ROUTING_ID, '0') AS ROUTING_ID, ISNULL(RH.ROUTING_SUB_ID, '0') AS ROUTING_SUB_ID\r\n" +
                                        "FROM   WF_RUN WR \r\n" +
                                        "INNER JOIN WF_RUN_ROUTING_HISTORY RH ON WR.RUN_ID = RH.RUN_ID AND RH.STATUS = 0 \r\n" +
                                        "WHERE  OBJECT_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " AND OBJECT_TYPE = 'TSK' ");
                                sSql.Add("*, SELECT  MAIL_SUBJECT,  MAIL_MESSAGE \r\n" +
                                        "FROM   WBS_NOTIFICATION_CONTENTS \r\n" +
                                        "WHERE  MAIL_EVENT = 4 \r\n" +
                                        "AND WBS_ID = " + ds.Tables[0].Rows[Row]["WBS_ID"].ToString());
                                // This call overwrites dsSenderDetails, so the data from the
                                // previous task is not reused.
                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsSenderDetails, ref sDbError);
                                sSql = null;

                                // A task is handled only when both result tables came back.
                                // Otherwise it is neither mailed nor marked, and it stays a
                                // candidate on the next pass.
                                if (dsSenderDetails != null && dsSenderDetails.Tables.Count > 1)
                                {
                                    // An empty contents table or a blank subject falls back to the
                                    // built-in subject, with its <<...>> placeholder left in the
                                    // text.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString().Length == 0)
                                        sSection = "The following task is forecasted to start on <<Forecasted  Start>>";
                                    else
                                        sSection = dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString();

                                    // The same fallback for the body. The built-in template's
                                    // <<...>> placeholders are passed to SendMail_Nucleus
                                    // unchanged.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString().Length == 0)
                                    {
                                        sMailLines = new List<string>();
                                        sMailLines.Add("The following task is forecasted to start on <<Forecasted  Start>>");
                                        sMailLines.Add("Task Name: <<Task Name>>");
                                        sMailLines.Add("Project ID: <<Project ID>>");
                                        sMailLines.Add("Project Description: <<Project Description>>");
                                        sMailLines.Add("Current Stage Name: <<Current Stage>>");
                                        sMailLines.Add("Current Stage Resources: <<Current Stage User>>");
                                        sMailLines.Add("Received on to current stage: <<Received On>>");
                                        sMailLines.Add("Forecasted start date: <<Forecasted  Start>>");
                                        sMailLines.Add("Forecasted finish date: <<Forecasted  Finish>>");
                                        sMail_Body = AlignText(sMailLines, ":");
                                    }
                                    else
                                        sMail_Body = dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString();


                                    // The notified login is the only recipient, CC 0.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);

                                    // Sent as WBS_Days_BeforeStart mail about the task.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                            Enumerators.ExternalMailList.WBS_Days_BeforeStart, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // The flag is set whether or not the send succeeded, so each
                                    // notification gets at most one before-start attempt.
                                    sSql = new List<string>();
                                    sSqlStatement = "   UPDATE WBS_NOTIFICATION " +
                                                    "   SET    DAYS_BEFORE_START_STATUS = 1 " +
                                                    "   WHERE  TASK_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " " +
                                                    "AND LOGIN_NAME = '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'";

                                    sSql.Add(sSqlStatement);

                                    // The ExecuteSQL result is not checked.
                                    iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);

                                    sSql = null;
                                }
                            }
                        }

                        // Second stage: the same calendar rules as the before-start stage, applied
                        // to the forecast finish date and DAYS_BEFORE_FINISH.
                        sProcessInfo = "Process : Checking for alert before task finish\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

                        // The query returns FORECAST_FINISH_DATE instead of the start date.
                        sSqlStatement = "*, SELECT WN.LOGIN_NAME, WD.TASK_NAME, WN.TASK_ID, WH.WBS_REF_NO, WH.WBS_NAME, OM.ORDER_DESCRIPTION AS ORDER_NAME,OM.ORDER_NO, WD.FORECAST_FINISH_DATE,WD.WBS_ID         " +
                                        "FROM WBS_NOTIFICATION WN          " +
                                        "LEFT OUTER JOIN WBS_DETAILS WD ON WN.TASK_ID = WD.TASK_ID ";

                        // The same LEFT JOIN login filter, which the later inner join turns into a
                        // strict filter.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WN.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";

                        // The calendar fallback and the CROSS APPLY row requirement are the same
                        // as in the before-start query. The threshold is dbo.WF_ESCALATION of the
                        // forecast finish date with the negated DAYS_BEFORE_FINISH, and
                        // DAYS_BEFORE_FINISH_STATUS must be 0.
                        sSqlStatement += " INNER JOIN WBS_HEADER WH ON WD.WBS_ID = WH.WBS_ID \r\n" +
                            "INNER JOIN ORDER_MASTER OM ON OM.ORDER_ID=WH.ORDER_ID          " +
                                        "cross apply (SELECT TOP 1 CALENDAR_ID FROM (" +
                                        "         SELECT LOGIN_NAME, CALENDAR_ID FROM USER_MSTR          " +
                                        "UNION " +
                                        "SELECT LOGIN_NAME, CALENDAR_ID FROM USER_GROUP_MSTR UG          " +
                                        "INNER JOIN USERS_IN_GROUP UIG ON UIG.GROUP_CODE = UG.GROUP_CODE) AA           " +
                                        "WHERE WN.LOGIN_NAME = AA.LOGIN_NAME) UC \r\n                        " +
                                        "CROSS APPLY ( SELECT TOP 1 CALENDAR_ID FROM \r\n                        " +
                                        "(SELECT LOGIN_NAME, CALENDAR_ID, ORDER_ID  FROM ORDER_RESOURCES)BB WHERE BB.LOGIN_NAME = WN.LOGIN_NAME AND BB.ORDER_ID = OM.ORDER_ID) PRC " +
                                        "cross apply ( SELECT TOP 1 CALENDAR_ID FROM \r\n                        " +
                                        "(SELECT CALENDAR_ID FROM SYS_CONFIG) CC) SC          \r\n    \r\n" +
                                        "WHERE  " +
                                        "getdate() >= " +
                                        "dbo.WF_ESCALATION(ISNULL(PRC.CALENDAR_ID, ISNULL(OM.CALENDAR_ID, ISNULL(UC.CALENDAR_ID, SC.CALENDAR_ID))) , WD.FORECAST_FINISH_DATE ,(-WN.DAYS_BEFORE_FINISH))" +
                                        "             AND  WN.DAYS_BEFORE_FINISH_STATUS = 0 AND WD.FORECAST_FINISH_DATE IS NOT NULL";

                        // A new list, because the earlier one was set to null.
                        sSql = new List<string>();
                        sSql.Add(sSqlStatement);

                        // Replaces ds with the before-finish candidates.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;

                        // With no candidates, the branch moves on to the on-start stage.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // Table 0 holds the open routing IDs. Table 1 holds the subject
                                // and message for mail event 5.
                                sSql = new List<string>();
                                sSql.Add("*, SELECT ISNULL(RH.ROUTING_ID, '0') AS ROUTING_ID, ISNULL(RH.ROUTING_SUB_ID, '0') AS ROUTING_SUB_ID\r\n" +
                                        "FROM   WF_RUN WR \r\n" +
                                        "INNER JOIN WF_RUN_ROUTING_HISTORY RH ON WR.RUN_ID = RH.RUN_ID AND RH.STATUS = 0 \r\n" +
                                        "WHERE  OBJECT_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " AND OBJECT_TYPE = 'TSK' ");

                                sSql.Add("*, SELECT  MAIL_SUBJECT,  MAIL_MESSAGE " +
                                        "FROM   WBS_NOTIFICATION_CONTENTS " +
                                        "WHERE  MAIL_EVENT = 5 " +
                                        "AND WBS_ID = " + ds.Tables[0].Rows[Row]["WBS_ID"].ToString());

                                // Both statements are read in one call.
                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsSenderDetails, ref sDbError);
                                sSql = null;
                                // Tasks missing either result table are skipped and not marked.
                                if (dsSenderDetails != null && dsSenderDetails.Tables.Count > 1)
                                {
                                    // A blank or missing custom subject falls back to the built-in
                                    // forecast-finish subject.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString().Length == 0)
                                        sSection = "The following task is Forecasted to finish on <<Forecasted  Finish>>";
                                    else
                                        sSection = dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString();

                                    // The fallback template keeps its <<...>> placeholders for
                                    // SendMail_Nucleus.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString().Length == 0)
                                    {
                                        sMailLines = new List<string>();
                                        sMailLines.Add("The following task is forecasted to finish on <<Forecasted  Finish>>");
                                        sMailLines.Add("Task Name: <<Task Name>>");
                                        sMailLines.Add("Project ID: <<Project ID>>");
                                        sMailLines.Add("Project Description: <<Project Description>>");
                                        sMailLines.Add("Current Stage Name: <<Current Stage>>");
                                        sMailLines.Add("Current Stage Resources: <<Current Stage User>>");
                                        sMailLines.Add("Received on to current stage: <<Received On>>");
                                        sMailLines.Add("Forecasted start date: <<Forecasted  Start>>");
                                        sMail_Body = AlignText(sMailLines, ":");
                                    }
                                    else
                                        sMail_Body = dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString();


                                    // The notified login is the only recipient.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);

                                    // Sent as WBS_Days_BeforeFinish mail about the task.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                        Enumerators.ExternalMailList.WBS_Days_BeforeFinish, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // Sets DAYS_BEFORE_FINISH_STATUS to 1 for this task and login
                                    // whatever the send result.
                                    sSql = new List<string>();
                                    sSqlStatement = "   UPDATE WBS_NOTIFICATION " +
                                                    "   SET    DAYS_BEFORE_FINISH_STATUS = 1 " +
                                                    "   WHERE  TASK_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " " +
                                                    "AND LOGIN_NAME = '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'";

                                    sSql.Add(sSqlStatement);

                                    // The result is not checked.
                                    iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);

                                    sSql = null;
                                }
                            }
                        }
                        #region On Start
                        // On-start stage: mails every notification with ONSTART 1 and
                        // ONSTART_STATUS 0. This query has no date or calendar test, so all such
                        // rows are selected on the next pass.
                        sProcessInfo = "Process : Checking for ONSTART task\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        // The same LEFT JOIN login filter technique as the earlier stages.
                        sSqlStatement = "*, SELECT WN.LOGIN_NAME, WD.TASK_NAME , WN.TASK_ID ,         " +
                                        "WH.WBS_REF_NO,  WH.WBS_NAME,OM.ORDER_DESCRIPTION AS ORDER_NAME, OM.ORDER_NO,WD.WBS_ID          " +
                                        "FROM WBS_NOTIFICATION WN         " +
                                        "LEFT OUTER JOIN WBS_DETAILS WD ON WN.TASK_ID = WD.TASK_ID  ";
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WN.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";
                        // The ONSTART conditions are placed in the ORDER_MASTER join's ON clause.
                        // For an inner join this filters the same way a WHERE clause would.
                        sSqlStatement += " INNER JOIN WBS_HEADER WH  ON WD.WBS_ID = WH.WBS_ID          " +
                                        "INNER JOIN ORDER_MASTER OM ON OM.ORDER_ID=WH.ORDER_ID  AND " +
                                        "WN.ONSTART = 1 AND WN.ONSTART_STATUS = 0 ";

                        // A new statement list for this stage.
                        sSql = new List<string>();
                        sSql.Add(sSqlStatement);

                        // Replaces ds with the on-start candidates.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;
                        // With no candidates, the branch moves on to the completion stage.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // The custom contents come from mail event 1 for this WBS.
                                sSql = new List<string>();
                                sSql.Add("*, SELECT ISNULL(RH.ROUTING_ID, '0') AS ROUTING_ID, ISNULL(RH.ROUTING_SUB_ID, '0') AS ROUTING_SUB_ID\r\n" +
                                        "FROM   WF_RUN WR \r\n" +
                                        "INNER JOIN WF_RUN_ROUTING_HISTORY RH ON WR.RUN_ID = RH.RUN_ID AND RH.STATUS = 0 \r\n" +
                                        "WHERE  OBJECT_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " AND OBJECT_TYPE = 'TSK' ");
                                sSql.Add("*, SELECT  MAIL_SUBJECT,  MAIL_MESSAGE \r\n" +
                                        "FROM   WBS_NOTIFICATION_CONTENTS \r\n" +
                                        "WHERE  MAIL_EVENT = 1 \r\n" +
                                        "AND WBS_ID = " + ds.Tables[0].Rows[Row]["WBS_ID"].ToString());
                                // Both result tables are read in one call.
                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsSenderDetails, ref sDbError);
                                sSql = null;

                                // A task is mailed and flagged only when both tables are present.
                                if (dsSenderDetails != null && dsSenderDetails.Tables.Count > 1)
                                {
                                    // The built-in subject is used when no custom subject exists.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString().Length == 0)
                                        sSection = "The following task is initiated.";
                                    else
                                        sSection = dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString();

                                    // The built-in body adds the current time as the scheduled
                                    // moment. The other fields stay as placeholders.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString().Length == 0)
                                    {
                                        sMailLines = new List<string>();
                                        sMailLines.Add("The following task is started.");
                                        sMailLines.Add("Task Name: <<Task Name>>");
                                        sMailLines.Add("Project ID: <<Project ID>>");
                                        sMailLines.Add("Project Description: <<Project Description>>");
                                        sMailLines.Add("Scheduled By: <<Scheduled by>>");
                                        // Now is formatted and parsed again with the same culture,
                                        // so the parse is expected to succeed and the line is
                                        // added.
                                        if (DateTime.TryParse((System.DateTime.Now).ToString(), out delTime))
                                            sMailLines.Add("Scheduled On: " + delTime.ToString("dd/MM/yyyy hh.mmtt"));

                                        sMail_Body = AlignText(sMailLines, ":");
                                    }
                                    else
                                        sMail_Body = dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString();


                                    // The notified login is the only recipient.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);

                                    // Sent through the WBS_Delay mail list.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                            Enumerators.ExternalMailList.WBS_Delay, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // Sets ONSTART_STATUS to 1 so this notification is not sent
                                    // again.
                                    sSql = new List<string>();
                                    sSqlStatement = "   UPDATE WBS_NOTIFICATION " +
                                                    "   SET    ONSTART_STATUS = 1 " +
                                                    "   WHERE  TASK_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " " +
                                                    "AND LOGIN_NAME = '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'";

                                    sSql.Add(sSqlStatement);

                                    // The result is not checked.
                                    iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);

                                    sSql = null;
                                }
                            }
                        }

                        #endregion
                        #region On Completion

                        // Completion stage: mails notifications with ONCOMPLETION 1 and
                        // ONCOMPLETION_STATUS 0 whose task has STATUS 4.
                        sProcessInfo = "Process : Checking for COMPLETION task\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        // WD.STATUS=4 sits in the LEFT JOIN. Tasks with any other status get no
                        // detail row and are dropped by the INNER JOIN on WD.WBS_ID, so only tasks
                        // with status 4 remain.
                        sSqlStatement = "*, SELECT WN.LOGIN_NAME, WD.TASK_NAME, WN.TASK_ID, WH.WBS_REF_NO,  WH.WBS_NAME,OM.ORDER_DESCRIPTION AS ORDER_NAME, OM.ORDER_NO,WD.WBS_ID           " +
                                        "FROM WBS_NOTIFICATION WN         " +
                                        "LEFT OUTER JOIN WBS_DETAILS WD ON WN.TASK_ID = WD.TASK_ID AND WD.STATUS=4  ";
                        // The optional login test joins the same ON clause.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WN.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";
                        // The ONCOMPLETION conditions filter through the ORDER_MASTER join.
                        sSqlStatement += " INNER JOIN WBS_HEADER WH  ON WD.WBS_ID = WH.WBS_ID          " +
                                        "INNER JOIN ORDER_MASTER OM ON OM.ORDER_ID=WH.ORDER_ID AND WN.ONCOMPLETION = 1 AND WN.ONCOMPLETION_STATUS = 0 ";

                        // A new statement list for this stage.
                        sSql = new List<string>();
                        sSql.Add(sSqlStatement);

                        // Replaces ds with the completion candidates.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;
                        // With no candidates, the branch moves on to the after-start stage.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // The custom contents come from mail event 2.
                                sSql = new List<string>();
                                sSql.Add("*, SELECT ISNULL(RH.ROUTING_ID, '0') AS ROUTING_ID, ISNULL(RH.ROUTING_SUB_ID, '0') AS ROUTING_SUB_ID\r\n" +
                                        "FROM   WF_RUN WR \r\n" +
                                        "INNER JOIN WF_RUN_ROUTING_HISTORY RH ON WR.RUN_ID = RH.RUN_ID AND RH.STATUS = 0 \r\n" +
                                        "WHERE  OBJECT_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " AND OBJECT_TYPE = 'TSK' ");

                                sSql.Add("*, SELECT  MAIL_SUBJECT,  MAIL_MESSAGE \r\n" +
                                        "FROM   WBS_NOTIFICATION_CONTENTS \r\n" +
                                        "WHERE  MAIL_EVENT = 2 " +
                                        "AND WBS_ID = " + ds.Tables[0].Rows[Row]["WBS_ID"].ToString());

                                // Both tables are read in one call.
                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsSenderDetails, ref sDbError);
                                sSql = null;
                                // Tasks missing either table are skipped and not flagged.
                                if (dsSenderDetails != null && dsSenderDetails.Tables.Count > 1)
                                {
                                    // Falls back to the built-in completion subject.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString().Length == 0)
                                        sSection = "The following task is completed.";
                                    else
                                        sSection = dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString();

                                    // The built-in completion body keeps its placeholders.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString().Length == 0)
                                    {
                                        sMailLines = new List<string>();
                                        sMailLines.Add("The following task is completed.");
                                        sMailLines.Add("Task Name: <<Task Name>>");
                                        sMailLines.Add("Task Information: <<Task Information>>");
                                        sMailLines.Add("Project ID: <<Project ID>>");
                                        sMailLines.Add("Project Description: <<Project Description>>");
                                        sMailLines.Add("Completed By: <<Completed By>>");
                                        sMailLines.Add("Completed On: <<Completed On>>");
                                        sMail_Body = AlignText(sMailLines, ":");
                                    }
                                    else
                                        sMail_Body = dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString();


                                    // The notified login is the only recipient.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);

                                    // Also sent through the WBS_Delay mail list.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                            Enumerators.ExternalMailList.WBS_Delay, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // Sets ONCOMPLETION_STATUS to 1 whatever the send result.
                                    sSql = new List<string>();
                                    sSqlStatement = "   UPDATE WBS_NOTIFICATION " +
                                                    "   SET    ONCOMPLETION_STATUS = 1 " +
                                                    "   WHERE  TASK_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " " +
                                                    "AND LOGIN_NAME = '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'";

                                    sSql.Add(sSqlStatement);

                                    // The result is not checked.
                                    iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);

                                    sSql = null;
                                }
                            }
                        }

                        #endregion
                        #region On Day After Start
                        // After-start stage: mails once GETDATE() reaches dbo.WF_ESCALATION of the
                        // actual start date with a positive DAYS_AFTER_START offset, using the
                        // same calendar order as before.
                        sProcessInfo = "Process : Checking for alert after task start\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

                        // The query returns ACT_START_DATE for the threshold.
                        sSqlStatement = "  *, SELECT WN.LOGIN_NAME, WD.TASK_NAME, WN.TASK_ID,WH.WBS_REF_NO,  WH.WBS_NAME, OM.ORDER_DESCRIPTION AS ORDER_NAME,OM.ORDER_NO, WD.ACT_START_DATE ,WD.WBS_ID         " +
                                        "FROM WBS_NOTIFICATION WN          " +
                                        "LEFT OUTER JOIN WBS_DETAILS WD ON WN.TASK_ID = WD.TASK_ID ";

                        // The same LEFT JOIN login filter.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WN.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";

                        // Both the forecast start date and the actual start date must be set, and
                        // DAYS_AFTER_START_STATUS must be 0. The calendar is PRC, then the order's
                        // calendar, then UC, then SC, and each CROSS APPLY must return a row.
                        sSqlStatement += "  INNER JOIN WBS_HEADER WH  ON WD.WBS_ID = WH.WBS_ID          " +
                                        "INNER JOIN ORDER_MASTER OM ON OM.ORDER_ID=WH.ORDER_ID           " +
                                        "cross apply (SELECT TOP 1 CALENDAR_ID FROM (          " +
                                        "SELECT LOGIN_NAME, CALENDAR_ID FROM USER_MSTR          " +
                                        "UNION " +
                                        "SELECT LOGIN_NAME, CALENDAR_ID FROM USER_GROUP_MSTR UG          " +
                                        "INNER JOIN USERS_IN_GROUP UIG ON UIG.GROUP_CODE = UG.GROUP_CODE) AA           " +
                                        "WHERE WN.LOGIN_NAME = AA.LOGIN_NAME) UC " +
                                        "\r\n                        CROSS APPLY ( SELECT TOP 1 CALENDAR_ID FROM " +
                                        "\r\n                        (SELECT LOGIN_NAME, CALENDAR_ID, ORDER_ID  FROM ORDER_RESOURCES)BB WHERE BB.LOGIN_NAME = WN.LOGIN_NAME AND BB.ORDER_ID = OM.ORDER_ID) PRC " +
                                        " \r\n                        cross apply ( SELECT TOP 1 CALENDAR_ID FROM " +
                                        "(SELECT CALENDAR_ID FROM SYS_CONFIG) CC) SC      \r\n" +
                                        "WHERE WD.FORECAST_START_DATE IS NOT NULL AND getdate() >= dbo.WF_ESCALATION(ISNULL(PRC.CALENDAR_ID, ISNULL(OM.CALENDAR_ID, ISNULL(UC.CALENDAR_ID,SC.CALENDAR_ID))), WD.ACT_START_DATE ,WN.DAYS_AFTER_START) " +
                                        " AND WN.DAYS_AFTER_START_STATUS = 0 AND WD.ACT_START_DATE IS NOT NULL";

                        // A new statement list for this stage.
                        sSql = new List<string>();
                        sSql.Add(sSqlStatement);

                        // Replaces ds with the after-start candidates.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;
                        // With no candidates, the branch moves on to the after-finish stage.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // The custom contents come from mail event 6.
                                sSql = new List<string>();
                                sSql.Add("*, SELECT ISNULL(RH.ROUTING_ID, '0') AS ROUTING_ID, ISNULL(RH.ROUTING_SUB_ID, '0') AS ROUTING_SUB_ID\r\n" +
                                        "FROM   WF_RUN WR \r\n" +
                                        "INNER JOIN WF_RUN_ROUTING_HISTORY RH ON WR.RUN_ID = RH.RUN_ID AND RH.STATUS = 0 \r\n" +
                                        "WHERE  OBJECT_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " AND OBJECT_TYPE = 'TSK' ");
                                sSql.Add("*, SELECT  MAIL_SUBJECT,  MAIL_MESSAGE \r\n" +
                                        "FROM   WBS_NOTIFICATION_CONTENTS \r\n" +
                                        "WHERE  MAIL_EVENT = 6 \r\n" +
                                        "AND WBS_ID = " + ds.Tables[0].Rows[Row]["WBS_ID"].ToString());

                                // Both tables are read in one call.
                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsSenderDetails, ref sDbError);
                                sSql = null;
                                // Only tasks with both result tables are mailed and flagged.
                                if (dsSenderDetails != null && dsSenderDetails.Tables.Count > 1)
                                {
                                    // Falls back to the built-in actual-start subject.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString().Length == 0)
                                        sSection = "The following task started on <<Actual Start>>";
                                    else
                                        sSection = dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString();

                                    // The built-in after-start body lists the stage, forecast
                                    // dates and actual dates as placeholders.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString().Length == 0)
                                    {
                                        sMailLines = new List<string>();
                                        sMailLines.Add("The following task started on <<Actual Start>>");
                                        sMailLines.Add("Task Name:<<Task Name>>");
                                        sMailLines.Add("Project ID:<<Project ID>>");
                                        sMailLines.Add("Project Description:<<Project Description>>");
                                        sMailLines.Add("Current Stage Name:<<Current Stage>>");
                                        sMailLines.Add("Current Stage Resources:<<Current Stage User>>");
                                        sMailLines.Add("Received on to current stage:<<Received On>>");
                                        sMailLines.Add("Forecasted start date:<<Forecasted  Start>>");
                                        sMailLines.Add("Forecasted finish date:<<Forecasted  Finish>>");
                                        sMailLines.Add("Actual start date:<<Actual start>>");
                                        sMailLines.Add("Actual finish date:<<Actual Finish>>");
                                        sMail_Body = AlignText(sMailLines, ":");
                                    }
                                    else
                                        sMail_Body = dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString();


                                    // The notified login is the only recipient.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);

                                    // Sent as WBS_Days_AfterStart mail.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                            Enumerators.ExternalMailList.WBS_Days_AfterStart, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // Sets DAYS_AFTER_START_STATUS to 1 whatever the send result.
                                    sSql = new List<string>();
                                    sSqlStatement = "   UPDATE WBS_NOTIFICATION " +
                                                    "   SET    DAYS_AFTER_START_STATUS = 1 " +
                                                    "   WHERE  TASK_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " " +
                                                    "AND LOGIN_NAME = '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'";

                                    sSql.Add(sSqlStatement);

                                    // The result is not checked.
                                    iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);

                                    sSql = null;
                                }
                            }
                        }
                        #endregion
                        #region On Day After Finish
                        // After-finish stage: like the after-start stage, but based on the actual
                        // finish date and DAYS_AFTER_FINISH.
                        sProcessInfo = "Process : Checking for alert after task finish\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

                        // The query returns ACT_FINISH_DATE for the threshold.
                        sSqlStatement = " *,SELECT WN.LOGIN_NAME, WD.TASK_NAME, WN.TASK_ID , WH.WBS_REF_NO, WH.WBS_NAME, OM.ORDER_DESCRIPTION AS ORDER_NAME, OM.ORDER_NO, WD.ACT_FINISH_DATE,WD.WBS_ID         " +
                                        "FROM WBS_NOTIFICATION WN          " +
                                        "LEFT OUTER JOIN WBS_DETAILS WD ON WN.TASK_ID = WD.TASK_ID  ";

                        // The same LEFT JOIN login filter.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WN.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";

                        // ACT_FINISH_DATE must be set and DAYS_AFTER_FINISH_STATUS must be 0. The
                        // threshold is dbo.WF_ESCALATION of the actual finish date with
                        // DAYS_AFTER_FINISH, using the same calendar order.
                        sSqlStatement += "  INNER JOIN WBS_HEADER WH  ON WD.WBS_ID = WH.WBS_ID          " +
                                        "INNER JOIN ORDER_MASTER OM ON OM.ORDER_ID=WH.ORDER_ID           " +
                                        "cross apply (SELECT TOP 1 CALENDAR_ID FROM (          " +
                                        "SELECT LOGIN_NAME, CALENDAR_ID FROM USER_MSTR          " +
                                        "UNION " +
                                        "SELECT LOGIN_NAME, CALENDAR_ID FROM USER_GROUP_MSTR UG          " +
                                        "INNER JOIN USERS_IN_GROUP UIG ON UIG.GROUP_CODE = UG.GROUP_CODE) AA           " +
                                        "WHERE WN.LOGIN_NAME = AA.LOGIN_NAME) UC \r\n                        " +
                                        "CROSS APPLY ( SELECT TOP 1 CALENDAR_ID FROM \r\n                        " +
                                        "(SELECT LOGIN_NAME, CALENDAR_ID, ORDER_ID  FROM ORDER_RESOURCES)BB WHERE BB.LOGIN_NAME = WN.LOGIN_NAME AND BB.ORDER_ID = OM.ORDER_ID) PRC " +
                                        " \r\n                        cross apply ( SELECT TOP 1 CALENDAR_ID FROM \r\n                        " +
                                        "(SELECT CALENDAR_ID FROM SYS_CONFIG) CC) SC          \r\n    " +
                                        "WHERE WD.ACT_FINISH_DATE IS NOT NULL AND getdate() >= dbo.WF_ESCALATION(ISNULL(PRC.CALENDAR_ID, ISNULL(OM.CALENDAR_ID, ISNULL(UC.CALENDAR_ID,SC.CALENDAR_ID))) , WD.ACT_FINISH_DATE ,WN.DAYS_AFTER_FINISH) " +
                                        "            AND  WN.DAYS_AFTER_FINISH_STATUS = 0";

                        // A new statement list for this stage.
                        sSql = new List<string>();
                        sSql.Add(sSqlStatement);

                        // Replaces ds with the after-finish candidates.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;
                        // With no candidates, the case ends.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // The custom contents come from mail event 7.
                                sSql = new List<string>();
                                sSql.Add("*, SELECT ISNULL(RH.ROUTING_ID, '0') AS ROUTING_ID, ISNULL(RH.ROUTING_SUB_ID, '0') AS ROUTING_SUB_ID\r\n" +
                                        "FROM   WF_RUN WR \r\n" +
                                        "INNER JOIN WF_RUN_ROUTING_HISTORY RH ON WR.RUN_ID = RH.RUN_ID AND RH.STATUS = 0 \r\n" +
                                        "WHERE  OBJECT_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " AND OBJECT_TYPE = 'TSK' ");
                                sSql.Add("*, SELECT  MAIL_SUBJECT,  MAIL_MESSAGE \r\n" +
                                        "FROM   WBS_NOTIFICATION_CONTENTS \r\n" +
                                        "WHERE  MAIL_EVENT = 7 \r\n" +
                                        "AND WBS_ID = " + ds.Tables[0].Rows[Row]["WBS_ID"].ToString());

                                // Both tables are read in one call.
                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsSenderDetails, ref sDbError);
                                sSql = null;
                                // Only tasks with both result tables are mailed and flagged.
                                if (dsSenderDetails != null && dsSenderDetails.Tables.Count > 1)
                                {
                                    // Falls back to the built-in actual-finish subject.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString().Length == 0)
                                        sSection = "The following task completed  on <<Actual Finish>>";
                                    else
                                        sSection = dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString();

                                    // The built-in after-finish body keeps all its placeholders.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString().Length == 0)
                                    {
                                        sMailLines = new List<string>();
                                        sMailLines.Add("The following task completed on <<Actual Finish>>");
                                        sMailLines.Add("Task Name: <<Task Name>>");
                                        sMailLines.Add("Project ID: <<Project ID>>");
                                        sMailLines.Add("Project Description: <<Project Description>>");
                                        sMailLines.Add("Received on to current stage: <<Received On>>");
                                        sMailLines.Add("Forecasted start date: <<Forecasted  Start>>");
                                        sMailLines.Add("Forecasted finish date: <<Forecasted  Finish>>");
                                        sMailLines.Add("Actual start date: <<Actual start>>");
                                        sMailLines.Add("Actual finish date: <<Actual Finish>>");
                                        sMailLines.Add("Completed By: <<Completed By>>");
                                        sMailLines.Add("Completed On: <<Completed On>>");
                                        sMail_Body = AlignText(sMailLines, ":");
                                    }
                                    else
                                        sMail_Body = dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString();


                                    // The notified login is the only recipient.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);

                                    // Sent as WBS_Days_AfterFinish mail.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                            Enumerators.ExternalMailList.WBS_Days_AfterFinish, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // Sets DAYS_AFTER_FINISH_STATUS to 1 whatever the send result.
                                    sSql = new List<string>();
                                    sSqlStatement = "   UPDATE WBS_NOTIFICATION " +
                                                    "   SET    DAYS_AFTER_FINISH_STATUS = 1 " +
                                                    "   WHERE  TASK_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " " +
                                                    "AND LOGIN_NAME = '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'";

                                    sSql.Add(sSqlStatement);

                                    // The result is not checked.
                                    iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);

                                    sSql = null;
                                }
                            }
                        }
                        #endregion
                        // The six stages always run in order, and an exception in any stage skips
                        // the ones after it.
                        break;
                    // Delay stage on its own: mails notifications with ONDELAY 1 and
                    // ONDELAY_STATUS 0, then sets ONDELAY_STATUS.
                    case Enumerators.MailOperation.WBS_DelayNotification:
                        sProcessInfo = "Process : Checking for delayed task\\n\\rProcess started at : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        // Uses the same LEFT JOIN login filter as the WBS stages. The row also
                        // includes the value of dbo.TASK_DEAY_STATUS as a column with no name.
                        sSqlStatement = "*, SELECT WN.LOGIN_NAME, WD.TASK_NAME, WN.TASK_ID, WH.WBS_REF_NO,  WH.WBS_NAME,OM.ORDER_DESCRIPTION AS ORDER_NAME, OM.ORDER_NO,WD.WBS_ID ,dbo.TASK_DEAY_STATUS(WN.TASK_ID)        " +
                                        "FROM WBS_NOTIFICATION WN         " +
                                        "LEFT OUTER JOIN WBS_DETAILS WD ON WN.TASK_ID = WD.TASK_ID ";
                        // The login test joins the LEFT JOIN's ON clause, and the inner join below
                        // turns it into a strict filter.
                        if (sLoginName.Trim().Length > 0)
                            sSqlStatement += " AND WN.LOGIN_NAME='" + sLoginName.Replace("'", "''") + "'";
                        // The ONDELAY conditions filter through the ORDER_MASTER join.
                        sSqlStatement += " INNER JOIN WBS_HEADER WH  ON WD.WBS_ID = WH.WBS_ID          " +
                                        "INNER JOIN ORDER_MASTER OM ON OM.ORDER_ID=WH.ORDER_ID AND " +
                                        "WN.ONDELAY = 1 AND WN.ONDELAY_STATUS = 0 ";

                        // The statement goes into the list created before the switch.
                        sSql.Add(sSqlStatement);

                        // Reads the delay candidates.
                        iRetVal = oSchTools.GetData(sSql.ToArray(), ref ds, ref sDbError);
                        sSql = null;
                        // With no candidates, the case ends.
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            for (int Row = 0; Row < ds.Tables[0].Rows.Count; Row++)
                            {
                                // The custom contents come from mail event 3.
                                sSql = new List<string>();
                                sSql.Add("*, SELECT ISNULL(RH.ROUTING_ID, '0') AS ROUTING_ID, ISNULL(RH.ROUTING_SUB_ID, '0') AS ROUTING_SUB_ID \r\n" +
                                        "FROM   WF_RUN WR \r\n" +
                                        "INNER JOIN WF_RUN_ROUTING_HISTORY RH ON WR.RUN_ID = RH.RUN_ID AND RH.STATUS = 0 \r\n" +
                                        "WHERE  OBJECT_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " AND OBJECT_TYPE = 'TSK' ");

                                sSql.Add("*, SELECT  MAIL_SUBJECT,  MAIL_MESSAGE \r\n" +
                                        "FROM   WBS_NOTIFICATION_CONTENTS \r\n" +
                                        "WHERE  MAIL_EVENT = 3 " +
                                        "AND WBS_ID = " + ds.Tables[0].Rows[Row]["WBS_ID"].ToString());

                                // Both tables are read in one call.
                                iRetVal = oSchTools.GetData(sSql.ToArray(), ref dsSenderDetails, ref sDbError);
                                sSql = null;
                                // Only tasks with both result tables are mailed and flagged.
                                if (dsSenderDetails != null && dsSenderDetails.Tables.Count > 1)
                                {
                                    // Falls back to a subject with the task-name placeholder.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString().Length == 0)
                                        sSection = "Task <<Task Name>> is delayed.";
                                    else
                                        sSection = dsSenderDetails.Tables[1].Rows[0]["MAIL_SUBJECT"].ToString();

                                    // The built-in delay body keeps its placeholders.
                                    if (dsSenderDetails.Tables[1].Rows.Count == 0 || dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString().Length == 0)
                                    {
                                        sMailLines = new List<string>();
                                        sMailLines.Add("The following task is delayed.");
                                        sMailLines.Add("Task Name: <<Task Name>>");
                                        sMailLines.Add("Project ID: <<Project ID>>");
                                        sMailLines.Add("Project Description: <<Project Description>>");
                                        sMailLines.Add("Current Stage Name: <<Current Stage>>");
                                        sMailLines.Add("Current Stage Resources: <<Current Stage User>>");
                                        sMailLines.Add("Received on to current stage: <<Received On>>");
                                        sMailLines.Add("Forecasted finish date: <<Forecasted  Finish>>");
                                        sMail_Body = AlignText(sMailLines, ":");
                                    }
                                    else
                                        sMail_Body = dsSenderDetails.Tables[1].Rows[0]["MAIL_MESSAGE"].ToString();


                                    // The notified login is the only recipient.
                                    oDrow = oMailDs.Tables[0].NewRow();
                                    oDrow["LOGIN_NAME"] = (ds.Tables[0].Rows[Row]["LOGIN_NAME"]).ToString();
                                    oDrow["CC"] = 0;
                                    oMailDs.Tables[0].Rows.Add(oDrow);

                                    // Sent through the WBS_Delay mail list.
                                    bstate = SendMail_Nucleus(0, 0, Enumerators.Objects.Task, Convert.ToInt32((ds.Tables[0].Rows[Row]["TASK_ID"]).ToString() ?? "0"),
                                                            Enumerators.ExternalMailList.WBS_Delay, oMailDs, sAppName, sSection, sMail_Body, null, 0, ref sError, 0);

                                    // Sets ONDELAY_STATUS to 1 whatever the send result.
                                    sSql = new List<string>();
                                    sSqlStatement = "   UPDATE WBS_NOTIFICATION " +
                                                    "   SET    ONDELAY_STATUS = 1 " +
                                                    "   WHERE  TASK_ID = " + ds.Tables[0].Rows[Row]["TASK_ID"].ToString() + " " +
                                                    "AND LOGIN_NAME = '" + ds.Tables[0].Rows[Row]["LOGIN_NAME"].ToString().Replace("'", "''") + "'";

                                    sSql.Add(sSqlStatement);

                                    // The result is not checked.
                                    iRetVal = oSchTools.ExecuteSQL(sSql.ToArray(), ref iModified, ref sDbError);

                                    sSql = null;
                                }
                            }
                        }

                        break;
                }

                // Reached only when no exception was thrown. Failed sends, failed status updates
                // and a WFProcess error all still end here with true.
                bReturn = true;
            }
            catch (Exception e)
            {
                // Appends the exception message to a log file in the application's startup folder,
                // creating the file if it is missing. If the write itself throws, that exception
                // leaves the method after finally runs, and sError is not updated.
                File.AppendAllText(Path.Combine(Application.StartupPath, "Sendworkflowescalationslog.txt"), " Nucleus gateway : Escalation Exception :  " + e.Message + Environment.NewLine);

                // Gives the caller the exception message. bReturn stays false.
                sError.Add(e.Message);
            }
            finally
            {
                // Drops the references to the pass's datasets and statement list. sError, which
                // the caller owns, keeps the messages gathered during the pass.
                ds = null;
                dsEM = null;
                oMailDs = null;
                oEmailTableSchema = null;
                sSql = null;
            }

            // true after a completed pass or the MOM early exit; false after any caught exception.
            return bReturn;
        }
    }
}
