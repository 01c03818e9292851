/*
 * Reads a value from an XML configuration file, builds the text of escalation mails, writes daily
 * error logs, aligns "label : value" text, and uploads files; most other methods are thin wrappers
 * over service objects. Most wrappers share the same shape: they pass the shared sToken field by
 * reference together with a string array that the service fills with messages, return the
 * service's integer result (1 means success), and turn the messages into one error string. The
 * schema methods give callers a DataSet shaped for an operation, and the caller fills it before
 * making the matching call, as SendExternalMails_Nucleus does in one method. Both UploadFile
 * overloads stage a uniquely named copy of the source in the TEMP folder, encrypt it when the
 * settings require, hand it to the file manager, and delete the copy in finally. The second
 * overload also sets the shared oTools field, points oNucleusFileManager at the server's URL, and
 * may create sToken.
 */
using System;
using System.IO;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Windows.Forms;

using Shared;
using WMsg;

namespace ZenteVik
{
    public partial class Nucleus_GateWay
    {
        /// <summary>
        /// Looks up one value by the (application, key) pair through the table's primary key.
        /// Rows.Find with a two-element array only works if the file's schema makes CONFIG_DATA's
        /// primary key two columns, which is why the file is read with XmlReadMode.ReadSchema. It
        /// returns 1 and sets rsValue when the row is found, and -1 when the key is missing. It
        /// returns 0, with rsErr set, for a blank name, a missing file, a wrong format, an empty
        /// table or any exception. rsValue is changed only on success.
        /// </summary>
        internal static int ReadData(string vsApp,
                                 string vsKey,
                                  ref string rsValue,
                                  string vsFile,
                                   ref string rsErr)
        {

            int iRetVal = 0;
            // The element order must match the order of the primary key columns: application
            // first, then key.
            string[] sKey = new string[2];
            string[] sCompKeys = new string[3];
            string sValue;
            DataRow drFound;
            DataSet dsConfig = new DataSet();

            sKey[0] = vsApp; sKey[1] = vsKey;

            // Trim makes names that are only whitespace count as blank.
            if (vsApp.Trim() == "" || vsKey.Trim() == "")
            {
                rsErr = "Invalid Application name or key name.";
            }
            else if (!System.IO.File.Exists(vsFile))
            {
                rsErr = "Configuration file " + vsFile + " Does not exist";
            }
            else
            {
                try
                {
                    dsConfig.ReadXml(vsFile, XmlReadMode.ReadSchema);
                    // Only the first table's name is checked, and this check is what makes the
                    // Tables["CONFIG_DATA"] lookups below succeed.
                    if (dsConfig.Tables[0].TableName != "CONFIG_DATA")
                    { rsErr = "Invalid configuration file format."; }
                    else if (dsConfig.Tables["CONFIG_DATA"].Rows.Count == 0)
                    { rsErr = "Configuration file is empty"; }
                    else
                    {
                        // Find Row with the two key values.
                        drFound = dsConfig.Tables["CONFIG_DATA"].Rows.Find(sKey);
                        // A null result from Find is the only path that returns -1, so callers can
                        // tell "key absent" apart from the 0 that means the file itself could not
                        // be used.
                        if (drFound == null)
                        { rsErr = @"The Key " + vsKey + " Does not exist"; iRetVal = -1; }
                        else
                        {
                            // ToString turns a DBNull KEY_VALUE into an empty string, so a null
                            // value still returns 1 with rsValue set to "".
                            sValue = drFound["KEY_VALUE"].ToString();
                            rsValue = sValue;
                            iRetVal = 1;
                        }
                    }
                }
                catch (Exception e1) { rsErr = e1.Message; }
            }

            return (iRetVal);

        }

        /// <summary>
        /// This methos is use to send the mail message
        /// </summary>
        /// <param name="sSendError">Output param contain the error message.</param>
        /// <returns>Queue id of the mail message</returns>
        public int SendExternalMails_Nucleus(ref string[] sSendError)
        {
            // The result starts at -1, so when the service returns no schema the method reports
            // failure and copies sValues into sSendError.
            int iRetVal = -1;
            string[] sValues = new string[1];
            // The same operation code is passed to GetSchema and to MailOperations, so the DataSet
            // filled by the first call has the table layout the second call expects.
            int iOperationTypeCode = (int)Enumerators.MailOperationType.SendExternalMail;
            DataSet oDs = new DataSet();
            oNucleusMail.GetSchema(ref sToken, ref iOperationTypeCode, ref oDs, ref sValues);

            if (oDs != null && oDs.Tables.Count > 0)
            {
                // The schema must contain an INPUT_MAIN table; otherwise the indexer returns null
                // and NewRow throws out of this method, because it has no catch. A single input
                // row asks for sending across every external mail type, taken from the enum
                // values.
                DataRow oDrInput = oDs.Tables["INPUT_MAIN"].NewRow();
                oDrInput["PROCESS_ID"] = 1;
                oDrInput["MAIL_ID"] = -1;
                oDrInput["EXT_MAIL_TYPE"] = (int)Enumerators.ExternalMailType.AllExternalMails;
                oDrInput["SEND_RECEIVE"] = (int)Enumerators.MailSend_Receive.Send;
                oDs.Tables["INPUT_MAIN"].Rows.Add(oDrInput);

                iRetVal = oNucleusMail.MailOperations(ref sToken, ref iOperationTypeCode, ref oDs, ref sValues);
            }
            // sSendError is replaced with the service's message array only on failure, so on
            // success the caller's array stays as it was.
            if (iRetVal != 1) sSendError = sValues;


            return iRetVal;
        }

        /// <summary>
        /// This method is used to prepare the content that is sent in the mail after escalation
        /// </summary>
        /// <param name="sCurrStageName">Represents the current stage name after escalation</param>
        /// <param name="eObjectType">Represents type of object</param>
        /// <param name="iObjectId">Represents the id of the object</param>
        /// <param name="rsSubject">Output param contain the subject of the mail</param>
        /// <param name="rsMailContent">Output param contain the content of the mail</param>
        private void GetEscalationMailMessage(string sCurrStageName, Enumerators.Objects eObjectType, int iObjectId, ref string rsSubject, ref string rsMailContent)
        {
            // Works in two phases. A workflow query first looks for a mail template and the stage
            // timing for the object's pending routing. If the template gives no message body, a
            // default body is built from a second, object-specific query. The subject comes from
            // the template when it has one; otherwise it is built from the object number found by
            // the second query; otherwise it is empty. Any failure is rethrown as a plain
            // Exception that carries only the message.
            SchedulerTools oSchedulerTools = new SchedulerTools();
            DataSet oDsTemplate = new DataSet();
            DataSet oDs = new DataSet();
            List<string> sQry = new List<string>();
            List<string> sTempKeys;
            string sObjectType = string.Empty;
            string sObjectNo = string.Empty;
            string sObjectDesc = string.Empty;
            string sProjNo = string.Empty;
            string sProjDesc = string.Empty;
            string sMsg = string.Empty;
            string sSub = string.Empty;
            string sLastExecutedStageName = string.Empty;
            string sDocumentNo = string.Empty;
            string sClientDocNo = string.Empty;
            string sSystemDesc = string.Empty;
            string sSubSystemDesc = string.Empty;
            string sSentDate = string.Empty;
            string sTimeAllot = string.Empty;
            int iTemplatenewMSG = 0;
            string sErrorMsg = string.Empty;
            int iRetVal = -1;

            try
            {
                #region Get stage details
                // Selects routing rows with STATUS=0 and GUIDED_UNGUIDED=1 for this object, joined
                // to the mail configuration of the destination stage. The CASE maps the run's
                // object code to the configuration's number ('DOC' to 0, 'TSK' to 1, 'DCR' to 3);
                // any other code gives NULL and matches no configuration row. The LEFT JOIN leaves
                // MESSAGE and SUBJECT null when no template is linked.
                sQry = new List<string>(); sQry.Add("*, SELECT DISTINCT WRRH.SENT_TO,WTSD.STAGE_NAME,WRRH.SENT_DATE,TH.MESSAGE,TH.SUBJECT, WRRH.ROUTING_ID, WRRH.ROUTING_SUB_ID,  WTSD.TIME_ALLOT " +
                    "FROM WF_RUN WR INNER JOIN WF_RUN_ROUTING_HISTORY WRRH ON WR.RUN_ID=WRRH.RUN_ID " +
                    "AND WRRH.STATUS=0 AND WRRH.GUIDED_UNGUIDED=1 " +
                    "INNER JOIN WF_TEAM_STAGE_DET WTSD ON WR.WF_TEAM_ID = WTSD.WF_TEAM_ID AND WTSD.STAGE_ID=WRRH.SENT_TO_STAGE_ID " +
                    "INNER JOIN WF_MAIL_CONFIG WMC ON WMC.WF_TEAM_ID=WR.WF_TEAM_ID AND WMC.DESTINATION_STAGE_ID=WRRH.SENT_TO_STAGE_ID AND " +
                    "WMC.MAIL_OPERATION_ID=23 AND WMC.OBJECT_TYPE=CASE WHEN WR.OBJECT_TYPE='DOC' THEN 0 WHEN  WR.OBJECT_TYPE='TSK' THEN 1 WHEN WR.OBJECT_TYPE='DCR' THEN 3 END " +
                    "LEFT JOIN TEMPLATE_HEADER TH ON TH.TEMPLATE_ID = WMC.MAIL_TEMPLATE_ID " +
                    "WHERE WR.OBJECT_ID=" + iObjectId.ToString() + " AND WR.OBJECT_TYPE='" + Enumerators.GetObjectTypeCode(eObjectType, Enumerators.Nucleus_Modules.Workflow) + "'");
                // The return code is not used here; whether oDs holds a row is what decides if
                // template and timing values exist.
                iRetVal = oSchedulerTools.GetData(sQry.ToArray(), ref oDs, ref sErrorMsg); sQry = null;

                // Only the first row is read, even if DISTINCT returns several pending routings.
                if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
                {
                    #region time allotted
                    // When no routing row is found, sSentDate and sTimeAllot stay empty, and the
                    // default body then ends with two empty lines.
                    sSentDate = "RECEIVED ON           : " + oDs.Tables[0].Rows[0]["SENT_DATE"].ToString();
                    sTimeAllot = "BUDGETED TIME FOR THIS STAGE IN HOURS: " + oDs.Tables[0].Rows[0]["TIME_ALLOT"].ToString();
                    #endregion
                    // A null MESSAGE or SUBJECT becomes "" through ToString, and an empty MESSAGE
                    // sends the method into the default-body branch below.
                    sMsg = oDs.Tables[0].Rows[0]["MESSAGE"].ToString();
                    sSub = oDs.Tables[0].Rows[0]["SUBJECT"].ToString();
                }

                // A non-empty template message is used exactly as stored; the escalation header,
                // sent date and budget lines are added only to the default body.
                if ((sMsg == null) || (sMsg.Length == 0))
                {
                    sTempKeys = new List<string>(); sTempKeys.Add(iObjectId.ToString());
                    sQry = new List<string>();

                    // Each case sets the label text and one query. The queries alias their columns
                    // to OBJECT_NUMBER, OBJECT_DESC, ORDERNUMBER and ORDERNAME, so the code below
                    // reads the same names for every type. Any other object type leaves
                    // iTemplatenewMSG at 0, and the body is then only the header with the date and
                    // budget lines.
                    switch (eObjectType)
                    {
                        case Enumerators.Objects.Document:
                            sObjectType = "TYPE                  : DOCUMENT ";
                            sObjectNo = "DOCUMENT NUMBER       : ";
                            sObjectDesc = "DOCUMENT DESCRIPTION  : ";
                            sProjNo = "PROJECT ID            : ";
                            sProjDesc = "PROJECT DESCRIPTION   : ";
                            sLastExecutedStageName = "COMPLETED STAGE       : ";

                            sQry.Add("*, SELECT DI.DOC_NO AS OBJECT_NUMBER, DI.DOC_DESCRIPTION AS OBJECT_DESC, OM.ORDER_NO AS ORDERNUMBER, OM.ORDER_DESCRIPTION AS ORDERNAME " +
                                " FROM DOC_INFO DI LEFT JOIN ORDER_MASTER OM ON DI.ORDER_ID = OM.ORDER_ID " +
                                " WHERE DI.IDOC_ID = " + iObjectId.ToString());
                            iTemplatenewMSG = 1;
                            break;
                        case Enumerators.Objects.ChangeNote:
                            sObjectType = "TYPE                  : CHANGE NOTE ";
                            sObjectNo = "DCN NUMBER            : ";
                            sObjectDesc = "DCN DESCRIPTION       : ";
                            sProjNo = "PROJECT ID            : ";
                            sProjDesc = "PROJECT DESCRIPTION   : ";
                            sLastExecutedStageName = "COMPLETED STAGE       : ";
                            // The description and project columns are empty literals, so in the
                            // body those lines show only their labels.
                            sQry.Add("*, SELECT DISTINCT DM.DCN_REF_NO AS OBJECT_NUMBER, '' AS OBJECT_DESC,'' AS ORDERNUMBER, '' AS ORDERNAME " +
                                " FROM DCN_MST DM " +
                                " WHERE DCN_ID = " + iObjectId.ToString());
                            iTemplatenewMSG = 1;
                            break;
                        case Enumerators.Objects.ChangeRequest:
                            sObjectType = "TYPE                  : CHANGE PROPOSAL ";
                            sObjectNo = "REFERENCE NUMBER            : ";
                            sObjectDesc = "CATEGORY       : ";
                            sProjNo = "PROJECT ID            : ";
                            sProjDesc = "PROJECT DESCRIPTION   : ";
                            sLastExecutedStageName = "COMPLETED STAGE       : ";
                            // For this type the description line holds the category description,
                            // in keeping with the "CATEGORY" label.
                            sQry.Add("*, SELECT DISTINCT DM.CR_REF_NO AS OBJECT_NUMBER,CM.CATEGORY_DESCR AS OBJECT_DESC,om.order_no AS ORDERNUMBER, om.order_description AS ORDERNAME" +
                                " FROM CR_MST DM left join CR_CATEGORY_MSTR CM ON DM.CR_CATEGORY=CM.CATEGORY_ID left join order_master om on dm.order_id=om.order_id" +
                                " WHERE CR_ID = " + iObjectId.ToString());
                            iTemplatenewMSG = 1;
                            break;
                        case Enumerators.Objects.Task:
                            sObjectType = "TYPE                  : TASK ";
                            sObjectDesc = "TASK GENEALOGY        : ";
                            sObjectNo = "TASK NAME             : ";
                            sProjNo = "PROJECT ID            : ";
                            sProjDesc = "PROJECT DESCRIPTION   : ";
                            sLastExecutedStageName = "COMPLETED STAGE       : ";
                            sSystemDesc = "SYSTEM DESCRIPTION    : ";
                            sSubSystemDesc = "AREA DESCRIPTION      : ";
                            sDocumentNo = "DOCUMENT NUMBER       : ";
                            sClientDocNo = "CLIENT DOCUMENT NUMBER: ";
                            // Also selects DOC_NO, CLIENT_DOC_NO, GROUP_DESC and AREA_DESCRIPTION,
                            // which only the Task branch below reads. The inner joins mean a task
                            // that lacks a WBS header, an order or a genealogy row returns no row.
                            sQry.Add("*, SELECT OM.ORDER_NO AS ORDERNUMBER, OM.ORDER_DESCRIPTION  AS ORDERNAME, WD.TASK_NAME AS OBJECT_NUMBER, GENEALOGY_STRING AS OBJECT_DESC " +
                                ",  WD.DOC_NO,WD.CLIENT_DOC_NO, PGM.GROUP_DESC, OA.AREA_DESCRIPTION " +
                                " FROM WBS_DETAILS WD " +
                                " INNER JOIN  WBS_HEADER WH ON WD.WBS_ID = WH.WBS_ID " +
                                " INNER JOIN ORDER_MASTER OM ON WH.ORDER_ID = OM.ORDER_ID " +
                                " INNER JOIN GENEALOGY GN ON WD.GENO_KEY = GN.GENO_KEY " +
                                " LEFT JOIN ORDER_SYSTEM OS ON OS.ORD_SYS_ID = WD.SYSTEM_ID" +
                                " LEFT JOIN PART_GROUP_MSTR PGM ON PGM.GROUP_CODE = OS.SYSTEM_CODE" +
                                " LEFT JOIN ORDER_AREA OA ON OA.ORD_AREA_ID = WD.AREACODE_ID" +
                                " WHERE WD.TASK_ID =" + iObjectId.ToString());
                            iTemplatenewMSG = 1;
                            break;
                        case Enumerators.Objects.ProductStructure:
                            sObjectType = "TYPE                  : BOM ";
                            sObjectNo = "PART NUMBER        : ";
                            sObjectDesc = "PART DESCRIPTION      : ";
                            sLastExecutedStageName = "COMPLETED STAGE       : ";
                            // The project columns are NULL and sProjNo and sProjDesc stay empty,
                            // so for BOM and Part those two entries become blank lines in the
                            // body.
                            sQry.Add("*, SELECT NULL AS ORDERNUMBER,NULL AS ORDERNAME, PM.PART_NO AS OBJECT_NUMBER,PM.PART_DESC AS OBJECT_DESC" +
                                " FROM BOM_HDR BH INNER JOIN PART_MASTER PM ON BH.PARENT_PART_ID = PM.PART_ID" +
                                " WHERE BOM_ID= " + iObjectId.ToString());
                            iTemplatenewMSG = 1;
                            break;
                        case Enumerators.Objects.Part:
                            sObjectType = "TYPE                  : PART ";
                            sObjectNo = "PART NUMBER           : ";
                            sObjectDesc = "PART DESCRIPTION      : ";
                            sLastExecutedStageName = "COMPLETED STAGE       : ";
                            sQry.Add("*, SELECT NULL AS ORDERNUMBER,NULL AS ORDERNAME, PART_NO AS OBJECT_NUMBER,PART_DESC AS OBJECT_DESC " +
                                " FROM PART_MASTER WHERE PART_ID= " + iObjectId.ToString());
                            iTemplatenewMSG = 1;
                            break;
                    }
                    if (iTemplatenewMSG == 1)
                    {
                        // Runs the single object query and keeps the result in oDsTemplate, which
                        // the subject logic below reads as well.
                        iRetVal = oSchedulerTools.GetData(sQry.ToArray(), ref oDsTemplate, ref sErrorMsg); sQry = null;
                        if (oDsTemplate == null || oDsTemplate.Tables.Count < 1)
                        {
                            // This exception is caught below and rethrown with the same message,
                            // so callers see "Failed to generate default message".
                            throw (new Exception("Failed to generate default message"));
                        }
                        sMsg = sObjectType;
                        sMsg += "\r\n";
                        // When the object is not found, the body is only the header and the type
                        // line, with no received date or budget lines. rsSubject is left untouched
                        // on this early return, although finally still runs.
                        if (oDsTemplate.Tables[0].Rows.Count < 1)
                        { sMsg = "\nThe following activity has been escalated for your action." + "\n" + sMsg; rsMailContent = sMsg; return; }
                        sMsg += sObjectNo;
                        // DataRow lookup by name falls back to a case-insensitive match, so
                        // "Object_Number" finds the OBJECT_NUMBER alias. DBNull values are
                        // skipped, which leaves the label with nothing after it.
                        if (oDsTemplate.Tables[0].Rows[0]["Object_Number"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["Object_Number"];
                        sMsg += "\r\n";
                        sMsg += sObjectDesc;
                        if (oDsTemplate.Tables[0].Rows[0]["Object_Desc"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["Object_Desc"];
                        sMsg += "\r\n";
                        sMsg += sProjNo;
                        if (oDsTemplate.Tables[0].Rows[0]["OrderNumber"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["OrderNumber"];
                        sMsg += "\r\n";
                        sMsg += sProjDesc;
                        if (oDsTemplate.Tables[0].Rows[0]["OrderName"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["OrderName"];
                        sMsg += "\r\n";

                        // The completed-stage line appears only when the caller passed a stage
                        // name that is not blank.
                        if (sCurrStageName.Trim().Length > 0)
                            sMsg = sMsg + sLastExecutedStageName + sCurrStageName + "\r\n";
                        // These columns exist only in the Task query; reading them for any other
                        // type would throw because the column is missing.
                        if (eObjectType == Enumerators.Objects.Task)
                        {
                            sMsg += sSystemDesc;
                            if (oDsTemplate.Tables[0].Rows[0]["GROUP_DESC"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["GROUP_DESC"];
                            sMsg += "\r\n";
                            sMsg += sSubSystemDesc;
                            if (oDsTemplate.Tables[0].Rows[0]["AREA_DESCRIPTION"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["AREA_DESCRIPTION"];
                            sMsg += "\r\n";
                            sMsg += sDocumentNo;
                            if (oDsTemplate.Tables[0].Rows[0]["DOC_NO"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["DOC_NO"];
                            sMsg += "\r\n";
                            sMsg += sClientDocNo;
                            if (oDsTemplate.Tables[0].Rows[0]["CLIENT_DOC_NO"] != System.DBNull.Value) sMsg += oDsTemplate.Tables[0].Rows[0]["CLIENT_DOC_NO"];
                            sMsg += "\r\n";
                        }
                    }
                    // The escalation header goes in front of the body, and the received date and
                    // budget lines from the first query go at the end.
                    sMsg = "\nThe following activity has been escalated for your action." + "\n" + sMsg;
                    sMsg = sMsg + sSentDate + "\n";
                    sMsg = sMsg + sTimeAllot + "\n";
                }
                rsMailContent = sMsg;
                // When the template gives no subject but the object query returned a row, the
                // subject is built from the enum name and the object number. For example, Document
                // with number D-100 gives "Document 'D-100' is escalated.". When a template
                // message was used, oDsTemplate has no tables, so with no template subject the
                // subject is empty.
                if (sSub.Length == 0 && oDsTemplate != null && oDsTemplate.Tables.Count > 0 && oDsTemplate.Tables[0].Rows.Count > 0)
                {
                    // ChangeRequest is named "Change Proposal" in the subject, the same wording as
                    // its TYPE label in the body.
                    if (eObjectType.ToString() == "ChangeRequest")
                    {
                        rsSubject = "Change Proposal" + " " + "'" + oDsTemplate.Tables[0].Rows[0]["Object_Number"].ToString() + "'" + " " + "is escalated.";
                    }

                    else rsSubject = eObjectType.ToString() + " " + "'" + oDsTemplate.Tables[0].Rows[0]["Object_Number"].ToString() + "'" + " " + "is escalated.";
                }
                else if (sSub.Length > 0)
                {
                    rsSubject = sSub;
                }
                else
                {
                    rsSubject = string.Empty;
                }
                #endregion
            }
            catch (Exception e)
            {
                // Wraps any failure in a new plain Exception that keeps only the message text.
                throw new Exception(e.Message);
            }
            finally
            {
                oDsTemplate = null;
                sQry = null;
                sTempKeys = null;
            }
        }

        /// <summary>
        /// Appends a failure block to a text file named with the current date in day-month-year
        /// order, so each day gets its own file under DBTransactionErrorLog in the application base
        /// folder. Every exception, including a folder that cannot be created or a file that cannot
        /// be written, is swallowed, so logging never throws into the caller.
        /// </summary>
        public static void TransactionErrorLogger(string sFailureFrom, string sComm, string[] sQuerries)
        {
            string sLogPath = string.Empty;
            string sLogText = string.Empty;

            try
            {
                sLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DBTransactionErrorLog");
                if (!Directory.Exists(sLogPath)) Directory.CreateDirectory(sLogPath);
                sLogPath = Path.Combine(sLogPath, "DBTransactionLog(Error)_" + DateTime.Now.Date.ToString("dd-MM-yyyy") + ".txt");

                sLogText = "\r\n" + "\r\n" + "Failure : " + sFailureFrom + "\r\n" + "\r\n";
                // A null command skips the Command(s) section, and null or empty queries skip the
                // Queries section, which lists one query per line.
                if (sComm != null) sLogText = sLogText + "Command(s) : " + sComm + "\t" + "\r\n";
                if (sQuerries != null && sQuerries.Length > 0) sLogText = sLogText + "Queries : " + "\r\n" + string.Join("\r\n", sQuerries) + "\r\n" + "\r\n";
                // A line of dashes closes each block, so entries appended on the same day stay
                // apart in the file.
                sLogText += "------------------------------------------------------------------------------------------------------------------------------------------------------\r\n\r\n";
                File.AppendAllText(sLogPath, sLogText);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends a timestamped entry to a daily file under NucleusEventLog. Empty text writes
        /// nothing, though the folder is still created. A null sLog throws at Length, and the catch
        /// swallows it.
        /// </summary>
        public void WriteLog(string sLog)
        {
            string sLogPath = string.Empty;

            try
            {
                sLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NucleusEventLog");
                if (!Directory.Exists(sLogPath)) Directory.CreateDirectory(sLogPath);
                sLogPath = Path.Combine(sLogPath, "EventLog(Error)_" + DateTime.Now.Date.ToString("dd-MM-yyyy") + ".txt");

                if (sLog.Length > 0)
                {
                    // The timestamp uses a 12-hour clock ("hh") with an AM/PM designator ("tt")
                    // and a month abbreviation.
                    sLog = "\n\n--------------------------------------------------------------------------------------\n" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:sstt") + "\n" + sLog;
                    File.AppendAllText(sLogPath, sLog);
                }
            }
            catch
            {
            }
            finally
            {
                sLog = string.Empty;
            }
        }

        /// <summary>
        /// Lines up "label : value" lines so that their separators fall in one column, joining the
        /// lines with "\n". iMaxLen is the length of the longest text before the last separator,
        /// and lines without the separator count as 0. An empty or null list, or a null item, makes
        /// the code throw, and the catch turns that into "Failed to align text.".
        /// </summary>
        public static string AlignText(List<string> sMessage, string sSeperator = ":")
        {
            string sAlignedText = string.Empty;
            string[] sSplitText;
            string sFormatString = string.Empty;
            int iMaxLen = 0;
            int i;

            try
            {
                iMaxLen = sMessage.Max(w => w.Substring(0, w.Contains(sSeperator) ? w.LastIndexOf(sSeperator) : 0).Length);

                for (i = 0; i < sMessage.Count; i++)
                {
                    if (sMessage[i].Contains(sSeperator))
                    {
                        // Split uses each character of the separator as a delimiter. Only lines
                        // with exactly two parts are reformatted; a line such as "TIME : 10:30"
                        // splits into three parts and is appended unchanged, although its last
                        // separator still counts toward iMaxLen.
                        sSplitText = sMessage[i].Split(sSeperator.ToCharArray());
                        if (sSplitText != null && sSplitText.Length == 2)
                        {
                            // With iMaxLen 12, the pattern is "{0,-12} {1,-5} {2,-15}". "Name:abc"
                            // then becomes "NAME" padded to 12, a space, ":" padded to 5, a space,
                            // and "ABC" padded to 15.
                            sFormatString = "{0,-" + iMaxLen + "} {1,-5} {2,-15}";
                            // Labels are always upper-cased. Only the first formatted line
                            // upper-cases its value; later lines keep the value's case.
                            sAlignedText = sAlignedText.Length == 0 ? string.Format(sFormatString, sSplitText[0].ToUpper().Trim(), sSeperator, sSplitText[1].ToUpper().Trim()) : sAlignedText + "\n" + string.Format(sFormatString, sSplitText[0].ToUpper().Trim(), sSeperator, sSplitText[1].Trim());
                        }
                        else if (sSplitText != null)
                            sAlignedText = sAlignedText.Length == 0 ? sMessage[i] : sAlignedText + "\n" + sMessage[i];
                    }
                    else if (sMessage[i].Length > 0)
                        sAlignedText = sAlignedText.Length == 0 ? sMessage[i] : sAlignedText + "\n" + sMessage[i];
                }
            }
            catch
            {
                throw new Exception("Failed to align text.");
            }
            finally
            {
                sSplitText = null;
            }

            return sAlignedText;
        }

        /// <summary>
        /// This Method is to call the IIS for Schedule And Start Workflow for an task from SAP pulled Out Data
        /// </summary>
        /// <param name="oDsInput">DataSet</param>
        /// <param name="sError">sError</param>
        /// <returns>Integer return 1 on Success else -1</returns>
        public int TaskScheduleAndStartWorkflow(ref DataSet oDsInput, ref string sError)
        {
            // Passes true for the bIsRestFullAPICall flag. On a result other than 1, the last
            // message the service put in sRetArg becomes sError; on success sError is left as it
            // was. An exception thrown before the call returns leaves the result at -1 and puts
            // the exception's message in sError.
            int iRetVal = -1;
            bool bIsRestFullAPICall = true;
            string[] sRetArg = null;

            try
            {
                iRetVal = oNucleusWorkBreakdownStructure.TaskScheduleAndStartWorkflow(ref sToken, ref bIsRestFullAPICall, ref oDsInput, ref sRetArg);
                if (iRetVal != 1)
                    if (sRetArg != null && sRetArg.Length > 0)
                        sError = sRetArg[sRetArg.Length - 1];
            }
            catch (Exception oe)
            {
                sError = oe.Message;
            }
            finally
            {
            }

            return iRetVal;
        }

        /// <summary>
        /// This method is to get the schema for the Schedule And Start Workflow for an Task
        /// </summary>
        /// <param name="oDsInput">oDsInput</param>
        /// <param name="sError">sError</param>
        /// <returns>Integer return 1 on Success else -1</returns>
        public int GetSchemaTaskScheduleAndStartWorkflow(ref DataSet oDsInput, ref string sError)
        {
            int iRetVal = -1;
            string[] sRetArg = null;

            try
            {                
                // Works the same way as TaskScheduleAndStartWorkflow: the last service message
                // goes to sError on failure, and an exception's message goes to sError with -1
                // returned.
                iRetVal = oNucleusWorkBreakdownStructure.GetSchemaTaskScheduleAndStartWorkflow(ref sToken, ref oDsInput, ref sRetArg);
                if (iRetVal != 1)
                    if (sRetArg != null && sRetArg.Length > 0)
                        sError = sRetArg[sRetArg.Length - 1];
            }
            catch (Exception oe)
            {
                sError = oe.Message;
            }
            finally
            {
            }

            return iRetVal;
        }       

        /// <summary>
        /// This Method is to get the schema for the Document Creation
        /// </summary>
        /// <param name="roDsInput"> Dataset will return IN FUNCTION </param>
        /// <param name="rsError"> Error Messages comes behind this parameter </param>
        /// <returns> Sucess 1 , Failure -1 </returns>
        public int GetSchema_AddDocument(ref DataSet roDsInput, ref string rsError)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // Passes operation code 0 directly. There is no catch, so exceptions reach the
                // caller, while finally still sets rsError from whatever the service put in
                // sRetArg.
                iRetVal = oNucleusDocument.GetSchema_Document(ref sToken, 0, ref roDsInput, ref sRetArg);
            }
            finally
            {
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// This Method is to get the schema for the Document Creation
        /// </summary>
        /// <param name="roDsInput"> Dataset will return IN FUNCTION </param>
        /// <param name="rsError"> Error Messages comes behind this parameter </param>
        /// <returns> Sucess 1 , Failure -1 </returns>
        public int GetSchemaAddAssoDocument(ref DataSet roDsInput, ref string rsError)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // As in GetSchema_AddDocument, exceptions reach the caller and rsError is filled
                // in finally.
                iRetVal = oNucleusDocument.GetSchemaAddAssoDocument(ref sToken, ref roDsInput, ref sRetArg);
            }
            finally
            {
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// This Method is to create the Associated Document for an Issued Corres
        /// </summary>
        /// <param name="roDsInput"> Input Dataset  </param>
        /// <param name="rsError"> rsError </param>
        /// <returns>Integer return 1 on Success else -1</returns>
        public int AddAssociatedDocument(ref DataSet roDsInput, ref string rsError)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // Fills the caller's DataSet through the shared token. rsError is set in finally
                // on success as well as on failure.
                iRetVal = oNucleusDocument.AddAssoDocument(ref sToken, ref roDsInput, ref sRetArg);
            }
            catch (Exception oe)
            {
                // The service can replace the array through ref, so it is created again if needed
                // before the exception message is stored. The message overwrites whatever the
                // service put in element 0.
                if ((sRetArg == null) || (sRetArg.Length == 0)) sRetArg = new string[1];
                sRetArg[0] = oe.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// This Method is to create the Document
        /// </summary>
        /// <param name="roDsInput"> Input Dataset  </param>
        /// <param name="rsError"> rsError </param>
        /// <returns>Integer return 1 on Success else -1</returns>
        public int AddDocument(ref DataSet roDsInput, ref string rsError)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // Passes false for both flag arguments of the document service.
                iRetVal = oNucleusDocument.AddDocument(ref sToken, ref roDsInput,false,false, ref sRetArg);
            }
            catch (Exception oe)
            {
                if ((sRetArg == null) || (sRetArg.Length == 0)) sRetArg = new string[1];
                sRetArg[0] = oe.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// This Method is to get the Operational Schema for Document
        /// </summary>
        /// <param name="eOperations"> Input Operation Type Enum  </param>
        /// <param name="roDsInput"> Input Dataset  </param>
        /// <param name="rsError"> rsError </param>
        /// <returns>Integer return 1 on Success else -1</returns>
        public int GetSchema_Document(Enumerators.NucleusEnumerators.Document.Operations eOperations, ref DataSet roDsInput, ref string rsError)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // Sends the enum value as the integer operation code, so the schema returned
                // depends on eOperations.
                iRetVal = oNucleusDocument.GetSchema_Document(ref sToken, (int)eOperations, ref roDsInput, ref sRetArg);
            }
            catch (Exception oe)
            {
                if ((sRetArg == null) || (sRetArg.Length == 0)) sRetArg = new string[1];
                sRetArg[0] = oe.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// This Method is to release the Issued Corres
        /// </summary>
        /// <param name="oDsReleaseCorres"> oDsReleaseCorres Return the output dataset </param>
        /// <param name="sErr"> sErr  </param>
        /// <returns> returns 1 or -1 </returns>
        public int ReleaseDocs(ref DataSet oDsReleaseCorres, ref string sErr)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // Sends the filled release DataSet to the document service, which can change it
                // through ref. The error string comes from sRetArg in finally.
                iRetVal = oNucleusDocument.Release(ref sToken, ref oDsReleaseCorres, ref sRetArg);
            }
            catch (Exception oe)
            {
                if ((sRetArg == null) || (sRetArg.Length == 0)) sRetArg = new string[1];
                sRetArg[0] = oe.Message;
            }
            finally
            {
                sErr = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// This Method is to upload document 
        /// </summary>
        /// <param name="iFileID"> iFileID</param>
        /// <param name="sFileName"> sFileName  </param>
        /// <param name="sFileURL"> sFileURL  </param>
        /// <param name="sSourceLocation"> sSourceLocation  </param>
        /// <param name="iEncrypted"> iEncrypted  </param>
        /// <param name="rsError"> rsError  </param>
        /// <param name="sFileType"> sFileType  </param>
        /// <param name="eDocType"> eDocType  </param>
        /// <param name="iOperationType"> iOperationType  </param>
        /// <returns> Integer 1 or -1 </returns>
        public int ManageFile(ref int iFileID, string sFileName, string sFileURL, string sSourceLocation, int iEncrypted, ref string rsError, string sFileType, Enumerators.NucleusEnumerators.Document.DocumentType eDocType = Enumerators.NucleusEnumerators.Document.DocumentType.None, int iOperationType = -1)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // The service's argument order differs from this method's: the document type, cast
                // to int, comes before iEncrypted, and an empty string is passed before the
                // message array. iFileID is by reference, so the service can set it.
                iRetVal = oNucleusDocument.ManageFile(ref sToken, ref iFileID, sFileName, sFileURL, sSourceLocation, (int)eDocType, iEncrypted, sFileType, iOperationType, "", ref sRetArg);
            }
            catch (Exception oe)
            {
                if ((sRetArg == null) || (sRetArg.Length == 0)) sRetArg = new string[1];
                sRetArg[0] = oe.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// This Method is to Manage WrenchDrive Document 
        /// </summary>
        /// <param name="iFileID"> iFileID</param>
        /// <param name="rsError"> rsError  </param>
        /// <returns> Integer 1 or -1 </returns>
        public int ManageWrenchDriveDocument(int iFileID, ref string rsError)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];

            try
            {
                // Same pattern as the other document wrappers: any exception message goes into
                // sRetArg[0], and rsError is always set in finally.
                iRetVal = oNucleusDocument.ManageWrenchDriveDocument(ref sToken, iFileID, ref sRetArg);
            }
            catch (Exception oe)
            {
                if ((sRetArg == null) || (sRetArg.Length == 0)) sRetArg = new string[1];
                sRetArg[0] = oe.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// Stages a uniquely named temporary copy of the source, encrypted when IsGenoSecure
        /// reports 1 for a positive genealogy key. It then hands the copy to
        /// oNucleusFileManager.CopyFile at that object's current Url and returns CopyFile's result,
        /// with sFileUrl set by the service. Invalid input returns -1, with its message reaching
        /// rsError through finally.
        /// </summary>
        public int UploadFile(string sSourceFilePath, ref string sFileUrl, ref int iEncrypted, int iGenoKey, ref string rsError)
        {
            int iRetVal = -1;
            string[] sRetArg = new string[1];
            string sName = string.Empty;
            string sTempFolder = string.Empty;
            string sTargetFilePath = string.Empty;

            try
            {
                if (sSourceFilePath.Length == 0)
                {
                    sRetArg[0] = "Program Error.Invalid Parameter.";
                    return -1;
                }

                if (!System.IO.File.Exists(sSourceFilePath))
                {
                    sRetArg[0] = "File does not exist.";
                    return -1;
                }
                // A timestamp prefix plus GetRandomFileName keeps staged names from colliding. The
                // ".txt" extension is added whatever the source file type.
                sName = DateTime.Now.ToString("yy_MMM_dd_hhmmss_") + System.IO.Path.GetRandomFileName() + ".txt";
                sTempFolder = System.Environment.GetEnvironmentVariable("TEMP");
                sTargetFilePath = sTempFolder + "\\" + sName;

                SchedulerTools schedulerTools = new SchedulerTools();
                // IsGenoSecure is called only for a positive key, because && short-circuits.
                if (iGenoKey > 0 && IsGenoSecure(iGenoKey) == 1)
                {
                    // When encryption fails, its message is already in sRetArg[0], and finally
                    // passes it to rsError and removes any partial temporary file.
                    if (!(FileEncrypt(sSourceFilePath, sTargetFilePath, ref sRetArg[0]) > 0)) return -1;
                    iEncrypted = 1;
                }
                else
                {
                    iEncrypted = 0;
                    // File.Copy without the overwrite flag throws if the target exists, so any
                    // existing file at that name is deleted first.
                    if (File.Exists(sTargetFilePath))
                    {
                        File.Delete(sTargetFilePath);
                    }
                    File.Copy(sSourceFilePath, sTargetFilePath);
                }

                iRetVal = oNucleusFileManager.CopyFile(ref sToken, sTargetFilePath, oNucleusFileManager.Url, ref sFileUrl, ref sRetArg);
            }
            catch (Exception oe)
            {
                if ((sRetArg == null) || (sRetArg.Length == 0)) sRetArg = new string[1];
                sRetArg[0] = oe.Message;
            }
            finally
            {
                // Runs after the early returns too, so their messages are also put in sRetArg. The
                // temp copy is deleted whatever the outcome.
                rsError = RemoveMessageTag(sRetArg);
                sRetArg = null;
                if (File.Exists(sTargetFilePath))
                {
                    File.Delete(sTargetFilePath);
                }
            }

            return iRetVal;
        }

        /// <summary>
        /// Fetches the server's file-transfer settings and decides on encryption from
        /// DOC_GENO_SETTINGS. It stages a temporary copy, points oNucleusFileManager at the server,
        /// gets the server's temp folder, and uploads by the configured transport mode. On success
        /// it returns 1 and sets sFileURL, the URL from which the uploaded file can be fetched.
        /// Every failure returns -1 with a message taken from MsgManager, and any exception is
        /// replaced by a single general message.
        /// </summary>
        public int UploadFile(string sFilePath, ref string sFileURL, ref int iEncrypted, ref string rsErr, int iGenoKey = -1)
        {
            string sName = string.Empty;
            DataSet ods = new DataSet();
            string sTempFolder = string.Empty;
            string sTargetFilePath = string.Empty;
            string sServerURL = string.Empty;
            string sTempDir = string.Empty;
            string sServerFilePath = string.Empty;
            string[] sErr = null;
            int iFileTransport = 0;
            int iChunkSize = 0;
            bool bEncrypt = false;
            SchedulerTools schedulerTools = new SchedulerTools();
            // Sets the shared oTools field; its ServerID and oCredentials are used for the
            // settings lookup, the service credentials and the token below.
            oTools = schedulerTools.oTools;
            try
            {
                if (sFilePath.Length == 0)
                {
                    rsErr = MsgManager.GetMessage("M_6742");
                    return -1;
                }

                if (!System.IO.File.Exists(sFilePath))
                {
                    rsErr = MsgManager.GetMessage("M_6227");
                    return -1;
                }


                //'Get vital server details
                if (GetDetailsForFileTransfer(1, oTools.ServerID, iGenoKey, -1, ref ods, ref rsErr) < 1) { return -1; }
                // Tables 0, 2 and 3 are read below, so a result with fewer than four tables is
                // rejected before any file is touched.
                if (ods == null || ods.Tables.Count < 4) { rsErr = MsgManager.GetMessage("M_5868"); return -1; }

                sName = DateTime.Now.ToString("yy_MMM_dd_hhmmss_") + System.IO.Path.GetRandomFileName() + ".txt";
                sTempFolder = System.Environment.GetEnvironmentVariable("TEMP");
                sTargetFilePath = sTempFolder + "\\" + sName;


                // Encryption is chosen only for a positive genealogy key whose settings row has
                // DOC_ENCRYPTION equal to 1. An empty value skips Convert, which would throw on
                // "".
                if (iGenoKey > 0 && ods.Tables.Contains("DOC_GENO_SETTINGS") && ods.Tables["DOC_GENO_SETTINGS"].Rows.Count > 0)
                {
                    if (ods.Tables["DOC_GENO_SETTINGS"].Rows[0]["DOC_ENCRYPTION"].ToString() != string.Empty && Convert.ToInt32(ods.Tables["DOC_GENO_SETTINGS"].Rows[0]["DOC_ENCRYPTION"].ToString()) == 1)
                        bEncrypt = true;
                }

                if (bEncrypt)
                {
                    if (!(FileEncrypt(sFilePath, sTargetFilePath, ref rsErr) > 0)) return -1;
                    iEncrypted = 1;
                }
                else
                {
                    iEncrypted = 0;
                    if (File.Exists(sTargetFilePath))
                    {
                        File.Delete(sTargetFilePath);
                    }
                    File.Copy(sFilePath, sTargetFilePath);
                }

                try
                {
                    // Resets attributes such as read-only, which File.Copy carries over from the
                    // source and which would make the File.Delete in finally throw.
                    System.IO.File.SetAttributes(sTargetFilePath, System.IO.FileAttributes.Normal);
                }
                catch
                {
                    //ignore
                }

                //Get the server URL of the DOC_GENO from xml
                sServerURL = ods.Tables[3].Rows[0]["SERVER_URL"].ToString();
                oNucleusFileManager.Credentials = oTools.oCredentials;
                // Replaces the service page name in the configured URL with FileManager.asmx,
                // ignoring case, so the file manager is called at the same base path.
                oNucleusFileManager.Url = Regex.Replace(sServerURL, "WrenchENTService.asmx", "FileManager.asmx", RegexOptions.IgnoreCase);

                try
                {
                    // An empty token is made before the call that uses it.
                    if (sToken.Length == 0)
                    {
                        sToken = GenerateToken(oTools.ServerID.ToString(), "-1", "ADMIN", GetMachineIp());
                    }
                    // The folder returned here becomes the server-side directory that
                    // sServerFilePath is built on.
                    sTempDir = oNucleusFileManager.GetTempFilePath(ref sToken, ref sErr);
                }
                catch(Exception)
                {
                    // Falls back to the external server URL only when the primary GetTempFilePath
                    // throws; if no external URL is configured the exception is thrown on and
                    // the upload fails.
                    if (ods.Tables[3].Columns.Contains("EXT_SERVER_URL") && ods.Tables[3].Rows[0]["EXT_SERVER_URL"].ToString().Length > 0)
                    {
                        // sServerURL is replaced here, so the upload and the returned sFileURL
                        // then use the external address.
                        sServerURL = ods.Tables[3].Rows[0]["EXT_SERVER_URL"].ToString();
                        oNucleusFileManager.Credentials = oTools.oCredentials;
                        oNucleusFileManager.Url = Regex.Replace(sServerURL, "WrenchENTService.asmx", "FileManager.asmx", RegexOptions.IgnoreCase);
                        if (sToken.Length == 0)
                        {
                            sToken = GenerateToken(oTools.ServerID.ToString(), "-1", "ADMIN", GetMachineIp());
                        }
                        sTempDir = oNucleusFileManager.GetTempFilePath(ref sToken, ref sErr);
                    }
                    else throw;
                }

                sServerFilePath = sTempDir + "\\" + sName;

                // A value that cannot be parsed leaves 0. A transport of 0 falls through to the
                // unsupported-mode error below.
                Int32.TryParse(ods.Tables[2].Rows[0]["FILE_CHUNK_SIZE"].ToString(), out iChunkSize);
                Int32.TryParse(ods.Tables[0].Rows[0]["FILE_TRANSPORT"].ToString(), out iFileTransport);

                // Mode 1 uploads in chunks to the server temp path. Modes 2 and 3 use a web
                // request that is given the mode number and the service URL but not
                // sServerFilePath. Any other mode returns -1.
                if (iFileTransport == 1)
                {
                    if (!(UploadFile_InChunks(sTargetFilePath, sServerFilePath, sServerURL, iChunkSize, ref rsErr) > 0))
                    {//try once again if the error is XML format issue
                        // Only this specific message gets a single retry; any other chunked-upload
                        // failure returns -1.
                        if (rsErr.Contains("Response is not well-formed XML"))
                        {
                            if (!(UploadFile_InChunks(sTargetFilePath, sServerFilePath, sServerURL, iChunkSize, ref rsErr) > 0))
                            {
                                return -1;
                            }
                        }
                        else return -1;
                    }
                }
                else if (iFileTransport == 2 || iFileTransport == 3)
                {
                    if (!(UploadFile_Webrequest(sTargetFilePath, sServerURL, iFileTransport, iChunkSize, ref rsErr) > 0))
                    {
                        return -1;
                    }
                }
                else
                {
                    rsErr = MsgManager.GetMessage("M_6346");
                    return -1;
                }
                //'Get File URL to be used by client for sending file to user
                sFileURL = System.IO.Path.Combine(sServerURL.Substring(0, sServerURL.Length - System.IO.Path.GetFileName(sServerURL).Length), "TEMP/" + sName);
            }
            catch (Exception )
            {
                // Any exception, including one thrown again from the external fallback, replaces
                // rsErr with one general message and returns -1.
                rsErr = MsgManager.GetMessage("M_6246");
                return -1;
            }
            finally
            {
                // Runs after every return, so the local staged copy is removed on success, on the
                // early returns and after exceptions.
                if (System.IO.File.Exists(sTargetFilePath))
                {
                    System.IO.File.Delete(sTargetFilePath);
                }
                ods = null;
                sErr = null;
            }
            // Reached after a successful upload; the catch returns -1.
            return 1;
        }

    }
}
