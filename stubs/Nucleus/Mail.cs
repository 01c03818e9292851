// Stand-in for the application server's Nucleus mail web service, called in process. Internal
// mail (operation 0) is stored as MAIL_BOX and MAIL_RECIPIENTS rows as the server does; mails are
// deleted from a project's or genealogy's POP3 mailbox; every other call is recorded in the
// journal.
using System;
using System.Collections.Generic;
using System.Data;
using MailKit.Net.Pop3;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_Mail
{
    [WebServiceBinding(Name = "MailSoap", Namespace = "http://tempuri.org/")]
    public class Mail : NucleusService
    {
        private const int SendInternalMail = 0;

        public int GetSchema(ref string sToken, ref int iOperation, ref DataSet oDsSchema, ref string[] sMsg)
        {
            oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,MAIL_ID,SUBJECT,MESSAGE,OBJECT_ID,OBJECT_TYPE,PRIORITY,OPERATION_ID,EXT_MAIL_TYPE,SEND_RECEIVE",
                "INPUT_MAIL_RECIPIENTS_INTERNAL:PROCESS_ID,LOGIN_NAME,MAIL_MODE,SL_NO",
                "INPUT_MAIL_RECIPIENTS_EXTERNAL:PROCESS_ID,EXTERNAL_MAIL_ID,MAIL_MODE,SL_NO",
                "INPUT_MAIL_ATTACHMENT:PROCESS_ID,IDOC_ID,REV_NO,DOC_ASSODOC");
            return 1;
        }

        /// <summary>
        /// Sends internal mail: one MAIL_BOX row for each INPUT_MAIN process, from the token's
        /// login, and one MAIL_RECIPIENTS row for each of its recipients (external ones left
        /// pending for the external mailer).
        /// </summary>
        public int MailOperations(ref string sToken, ref int iOperation, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (oDsInput == null || !oDsInput.Tables.Contains("INPUT_MAIN"))
                return Fail(ref sMsg, "The mail input has no INPUT_MAIN table.");
            if (iOperation != SendInternalMail)
                return Journal("MailOperations", iOperation, oDsInput);
            foreach (DataRow oMain in oDsInput.Tables["INPUT_MAIN"].Rows)
            {
                int iMailId = Convert.ToInt32(Database.Query("UPDATE SYS_COUNTERS SET NEXT_MAIL_ID = NEXT_MAIL_ID + 1 RETURNING NEXT_MAIL_ID - 1").Rows[0][0]);
                Database.Execute("INSERT INTO MAIL_BOX (MAIL_ID, MAIL_FROM, SUBJECT, MESSAGE, DATE_SENT, OBJECT_TYPE, OBJECT_ID, PRIORITY, OPERATION_ID)"
                    + " VALUES (@p0, @p1, @p2, @p3, localtimestamp, @p4, @p5, @p6, @p7)", iMailId, Login(sToken), oMain["SUBJECT"].ToString(),
                    oMain["MESSAGE"].ToString(), Number(oMain["OBJECT_TYPE"]), Number(oMain["OBJECT_ID"]), Number(oMain["PRIORITY"]), Number(oMain["OPERATION_ID"]));
                string sProcess = "PROCESS_ID = '" + oMain["PROCESS_ID"] + "'";
                foreach (DataRow oTo in Select(oDsInput, "INPUT_MAIL_RECIPIENTS_INTERNAL", sProcess))
                    AddRecipient(iMailId, oTo["LOGIN_NAME"].ToString(), oTo["MAIL_MODE"], 0);
                foreach (DataRow oTo in Select(oDsInput, "INPUT_MAIL_RECIPIENTS_EXTERNAL", sProcess))
                    AddRecipient(iMailId, oTo["EXTERNAL_MAIL_ID"].ToString(), oTo["MAIL_MODE"], 1);
            }
            return 1;
        }

        public int GetSchemaDeleteMailFromMailServer(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            oDsInput = Schema("INPUT_MAIN:PROCESS_ID,OBJECT_TYPE,OBJECT_ID", "INPUT_MAIL_DETAILS:PROCESS_ID,MAIL_SERVER_UID");
            return 1;
        }

        /// <summary>
        /// Deletes the INPUT_MAIL_DETAILS mails (by their POP3 unique id) from the mailbox of the
        /// INPUT_MAIN project (object type 5) or genealogy (10), on the server of SYS_CONFIG.
        /// </summary>
        public int DeleteMailFromMailServer(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN") || !HasRows(oDsInput, "INPUT_MAIL_DETAILS"))
                return Fail(ref sMsg, "No mailbox or mail is given.");
            DataRow oMain = oDsInput.Tables["INPUT_MAIN"].Rows[0];
            DataTable oBox = Database.Query(oMain["OBJECT_TYPE"].ToString() == "5"
                ? "SELECT MAIL_ID, MAIL_PASSWORD FROM ORDER_MASTER WHERE ORDER_ID = CAST(@p0 AS int)"
                : "SELECT IN_MAIL_ID, PASSWORD FROM DP_LEVEL_DOC WHERE GENO_KEY = CAST(@p0 AS int)", oMain["OBJECT_ID"].ToString());
            DataTable oServer = Database.Query("SELECT MAIL_FETCH_SERVER_NAME, MAIL_FETCH_PORT FROM SYS_CONFIG");
            if (oBox.Rows.Count == 0 || oServer.Rows.Count == 0)
                return Fail(ref sMsg, "The mailbox of object " + oMain["OBJECT_ID"] + " is not configured.");
            try
            {
                using (Pop3Client oPop3 = new Pop3Client())
                {
                    oPop3.Connect(oServer.Rows[0][0].ToString(), Convert.ToInt32(oServer.Rows[0][1]), MailKit.Security.SecureSocketOptions.None);
                    oPop3.Authenticate(oBox.Rows[0][0].ToString(), oBox.Rows[0][1].ToString());
                    IList<string> asUids = oPop3.GetMessageUids();
                    int iDeleted = 0;
                    foreach (DataRow oMail in oDsInput.Tables["INPUT_MAIL_DETAILS"].Rows)
                        if (asUids.Contains(oMail["MAIL_SERVER_UID"].ToString()))
                        {
                            oPop3.DeleteMessage(asUids.IndexOf(oMail["MAIL_SERVER_UID"].ToString()));
                            iDeleted++;
                        }
                    oPop3.Disconnect(true);
                    return iDeleted > 0 ? 1 : Fail(ref sMsg, "The mail is no longer on the server.");
                }
            }
            catch (Exception ex)
            {
                return Fail(ref sMsg, ex.Message);
            }
        }

        public int FetchMail(ref string sToken, ref DataSet oDsInput, ref DataSet oDsMailDetails, ref string[] sMsg)
        {
            return Journal("FetchMail", oDsInput);
        }

        public int GetMailDetails(ref string sToken, int[] iMailIds, ref DataSet oDsMailDetails, ref string[] sMsg)
        {
            return Journal("GetMailDetails", string.Join(",", iMailIds ?? new int[0]));
        }

        private void AddRecipient(int iMailId, string sTo, object oMode, int iExternal)
        {
            Database.Execute("INSERT INTO MAIL_RECIPIENTS (MAIL_ID, MAIL_TO, FOLDER_ID, MAIL_MODE, MAIL_STATUS, EXT_MAIL_PENDING) VALUES (@p0, @p1, 1, @p2, 0, @p3)",
                iMailId, sTo, Number(oMode) ?? 0, iExternal);
        }

        private static DataRow[] Select(DataSet oDs, string sTable, string sFilter)
        {
            return oDs.Tables.Contains(sTable) ? oDs.Tables[sTable].Select(sFilter) : new DataRow[0];
        }

        private static object Number(object oValue)
        {
            int iValue;
            return int.TryParse(oValue.ToString(), out iValue) ? (object)iValue : null;
        }
    }
}
