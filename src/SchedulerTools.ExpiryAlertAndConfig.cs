/*
 * Sends expiry reminder mails for live-commenting sessions, builds a Tools object from an
 * encrypted XML configuration file, links a correspondence item to a project order, and downloads
 * POP3 mail into a dataset. The reminder method reads the SMTP settings from SYS_CONFIG. It picks
 * one of two session sources from the viewer type stored in CONFIG_LIVE_COMMENT_SESSION, then
 * selects the sessions whose computed alert date is today. For each of these it builds an HTML
 * table of the session's documents, mails the session's users through the gateway, and writes a
 * mark back so the session is skipped on later runs. All four methods use the class's GetData and
 * ExecuteSQL helpers, whose result codes decide whether work goes on. The reminder method reports
 * problems by appending to the caller's sLog string rather than throwing, while OpenConfig
 * rethrows its errors.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Nucleus_GateWay;
using Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Resources;
using System.Security;
using System.Windows.Forms;

namespace ZenteVik
{
    public partial class SchedulerTools
    {
        /// <summary>
        /// Appends every error or status text to sLog instead of returning a code, and returns
        /// early at the first missing SMTP setting. Queries read whole tables once, and per-session
        /// rows are then picked out in memory with DataTable.Select. Callers must treat a non-empty
        /// sLog as the only sign of failure.
        /// </summary>
        public void SendLiveCommentingExpiryAlert(ref string sLog)
        {
            DataSet oDsSMTP = null;
            DataSet oDsMailMstr = null;
            DataSet oDs = new DataSet();
            DataSet oDs2 = new DataSet();
            int iRetVal = -1;
            DataSet oDsConfig = null;
            DataSet oDsSession = null;
            string smsStatus = string.Empty;
            string sSQL = string.Empty;
            string smsErrMsg = string.Empty;
            string[] aStmts;
            string smsSmtpServer = string.Empty;
            string sMessage = string.Empty;
            int[] AffectedRows = new int[1];
            string sURL = string.Empty;
            int smiSMTPPort;
            int smiAuthenticateSMTP = -1;
            int miSSLState = 3;
            bool bKey = false;
            // One gateway instance performs every send in both viewer branches, and each call adds
            // to the shared slstUserMailBox list.
            Nucleus_GateWay oGateWay = new Nucleus_GateWay();
            DataSet oDsMails = null;
            DataTable dt = null;
            DataSet oDsInviteMails = null;
            DataRow dr = null;

            //Sending Mail for Session Expiry Alert
            try
            {
                aStmts = new string[1];
                aStmts[0] = "*,SELECT SMTP_SERVER_NAME,SMTP_PORT,SMTP_SENDER_ID,IS_SMTP_AUTH_ENABLED,EMAIL_PASSWORD,SSL_MODE FROM SYS_CONFIG";

                // Only a return of 1 goes on. Any other result logs the query's error.
                iRetVal = GetData(aStmts, ref oDsMailMstr, ref sMessage);
                if (iRetVal == 1)
                {
                    // A successful query with no SYS_CONFIG row falls to the else branch below,
                    // which appends sMessage. That text may be empty, so the run can end with
                    // nothing sent and nothing useful logged.
                    if (oDsMailMstr != null && oDsMailMstr.Tables.Count > 0 && oDsMailMstr.Tables[0].Rows.Count > 0)
                    {
                        int iAuthenticateSMTP = 0;
                        int smiPortNO = 0;
                        string sSenderMailID = string.Empty;
                        string sSenderPassword = string.Empty;
                        string smsServer = string.Empty;
                        string com = string.Empty;
                        string smsUser = string.Empty;
                        string smsPwd = string.Empty;
                        string sMode = string.Empty;
                        string sHTML = string.Empty;
                        // sTableTop opens the document table and sTableBottom closes it.
                        // sHeaderRow is the header row placed between them before the data rows.
                        string sTableTop = "<style type='text/css'>.mail_tble td{padding:5px;max-width:250px;word-wrap:break-word;}*{font-family:Verdana, Geneva, Tahoma,sans-serif;} </style> <table class='mail_tble' style='table-layout: auto; border-collapse: collapse' border='1'> ";
                        string sTableBottom = "</table>";

                        string sRows = string.Empty;
                        string sLinksUrl = string.Empty;
                        string sJoinLink = string.Empty;
                        string sWebLink = string.Empty;
                        string sHeaderRow = string.Empty;
                        string sRow = string.Empty;
                        string sJoinUrl = string.Empty;
                        string sTable = string.Empty;
                        string sSubject = string.Empty;
                        string sHeader = string.Empty;
                        string snSmtpServerName = string.Empty;
                        string sMailsHTML = string.Empty;
                        string GetURLSQL;
                        DataSet oDsURL;
                        bool bSend = false;
                        int iBBSessionSendInvite = -1;
                        string Subject;
                        string _sPass = string.Empty;

                        int iSSLMode = 0;

                        List<string> slstUserMailBox = new List<string>();
                        // The four header cells match, in order, the four cells that each document
                        // row adds below: number, description, revision and web link.
                        sHeaderRow = "<tr style= 'background-color:#ADD8E6;font-weight: bold; text-transform: none;   font-style: normal; font-variant: normal'>"
                        + "  <td style='min-width: 200px'>Document Number</td> "
                        + "<td style='min-width: 300px'>Document Description</td> "
                        + "<td style='min-width: 100px'>Revision Number</td> "
                        + "<td style='min-width: 250px'>Web Link</td>";

                        sSenderMailID = oDsMailMstr.Tables[0].Rows[0]["SMTP_SENDER_ID"].ToString();
                        snSmtpServerName = oDsMailMstr.Tables[0].Rows[0]["SMTP_SERVER_NAME"].ToString();
                        // TryParse leaves smiPortNO at 0 for an empty or non-numeric SMTP_PORT,
                        // and the port check below then stops the run.
                        int.TryParse(oDsMailMstr.Tables[0].Rows[0]["SMTP_PORT"].ToString(), out smiPortNO);
                        int.TryParse(oDsMailMstr.Tables[0].Rows[0]["IS_SMTP_AUTH_ENABLED"].ToString(), out iAuthenticateSMTP);
                        _sPass = oDsMailMstr.Tables[0].Rows[0]["EMAIL_PASSWORD"].ToString();

                        // Convert.ToInt32 throws on a DBNull IS_SMTP_AUTH_ENABLED, unlike the
                        // TryParse above. The outer catch then logs the exception message and
                        // nothing is sent.
                        smiAuthenticateSMTP = Convert.ToInt32(oDsMailMstr.Tables[0].Rows[0]["IS_SMTP_AUTH_ENABLED"]);
                        smsSmtpServer = oDsMailMstr.Tables[0].Rows[0]["SMTP_SENDER_ID"].ToString();
                        sSenderPassword = oDsMailMstr.Tables[0].Rows[0]["EMAIL_PASSWORD"].ToString();
                        // A null SSL_MODE becomes an empty string here, and Convert.ToInt32 throws
                        // a FormatException on it. The outer catch logs it, so this column must
                        // hold a number before any mail can go out.
                        miSSLState = Convert.ToInt32(oDsMailMstr.Tables[0].Rows[0]["SSL_MODE"].ToString());

                        // Trim makes a sender ID of only spaces count as missing. Each check
                        // returns after one message, so only the first missing setting appears in
                        // sLog.
                        if (sSenderMailID.Trim().Length == 0)
                        {
                            sLog = sLog + " Invalid SMTP Sender Id in sys_config";
                            return;
                        }
                        if (snSmtpServerName.Trim().Length == 0)
                        {
                            sLog = sLog + " Invalid SMTP Server Name in sys_config";
                            return;
                        }
                        if (smiPortNO == 0)
                        {
                            sLog = sLog + " Invalid SMTP Port in sys_config";
                            return;
                        }


                        aStmts = new string[1];
                        DataSet oDsSessionConfig = null;
                        aStmts[0] = "*,Select * from CONFIG_LIVE_COMMENT_SESSION";
                        // Only a negative result aborts here, unlike the SYS_CONFIG read, which
                        // needed exactly 1. A result of 0 goes on with whatever oDsSessionConfig
                        // holds.
                        if (GetData(aStmts, ref oDsSessionConfig, ref sMessage) < 0)
                        {
                            sLog = sLog + sMessage;
                            return;
                        }
                        // Only the first configuration row is read. With no row, or with a viewer
                        // type that matches neither branch, the method ends without sending or
                        // logging anything.
                        if (oDsSessionConfig != null && oDsSessionConfig.Tables.Count > 0 && oDsSessionConfig.Tables[0].Rows.Count > 0)
                        {
                            // The viewer type is compared as text, so the column's string form
                            // must equal the enum's integer written in decimal.
                            if (oDsSessionConfig.Tables[0].Rows[0]["VIEWER_TYPE_ID"].ToString() == ((int)Enumerators.ViewerType.Bluebeam).ToString())
                            {
                                aStmts = new string[4];
                                // The SQL computes each session's alert day as its expiry date
                                // minus EXPIRY_REMIND days. A null reminder counts as 0, values
                                // above 365 are capped at 365, and expiry dates before 2000 are
                                // raised to 2000-01-01. For example, a reminder of 3 gives three
                                // days before expiry, while a reminder of 500 gives 365 days
                                // before. The cast to date drops the time part, so the filter
                                // below can match a whole day.
                                aStmts[0] = "*,Select BBS.*,cast(DATEADD (day , -( case when ISNULL(EXPIRY_REMIND,0)>365 then 365 else ISNULL(EXPIRY_REMIND,0) end ) , case when SESSION_EXPIRY < '2000-JAN-01' then '2000-JAN-01' else SESSION_EXPIRY end) as date) AS Alert_mail_Date,um.USER_NAME from BB_SESSIONS BBS left join USER_MSTR UM on UM.LOGIN_NAME=BBS.SESSION_CREATED_BY";

                                aStmts[1] = "*,Select * from BB_SESSIONS_USERS";
                                aStmts[2] = "*,Select BBO.*,DI.INT_REV_NO,DI.VERSION_NO,DI.SRV_ID,DI.Doc_NO,DI.DOC_DESCRIPTION,DI.USER_REV_NO_VALUE from BB_SESSION_OBJECTS BBO inner join DOC_INFO DI on DI.IDOC_ID=BBO.IDOC_ID";

                                aStmts[3] = "*,Select * from BB_CONFIGURATION";
                                // The result tables come back in statement order, and the renaming
                                // below relies on that order. If fewer than four tables come back,
                                // indexing Tables[3] throws, and the outer catch logs it.
                                if (GetData(aStmts, ref oDs, ref sMessage) < 0)
                                {
                                    sLog = sLog + sMessage;
                                    return;
                                }

                                oDs.Tables[0].TableName = "SESSION_MST";
                                oDs.Tables[1].TableName = "SESSION_USERS";
                                oDs.Tables[2].TableName = "SESSION_OBJECTS";
                                oDs.Tables[3].TableName = "SESSION_CONFIGURATION";

                                // With no session rows, the branch ends without sending or
                                // logging.
                                if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
                                {

                                    // This schema of CC, LOGIN_NAME, EXT_USER and EXT_EMAIL_ID is
                                    // the recipient table handed to the gateway. oDsMails owns
                                    // this table, and the invite set gets a copy of its columns.
                                    dt = new DataTable();
                                    dt.Columns.Add("CC", typeof(int));
                                    dt.Columns.Add("LOGIN_NAME", typeof(string));
                                    dt.Columns.Add("EXT_USER", typeof(int));
                                    dt.Columns.Add("EXT_EMAIL_ID", typeof(string));
                                    dt.AcceptChanges();

                                    oDsMails = new DataSet();
                                    oDsInviteMails = new DataSet();
                                    oDsMails.Tables.Add(dt);
                                    oDsMails.AcceptChanges();
                                    // Clone copies only the schema, so oDsInviteMails starts with
                                    // the same four columns and no rows.
                                    oDsInviteMails = oDsMails.Clone();
                                    oDsInviteMails.AcceptChanges();

                                    // If BB_CONFIGURATION has no row, iBBSessionSendInvite stays
                                    // -1, so every user takes the single-list path. A blank value
                                    // makes Convert.ToInt32 throw instead.
                                    if (oDs.Tables[3].Rows.Count > 0)
                                    {
                                        iBBSessionSendInvite = Convert.ToInt32(oDs.Tables[3].Rows[0]["BB_ALLOW_SEND_INVITE"].ToString());
                                    }

                                    // The local server clock decides which sessions are due, so
                                    // the alert day is matched against the server's date, not the
                                    // recipient's.
                                    DateTime serverTime = DateTime.Now;

                                    // Only an exact match on today's alert date is taken. A
                                    // session whose alert day passed while the job was not running
                                    // is never picked up later. MAIL_NOTIFY = 0 limits each
                                    // session to one reminder in total.
                                    foreach (DataRow drSelectedSession in oDs.Tables[0].Select("MAIL_NOTIFY = 0 AND Alert_mail_Date='" + serverTime.ToShortDateString() + "'"))
                                    {
                                        if (oDs.Tables[1].Rows.Count > 0)
                                        {
                                            // The users for the current session are filtered from
                                            // the full user table. Their rows add to the recipient
                                            // lists, which stay filled until the reset at the end
                                            // of this session.
                                            foreach (DataRow drUserDetails in oDs.Tables[1].Select("SESSION_ID ='" + drSelectedSession["SESSION_ID"]?.ToString() + "'"))
                                            {
                                                // When BB_ALLOW_SEND_INVITE is 0, users with
                                                // EXT_USER 0 go to oDsMails and get the body without
                                                // the join link. Everyone else goes to oDsInviteMails
                                                // and gets the body with the link. For any other
                                                // value, every user goes to oDsMails.
                                                if (iBBSessionSendInvite == 0)
                                                {
                                                    if (Convert.ToInt32(drUserDetails["EXT_USER"]) == 0)
                                                    {
                                                        dr = oDsMails.Tables[0].NewRow();
                                                        dr["LOGIN_NAME"] = drUserDetails["USER_NAME"].ToString();
                                                        dr["CC"] = 0;
                                                        dr["EXT_USER"] = Convert.ToInt32(drUserDetails["EXT_USER"]);
                                                        dr["EXT_EMAIL_ID"] = drUserDetails["MAILID"].ToString();
                                                        oDsMails.Tables[0].Rows.Add(dr);

                                                    }
                                                    else
                                                    {
                                                        dr = oDsInviteMails.Tables[0].NewRow();
                                                        dr["LOGIN_NAME"] = drUserDetails["USER_NAME"].ToString();
                                                        dr["CC"] = 0;
                                                        dr["EXT_USER"] = Convert.ToInt32(drUserDetails["EXT_USER"]);
                                                        dr["EXT_EMAIL_ID"] = drUserDetails["MAILID"].ToString();
                                                        oDsInviteMails.Tables[0].Rows.Add(dr);
                                                    }
                                                }
                                                else
                                                {
                                                    dr = oDsMails.Tables[0].NewRow();
                                                    dr["LOGIN_NAME"] = drUserDetails["USER_NAME"].ToString();
                                                    dr["CC"] = 0;
                                                    dr["EXT_USER"] = Convert.ToInt32(drUserDetails["EXT_USER"]);
                                                    dr["EXT_EMAIL_ID"] = drUserDetails["MAILID"].ToString();
                                                    oDsMails.Tables[0].Rows.Add(dr);


                                                }
                                            }
                                        }

                                        if (oDs.Tables[2].Rows.Count > 0)
                                        {
                                            foreach (DataRow drObjects in oDs.Tables[2].Select("SESSION_ID ='" + drSelectedSession["SESSION_ID"]?.ToString() + "'"))
                                            {
                                                sRow = string.Empty;
                                                sWebLink = string.Empty;
                                                // The document reference string is encrypted in
                                                // place into sURL. It is then URL-encoded so it can
                                                // go inside the quoted argument of the
                                                // MAIL_MAPPING_LINKS call.
                                                sURL = "DocumnetID=" + drObjects["IDOC_ID"].ToString() + "_ATOM_RevisionNo=" + drObjects["INT_REV_NO"].ToString() + "_ATOM_GenoKey=-1_ATOM_ViewID=-1_ATOM_VersionNo=" + drObjects["VERSION_NO"].ToString() + "";
                                                Cryptography.Encrypt_String(sURL, ref sURL, ref sMessage);
                                                sLinksUrl = System.Web.HttpUtility.UrlEncode(sURL);

                                                oDsURL = new DataSet();

                                                aStmts[0] = "*,DECLARE @sStr varchar(max)=''; EXEC @sStr=MAIL_MAPPING_LINKS 'EXTERNAL_WEB_LINK',0," + drObjects["SRV_ID"].ToString() + "," + drObjects["IDOC_ID"].ToString() + ",'" + sLinksUrl + "';\n Select @sStr";
                                                // This check uses less than 1, so a 0 result throws
                                                // too. The throw ends the whole run through the
                                                // outer catch. Sessions already marked stay marked,
                                                // and the sessions left in the loop are not
                                                // processed.
                                                if (GetData(aStmts, ref oDsURL, ref sMessage) < 1)
                                                    throw new ApplicationException(sMessage);
                                                if (oDsURL != null && oDsURL.Tables.Count > 0 && oDsURL.Tables[0].Rows.Count > 0)
                                                {
                                                    // An empty result from the procedure leaves this
                                                    // row's link cell empty.
                                                    if (oDsURL.Tables[0].Rows[0][0].ToString() != "''")
                                                    {
                                                        sWebLink = oDsURL.Tables[0].Rows[0][0].ToString();
                                                    }
                                                }

                                                // The document number, description and revision are
                                                // HTML-encoded so their text cannot break the table
                                                // markup. The link cell takes the procedure's result
                                                // as markup.
                                                sRow = "<tr><td style=\"font-family:Tahoma;font-size:10pt\">" + System.Web.HttpUtility.HtmlEncode(drObjects["Doc_No"].ToString()) + "</td>" + "<td style=\"font-family:Tahoma;font-size:10pt\">" + System.Web.HttpUtility.HtmlEncode(drObjects["Doc_Description"].ToString()) + "</td>" + "<td style=\"font-family:Tahoma;font-size:10pt\">" + System.Web.HttpUtility.HtmlEncode(drObjects["USER_REV_NO_VALUE"].ToString()) + "</td>" + "<td style=\"font-family:Tahoma;font-size:10pt\">" + sWebLink + "</td></tr>";
                                                // Rows add up over all documents of this session.
                                                // sRows is cleared after each session so the next
                                                // table does not carry them over.
                                                sRows += sRow;
                                            }

                                            // sTable is only set when SESSION_OBJECTS has rows.
                                            // Otherwise it keeps whatever it held, which is empty
                                            // after the reset at the end of each session.
                                            sTable = sTableTop + sHeaderRow + sRows + sTableBottom;
                                        }

                                        // The session name is put into the subject unencoded,
                                        // since the subject line is not HTML.
                                        Subject = "Bluebeam session '" + drSelectedSession["SESSION_NAME"]?.ToString() + "' is expiring soon";

                                        // The join address is a fixed join page address followed
                                        // by the session ID.
                                        sJoinUrl = "https://studio.bluebeam.com/join.html?ID=" + drSelectedSession["SESSION_ID"]?.ToString();
                                        // When invites are allowed (value 0), two bodies are
                                        // built. sHTML ends with the join link for invite
                                        // recipients, and sMailsHTML ends with the sHeader
                                        // instruction for the others. Both embed the same document
                                        // table.
                                        if (iBBSessionSendInvite == 0)
                                        {
                                            sJoinLink = "Please join the session using the following link : <a href=\"" + sJoinUrl + "\">" + sJoinUrl + "</a>";
                                            sHeader = "Kindly login to Wrench workspace and join the Bluebeam session for starting the review and commenting.";
                                            sHTML = "<br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>Greetings, <br><br> This Bluebeam session is expiring on " + Convert.ToDateTime(drSelectedSession["SESSION_EXPIRY"]).ToShortDateString() + ". Please finish your review before the expiry date, please ignore if you have already completed your review.<br><br> Session Name/ ID:  " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["SESSION_NAME"].ToString()) + " <br><br> Created by : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"].ToString()) + " <br><br> Session remarks : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["SESSION_REMARKS"].ToString()) + "</td><br><br>" + sTable + "<br><br><style=\"font-family:Tahoma;font-size:12pt\"><br>" + sJoinLink + " <br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>With Regards,<br>" + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"]?.ToString()) + "</td>";
                                            sMailsHTML = "<br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>Greetings, <br><br> This Bluebeam session is expiring on " + Convert.ToDateTime(drSelectedSession["SESSION_EXPIRY"]).ToShortDateString() + ". Please finish your review before the expiry date, please ignore if you have already completed your review.<br><br> Session Name/ ID:  " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["SESSION_NAME"].ToString()) + " <br><br> Created by : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"].ToString()) + " <br><br> Session remarks : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["SESSION_REMARKS"].ToString()) + "</td><br><br>" + sTable + "<br><br><style=\"font-family:Tahoma;font-size:12pt\"><br>" + sHeader + " <br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>With Regards,<br>" + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"]?.ToString()) + "</td>";
                                        }
                                        else
                                        {
                                            // In this branch sHTML is only the join-link sentence.
                                            // It is placed inside sMailsHTML, which is then the
                                            // single body sent to every user.
                                            sHTML = "Please join the session using the following link : <a href=\"" + sJoinUrl + "\">" + sJoinUrl + "</a>";
                                            sMailsHTML = "<br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>Greetings, <br><br> This Bluebeam session is expiring on " + Convert.ToDateTime(drSelectedSession["SESSION_EXPIRY"]).ToShortDateString() + ". Please finish your review before the expiry date, please ignore if you have already completed your review.<br><br> Session Name/ ID:  " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["SESSION_NAME"].ToString()) + " <br><br> Created by : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"].ToString()) + " <br><br> Session remarks : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["SESSION_REMARKS"].ToString()) + "</td><br><br>" + sTable + "<br><br><style=\"font-family:Tahoma;font-size:12pt\"><br>" + sHTML + " <br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>With Regards,<br>" + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"]?.ToString()) + "</td>";
                                        }

                                        if (iBBSessionSendInvite == 0)
                                        {
                                            if (oDsMails.Tables[0].Rows.Count > 0)
                                                bSend = oGateWay.SendMail_Nucleus_InternalorExternal(0, Enumerators.Objects.Document, 0, Enumerators.ExternalMailList.Live_Commenting_Expiry_Alert, oDsMails, drSelectedSession["SESSION_CREATED_BY"].ToString(), Subject, sMailsHTML, null, 0, ref slstUserMailBox);


                                            // The invite send counts as success only if it
                                            // succeeds and the first send either succeeded or was
                                            // skipped because that list was empty. For example,
                                            // with two plain and one invite recipient, true then
                                            // true gives true, but false then true gives true &&
                                            // (false || false) = false.
                                            if (oDsInviteMails.Tables[0].Rows.Count > 0)
                                                bSend = oGateWay.SendMail_Nucleus_InternalorExternal(0, Enumerators.Objects.Document, 0, Enumerators.ExternalMailList.Live_Commenting_Expiry_Alert, oDsInviteMails, drSelectedSession["SESSION_CREATED_BY"].ToString(), Subject, sHTML, null, 0, ref slstUserMailBox) && (bSend || oDsMails.Tables[0].Rows.Count == 0);
                                        }
                                        else
                                            bSend = oGateWay.SendMail_Nucleus_InternalorExternal(0, Enumerators.Objects.Document, 0, Enumerators.ExternalMailList.Live_Commenting_Expiry_Alert, oDsMails, drSelectedSession["SESSION_CREATED_BY"].ToString(), Subject, sMailsHTML, null, 0, ref slstUserMailBox);



                                        // A session is marked as notified only when every send call
                                        // made for it returns true.
                                        if (bSend)
                                        {

                                            aStmts = new string[1];
                                            // Doubling single quotes keeps a quote inside the
                                            // session ID from ending the SQL literal. Setting
                                            // MAIL_NOTIFY to 1 takes the session out of the filter
                                            // above for good.
                                            aStmts[0] = "UPDATE BB_SESSIONS SET MAIL_NOTIFY = 1 WHERE SESSION_ID='" + drSelectedSession["SESSION_ID"]?.ToString().Replace("'", "''") + "'";
                                            // If the update fails, the message is only logged and
                                            // the session keeps MAIL_NOTIFY 0. A later run on the
                                            // same alert day would mail it again.
                                            if (ExecuteSQL(aStmts, ref AffectedRows, ref sMessage) < 1)
                                                sLog = sLog + sMessage;
                                        }


                                        // The reset has to happen for every session, sent or not.
                                        // Otherwise the next session's mail would list this
                                        // session's documents and go to this session's users too.
                                        // Clear removes rows but keeps the four-column schema.
                                        sTable = string.Empty;
                                        sRows = string.Empty;
                                        oDsMails.Clear();
                                        oDsInviteMails.Clear();

                                    }
                                }

                            }
                            else if (oDsSessionConfig.Tables[0].Rows[0]["VIEWER_TYPE_ID"].ToString() == ((int)Enumerators.ViewerType.WrenchViewer).ToString())
                            {
                                aStmts = new string[3];
                                // This computes the same alert-day formula as the other branch,
                                // from EXPIRY_DATE and REMINDER_DAYS. The creator is joined by
                                // user ID here, while the other branch joins on login name.
                                aStmts[0] = "*,Select LCS.*, cast(DATEADD(day, -( case when ISNULL(REMINDER_DAYS, 0) > 365 then 365 else ISNULL(REMINDER_DAYS, 0) end ),case when EXPIRY_DATE< '2000-JAN-01' then '2000-JAN-01' else EXPIRY_DATE end)  as date) AS Alert_mail_Date,um.USER_NAME from LIVE_COMMENT_SESSION LCS left join USER_MSTR UM on UM.user_id = LCS.CREATED_BY";


                                // Only enabled users with a non-null external mail address are
                                // read, and each row gets a constant EXT_USER of 1 under the
                                // MAILID alias that the recipient rows read.
                                aStmts[1] = "*,Select SESSION_ID,LCSR.USER_ID,USER_NAME,LOGIN_NAME,EXT_MAIL_ID as MAILID,1 as EXT_USER from LIVE_COMMENT_SESSION_RESOURCES LCSR inner join USER_MSTR UM on UM.user_id=LCSR.USER_ID where um.EXT_MAIL_ID is not null and um.USERDISABLED=0";

                                aStmts[2] = "*,Select LCSF.*,DI.IDOC_ID,DI.INT_REV_NO,DI.VERSION_NO,DI.SRV_ID,DI.Doc_NO,DI.DOC_DESCRIPTION,DI.USER_REV_NO_VALUE from LIVE_COMMENT_SESSION_FILES LCSF inner join DOC_INFO DI on DI.IDOC_ID=LCSF.RELATED_IDOC_ID";

                                if (GetData(aStmts, ref oDs, ref sMessage) < 0)
                                {
                                    sLog = sLog + sMessage;
                                    return;
                                }

                                oDs.Tables[0].TableName = "SESSION_MST";
                                oDs.Tables[1].TableName = "SESSION_USERS";
                                oDs.Tables[2].TableName = "SESSION_OBJECTS";
                                // With no session rows, the branch ends without sending or
                                // logging.
                                if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
                                {

                                    dt = new DataTable();
                                    dt.Columns.Add("CC", typeof(int));
                                    dt.Columns.Add("LOGIN_NAME", typeof(string));
                                    dt.Columns.Add("EXT_USER", typeof(int));
                                    dt.Columns.Add("EXT_EMAIL_ID", typeof(string));
                                    dt.AcceptChanges();

                                    oDsMails = new DataSet();
                                    oDsMails.Tables.Add(dt);
                                    oDsMails.AcceptChanges();

                                    DateTime serverTime = DateTime.Now;

                                    // A session is due when its alert day is today and it has not
                                    // been mailed today. The mark is the send date rather than a
                                    // flag. If a later change to the expiry or reminder days moves
                                    // the alert day to a new date, the session is mailed again.
                                    foreach (DataRow drSelectedSession in oDs.Tables[0].Select("Alert_mail_Date='" + serverTime.ToShortDateString() + "' AND (EXPIRY_MAIL_SEND_DATE IS NULL  OR  ( EXPIRY_MAIL_SEND_DATE  <> '" + serverTime.ToString("yyyy-MM-dd") + "') )"))
                                    {
                                        if (oDs.Tables[1].Rows.Count > 0)
                                        {
                                            foreach (DataRow drUserDetails in oDs.Tables[1].Select("SESSION_ID ='" + drSelectedSession["SESSION_ID"]?.ToString() + "'"))
                                            {
                                                dr = oDsMails.Tables[0].NewRow();
                                                dr["LOGIN_NAME"] = drUserDetails["LOGIN_NAME"].ToString();
                                                dr["CC"] = 0;
                                                // EXT_USER takes the SendInternalMail value here
                                                // instead of the queried EXT_USER of 1.
                                                dr["EXT_USER"] = Enumerators.MailOperationType.SendInternalMail;
                                                dr["EXT_EMAIL_ID"] = drUserDetails["MAILID"].ToString();
                                                oDsMails.Tables[0].Rows.Add(dr);
                                            }
                                        }

                                        if (oDs.Tables[2].Rows.Count > 0)
                                        {
                                            foreach (DataRow drObjects in oDs.Tables[2].Select("SESSION_ID ='" + drSelectedSession["SESSION_ID"]?.ToString() + "'"))
                                            {
                                                sRow = string.Empty;
                                                sWebLink = string.Empty;
                                                sURL = "DocumnetID=" + drObjects["IDOC_ID"].ToString() + "_ATOM_RevisionNo=" + drObjects["INT_REV_NO"].ToString() + "_ATOM_GenoKey=-1_ATOM_ViewID=-1_ATOM_VersionNo=" + drObjects["VERSION_NO"].ToString() + "";
                                                Cryptography.Encrypt_String(sURL, ref sURL, ref sMessage);
                                                sLinksUrl = System.Web.HttpUtility.UrlEncode(sURL);

                                                oDsURL = new DataSet();

                                                aStmts[0] = "*,DECLARE @sStr varchar(max)=''; EXEC @sStr=MAIL_MAPPING_LINKS 'EXTERNAL_WEB_LINK',0," + drObjects["SRV_ID"].ToString() + "," + drObjects["IDOC_ID"].ToString() + ",'" + sLinksUrl + "';\n Select @sStr";
                                                if (GetData(aStmts, ref oDsURL, ref sMessage) < 1)
                                                    throw new ApplicationException(sMessage);
                                                if (oDsURL != null && oDsURL.Tables.Count > 0 && oDsURL.Tables[0].Rows.Count > 0)
                                                {
                                                    if (oDsURL.Tables[0].Rows[0][0].ToString() != "''")
                                                    {
                                                        sWebLink = oDsURL.Tables[0].Rows[0][0].ToString();
                                                    }
                                                }

                                                sRow = "<tr><td style=\"font-family:Tahoma;font-size:10pt\">" + System.Web.HttpUtility.HtmlEncode(drObjects["Doc_No"].ToString()) + "</td>" + "<td style=\"font-family:Tahoma;font-size:10pt\">" + System.Web.HttpUtility.HtmlEncode(drObjects["Doc_Description"].ToString()) + "</td>" + "<td style=\"font-family:Tahoma;font-size:10pt\">" + System.Web.HttpUtility.HtmlEncode(drObjects["USER_REV_NO_VALUE"].ToString()) + "</td>" + "<td style=\"font-family:Tahoma;font-size:10pt\">" + sWebLink + "</td></tr>";
                                                sRows += sRow;
                                            }

                                            // The table is rebuilt from all of this session's
                                            // document rows. It stays empty for a session with no
                                            // files, because of the reset at the end of each pass.
                                            sTable = sTableTop + sHeaderRow + sRows + sTableBottom;
                                        }


                                        // The subject does not name the viewer, unlike the other
                                        // branch.
                                        Subject = "Session '" + drSelectedSession["SESSION_NAME"]?.ToString() + "' is expiring soon";
                                        // sJoinLink is only ever assigned in the viewer-type 1
                                        // branch, so here it holds whatever that branch left,
                                        // which is empty when it did not run.
                                        sHTML = "<br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>Greetings, <br><br> This session is expiring on " + Convert.ToDateTime(drSelectedSession["EXPIRY_DATE"]).ToShortDateString() + ". Please finish your review before the expiry date, please ignore if you have already completed your review.<br><br> Session Name/ ID:  " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["SESSION_NAME"].ToString()) + " <br><br> Created by : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"].ToString()) + " <br><br> Session remarks : " + System.Web.HttpUtility.HtmlEncode(drSelectedSession["REMARKS"].ToString()) + "</td><br><br>" + sTable + "<br><br><style=\"font-family:Tahoma;font-size:12pt\"><br>" + sJoinLink + " <br><td><style=\"font-family:Tahoma;font-size:12pt\"><br>With Regards,<br>" + System.Web.HttpUtility.HtmlEncode(drSelectedSession["USER_NAME"]?.ToString()) + "</td>";
                                        // This is a single send with no invite split. The sender
                                        // argument is the creator's USER_NAME from the join, where
                                        // the other branch passes SESSION_CREATED_BY.
                                        bSend = oGateWay.SendMail_Nucleus_InternalorExternal(0, Enumerators.Objects.Document, 0, Enumerators.ExternalMailList.Live_Commenting_Expiry_Alert, oDsMails, drSelectedSession["USER_NAME"].ToString(), Subject, sHTML, null, 0, ref slstUserMailBox);

                                        if (bSend)
                                        {
                                            aStmts = new string[1];
                                            // Today's date is stored as yyyy-MM-dd text, the same
                                            // form the filter above compares with. A rerun on the
                                            // same day therefore skips this session.
                                            aStmts[0] = "UPDATE LIVE_COMMENT_SESSION SET EXPIRY_MAIL_SEND_DATE='" + serverTime.ToString("yyyy-MM-dd") + "' WHERE SESSION_ID='" + drSelectedSession["SESSION_ID"]?.ToString().Replace("'", "''") + "'";
                                            if (ExecuteSQL(aStmts, ref AffectedRows, ref sMessage) < 1)
                                                sLog = sLog + sMessage;
                                        }
                                        // As in the other branch, clearing the table, rows and
                                        // recipients keeps one session's content out of the next
                                        // session's mail.
                                        sTable = string.Empty; sRows = string.Empty;
                                        oDsMails.Clear();

                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This is reached when the SYS_CONFIG query succeeded but returned no
                        // usable row.
                        sLog = sLog + sMessage;
                    }
                }
                else
                {
                    // This is reached when the SYS_CONFIG query returned anything other than 1.
                    sLog = sLog + sMessage;
                }

            }
            catch (Exception exp)
            {
                // Any exception ends the whole run. Sessions already sent and marked keep their
                // marks, and only the exception message is recorded.
                sLog = sLog + exp.Message;
            }

        }

        /// <summary>
        /// Builds a Tools instance from WrenchConfig.xml in the startup folder. A missing or invalid
        /// configuration is thrown to the caller.
        /// </summary>
        private void OpenConfig(ref Tools roTools)
        {
            int iRetVal = -1;
            string sError = "";
            string sFilePath = "";
            string sServerURLEncrypted = "";
            string sProxyURLEncrypted = "";
            string sProxyUserNameEncrypted = "";
            string sProxyPasswordEncrypted = "";
            string sServerURLDecrypted = "";
            string sProxyURLDecrypted = "";
            string sProxyUserNameDecrypted = "";
            string sProxyPasswordDecrypted = "";
            string srApplDir = "";
            string sTemp = "";
            string sTemp1 = "";

            DataSet oDsMail = new DataSet();
            string[] saStmts = new string[2];

            try
            {
                // The wait cursor is set at the start and is not reset anywhere in this method.
                Cursor.Current = Cursors.WaitCursor;

                // A new Tools object replaces whatever the caller passed in, so the caller's
                // reference points at it even if a later step throws.
                roTools = new Tools();
                // ####################  Assign Application Name to the Tools        ###################	
                roTools.ApplicationName = "WRENCH";
                // ######################    Application Path    #########################
                srApplDir = System.Windows.Forms.Application.StartupPath;

                roTools.LoginName = "ADMIN";
                sTemp1 = srApplDir.Remove(srApplDir.Length - 6, 6);
                roTools.ApplicationPath = srApplDir;
                // ######################    Configurartion File Path    #########################

                sFilePath = roTools.ApplicationPath;

                // A trailing backslash is added only when it is missing, so the file name joins
                // correctly whatever form the startup path has.
                if (!sFilePath[sFilePath.Length - 1].ToString().Equals("\\"))
                    sFilePath += "\\";

                sFilePath += "WrenchConfig.xml";


                // The file check runs before any read, so a missing file gives this plain message
                // rather than a ReadData error.
                if (System.IO.File.Exists(sFilePath) == false)
                    throw (new System.ApplicationException("Configuration file is missing. "));

                // ####################  Call Back from the  TOOLS       ################################
                roTools.CallLights += new Tools.DelegateCallLights(CallLights);


                // ####################  ServerURl, ProxyURL, ProxyUser, ProxyPassword from File and set it into the Tools

                iRetVal = Manager.ReadData("SERVER", "SERVER_URL", ref sServerURLEncrypted, sFilePath, ref sError);

                // Only the SERVER_URL read is tested. The three proxy reads and four decryptions
                // that follow overwrite iRetVal without a test, so their failures do not stop the
                // method.
                if (iRetVal != 1)
                    throw (new System.ApplicationException("Configuration URL is missing"));

                iRetVal = Manager.ReadData("SERVER", "PROXY_URL", ref sProxyURLEncrypted, sFilePath, ref sError);
                iRetVal = Manager.ReadData("SERVER", "PROXY_USER_NAME", ref sProxyUserNameEncrypted, sFilePath, ref sError);
                iRetVal = Manager.ReadData("SERVER", "PROXY_PASSWORD", ref sProxyPasswordEncrypted, sFilePath, ref sError);
                iRetVal = Shared.Cryptography.Decrypt_String(sServerURLEncrypted, ref sServerURLDecrypted, ref sError);
                iRetVal = Shared.Cryptography.Decrypt_String(sProxyURLEncrypted, ref sProxyURLDecrypted, ref sError);
                iRetVal = Shared.Cryptography.Decrypt_String(sProxyUserNameEncrypted, ref sProxyUserNameDecrypted, ref sError);
                iRetVal = Shared.Cryptography.Decrypt_String(sProxyPasswordEncrypted, ref sProxyPasswordDecrypted, ref sError);

                // Null characters are removed from every decrypted value, so the empty-URL check
                // below sees only real characters.
                sServerURLDecrypted = sServerURLDecrypted.Replace("\0", "");
                sProxyURLDecrypted = sProxyURLDecrypted.Replace("\0", "");
                sProxyUserNameDecrypted = sProxyUserNameDecrypted.Replace("\0", "");
                sProxyPasswordDecrypted = sProxyPasswordDecrypted.Replace("\0", "");

                // ServerURL is set before Initilise and set again afterwards. Initilise runs
                // before the empty-URL check, so it also runs for a blank URL.
                roTools.ServerURL = sServerURLDecrypted;
                //#######################  Initialise the Tools ######################
                roTools.Initilise();
                if (sServerURLDecrypted.Trim().Equals(""))
                    throw (new System.ApplicationException("Invalid target server specified in configuration file.  Please contact your administor"));

                roTools.ServerURL = sServerURLDecrypted;
                roTools.ProxyURL = sProxyURLDecrypted;
                roTools.ProxyUserName = sProxyUserNameDecrypted;
                roTools.ProxyPassword = sProxyPasswordDecrypted;
                // ####################		retrieve Native Server id

                roTools.ServerID = GetNativeServerID();
                // LOCAL_SERVER is optional. A missing entry gives -1, and a non-numeric value
                // throws inside this inner try. The throw skips the assignment, so LocalServerID
                // keeps the value Tools already had, and no error reaches the caller.
                try
                {
                    int iLocalServerID = -1;
                    string sLocalServerID = "-1";
                    if (Manager.ReadData("OPTIONS", "LOCAL_SERVER", ref sLocalServerID, sFilePath, ref sError) == 1)
                        iLocalServerID = Convert.ToInt32(sLocalServerID);
                    roTools.LocalServerID = iLocalServerID;
                }
                catch (Exception errLocalServerID)
                {
                    // ignore the error . Should be ignored for previous verions of the app.
                }
            }
            catch (Exception err)
            {
                // The bare throw passes the original exception and stack trace to the caller,
                // which must handle a missing or invalid configuration.
                throw;
            }
        }


        /// <summary>
        /// The handler does nothing. It exists so the Tools callback event has a target.
        /// </summary>
        private void CallLights(object Sender, Tools.ToolsArgs e)
        {
        }

        /// <summary>
        /// Adds one INPUT_MAIN row for the order, and an ATTACH_CORRESPONDENCE row when the schema
        /// has that table, then submits them as process 1. It returns -1 on a failed call or an
        /// exception, with the message in rsErr.
        /// </summary>
        private int LinkCorrespondenceToProject(int iOrderID, int iCorrespondenceId , string sGroupCaption, ref string rsErr)
        {
            Nucleus_GateWay oGateWay = new Nucleus_GateWay();
            DataSet oDsUpdateSchema = new DataSet();
            int[] axOutputIds;
            DataRow dr;
            int iRetVal = -1;
            try
            {
                // The Correspondence property selects the project-update schema that is requested.
                // The schema is expected to contain an INPUT_MAIN table.
                axOutputIds = new int[] { (int)Enumerators.NucleusEnumerators.Project.ProjectProperties.Correspondence };
                // The gateway fills oDsUpdateSchema with the empty tables for the Correspondence
                // update. Any result other than 1 returns -1 with rsErr as the gateway left it.
                iRetVal = oGateWay.GetSchemaUpdateProject(ref oDsUpdateSchema, axOutputIds, ref rsErr);
                if (iRetVal != 1)
                    return -1;
                if (oDsUpdateSchema == null ||
                   oDsUpdateSchema.Tables.Count == 0)
                {
                    rsErr = "Failed to get schema for linking correspondence";
                    return -1;
                }
                // If the schema has no INPUT_MAIN table, the indexer returns null and NewRow
                // throws. The catch below turns that into -1 with the exception message.
                dr = oDsUpdateSchema.Tables["INPUT_MAIN"].NewRow();
                // Both rows use PROCESS_ID 1, which ties the attachment row to this order row in
                // the same update.
                dr["PROCESS_ID"] = 1;
                dr["ORDER_ID"] = iOrderID;
                oDsUpdateSchema.Tables["INPUT_MAIN"].Rows.Add(dr);
                oDsUpdateSchema.AcceptChanges();
                // The attachment row is added only when the schema has that table. Otherwise the
                // update carries just the order row.
                if (oDsUpdateSchema.Tables.Contains("ATTACH_CORRESPONDENCE"))
                {
                    dr = null;
                    dr = oDsUpdateSchema.Tables["ATTACH_CORRESPONDENCE"].NewRow();
                    dr["PROCESS_ID"] = 1;
                    dr["CORR_ID"] = iCorrespondenceId;
                    dr["GROUP_CAPTION"] = sGroupCaption;
                    oDsUpdateSchema.Tables["ATTACH_CORRESPONDENCE"].Rows.Add(dr);
                    oDsUpdateSchema.AcceptChanges();
                }
                // Any result other than 1 from UpdateProject gives -1, keeping the gateway's
                // message in rsErr.
                iRetVal = oGateWay.UpdateProject(ref oDsUpdateSchema, ref rsErr);
                if (iRetVal != 1)
                    return -1;
            }
            catch(Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
            finally
            {
                // The finally block clears the references on every path, including the early
                // returns.
                oGateWay = null ;
                oDsUpdateSchema = null ;
                axOutputIds = null ;
                dr = null ;
            }

            return 1;
        }

        /// <summary>
        /// Returns 1 after fetching from each mail folder mapped to the object, or from Inbox when
        /// none is mapped. Returns -1 with a fixed message and the exception text in rsErr when
        /// anything throws. All fetched mail goes into oDsPop3Mails, which CreateMailDataSet
        /// prepares first.
        /// </summary>
        public int FetchPop3Mails(ref DataSet oDsPop3Mails, string sIncoming, string sMailPassword,
                    string sPOP3Server, int iPOP3Port ,  int iGenokey,int iObjectType,int iProjectID,int iDeleteMails, ref string sLog, ref string rsErr)
        {
           
            String sSMTPServerName = string.Empty;
            string sEmailID = sIncoming;
            string sEMailPassword = sMailPassword;
            string[] aStmts = new string[1];
            // A separate SchedulerTools is created for FetchMail. It receives this instance's web
            // API URL and Tools before use, so its GetData and FetchMail's calls run against the
            // same server.
            SchedulerTools oSchTools = new SchedulerTools();
            DataSet oDsMailFolder = new DataSet();
            String[] aFetchStmts = new String[6];
            string sSql = String.Empty;
            
            try
            {   oSchTools.sWebAPIURL = sWebAPIURL;
                oSchTools.oTools = oTools;
                // CreateMailDataSet gives oDsPop3Mails its layout before any folder is fetched
                // into it.
                CreateMailDataSet(ref oDsPop3Mails, ref rsErr);
                FetchMail foFetchMail = new FetchMail(ref oSchTools);
                foFetchMail.SUserName = sEmailID;
                foFetchMail.SPassword = sEMailPassword;
                foFetchMail.SServerName = sPOP3Server;
                foFetchMail.IPortNo = iPOP3Port;
                // Downloaded attachments go to a temporary folder under the startup path.
                foFetchMail.SDownloadPath = Application.StartupPath + "\\WRENCH TEMP\\";

                // Connect to the Database and fetch the latest details
             
                if (iObjectType == (int)Enumerators.Objects.Genealogy)
                    aStmts[0] = "*,SELECT FOLDER_NAME FROM OBJECT_MAIL_FOLDER WHERE OBJECT_TYPE = " + iObjectType.ToString() + "AND OBJECT_ID = " + iGenokey.ToString();
                else
                    aStmts[0] = "*,SELECT FOLDER_NAME FROM OBJECT_MAIL_FOLDER WHERE OBJECT_TYPE = " + iObjectType.ToString() + "AND OBJECT_ID = " + iProjectID.ToString();
                String sMessage = String.Empty;

                // The folder query uses the genealogy key as OBJECT_ID for genealogy objects and
                // the project ID otherwise. Any result other than 1 throws, and the catch below
                // turns that into -1.
                if (oSchTools.GetData(aStmts, ref oDsMailFolder, ref sMessage) != 1)
                {
                    throw new System.ApplicationException("Failed to get previous mail details." + sMessage);
                }
               
                if (oDsMailFolder != null && oDsMailFolder.Tables.Count > 0 && oDsMailFolder.Tables[0].Rows.Count > 0)
                {
                    // Each mapped folder is fetched in turn into the same dataset, so mail from
                    // all folders ends up together.
                    for (int i = 0; i < oDsMailFolder.Tables[0].Rows.Count; i++)
                    {
                        foFetchMail.FetchPop3MailNucleus(ref oDsPop3Mails,iGenokey,iLinkReply,iObjectType,iProjectID,  iDeleteMails, 
                                                        oDsMailFolder.Tables[0].Rows[i]["FOLDER_NAME"].ToString(), ref sLog, ref  rsErr);
                    }
                }
                else
                    foFetchMail.FetchPop3MailNucleus(ref oDsPop3Mails, iGenokey,iLinkReply, iObjectType, iProjectID, iDeleteMails, 
                                                        "Inbox",ref sLog, ref  rsErr);
               
                // The method returns 1 whenever no exception is thrown. Failures that the fetch
                // calls report only through sLog or rsErr still give 1.
                return 1;

            }
            catch (Exception foEx)
            {
                // The fixed advice text comes before the exception message, so callers see both in
                // one string.
                rsErr = "Fetch Mail operation failed. Kindly check your Incoming Mail Server settings and E-mail Account settings." + foEx.Message;
                return -1;
            }
            finally
            {

            }
            
        }
    }
}
