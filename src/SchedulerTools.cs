/*
 * Stores notices in the application's internal mailbox tables, copies document files out to a
 * folder, checks mail-fetch settings and turns object records into readable text. SendMail first
 * takes an ID from GetNewMailID and reads the recipient's external-send setting from
 * CONFIG_EXTERNAL_MAIL. It then writes a MAIL_BOX row and a MAIL_RECIPIENTS row through a single
 * ExecuteSQL call. Copy_Bulk builds one UNION query over four document sources, then copies each
 * row's file after an access check, using IsPathInsideFolder and ResolvePath to pick a target
 * name. FetchMails checks the project or genealogy mail settings before it hands credentials to
 * FetchPop3Mails. The methods return 1 on success and -1 on failure, and a failure message comes
 * back through a ref string.
 */
using System;
using System.IO;
using System.Data;
using System.Windows.Forms;






namespace ZenteVik
{
    public partial class SchedulerTools
    {
        /// <summary>
        /// Reads and writes sWebAPIURL with no checks, so any value, including null or an empty
        /// string, is stored as given.
        /// </summary>
        public string WebAPIURL
        {
            get
            {
                return sWebAPIURL;
            }
            set
            {
                sWebAPIURL = value;
            }
        }




        #region Send Mail

        #region "Overload 4 "
        /// <summary>
        /// Queues one internal notice for a single login name and can also run one caller-supplied
        /// statement in the same ExecuteSQL call. It returns 1 on success. On failure it returns
        /// -1, sets rsErr, and writes nothing to the mail tables if the failure happens before
        /// ExecuteSQL is called.
        /// </summary>
        private int SendMail(string sTo, string Subject, string Message, string sUpdateSql, Enumerators.ExternalMailList eMailOption, ref string rsErr)
        {
            int iReturn = -1;
            int iMailID = 0;
            int iMailFolderID = 0;
            int iMailType = 0;
            int iObjType = 0;
            int iObjID = 0;
            int iPriority = 0;
            int[] iRetVal = new int[1];
            int iSendMailExternally = 2; //NULL = 2, Yes =1, NO =0
            string[] sSQLSave = null;
            string sErr = "";
            string From = "Wrench Admin";
            System.Data.DataSet oDs = new System.Data.DataSet();
            string[] sSQLCheckIfExternalsend = new string[1];

            try
            {
                // Only the empty string is rejected here. Any other text, including spaces, goes
                // on to become MAIL_TO.
                if (sTo == "")
                    throw new Exception("Recipient name not specified.");

                // The ID is taken before any row is written. GetNewMailID has already advanced the
                // counter, so a failure later in this method leaves that number without a mail
                // row.
                iReturn = GetNewMailID(ref iMailID, ref sErr);
                if (iReturn != 1)
                    throw new Exception("Failed to get mail id. " + sErr);

                // The lookup matches the recipient's login name and the integer value of
                // eMailOption. At most the first returned row is read below.
                sSQLCheckIfExternalsend[0] =
                  "*,SELECT SEND_MAIL_GENERAL,SEND_MAIL_USER  " +
                  " FROM CONFIG_EXTERNAL_MAIL " +
                  " WHERE LOGIN_NAME ='" + CompileSingleQuoteForQuery(sTo) + "' AND OPERATION_id = " + ((int)eMailOption).ToString();
                iReturn = GetData(sSQLCheckIfExternalsend, ref oDs, ref sErr);
                // The user setting takes precedence over the general one. A user value of "0"
                // turns external sending off, and the general value is consulted only when the
                // user value is empty. Only "0" changes the flag. Any other value, a failed
                // lookup or no setting for the user leaves it at 2.
                if (iReturn == 1 && oDs.Tables[0].Rows.Count > 0)
                {
                    if (oDs.Tables[0].Rows[0]["SEND_MAIL_USER"].ToString() == String.Empty)
                    {
                        if (oDs.Tables[0].Rows[0]["SEND_MAIL_GENERAL"].ToString() == String.Empty)
                        {
                            iSendMailExternally = 2;
                        }
                        else if (oDs.Tables[0].Rows[0]["SEND_MAIL_GENERAL"].ToString() == "0")
                        {
                            iSendMailExternally = 0;
                        }
                    }
                    else if (oDs.Tables[0].Rows[0]["SEND_MAIL_USER"].ToString() == "0")
                    {
                        iSendMailExternally = 0;
                    }
                }

                //INBOX =1
                iMailFolderID = 1;

                //INTERNAL=0, EXTERNAL = 1
                iMailType = 0;

                //STATUS (WHETHER MAIL READ/UNREAD) OF the recepient = 0        
                if (sUpdateSql != "")
                {
                    // The array length decides how many statements ExecuteSQL receives, so the
                    // third slot exists only when sUpdateSql has text to fill it.
                    sSQLSave = new string[3];
                }
                else
                {
                    sSQLSave = new string[2];
                }
                //NO ATTACHMENT = 0;
                iObjType = 0;

                //NO ATTACHMENT = 0;
                iObjID = 0;

                //NOMARL = 0
                iPriority = 0;

                // The header row uses a fixed sender literal and the local time formatted as
                // "yyyy/MM/dd HH:mm", without seconds. Subject and message have their quotes
                // doubled so they can sit inside the quoted literals.
                sSQLSave[0] =
                "INSERT INTO MAIL_BOX ( " +
                "MAIL_ID, " +
                "MAIL_FROM, " +
                "SUBJECT, " +
                "MESSAGE, " +
                "DATE_SENT, " +
                "OBJECT_TYPE, " +
                "OBJECT_ID, " +
                "PRIORITY) " +
                "VALUES (" +
                iMailID.ToString() + "," +
                "'" + From + "'," +
                "'" + CompileSingleQuoteForQuery(Subject) + "'," +
                "'" + CompileSingleQuoteForQuery(Message) + "'," +
                "'" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm") + "'," +
                iObjType.ToString() + "," +
                iObjID.ToString() + "," +
                iPriority.ToString() + ")";

                // MAIL_STATUS is always 0 and EXT_MAIL_PENDING takes the flag worked out above.
                // For example, a user value of "0" writes 0, and a recipient with no
                // CONFIG_EXTERNAL_MAIL row writes 2.
                sSQLSave[1] =
                "INSERT INTO MAIL_RECIPIENTS (" +
                "MAIL_ID, " +
                "MAIL_TO, " +
                "FOLDER_ID, " +
                "MAIL_MODE, " +
                "MAIL_STATUS, EXT_MAIL_PENDING ) VALUES (" +
                iMailID.ToString() + "," +
                "'" + CompileSingleQuoteForQuery(sTo) + "'," +
                iMailFolderID.ToString() + "," +
                iMailType.ToString() + "," +
                "0," + iSendMailExternally.ToString() + ")";

                // The caller's statement is added unchanged after the two inserts and runs in the
                // same ExecuteSQL call.
                if (sUpdateSql != "")
                {
                    sSQLSave[2] = sUpdateSql;
                }

                // All two or three statements are passed together, and any result other than 1 is
                // reported with the "Unable to send mail." prefix.
                iReturn = ExecuteSQL(sSQLSave, ref iRetVal, ref sErr);
                if (iReturn != 1)
                    throw new Exception("Unable to send mail. " + sErr);

                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }
        #endregion "Overload 4 End"

        #region "Overload 5"

        /// <summary>
        /// Works the same way as the overload above but never adds an extra statement, so
        /// ExecuteSQL always receives exactly the two mail inserts.
        /// </summary>
        private int SendMail(string sTo, string Subject, string Message, Enumerators.ExternalMailList eMailOption, ref string rsErr)
        {
            int iReturn = -1;
            int iMailID = 0;
            int iMailFolderID = 0;
            int iMailType = 0;
            int iObjType = 0;
            int iObjID = 0;
            int iPriority = 0;
            int[] iRetVal = new int[1];
            int iSendMailExternally = 2; //NULL = 2, Yes =1, NO =0
            string[] sSQLSave = null;
            string sErr = "";
            string From = "Wrench Admin";
            string[] sSQLCheckIfExternalsend = new string[1];
            System.Data.DataSet oDs = new System.Data.DataSet();

            try
            {
                if (sTo == "")
                    throw new Exception("Recipient name not specified.");

                iReturn = GetNewMailID(ref iMailID, ref sErr);
                if (iReturn != 1)
                    throw new Exception("Failed to get mail id. " + sErr);

                sSQLCheckIfExternalsend[0] =
                  "*,SELECT SEND_MAIL_GENERAL,SEND_MAIL_USER  " +
                  " FROM CONFIG_EXTERNAL_MAIL " +
                  " WHERE LOGIN_NAME ='" + CompileSingleQuoteForQuery(sTo) + "' AND OPERATION_id = " + ((int)eMailOption).ToString();
                iReturn = GetData(sSQLCheckIfExternalsend, ref oDs, ref sErr);
                // Resolves the flag by the same precedence as the other overload: only a "0" from
                // the user setting, or from the general setting when the user value is empty,
                // changes it from 2 to 0.
                if (iReturn == 1 && oDs.Tables[0].Rows.Count > 0)
                {
                    if (oDs.Tables[0].Rows[0]["SEND_MAIL_USER"].ToString() == String.Empty)
                    {
                        if (oDs.Tables[0].Rows[0]["SEND_MAIL_GENERAL"].ToString() == String.Empty)
                        {
                            iSendMailExternally = 2;
                        }
                        else if (oDs.Tables[0].Rows[0]["SEND_MAIL_GENERAL"].ToString() == "0")
                        {
                            iSendMailExternally = 0;
                        }
                    }
                    else if (oDs.Tables[0].Rows[0]["SEND_MAIL_USER"].ToString() == "0")
                    {
                        iSendMailExternally = 0;
                    }
                }

                //INBOX =1
                iMailFolderID = 1;

                //INTERNAL=0, EXTERNAL = 1
                iMailType = 0;

                //STATUS (WHETHER MAIL READ/UNREAD) OF the recepient = 0        
                sSQLSave = new string[2];

                //NO ATTACHMENT = 0;
                iObjType = 0;

                //NO ATTACHMENT = 0;
                iObjID = 0;

                //NOMARL = 0
                iPriority = 0;

                sSQLSave[0] =
                "INSERT INTO MAIL_BOX ( " +
                "MAIL_ID, " +
                "MAIL_FROM, " +
                "SUBJECT, " +
                "MESSAGE, " +
                "DATE_SENT, " +
                "OBJECT_TYPE, " +
                "OBJECT_ID, " +
                "PRIORITY) " +
                "VALUES (" +
                iMailID.ToString() + "," +
                "'" + From + "'," +
                "'" + CompileSingleQuoteForQuery(Subject) + "'," +
                "'" + CompileSingleQuoteForQuery(Message) + "'," +
                "'" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm") + "'," +
                iObjType.ToString() + "," +
                iObjID.ToString() + "," +
                iPriority.ToString() + ")";

                sSQLSave[1] =
                "INSERT INTO MAIL_RECIPIENTS (" +
                "MAIL_ID, " +
                "MAIL_TO, " +
                "FOLDER_ID, " +
                "MAIL_MODE, " +
                "MAIL_STATUS, EXT_MAIL_PENDING ) VALUES (" +
                iMailID.ToString() + "," +
                "'" + CompileSingleQuoteForQuery(sTo) + "'," +
                iMailFolderID.ToString() + "," +
                iMailType.ToString() + "," +
                "0," + iSendMailExternally.ToString() + ")";

                // A failure here comes after GetNewMailID has already advanced the counter, so
                // that ID is left without rows.
                iReturn = ExecuteSQL(sSQLSave, ref iRetVal, ref sErr);
                if (iReturn != 1)
                    throw new Exception("Unable to send mail. " + sErr);

                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }
        #endregion "Overload 5 End"

        #region GetNewMailID
        /// <summary>
        /// Reads NEXT_MAIL_ID from SYS_COUNTERS into iMailID, then increments the stored counter.
        /// Callers should use iMailID only when the method returns 1.
        /// </summary>
        private int GetNewMailID(ref int iMailID, ref string rsErr)
        {
            int iReturn = -1;
            string[] sSQL = new string[1];
            int[] iRetVal = new int[1];
            DataSet oDs = new DataSet();

            try
            {
                #region Get the Mail id
                sSQL[0] = "*, SELECT NEXT_MAIL_ID FROM SYS_COUNTERS";
                iReturn = GetData(sSQL, ref oDs, ref rsErr);
                if (iReturn != 1)
                    throw new Exception(rsErr);

                // Only the first row is used. A missing row is an error rather than a default of
                // zero.
                if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
                {
                    // The value goes through its string form, so a null or non-numeric counter
                    // makes Convert.ToInt32 throw, and the catch turns that into a -1 return.
                    iMailID = Convert.ToInt32(oDs.Tables[0].Rows[0]["NEXT_MAIL_ID"].ToString());
                }
                else
                    throw new Exception("Error in getting new Mail ID");

                // Runs after the read, so the value handed back is the one stored before the
                // increment. For example, a stored 41 returns 41 and leaves 42.
                sSQL[0] = "Update SYS_COUNTERS Set NEXT_MAIL_ID = NEXT_MAIL_ID + 1";
                iReturn = ExecuteSQL(sSQL, ref iRetVal, ref rsErr);
                if (iReturn != 1)
                    throw new Exception(rsErr);

                // Besides ExecuteSQL succeeding, the first element it fills must be 1. Any other
                // value is treated as a failed update even though iMailID is already set.
                if (iRetVal[0] != 1)
                    throw new Exception("New Mail Id Updation Failed...");
                return 1;
                #endregion
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }
        #endregion

        #region Get_ObjectDetails
        /// <summary>
        /// Appends a labelled, CRLF-separated summary of one object to rsMessage. The object type
        /// is chosen by the codes DOC, TSK, MOM, DCN and DCR.
        /// </summary>
        private int Get_ObjectDetails(int iObject_Id, string sObjectType, ref string rsMessage, ref string rsErr)
        {
            int iReturn = -1;
            string[] sSQL = new string[1];
            System.Data.DataSet oDs = new System.Data.DataSet();

            // The type code picks both the query here and the fields used by the matching switch
            // further down.
            switch (sObjectType)
            {
                case "DOC":
                    sSQL[0] =
                        "*, SELECT ORDER_MASTER.ORDER_ID, ORDER_MASTER.ORDER_NO, ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, " +
                        "DOC_INFO.DOC_NO, DOC_INFO.DOC_DESCRIPTION FROM DOC_INFO INNER JOIN ORDER_MASTER " +
                        "ON DOC_INFO.ORDER_ID = ORDER_MASTER.ORDER_ID WHERE DOC_INFO.IDOC_ID = " + iObject_Id.ToString();
                    break;
                case "TSK":
                    sSQL[0] =
                        "*, SELECT WBS_DETAILS.TASK_NAME, WBS_HEADER.WBS_REF_NO, WBS_HEADER.WBS_NAME,  ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, ORDER_MASTER.ORDER_NO " +
                        " FROM WBS_DETAILS INNER JOIN WBS_HEADER " +
                        " ON  " +
                        "WBS_DETAILS.WBS_ID = WBS_HEADER.WBS_ID INNER JOIN ORDER_MASTER " +
                        "ON  " +
                        "ORDER_MASTER.ORDER_ID=WBS_HEADER.ORDER_ID  " +
                        "WHERE WBS_DETAILS.TASK_ID = " + iObject_Id.ToString();

                    break;
                case "MOM":
                    sSQL[0] =
                        "*,Select MOM_ID,MOM_REF_NO,OBJECT_ID,OBJECT_TYPE,BOARD_CODE,CREATED_ON,MOM_REL_ON,REMARKS,ADDL_DETAILS,CREATED_BY,APPROVED_ON,CONCLUSION " +
                        "From MOM_MASTER Where MOM_ID = " + iObject_Id.ToString();
                    break;
                case "DCN":
                    sSQL[0] =
                        "*,Select DCN_ID,DCN_REF_NO,IDOC_ID,DOC_REV_NO,RAISED_BY,RAISED_ON,APPROVED_BY,APPROVED_ON,CANCELLED_BY,CANCELLED_ON,SUBMITTED_BY,SUBMITTED_ON " +
                        "From DCN_MST Where DCN_ID = " + iObject_Id.ToString();
                    break;
                case "DCR":
                    sSQL[0] =
                        "*,Select DCR_ID,DCR_REF_NO,IDOC_ID,DOC_REV_NO,RAISED_BY,RAISED_ON,APPROVED_BY,APPROVED_ON,CANCELLED_BY,CANCELLED_ON,SUBMITTED_BY,SUBMITTED_ON,REVISE_AS_BUILT,REMARKS " +
                        "From DCR_MST Where DCR_ID=" + iObject_Id.ToString();
                    break;
            }
            try
            {
                // A GetData result other than 1 is passed straight back to the caller unchanged.
                // Only an exception is converted, and it keeps iReturn at -1.
                iReturn = GetData(sSQL, ref oDs, ref rsErr);
                if (iReturn != 1)
                {
                    return iReturn;
                }
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return iReturn;
            }


            // When the query succeeds but finds no row, iReturn is still 1 from GetData, so the
            // method reports success and leaves rsMessage as it was.
            if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
            {
                try
                {
                    switch (sObjectType)
                    {
                        case "DOC":
                            // Text is appended after whatever rsMessage already holds. For a
                            // document this adds " DOC NO. : ", a CRLF, then the description,
                            // project number and project name lines.
                            rsMessage = rsMessage + " DOC NO. : " + oDs.Tables[0].Rows[0]["DOC_NO"].ToString() + "\r\n" +
                                        " DOC DESC : " + oDs.Tables[0].Rows[0]["DOC_DESCRIPTION"].ToString() + "\r\n" +
                                        " Project Id. : " + oDs.Tables[0].Rows[0]["ORDER_NO"].ToString() + "\r\n" +
                                        " Project Name : " + oDs.Tables[0].Rows[0]["ORDER_NAME"].ToString();
                            break;
                        case "TSK":
                            rsMessage = rsMessage + " TASK NAME : " + oDs.Tables[0].Rows[0]["TASK_NAME"].ToString() + "\r\n" +
                                        " WBS CODE : " + oDs.Tables[0].Rows[0]["WBS_REF_NO"].ToString() + "\r\n" +
                                        " WBS NAME : " + oDs.Tables[0].Rows[0]["WBS_NAME"].ToString() + "\r\n" +
                                        " Project Id. : " + oDs.Tables[0].Rows[0]["ORDER_NO"].ToString() + "\r\n" +
                                        " Project Name : " + oDs.Tables[0].Rows[0]["ORDER_NAME"].ToString();
                            break;
                        case "MOM":
                            rsMessage = rsMessage + " MOM REF NO. : " + oDs.Tables[0].Rows[0]["MOM_REF_NO"].ToString() + "\r\n" +
                                        " CREATED ON : " + oDs.Tables[0].Rows[0]["CREATED_ON"].ToString() + "\r\n" +
                                        " REMARKS : " + oDs.Tables[0].Rows[0]["REMARKS"].ToString() + "\r\n" +
                                        " ADDL DETAILS : " + oDs.Tables[0].Rows[0]["ADDL_DETAILS"].ToString();
                            break;
                        case "DCN":
                            rsMessage = rsMessage + " DCN REF NO. : " + oDs.Tables[0].Rows[0]["DCN_REF_NO"].ToString() + "\r\n" +
                                        " RAISED BY : " + oDs.Tables[0].Rows[0]["RAISED_BY"].ToString() + "\r\n" +
                                        " RAISED ON : " + oDs.Tables[0].Rows[0]["RAISED_ON"].ToString();
                            break;
                        case "DCR":
                            rsMessage = rsMessage + " DCR REF NO. : " + oDs.Tables[0].Rows[0]["DCR_REF_NO"].ToString() + "\r\n" +
                                        " RAISED BY : " + oDs.Tables[0].Rows[0]["RAISED_BY"].ToString() + "\r\n" +
                                        " RAISED ON : " + oDs.Tables[0].Rows[0]["RAISED_ON"].ToString();
                            break;

                    }
                }
                catch
                {
                    // A failure while reading a column wipes the whole message, including any text
                    // the caller passed in, and the method still returns 1.
                    rsMessage = "";
                }
                iReturn = 1;
            }
            return iReturn;
        }
        #endregion

        #region Get_ObjectName
        /// <summary>
        /// Maps the same five type codes to lowercase words for display. Any other code, null
        /// included, gives an empty string.
        /// </summary>
        private string Get_ObjectName(string sObjectType)
        {
            string sReturn = "";
            switch (sObjectType)
            {
                case "DOC":
                    sReturn = "document";
                    break;
                case "TSK":
                    sReturn = "task";
                    break;
                case "MOM":
                    sReturn = "mom";
                    break;
                case "DCN":
                    sReturn = "dcn";
                    break;
                case "DCR":
                    sReturn = "dcr";
                    break;
            }
            return sReturn;
        }
        #endregion
        #endregion






        #region Copy Bulk

        /// <summary>
        /// Copies each listed document, revision, associated file or plain file into
        /// rsBulkCopyLocation. The outcome for each source row is recorded in roDsCopyInfo. Once
        /// the query stage succeeds the method returns 1, even if some or all individual copies
        /// failed.
        /// </summary>
        private int Copy_Bulk(DataTable oDtDocs, ref string rsBulkCopyLocation, ref DataSet roDsCopyInfo, string sToUserName, ref string rsErr)
        {

            int iReturn = -1;
            int iCopiedFlag = 1;
            int iNotCopiedFlag = -1;
            int iDocId = 0;
            int iFileId = 0;
            string sOrigFileName = "";
            string sTargetFile = "";
            // Each filter starts as a complete condition so every input row can append " OR ..."
            // with no first-item special case. For example, one row with IDOC_ID 5 and REV_NO 2
            // gives " IDOC_ID = -999 OR (IDOC_ID = 5 AND REVISION_NO=2)".
            string sWhereDocs = " IDOC_ID = " + (-999).ToString();
            string sWhereAssoDocs = " DOC_ID_ASSO = " + (-999).ToString();
            string sWhereFiles = " [FILE_ID] = " + (-999).ToString();
            string[] sSQL = new string[1];

            try
            {
                // An empty input returns 1 straight away, before the folder check, and leaves
                // roDsCopyInfo untouched.
                if (oDtDocs.Rows.Count == 0)
                    return 1;

                if (rsBulkCopyLocation.Equals("") || !Directory.Exists(rsBulkCopyLocation))
                    throw new Exception("Failed to find a location to copy out");

                // Because the location is passed by ref, the trailing backslash added here is also
                // seen by the caller.
                if (!rsBulkCopyLocation[rsBulkCopyLocation.Length - 1].ToString().Equals("\\"))
                    rsBulkCopyLocation = rsBulkCopyLocation + "\\";

                // Each input row must have IDOC_ID, REV_NO, DOC_ID_ASSO and FILE_ID columns, and
                // their values are placed into the SQL text as they are.
                foreach (DataRow oRow in oDtDocs.Rows)
                {
                    sWhereDocs = sWhereDocs + " OR (IDOC_ID = " + oRow["IDOC_ID"].ToString() + " AND REVISION_NO=" + oRow["REV_NO"].ToString() + ")";
                    sWhereAssoDocs = sWhereAssoDocs + " OR DOC_ID_ASSO = " + oRow["DOC_ID_ASSO"].ToString();
                    sWhereFiles = sWhereFiles + " OR FILE_ID = " + oRow["FILE_ID"].ToString();
                }

                // The four branches are tagged MAIN_DOC, MAIN_DOC_REV, ASSO_FILE and SIMPLE_FILE.
                // Plain files report their own FILE_ID as IDOC_ID and EXT_FILE_ID as FILE_ID.
                // UNION also drops rows that are exact duplicates across branches.
                sSQL[0] = 
                        "*, SELECT " +
                        "IDOC_ID, DOC_NO, DOC_DESCRIPTION, ORIGINAL_F_NAME, [FILE_ID], 'MAIN_DOC' AS DOC_TYPE FROM DOC_INFO WHERE " + sWhereDocs +
                        " UNION " +
                        "SELECT IDOC_ID, DOC_NO, DOC_DESCRIPTION, ORIGINAL_F_NAME, [FILE_ID], 'MAIN_DOC_REV' AS DOC_TYPE FROM DOC_INFO_REV WHERE " + sWhereDocs +
                        " UNION " +
                        "SELECT DOC_ID_ASSO AS IDOC_ID, '' AS DOC_NO, [DESCRIPTION] AS DOC_DESCRIPTION, ORIGINAL_F_NAME, [FILE_ID], 'ASSO_FILE' AS DOC_TYPE FROM DOC_INFO_ASSO WHERE " + sWhereAssoDocs +
                        " UNION " +
                        "SELECT [FILE_ID] AS IDOC_ID, '' AS DOC_NO, '' AS DOC_DESCRIPTION, ORIGINAL_F_NAME, EXT_FILE_ID AS [FILE_ID], 'SIMPLE_FILE' AS DOC_TYPE FROM DOC_INFO_FILE WHERE " + sWhereFiles;

                iReturn = GetData(sSQL, ref roDsCopyInfo, ref rsErr);

                if (iReturn != 1)
                    throw new Exception(rsErr);

                // Finding no row at all is an error, even though individual input rows may simply
                // have no match.
                if (roDsCopyInfo == null || roDsCopyInfo.Tables.Count == 0 || roDsCopyInfo.Tables[0].Rows.Count == 0)
                    throw new Exception("Failed to retrive doucment details");

                // The three result columns are added untyped. IS_COPIED holds "1" or "-1",
                // TARGET_PATH is set only when a copy is tried, and FAILURE holds the reason or an
                // empty string.
                roDsCopyInfo.Tables[0].Columns.Add("IS_COPIED");
                roDsCopyInfo.Tables[0].Columns.Add("TARGET_PATH");
                roDsCopyInfo.Tables[0].Columns.Add("FAILURE");

                // Accepting changes clears the row states left after the load and the new columns,
                // so what callers later see reflects the outcome written below.
                roDsCopyInfo.AcceptChanges();

                foreach (DataRow oRow in roDsCopyInfo.Tables[0].Rows)
                {
                    iDocId = Convert.ToInt32(oRow["IDOC_ID"].ToString());
                    iFileId = Convert.ToInt32(oRow["FILE_ID"].ToString());
                    sOrigFileName = oRow["ORIGINAL_F_NAME"].ToString();

                    // The check uses sToUserName against each row's IDOC_ID, which for plain files
                    // is the file's own ID. A result below 1 marks the row as refused and skips
                    // the copy.
                    iReturn = getDocAccess(sToUserName, iDocId, DOC_COPY, ref rsErr);

                    if (iReturn < 1)
                    {
                        oRow["FAILURE"] = "Permission not granted";
                        oRow["IS_COPIED"] = iNotCopiedFlag.ToString();
                    }
                    else if (!IsPathInsideFolder(rsBulkCopyLocation, rsBulkCopyLocation + sOrigFileName))
                    {
                        // Reached when the original file name would resolve outside the target
                        // folder, for example a name containing "..\".
                        oRow["FAILURE"] = "Invalid file name";
                        oRow["IS_COPIED"] = iNotCopiedFlag.ToString();
                    }
                    else
                    {
                        sTargetFile = rsBulkCopyLocation + sOrigFileName;
                        // Adds a numbered suffix if the name is already taken, so an earlier copy
                        // in the same batch or an existing file is not overwritten.
                        sTargetFile = ResolvePath(sTargetFile);
                        oRow["TARGET_PATH"] = sTargetFile;

                        // A failure is recorded on the row along with rsErr, and the loop moves
                        // on. The shared rsErr therefore holds the message from the most recent
                        // failing call.
                        iReturn = Copy(iFileId, sTargetFile, ref rsErr);
                        if (iReturn != 1)
                        {
                            oRow["FAILURE"] = "Failed to attach file." + rsErr;
                            oRow["IS_COPIED"] = iNotCopiedFlag.ToString();
                        }
                        else
                        {
                            oRow["FAILURE"] = "";
                            oRow["IS_COPIED"] = iCopiedFlag.ToString();
                            oRow.AcceptChanges();
                        }
                    }
                }

                // Commits all per-row outcomes, the failed ones included, which were not accepted
                // one by one.
                roDsCopyInfo.AcceptChanges();

                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }
        #endregion





        #region  Copy_NonDp_DPReset_Doc

        /// <summary>
        /// Returns true only when vsPath resolves to something strictly inside vsFolder. Any
        /// exception from resolving either path, such as illegal characters, returns false.
        /// </summary>
        private bool IsPathInsideFolder(string vsFolder, string vsPath)
        {
            try
            {
                // GetFullPath collapses "." and ".." segments, so a path like C:\Out\..\x.txt
                // becomes C:\x.txt and fails the prefix test against C:\Out\.
                string sFolder = Path.GetFullPath(vsFolder);
                if (!sFolder.EndsWith("\\"))
                    sFolder += "\\";

                string sPath = Path.GetFullPath(vsPath);
                // The length test rejects the folder itself, and the comparison ignores case,
                // which matches how Windows paths are compared.
                return sPath.Length > sFolder.Length && sPath.StartsWith(sFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns vsPath unchanged if no file exists there. Otherwise it tries numbered names
        /// until it finds one not on disk.
        /// </summary>
        private string ResolvePath(string vsPath)
        {

            int iCount = 0;
            string sExtn = "";
            string sNewPath = "";
            string sOldName = "";
            string sRevNo = "";

            while (File.Exists(vsPath))
            {
                iCount++;

                sOldName = Path.GetFileNameWithoutExtension(vsPath);
                sExtn = Path.GetExtension(vsPath);
                sNewPath = Path.GetDirectoryName(vsPath);

                // GetDirectoryName already drops the final separator except at a drive root, so
                // one is added back before the name is joined on.
                if (!sNewPath[sNewPath.Length - 1].ToString().Equals("\\"))
                {
                    sNewPath += "\\";
                }

                // The counter is zero-padded to three digits, so the first retry is _001.
                sRevNo = iCount.ToString("000");



                // After the first retry the name already ends in the four characters "_NNN", so
                // they are cut before the new number is added. For example, report.pdf becomes
                // report_001.pdf, and if that exists it becomes report_002.pdf, not
                // report_001_002.pdf.
                if (iCount > 1)
                {
                    sOldName = sOldName.Substring(0, sOldName.Length - 4);

                    sOldName = sOldName + "_" + sRevNo;
                }
                else
                {
                    sOldName = sOldName + "_" + sRevNo;
                }

                sOldName += sExtn;

                vsPath = sNewPath + sOldName;

            }
            return vsPath;

        }

        #endregion






        #region GetServiceInstalledPath()
        /// <summary>
        /// Returns the application's startup folder with exactly one trailing backslash, ready to
        /// have a file name appended.
        /// </summary>
        private string GetServiceInstalledPath()
        {
            string sLogPath = Application.StartupPath;
            if (!sLogPath[sLogPath.Length - 1].ToString().Equals("\\"))
                sLogPath += "\\";

            return sLogPath;
        }
        #endregion





        #region FetchMails
        /// <summary>
        /// Checks that mail is configured for either a project or a genealogy, then collects the
        /// server, account and deletion settings and passes them to FetchPop3Mails. It returns 1
        /// only when that call leaves at least one mail row.
        /// </summary>
        private int FetchMails(bool blnProjectDependent, int iProjectID, int iGenokey, ref string sLog, ref string rsErr)
        {
            int iReturn = -1;
            int iMailclientType = -1;
            int iDelMailCount = -1;
            int[] iRetVal = new int[1];

            String[] sSQL = new String[1];
            string sMailId = string.Empty;
            string sPassword = string.Empty;
            string sPopServer = string.Empty;
            string sAuth = string.Empty;
            string sSmtpServer = string.Empty;
            string sSSLConnect = string.Empty;
            string sSmtpPort = string.Empty;
            string sPop3Port = string.Empty;
            string sMailSignature = string.Empty;
            string sGenDesc = string.Empty;
            string sProjectShortCode = string.Empty;
            string sSenderMailId = string.Empty;

            System.Data.DataSet oDsOrderProp = new System.Data.DataSet();
            System.Data.DataSet oDsMailServer = new System.Data.DataSet();
            System.Data.DataSet oDsOrder = new System.Data.DataSet();
            System.Data.DataSet oDsGen = new System.Data.DataSet();
            System.Data.DataSet oDsUser = new System.Data.DataSet();

            string sPop3Server = string.Empty;
            int iPop3Port = 110;

            DataSet oDsOrderProjectType = new DataSet();
            DataSet oDsServerInfo = new DataSet();

            string sOrderProjectTypeDesc = string.Empty;
            string sOrderProjectTypeCode = string.Empty;

            try
            {

                #region Checking for Already Configured Mail id in the project/Genealogy

                // A project call needs a positive iProjectID. Without a project flag, a positive
                // iGenokey is needed, and if neither applies the method fails with the genealogy
                // message.
                if (blnProjectDependent)
                {
                    if (!(iProjectID > 0))
                    {
                        rsErr = "Project ID is mandatory for project dependent documents.";
                        throw new Exception(rsErr);
                    }

                    // Only the project's MAIL_GENO_KEY is checked here. The mail account itself is
                    // read later from the project details query.
                    sSQL[0] = "*,SELECT MAIL_GENO_KEY,ISNULL(REV_SERIES_ID,0) AS REV_SERIES_ID FROM ORDER_MASTER WHERE ORDER_ID = " + iProjectID.ToString();
                    iReturn = GetData(sSQL, ref oDsOrderProp, ref rsErr);
                    // Only a return of -1 skips the check. Any other result, or finding no row,
                    // lets processing go on without raising the error.
                    if (iReturn != -1)
                    {
                        if (oDsOrderProp != null && oDsOrderProp.Tables.Count > 0 && oDsOrderProp.Tables[0].Rows.Count > 0)
                        {
                            // An empty key or a key of "0" both count as not configured.
                            if (oDsOrderProp.Tables[0].Rows[0]["MAIL_GENO_KEY"] == null ||
                                oDsOrderProp.Tables[0].Rows[0]["MAIL_GENO_KEY"].ToString() == string.Empty ||
                                oDsOrderProp.Tables[0].Rows[0]["MAIL_GENO_KEY"].ToString().Equals("0"))
                            {
                                rsErr = "You have not configured the Incoming/Outgoing Mail id in this project. Please  configure the same and try again.";
                                throw new Exception(rsErr);
                            }
                        }
                    }
                }
                else if (iGenokey > 0)
                {
                    sSQL[0] = "*,SELECT * FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenokey.ToString();
                    iReturn = GetData(sSQL, ref oDsOrderProp, ref rsErr);
                    if (iReturn != -1)
                    {
                        if (oDsOrderProp != null && oDsOrderProp.Tables.Count > 0 && oDsOrderProp.Tables[0].Rows.Count > 0)
                        {
                            // && binds tighter than ||, so the error is raised when the value is
                            // null, or when IN_MAIL_ID is empty and GENO_CORRES is positive. An
                            // empty IN_MAIL_ID with GENO_CORRES of 0 passes.
                            if (oDsOrderProp.Tables[0].Rows[0]["IN_MAIL_ID"] == null ||
                                oDsOrderProp.Tables[0].Rows[0]["IN_MAIL_ID"].ToString() == string.Empty &&
                                Convert.ToInt32(oDsOrderProp.Tables[0].Rows[0]["GENO_CORRES"].ToString()) > 0)
                            {
                                rsErr = "You have not configured the Incoming/Outgoing Mail id in the default properties of this genealogy. Please  configure the same and try again.";
                                throw new Exception(rsErr);
                            }
                        }
                    }
                }
                else
                {
                    rsErr = "Please  select a correspondence Genealogy.";
                    throw new Exception(rsErr);
                }

                // Reseting the dataset. It will be used for other query
                oDsOrderProp = null;                

                #endregion

                #region Collecting Mail Server properties (Applicable for both project dependent and independent)
                // The fetch server and port come from SYS_CONFIG for both kinds of mailbox. If the
                // query fails or finds no row, the server stays empty and the port stays 110.
                sSQL[0] = "*,SELECT MAIL_FETCH_SERVER_NAME, MAIL_FETCH_PORT FROM SYS_CONFIG";
                if (GetData(sSQL, ref oDsMailServer, ref rsErr) > 0)
                {
                    if (oDsMailServer != null && oDsMailServer.Tables.Count > 0 && oDsMailServer.Tables[0].Rows.Count > 0)
                    {
                        sPopServer = oDsMailServer.Tables[0].Rows[0]["MAIL_FETCH_SERVER_NAME"].ToString();
                        // TryParse sets its out value to 0 when parsing fails, so an unreadable
                        // stored port becomes 0 rather than keeping the 110 default.
                        Int32.TryParse(oDsMailServer.Tables[0].Rows[0]["MAIL_FETCH_PORT"].ToString(), out iPop3Port);
                    }
                }
                #endregion

                #region Project dependent properties
                if (blnProjectDependent)
                {
                    iMailclientType = (int)Enumerators.Objects.Project;

                    #region Project Details                

                    // The INNER JOIN on CUSTOMER_MSTR means a project with no matching customer
                    // returns no row, which leaves the account and password empty.
                    sSQL[0] = "*," +
                              "SELECT " +
                              "ORDER_MASTER.ORDER_ID, ORDER_MASTER.ORDER_NO, " +
                              "ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, " +
                              "ORDER_MASTER.ORDER_SHORT_DESCRIPTION AS ORDER_DESC, " +
                              "ORDER_MASTER.START_DATE, ORDER_MASTER.END_DATE, " +
                              "ORDER_MASTER.PROJECT_MANAGER AS PM_NAME, " +
                              "ORDER_MASTER.PM_DESIGNATION, " +
                              "ORDER_MASTER.REV_SERIES_ID, " +
                              "ORDER_MASTER.CUSTOMER AS CUSTOMER_CODE, " +
                              "ORDER_MASTER.ORDER_STATUS AS STATUS, " +
                              "ORDER_MASTER.MAN_HOUR_RATE, ORDER_MASTER.AGING_DAYS, " +
                              "ORDER_MASTER.REMARKS, " +
                              "REV_SERIES_HDR_MST.DESCR, " +
                              "CUSTOMER_MSTR.NAME, " +
                              "USER_MSTR.USER_NAME AS PE_NAME , " +
                              "ORDER_MASTER.MAIL_ID,ORDER_MASTER.MAIL_PASSWORD,ORDER_MASTER.DELETE_MAILS,ORDER_MASTER.MAIL_GENO_KEY " +
                              "FROM " +
                              "ORDER_MASTER " +
                              "INNER JOIN CUSTOMER_MSTR ON ORDER_MASTER.CUSTOMER = CUSTOMER_MSTR.CUSTOMER_CODE  " +
                              "LEFT OUTER JOIN  " +
                              "USER_MSTR ON ORDER_MASTER.PROJECT_MANAGER = USER_MSTR.LOGIN_NAME " +
                              "LEFT OUTER JOIN  " +
                              "REV_SERIES_HDR_MST ON  ORDER_MASTER.REV_SERIES_ID = REV_SERIES_HDR_MST.REV_SERIES_ID   " +
                              "WHERE (ORDER_MASTER.ORDER_ID =" + iProjectID.ToString() + ")";
                    iReturn = GetData(sSQL, ref oDsOrder, ref rsErr);
                    if (iReturn == -1)
                    {
                        throw new Exception(rsErr);
                    }
                    if (oDsOrder != null && oDsOrder.Tables.Count > 0 && oDsOrder.Tables[0].Rows.Count > 0)
                    {
                        sMailId = oDsOrder.Tables[0].Rows[0]["MAIL_ID"].ToString();
                        sPassword = oDsOrder.Tables[0].Rows[0]["MAIL_PASSWORD"].ToString();

                        // An empty DELETE_MAILS keeps the -1 set at the start, and the same holds
                        // in the genealogy branch.
                        if (oDsOrder.Tables[0].Rows[0]["DELETE_MAILS"].ToString() != string.Empty)
                        {
                            iDelMailCount = Convert.ToInt32(oDsOrder.Tables[0].Rows[0]["DELETE_MAILS"].ToString());
                        }
                    }

                    #endregion

                    oDsOrderProp = null;
                }
                #endregion

                #region Non Project dependent
                else
                {
                    // The genealogy row is read again and the check above is repeated before its
                    // account fields are taken.
                    iMailclientType = (int)Enumerators.Objects.Genealogy;

                    sSQL[0] = "*,SELECT * FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenokey.ToString();
                    iReturn = GetData(sSQL, ref oDsOrderProp, ref rsErr);
                    if (iReturn != -1)
                    {
                        if (oDsOrderProp != null && oDsOrderProp.Tables.Count > 0 && oDsOrderProp.Tables[0].Rows.Count > 0)
                        {
                            if (oDsOrderProp.Tables[0].Rows[0]["IN_MAIL_ID"] == null ||
                                oDsOrderProp.Tables[0].Rows[0]["IN_MAIL_ID"].ToString() == string.Empty &&
                                Convert.ToInt32(oDsOrderProp.Tables[0].Rows[0]["GENO_CORRES"].ToString()) > 0)
                            {
                                rsErr = "You have not configured the Incoming/Outgoing Mail id in the default properties of this genealogy. Please  configure the same and try again.";
                                throw new Exception(rsErr);
                            }


                            // The account and password are read from IN_MAIL_ID and PASSWORD in
                            // DP_LEVEL_DOC.
                            sMailId = oDsOrderProp.Tables[0].Rows[0]["IN_MAIL_ID"].ToString();
                            sSmtpServer = oDsOrderProp.Tables[0].Rows[0]["OUT_MAIL_ID"].ToString();
                            sPassword = oDsOrderProp.Tables[0].Rows[0]["PASSWORD"].ToString();

                            if (oDsOrderProp.Tables[0].Rows[0]["DELETE_MAILS"].ToString() != string.Empty)
                            {
                                iDelMailCount = Convert.ToInt32(oDsOrderProp.Tables[0].Rows[0]["DELETE_MAILS"].ToString());
                            }
                        }
                    }

                }
                #endregion

                DataSet oDsMails = new DataSet();
                // The project ID and genealogy key are both passed whichever branch ran, along
                // with the client type chosen above.
                iReturn = FetchPop3Mails(ref oDsMails, sMailId, sPassword, sPopServer, iPop3Port, iGenokey,
                                         iMailclientType, iProjectID, iDelMailCount, ref sLog, ref rsErr);

                // The return value of FetchPop3Mails is not checked. Success depends only on
                // oDsMails holding a row, so a fetch that yields no rows is reported as "Unable to
                // read mail details from mail server."
                if (oDsMails == null || oDsMails.Tables.Count == 0 || oDsMails.Tables[0].Rows.Count == 0)
                {
                    rsErr = "Unable to read mail details from mail server.";
                    throw new Exception(rsErr);
                }

                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }
        #endregion





        #region CompileSpecialCharacter
        /// <summary>
        /// Removes every '&lt;', '&gt;' and ',' character. For example, "A &lt;b&gt;, c" becomes
        /// "Ab c". A null input makes Replace throw, and the catch then returns null.
        /// </summary>
        public string CompileSpecialCharacter(string vsInput)
        {
            string sReturn = string.Empty;
            try
            {
                if (vsInput == string.Empty)
                    return vsInput;

                sReturn = vsInput;
                sReturn = sReturn.Replace("<", "");
                sReturn = sReturn.Replace(">", "");
                sReturn = sReturn.Replace(",", "");
                return sReturn;
            }
            catch (Exception)
            {
                return sReturn;
            }

        }
        #endregion CompileSpecialCharacter

        #region CompileSingleQuoteForQuery
        /// <summary>
        /// Doubles every single quote so the text can sit inside a quoted SQL literal; for example,
        /// it's becomes it''s. Empty input comes back as is, and null comes back as null through
        /// the catch.
        /// </summary>
        public string CompileSingleQuoteForQuery(string vsInput)
        {
            string sReturn = string.Empty;
            try
            {
                if (vsInput == string.Empty)
                    return vsInput;

                sReturn = vsInput;
                sReturn = sReturn.Replace("'", "''");
                return sReturn;
            }
            catch (Exception)
            {
                return sReturn;
            }
        }
        #endregion CompileSingleQuoteForQuery
    }
}
