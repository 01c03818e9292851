/*
 * Wraps SOAP service proxies for mail, documents, utility messages and other modules behind one
 * gateway object that holds a single encrypted session token. The constructor points each proxy at
 * the configured server URL and builds the token, which every later call passes by ref. The thin
 * wrappers catch exceptions, turn the service's or the exception's message into rsError through
 * RemoveMessageTag, and cast the integer result to ReturnCode_Nucleus.
 * SendMail_Nucleus_InternalorExternal does most of the work: it fetches the mail input schema,
 * expands macros, builds a default subject and an object-details block from database queries,
 * fills the schema's main, recipient and attachment tables, drops duplicate recipients and hands
 * the set to MailOperations.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using System.Data;
using System.Collections.Generic;


namespace ZenteVik
{
    public partial class Nucleus_GateWay
    {
        #region FIELDS
        /// <summary>
        /// Session token shared by every service call. It is passed by ref, so a service can
        /// replace it and the new value is used from then on. It is empty when encryption failed in
        /// GenerateToken.
        /// </summary>
        private string sToken = string.Empty;
        /// <summary>
        /// Supplies the server URL, the credentials and the server id. The constructor must set it
        /// before any Proxy call, because Proxy reads both URL and credentials from it.
        /// </summary>
        private Shared.Tools oTools;
        /// <summary>
        /// One proxy per service. Except for the file manager, all of them point at the same
        /// service page; see Proxy for how the URL is derived.
        /// </summary>
        private Nucleus_Mail.Mail oNucleusMail;
        private Nucleus_Document.Document oNucleusDocument;
        private Nucleus_Utility.Utility oUtility;
        private Nucleus_FileManager.FileManager oNucleusFileManager;
        private Nucleus_WorkBreakdownStructure.WorkBreakdownStructure oNucleusWorkBreakdownStructure;
        private Nucleus_Project.Project oNucleusProject;
        private Nucleus_NumberGenerator.NumberGenerator oNucleusNumberGenerator;
        private Nucleus_Workflow.Workflow oNucleusWorkflow;
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Without a login name the gateway takes its token for the "ADMIN" login.
        /// </summary>
        public Nucleus_GateWay() : this("ADMIN")
        {
        }

        /// <summary>
        /// Binds every service proxy to the server URL of the configuration and takes a token for
        /// the login.
        /// </summary>
        public Nucleus_GateWay(string sLoginName)
        {
            // Must come first: Proxy and the token below both read from oTools.
            oTools = new SchedulerTools().oTools;
            oNucleusMail = Proxy<Nucleus_Mail.Mail>("WrenchENTService.asmx");
            oNucleusDocument = Proxy<Nucleus_Document.Document>("WrenchENTService.asmx");
            oUtility = Proxy<Nucleus_Utility.Utility>("WrenchENTService.asmx");
            // Only the file manager gets a different page. With a server URL ending in
            // ".../WrenchENTService.asmx", this proxy is bound to ".../FileManager.asmx" on the
            // same host.
            oNucleusFileManager = Proxy<Nucleus_FileManager.FileManager>("FileManager.asmx");
            oNucleusWorkBreakdownStructure = Proxy<Nucleus_WorkBreakdownStructure.WorkBreakdownStructure>("WrenchENTService.asmx");
            oNucleusProject = Proxy<Nucleus_Project.Project>("WrenchENTService.asmx");
            oNucleusNumberGenerator = Proxy<Nucleus_NumberGenerator.NumberGenerator>("WrenchENTService.asmx");
            oNucleusWorkflow = Proxy<Nucleus_Workflow.Workflow>("WrenchENTService.asmx");
            // The user id is fixed at "-1" here; only the login name varies with the constructor
            // argument.
            sToken = GenerateToken(oTools.ServerID.ToString(), "-1", sLoginName, GetMachineIp());
        }

        /// <summary>
        /// Creates a proxy of type T, sets its credentials, and derives its URL from the configured
        /// server URL by swapping the service page name for sService.
        /// </summary>
        private T Proxy<T>(string sService) where T : System.Web.Services.Protocols.SoapHttpClientProtocol, new()
        {
            T oProxy = new T();
            // The replacement is case-insensitive, so "wrenchentservice.asmx" in the configured
            // URL is swapped too. A null server URL yields an empty Url rather than an exception
            // here.
            oProxy.Url = System.Text.RegularExpressions.Regex.Replace(oTools.ServerURL ?? string.Empty, "WrenchENTService.asmx", sService, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            oProxy.Credentials = oTools.oCredentials;
            return oProxy;
        }
        #endregion

        #region TOKEN
        /// <summary>
        /// The token is "server|user|login|machine|UTC time", encrypted; an empty string when it
        /// cannot be encrypted.
        /// </summary>
        public string GenerateToken(string sServerId, string sUserId, string sLoginName, string sMachineIp)
        {
            // Encrypt_String reports success by returning 1 and writes its output through the ref
            // arguments; sErr is not passed on.
            string sEncrypted = string.Empty;
            string sErr = string.Empty;
            // Fields are joined with "|" and end with the UTC time to hundredths of a second. For
            // server id 3 and login ADMIN, the plain text starts "3|-1|ADMIN|", followed by the
            // machine address and the time.
            string sPlain = sServerId + "|" + sUserId + "|" + sLoginName + "|" + sMachineIp + "|" + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss:ff");
            return Shared.Cryptography.Encrypt_String(sPlain, ref sEncrypted, ref sErr) == 1 ? sEncrypted : string.Empty;
        }

        /// <summary>
        /// The first IPv4 address of this machine, or the loopback address when it has none.
        /// </summary>
        public string GetMachineIp()
        {
            // Walks the addresses in the order DNS returns them and stops at the first
            // InterNetwork (IPv4) one; IPv6 addresses are skipped.
            foreach (System.Net.IPAddress oAddress in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                if (oAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return oAddress.ToString();
            return System.Net.IPAddress.Loopback.ToString();
        }
        #endregion

        #region MAIL
        /// <summary>
        /// Passes oDsInput to the mail service, which fills oDsMailDetails with the fetched mails.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus FetchMail(ref DataSet oDsInput, ref DataSet oDsMailDetails, ref string rsError)
        {
            // Stays -1 when the service call throws, so the caller then gets -1 cast to the enum.
            int iRetVal = -1;
            // The service receives the message array by ref and may replace it, even with null or
            // an empty array.
            string[] sMsg = new string[1];
            try
            {
                iRetVal = oNucleusMail.FetchMail(ref sToken, ref oDsInput, ref oDsMailDetails, ref sMsg);
            }
            catch (Exception ex)
            {
                // The catch re-creates the array before writing to it, because the service may
                // have left it null or empty.
                if (sMsg == null || sMsg.Length == 0)
                    sMsg = new string[1];

                sMsg[0] = ex.Message;
            }
            finally
            {
                // Runs on success and on failure alike, so rsError always receives the service
                // message or the exception text.
                rsError = RemoveMessageTag(sMsg);
                sMsg = null;
            }

            return (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)iRetVal;
        }
        /// <summary>
        /// Same wrapper pattern as FetchMail. The mails to delete are described by oDsInput.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus DeleteMailFromMailServer(ref DataSet oDsInput, ref string rsError)
        {
            int iRetVal = -1;
            string[] sMsg = new string[1];
            try
            {
                iRetVal = oNucleusMail.DeleteMailFromMailServer(ref sToken, ref oDsInput, ref sMsg);
            }
            catch (Exception ex)
            {
                if (sMsg == null || sMsg.Length == 0)
                    sMsg = new string[1];

                sMsg[0] = ex.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sMsg);
                sMsg = null;
            }

            return (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)iRetVal;
        }
        /// <summary>
        /// Same wrapper pattern; oDsInput goes to the service by ref and is filled with the input
        /// layout that DeleteMailFromMailServer expects.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus GetSchemaDeleteMailFromMailServer(ref DataSet oDsInput, ref string rsError)
        {
            int iRetVal = -1;
            string[] sMsg = new string[1];
            try
            {
                iRetVal = oNucleusMail.GetSchemaDeleteMailFromMailServer(ref sToken, ref oDsInput, ref sMsg);
            }
            catch (Exception ex)
            {
                if (sMsg == null || sMsg.Length == 0)
                    sMsg = new string[1];

                sMsg[0] = ex.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sMsg);
                sMsg = null;
            }

            return (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)iRetVal;
        }
        /// <summary>
        /// Same wrapper pattern; looks up the mails whose ids are in iMailId and fills
        /// oDsMailDetails.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus GetMailDetails(int[] iMailId, ref DataSet oDsMailDetails, ref string rsError)
        {
            int iRetVal = -1;
            string[] sMsg = new string[1];
            try
            {
                iRetVal = oNucleusMail.GetMailDetails(ref sToken, iMailId, ref oDsMailDetails, ref sMsg);
            }
            catch (Exception ex)
            {
                if (sMsg == null || sMsg.Length == 0)
                    sMsg = new string[1];

                sMsg[0] = ex.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sMsg);
                sMsg = null;
            }

            return (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)iRetVal;
        }

        #endregion
 
        #region DOCUMENT
        /// <summary>
        /// Unlike the mail wrappers, the result starts as Failure rather than -1, so an exception
        /// here returns Failure.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus GetDocumentDetails(int iDocID, int iDocRevNo, List<Enumerators.NucleusEnumerators.Document.DocumentProperties> eDocProperties, ref DataSet roDsDocDetails, ref string rsError)
        {
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus eRetVal = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;
            string[] sMsg = new string[1];
            try
            {
                // The service takes plain ints, so each requested DocumentProperties value is cast
                // to its number. A null eDocProperties throws here, and the exception text ends up
                // in rsError.
                int[] intArr = Array.ConvertAll<Enumerators.NucleusEnumerators.Document.DocumentProperties, int>(eDocProperties.ToArray(), value => (int)value);
                // Any DataSet the caller passed in is replaced before the call, so the result
                // holds only what the service returns.
                roDsDocDetails = new DataSet();
                eRetVal = (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)oNucleusDocument.GetDocumentDetails(ref sToken, iDocID, iDocRevNo, intArr, ref roDsDocDetails, ref sMsg);
            }
            catch (Exception ex)
            {
                if (sMsg == null || sMsg.Length == 0)
                    sMsg = new string[1];

                sMsg[0] = ex.Message;
            }
            finally
            {
                rsError = RemoveMessageTag(sMsg);
                sMsg = null;
            }

            return eRetVal;
        }
        #endregion

        #region UTILITY

        /// <summary>
        /// The scheduler's mails name their recipients by LOGIN_NAME (and CC) only, so every
        /// recipient is an internal user; the mail then goes out as SendMail_Nucleus_InternalorExternal
        /// sends it, and the recipients are cleared for the next mail.
        /// </summary>
        public bool SendMail_Nucleus(int iRoutingId, int iSubRoutingId, Enumerators.Objects eObjectType, int iObjectId, Enumerators.ExternalMailList eMailList, DataSet oDsMailDetails, string sFrom, string sSubject, string sContent, DataSet oDsAttachments, int iPriority, ref List<string> sError, int iMailType)
        {
            // The column is added with expression "0", which makes it a computed column that reads
            // 0 on every row. That includes CC rows added later, so the internal-recipient loop
            // picks up all of them.
            if (oDsMailDetails != null && oDsMailDetails.Tables.Count > 0 && !oDsMailDetails.Tables[0].Columns.Contains("EXT_USER"))
                oDsMailDetails.Tables[0].Columns.Add("EXT_USER", typeof(int), "0");
            // iSubRoutingId and iMailType are not passed on to the call below.
            bool bSent = SendMail_Nucleus_InternalorExternal(iRoutingId, eObjectType, iObjectId, eMailList, oDsMailDetails, sFrom, sSubject, sContent, oDsAttachments, iPriority, ref sError);
            // The callers add the next mail's recipients to the same table.
            if (oDsMailDetails != null && oDsMailDetails.Tables.Count > 0)
                oDsMailDetails.Tables[0].Clear();
            // Clear removes the rows but keeps the columns, including EXT_USER and any CC column
            // added during the send.
            return bSent;
        }


        /// <summary>
        /// Returns true only when MailOperations returns 1. Failures detected here add a message to
        /// sError; a failed GetSchema or MailOperations returns false without one. Exceptions, such
        /// as a null sFrom, are caught and their message added.
        /// </summary>
        public bool SendMail_Nucleus_InternalorExternal(int iRoutingId, Enumerators.Objects eObjectType, int iObjectId, Enumerators.ExternalMailList eMailList, DataSet oDsMailDetails, string sFrom, string sSubject, string sContent, DataSet oDsAttachments, int iPriority, ref List<string> sError)
        {
            SchedulerTools oSchTools = new SchedulerTools();
            DataTable oDtTemp = null;
            DataSet oDsMain = null, oDsSchema = null;
            DataRow drTemp = null;
            List<string> oStrQry = null;

            string[] sMsg = new string[1];

            string sErrMsg = string.Empty;
            string strRowObj = string.Empty, strRowObjNo = string.Empty, strRowObjOrderNo = string.Empty, strRowObjOrderDesc = string.Empty, strRowObjDesc = string.Empty, strRowWfStage = string.Empty;
            string strStages = string.Empty;
            string strAddMessage = string.Empty;

            int iCC = 0;
            int iObj = -1, iRetVal = -1, iMailOp = 0;
            int iWfTeamId = 0;
            int iWfStageId = -1;
            int iExt = -1;

            bool bRetVal = false;

            try
            {

                // An empty or blank sender throws at once, and the caught message "Invalid
                // parameters supplied." lands in sError.
                if (sFrom.Trim().Length == 0)
                    throw new Exception("Invalid parameters supplied.");

                // Route and Bypass mails are refused here with a message in sError; only the other
                // mail-list kinds go on.
                if (eMailList == Enumerators.ExternalMailList.Workflow_Route || eMailList == Enumerators.ExternalMailList.Workflow_Bypass)
                {
                    if (eMailList == Enumerators.ExternalMailList.Workflow_EscalUsers)
                        sError.Add("Workflow escalation is not managed by this method.");
                    else
                        sError.Add(eMailList.ToString() + " is handled in workflow routing");

                    return false;
                }

                oStrQry = new List<string>();


                // *** Query to check if workflow is running manually ***
                oStrQry.Add("*,SELECT WF_TEAM_ID FROM WF_RUN WHERE OBJECT_ID = " + iObjectId + " AND OBJECT_TYPE = '" + Enumerators.GetObjectTypeCode(eObjectType, Enumerators.Nucleus_Modules.Workflow) + "'");


                // Fills oDsSchema with the input tables that are filled below (INPUT_MAIN, the two
                // recipient tables and INPUT_MAIL_ATTACHMENT). iMailOp comes back through ref.
                if (oNucleusMail.GetSchema(ref sToken, ref iMailOp, ref oDsSchema, ref sMsg) != 1)
                    return bRetVal;
                iObj = (int)eObjectType;

                #region Check for Macros
                // Macros are detected only by "<<" or ">>" appearing in either text. Both texts
                // are trimmed and sent to MessageInterpreter together.
                if (sSubject.Contains("<<") || sSubject.Contains(">>") || sContent.Contains("<<") || sContent.Contains(">>"))
                {
                    string[] sTemp;
                    int iRet = -1;
                    string sOp = string.Empty;
                    sTemp = new string[2];
                    sTemp[0] = sSubject.Trim();
                    sTemp[1] = sContent.Trim();
                    iRet = oUtility.MessageInterpreter(ref sToken, ref sTemp, iObj, iObjectId, ref sMsg);
                    // A result of 1 or 0 keeps the interpreted texts. Any other result blanks
                    // both, which sends the mail down the default-subject path below.
                    if (iRet != 1 && iRet != 0)
                    {
                        sSubject = "";
                        sContent = "";
                    }
                    else
                    {
                        sSubject = sTemp[0];
                        sContent = sTemp[1];
                    }
                }
                #endregion

                // Alert mails start blank so that the details block is built. Subject and content
                // are then overwritten after that block, while the details are kept.
                if (eMailList == Enumerators.ExternalMailList.Workflow_AlertGuided || eMailList == Enumerators.ExternalMailList.Workflow_AlertUnguided)
                {
                    sSubject = "";
                    sContent = "";
                }

                // Runs when either text is empty. Only an empty subject gets the default line;
                // non-empty content is kept and the details block is appended to it.
                if (sContent.Length == 0 || sSubject.Length == 0)
                {
                    switch (eObjectType)
                    {
                        // Each case sets the padded labels of the details block and adds the query
                        // for the object's number, description and project. That query becomes
                        // table 1 of oDsMain.
                        case Enumerators.Objects.Document:
                            {
                                strRowObj = "TYPE                  : Document ";
                                strRowObjNo = "DOCUMENT NUMBER       : ";
                                strRowObjDesc = "DOCUMENT DESCRIPTION  : ";
                                strRowObjOrderNo = "PROJECT ID            : ";
                                strRowObjOrderDesc = "PROJECT DESCRIPTION   : ";
                                strRowWfStage = "COMPLETED STAGE       : ";


                                oStrQry.Add("*,SELECT DI.DOC_NO AS OBJECT_NUMBER, DI.DOC_DESCRIPTION AS OBJECT_DESC, OM.ORDER_NO AS ORDERNUMBER, OM.ORDER_DESCRIPTION AS ORDERNAME " +
                                        "FROM DOC_INFO DI LEFT JOIN ORDER_MASTER OM ON DI.ORDER_ID = OM.ORDER_ID " +
                                        "WHERE DI.IDOC_ID = " + iObjectId);


                                if (sSubject.Length == 0)
                                    sSubject = "A Document is now in your workspace. It needs your attention.";

                                break;
                            }
                        case Enumerators.Objects.ChangeNote:
                            {
                                strRowObj = "TYPE                  : DCN ";
                                strRowObjNo = "DCN NUMBER            : ";
                                strRowObjDesc = "DCN DESCRIPTION       : ";
                                strRowObjOrderNo = "PROJECT ID            : ";
                                strRowObjOrderDesc = "PROJECT DESCRIPTION   : ";
                                strRowWfStage = "COMPLETED STAGE       : ";

                                oStrQry.Add("*,SELECT DISTINCT DM.DCN_REF_NO AS OBJECT_NUMBER, '' AS OBJECT_DESC, OM.ORDER_NO AS ORDERNUMBER, OM.ORDER_DESCRIPTION AS ORDERNAME " +
                                                " FROM DCN_MST DM INNER JOIN " +
                                                " DOC_INFO DI ON DM.IDOC_ID = DI.IDOC_ID LEFT JOIN " +
                                                " ORDER_MASTER OM ON DI.ORDER_ID = OM.ORDER_ID " +
                                                " WHERE DCN_ID = " + iObjectId);

                                if (sSubject.Length == 0)
                                    sSubject = "A CN is now in your workspace. It needs your attention.";

                                break;
                            }
                        case Enumerators.Objects.ChangeRequest:
                            {
                                strRowObj = "TYPE                  : DCR ";
                                strRowObjNo = "DCR NUMBER            : ";
                                strRowObjDesc = "DCR DESCRIPTION       : ";
                                strRowObjOrderNo = "PROJECT ID            : ";
                                strRowObjOrderDesc = "PROJECT DESCRIPTION   : ";
                                strRowWfStage = "COMPLETED STAGE       : ";

                                oStrQry.Add("*,SELECT DISTINCT DM.DCR_REF_NO AS OBJECT_NUMBER, '' AS OBJECT_DESC, OM.ORDER_NO AS ORDERNUMBER, OM.ORDER_DESCRIPTION AS ORDERNAME " +
                                                " FROM DCR_MST DM INNER JOIN " +
                                                " DOC_INFO DI ON DM.IDOC_ID = DI.IDOC_ID INNER JOIN " +
                                                " ORDER_MASTER OM ON DI.ORDER_ID = OM.ORDER_ID " +
                                                " WHERE DCR_ID = " + iObjectId);

                                if (sSubject.Length == 0)
                                    sSubject = "A CR is now in your workspace. It needs your attention.";


                                break;
                            }
                        // Tasks set no description label; the block below also skips the
                        // description line for Task. The task name is selected but not printed.
                        case Enumerators.Objects.Task:
                            {
                                strRowObj = "TYPE                  : TASK ";
                                strRowObjNo = "TASK GENEALOGY        : ";
                                strRowObjOrderNo = "PROJECT ID            : ";
                                strRowObjOrderDesc = "PROJECT DESCRIPTION   : ";
                                strRowWfStage = "COMPLETED STAGE       : ";

                                oStrQry.Add("*,SELECT OM.ORDER_NO AS ORDERNUMBER, OM.ORDER_DESCRIPTION  AS ORDERNAME, WD.TASK_NAME AS OBJECT_DESC, GENEALOGY_STRING AS OBJECT_NUMBER " +
                                                " FROM WBS_DETAILS WD INNER JOIN " +
                                                " WBS_HEADER WH ON WD.WBS_ID = WH.WBS_ID INNER JOIN " +
                                                " ORDER_MASTER OM ON WH.ORDER_ID = OM.ORDER_ID INNER JOIN " +
                                                " GENEALOGY GN ON WD.GENO_KEY = GN.GENO_KEY " +
                                                " WHERE WD.TASK_ID = " + iObjectId);
                                if (sSubject.Length == 0)
                                    sSubject = "A Task is now in your workspace. It needs your attention.";

                               
                                break;
                            }
                        // BOM and Part set no project labels, and their queries return NULL
                        // project columns. The project lines therefore come out as bare line
                        // breaks.
                        case Enumerators.Objects.ProductStructure:
                            {
                                strRowObj = "TYPE                  : BOM ";
                                strRowObjNo = "PART NUMBER" + "        : ";
                                strRowObjDesc = "PART DESCRIPTION      : ";
                                strRowWfStage = "COMPLETED STAGE       : ";


                                oStrQry.Add("*,SELECT NULL AS ORDERNUMBER,NULL AS ORDERNAME, PM.PART_NO AS OBJECT_NUMBER,PM.PART_DESC AS OBJECT_DESC FROM BOM_HDR BH INNER JOIN PART_MASTER PM ON BH.PARENT_PART_ID = PM.PART_ID WHERE BOM_ID= " + iObjectId);

                                if (sSubject.Length == 0)
                                    sSubject = "A BOM is now in your workspace. It needs your attention.";


                                break;
                            }
                        case Enumerators.Objects.Part:
                            {
                                strRowObj = "TYPE                  : PART ";
                                strRowObjNo = "PART NUMBER" + "        : ";
                                strRowObjDesc = "PART DESCRIPTION      : ";
                                strRowWfStage = "COMPLETED STAGE       : ";


                                oStrQry.Add("*,SELECT NULL AS ORDERNUMBER,NULL AS ORDERNAME, PART_NO AS OBJECT_NUMBER,PART_DESC AS OBJECT_DESC  FROM PART_MASTER WHERE PART_ID= " + iObjectId);

                                if (sSubject.Length == 0)
                                    sSubject = "A Part is now in your workspace. It needs your attention.";

                                break;
                            }
                        // Any other object type throws. The caught "Object Undefined!" goes to
                        // sError, and the method returns false.
                        default:
                            throw new Exception("Object Undefined!");
                    }

                    // Third query, so its result is table 2; it gives the stage the routing step
                    // sent the object to.
                    oStrQry.Add("*,SELECT SENT_TO_STAGE_ID FROM WF_RUN_ROUTING_HISTORY WHERE ROUTING_ID = " + iRoutingId);

                    iRetVal = oSchTools.GetData(oStrQry.ToArray(), ref oDsMain, ref sErrMsg);
                    // Needs all three tables and at least one WF_RUN row for the object. Without a
                    // running workflow the mail is not sent and "Failed to get object details." is
                    // reported. A WF_TEAM_ID that does not parse leaves iWfTeamId at 0.
                    if (iRetVal == 1 && oDsMain != null && oDsMain.Tables.Count > 2 && oDsMain.Tables[0].Rows.Count > 0)
                        int.TryParse(oDsMain.Tables[0].Rows[0]["WF_TEAM_ID"].ToString(), out iWfTeamId);
                    else
                    {
                        sError.Add("Failed to get object details.");
                        return bRetVal;
                    }


                    // Without a routing history row the stage id stays -1.
                    if (oDsMain.Tables[2].Rows.Count > 0)
                        int.TryParse(oDsMain.Tables[2].Rows[0]["SENT_TO_STAGE_ID"].ToString(), out iWfStageId);

                    // Builds "LABEL value" lines joined by CRLF, leaving out DBNull values. A
                    // document gives TYPE, DOCUMENT NUMBER, DOCUMENT DESCRIPTION, PROJECT ID and
                    // PROJECT DESCRIPTION lines.
                    if (oDsMain.Tables[1].Rows.Count > 0)
                    {
                        strAddMessage = strRowObj;
                        strAddMessage = strAddMessage + "\r\n";
                        strAddMessage = strAddMessage + strRowObjNo;
                        if (oDsMain.Tables[1].Rows[0]["Object_Number"] != DBNull.Value)
                            strAddMessage = strAddMessage + oDsMain.Tables[1].Rows[0]["Object_Number"];
                        strAddMessage = strAddMessage + "\r\n";
                        if (eObjectType != Enumerators.Objects.Task)
                        {
                            strAddMessage = strAddMessage + strRowObjDesc;
                            if (oDsMain.Tables[1].Rows[0]["Object_Desc"] != DBNull.Value)
                                strAddMessage = strAddMessage + oDsMain.Tables[1].Rows[0]["Object_Desc"];
                            strAddMessage = strAddMessage + "\r\n";
                        }
                        strAddMessage = strAddMessage + strRowObjOrderNo;
                        if (oDsMain.Tables[1].Rows[0]["OrderNumber"] != DBNull.Value)
                            strAddMessage = strAddMessage + oDsMain.Tables[1].Rows[0]["OrderNumber"];
                        strAddMessage = strAddMessage + "\r\n";
                        strAddMessage = strAddMessage + strRowObjOrderDesc;
                        if (oDsMain.Tables[1].Rows[0]["OrderName"] != DBNull.Value)
                            strAddMessage = strAddMessage + oDsMain.Tables[1].Rows[0]["OrderName"];
                        strAddMessage = strAddMessage + "\r\n";
                        // Team ids of 0 or 1 are shown as "Manual Workflow". Larger ids look up
                        // the stage name. This lookup overwrites oDsMain, so tables 1 and 2 are
                        // not read after it.
                        if (iWfTeamId > 1)
                        {
                            oStrQry = new List<string>();
                            oStrQry.Add("*,SELECT STAGE_NAME FROM WF_TEAM_STAGE_DET " +
                                            "WHERE  WF_TEAM_ID = " + iWfTeamId + " AND STAGE_ID = " + iWfStageId);

                            iRetVal = oSchTools.GetData(oStrQry.ToArray(), ref oDsMain, ref sErrMsg);
                            if (iRetVal == 1 && oDsMain.Tables.Count > 0 && oDsMain.Tables[0].Rows.Count > 0)
                                strStages = oDsMain.Tables[0].Rows[0]["STAGE_NAME"].ToString();
                        }
                        else
                            strStages = "Manual Workflow";
                        // The stage line is added only when a name was found. A failed lookup
                        // leaves it out.
                        if (strStages.Trim().Length > 0)
                            strAddMessage = strAddMessage + strRowWfStage + strStages + "\r\n";
                    }
                }

                if (eMailList == Enumerators.ExternalMailList.Workflow_AlertGuided || eMailList == Enumerators.ExternalMailList.Workflow_AlertUnguided)
                {
                    sSubject = "Workflow Alert";
                    sContent = "This is an automated mail set for " + eObjectType.ToString() + "\n";
                }

                // A "\n" is added even when no details block was built.
                sContent = sContent + "\n" + strAddMessage;

                #region add cc mail to recipient details
                // CC rows are copied into the recipient table only the first time, while Tables[0]
                // has no CC column yet. They get CC = 1, and existing rows keep DBNull in that
                // column.
                if (oDsMailDetails.Tables.Count > 1 && oDsMailDetails.Tables.Contains("CC") && oDsMailDetails.Tables["CC"].Rows.Count > 0)
                {
                    if (!oDsMailDetails.Tables[0].Columns.Contains("CC"))
                    {
                        oDsMailDetails.Tables[0].Columns.Add("CC", typeof(int));
                        // Commits the schema change before the CC rows are appended.
                        oDsMailDetails.AcceptChanges();
                        
                        foreach (DataRow row in oDsMailDetails.Tables["CC"].Rows)
                        {
                            DataRow dr = oDsMailDetails.Tables[0].NewRow();
                            dr["LOGIN_NAME"] = row["LOGIN_NAME"];
                            dr["CC"] = 1;
                            oDsMailDetails.Tables[0].Rows.Add(dr);
                        }
                    }
                }
                #endregion

                #region tables for oDs
                // Without recipient rows, no INPUT_MAIN row is added and MailOperations runs on
                // empty input tables.
                if (oDsMailDetails != null && oDsMailDetails.Tables.Count > 0 && oDsMailDetails.Tables[0].Rows.Count > 0)
                {
                    drTemp = oDsSchema.Tables["INPUT_MAIN"].NewRow();
                    // PROCESS_ID 1 is the main mail. Recipient and attachment rows with the same
                    // PROCESS_ID belong to it.
                    drTemp["PROCESS_ID"] = 1;
                    drTemp["SUBJECT"] = sSubject;
                    drTemp["MESSAGE"] = sContent;
                    drTemp["OBJECT_ID"] = iObjectId;
                    drTemp["OBJECT_TYPE"] = iObj;
                    drTemp["PRIORITY"] = iPriority;
                    drTemp["OPERATION_ID"] = (int)eMailList;
                    drTemp["EXT_MAIL_TYPE"] = (int)Enumerators.ExternalMailType.ImmediateExternalMails;
                    oDsSchema.Tables["INPUT_MAIN"].Rows.Add(drTemp);

                    // A second mail, PROCESS_ID 2, with the same body and a fixed subject, is
                    // added only when at least one recipient row has CC = 1.
                    if (oDsMailDetails.Tables[0].Columns.Contains("CC") && oDsMailDetails.Tables[0].Select("CC=1").Length > 0)
                    {
                        drTemp = oDsSchema.Tables["INPUT_MAIN"].NewRow();
                        drTemp["PROCESS_ID"] = 2;
                        drTemp["SUBJECT"] = "Send for your information";
                        drTemp["MESSAGE"] = sContent;
                        drTemp["OBJECT_ID"] = iObjectId;
                        drTemp["OBJECT_TYPE"] = iObj;
                        drTemp["PRIORITY"] = iPriority;
                        drTemp["OPERATION_ID"] = (int)eMailList;
                        drTemp["EXT_MAIL_TYPE"] = (int)Enumerators.ExternalMailType.ImmediateExternalMails;
                        oDsSchema.Tables["INPUT_MAIN"].Rows.Add(drTemp);
                    }

                    //Recipients
                    for (int i = 0; i < oDsMailDetails.Tables[0].Rows.Count; i++)
                    {
                        // iCC and iExt are shared across rows and are only reparsed when their
                        // column exists. A row whose CC is DBNull fails TryParse and gets 0, so it
                        // is a main recipient. Without an EXT_USER column iExt stays -1, and the
                        // row goes into neither recipient table.
                        drTemp = oDsSchema.Tables["INPUT_MAIL_RECIPIENTS_INTERNAL"].NewRow();
                        if(oDsMailDetails.Tables[0].Columns.Contains("CC"))
                            int.TryParse(oDsMailDetails.Tables[0].Rows[i]["CC"].ToString(), out iCC);

                        if (oDsMailDetails.Tables[0].Columns.Contains("EXT_USER"))
                            int.TryParse(oDsMailDetails.Tables[0].Rows[i]["EXT_USER"].ToString(), out iExt);
                        if (iExt == 0)
                        {

                            // A main recipient (CC 0) gets process 1 and mode 0; a CC recipient
                            // gets process 2 and mode 1.
                            drTemp["PROCESS_ID"] = (iCC == 0 ? 1 : 2);
                            drTemp["LOGIN_NAME"] = oDsMailDetails.Tables[0].Rows[i]["LOGIN_NAME"].ToString();
                            drTemp["MAIL_MODE"] = (iCC == 0 ? 0 : 1);
                            oDsSchema.Tables["INPUT_MAIL_RECIPIENTS_INTERNAL"].Rows.Add(drTemp);
                        }
                    }

                    // Second pass over the same rows for external recipients (EXT_USER 1). These
                    // are addressed by the EXT_EMAIL_ID column, which must then exist.
                    for (int i = 0; i < oDsMailDetails.Tables[0].Rows.Count; i++)
                    {
                        drTemp = oDsSchema.Tables["INPUT_MAIL_RECIPIENTS_EXTERNAL"].NewRow();
                        if (oDsMailDetails.Tables[0].Columns.Contains("CC"))
                            int.TryParse(oDsMailDetails.Tables[0].Rows[i]["CC"].ToString(), out iCC);

                        if (oDsMailDetails.Tables[0].Columns.Contains("EXT_USER"))
                            int.TryParse(oDsMailDetails.Tables[0].Rows[i]["EXT_USER"].ToString(), out iExt);

                        if (iExt == 1)
                        {
                            drTemp["PROCESS_ID"] = (iCC == 0 ? 1 : 2);
                            drTemp["EXTERNAL_MAIL_ID"] = oDsMailDetails.Tables[0].Rows[i]["EXT_EMAIL_ID"].ToString();
                            drTemp["MAIL_MODE"] = (iCC == 0 ? 0 : 1);
                            oDsSchema.Tables["INPUT_MAIL_RECIPIENTS_EXTERNAL"].Rows.Add(drTemp);
                        }
                    }

                    //Attachments
                    if (oDsAttachments != null && oDsAttachments.Tables.Count > 0 && oDsAttachments.Tables[0].Rows.Count > 0)
                    {
                        // Each attachment row is tied to process 1. A non-numeric IDOC_ID throws
                        // and ends the send with the exception text in sError.
                        for (int iAttach = 0; iAttach < oDsAttachments.Tables[0].Rows.Count; iAttach++)
                        {
                            drTemp = oDsSchema.Tables["INPUT_MAIL_ATTACHMENT"].NewRow();
                            drTemp["PROCESS_ID"] = 1;
                            drTemp["IDOC_ID"] = int.Parse(oDsAttachments.Tables[0].Rows[iAttach]["IDOC_ID"].ToString() ?? "0");

                            // REVISION_NO wins over REV_NO. When neither has a value, REV_NO is
                            // left unset.
                            if (oDsAttachments.Tables[0].Columns.Contains("REVISION_NO") && oDsAttachments.Tables[0].Rows[iAttach]["REVISION_NO"] != DBNull.Value)
                                drTemp["REV_NO"] = int.Parse(oDsAttachments.Tables[0].Rows[iAttach]["REVISION_NO"].ToString());
                            else if(oDsAttachments.Tables[0].Columns.Contains("REV_NO") && oDsAttachments.Tables[0].Rows[iAttach]["REV_NO"] != DBNull.Value)
                                drTemp["REV_NO"] = int.Parse(oDsAttachments.Tables[0].Rows[iAttach]["REV_NO"].ToString());

                            // Without a WRENCH_DOC column, DOC_ASSODOC defaults to 0.
                            if (oDsAttachments.Tables[0].Columns.Contains("WRENCH_DOC"))
                                drTemp["DOC_ASSODOC"] = int.Parse(oDsAttachments.Tables[0].Rows[iAttach]["WRENCH_DOC"].ToString());
                            else
                                drTemp["DOC_ASSODOC"] = 0;

                            oDsSchema.Tables["INPUT_MAIL_ATTACHMENT"].Rows.Add(drTemp);

                            // When the CC mail exists, every attachment is duplicated under
                            // PROCESS_ID 2, copying the three values set above.
                            if (oDsMailDetails.Tables[0].Columns.Contains("CC") && oDsMailDetails.Tables[0].Select("CC=1").Length > 0)
                            {
                                DataRow drCcAttach = oDsSchema.Tables["INPUT_MAIL_ATTACHMENT"].NewRow();
                                drCcAttach["PROCESS_ID"] = 2;
                                drCcAttach["IDOC_ID"] = drTemp["IDOC_ID"];
                                drCcAttach["REV_NO"] = drTemp["REV_NO"];
                                drCcAttach["DOC_ASSODOC"] = drTemp["DOC_ASSODOC"];
                                oDsSchema.Tables["INPUT_MAIL_ATTACHMENT"].Rows.Add(drCcAttach);
                            }
                        }
                    }
                }
                #endregion

                // ** Remove duplicates from recipient_internal and recipient_external Tables **

                oDsSchema.AcceptChanges();

                // iMailOp is reset to 0 before MailOperations, because GetSchema earlier received
                // it by ref.
                iMailOp = 0;
                // ToTable(true, ...) keeps one row per distinct combination of these columns; rows
                // are duplicates only if they match on all four, including SL_NO. Any other column
                // of the recipient table is dropped from the copy.
                string[] sIntDupRows = { "PROCESS_ID", "LOGIN_NAME", "MAIL_MODE", "SL_NO" };
                oDtTemp = oDsSchema.Tables["INPUT_MAIL_RECIPIENTS_INTERNAL"].DefaultView.ToTable(true, sIntDupRows);
                // The original table is removed and replaced by its distinct copy, so the
                // recipient table is no longer the one GetSchema returned.
                oDsSchema.Tables.Remove("INPUT_MAIL_RECIPIENTS_INTERNAL");
                oDsSchema.Tables.Add(oDtTemp);
                oDtTemp = null;

                // Same distinct pass over the external recipients, keyed on the mail address
                // instead of the login name.
                string[] sExtDupRows = { "PROCESS_ID", "EXTERNAL_MAIL_ID", "MAIL_MODE", "SL_NO" };
                oDtTemp = oDsSchema.Tables["INPUT_MAIL_RECIPIENTS_EXTERNAL"].DefaultView.ToTable(true, sExtDupRows);
                oDsSchema.Tables.Remove("INPUT_MAIL_RECIPIENTS_EXTERNAL");
                oDsSchema.Tables.Add(oDtTemp);

                oDsSchema.AcceptChanges();

                // Sends the assembled input. Any result other than 1 returns false; the service
                // message in sMsg is not passed to sError.
                if (oNucleusMail.MailOperations(ref sToken, ref iMailOp, ref oDsSchema, ref sMsg) != 1)
                {
                    return bRetVal;
                }
                bRetVal = true;
            }
            catch (Exception ex)
            {
                sError.Add(ex.Message);
            }

            return bRetVal;
        }
        #endregion

    }
}
