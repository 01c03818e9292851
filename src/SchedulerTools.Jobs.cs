/*
 * Runs scheduled maintenance jobs on the shared SchedulerTools class. The jobs send reply
 * notifications for correspondence, archive items and mark documents obsolete, call publishing
 * servers, fetch mails, auto-delete old mails, clear cache folders, start workflows for due tasks
 * and build thumbnails. Most jobs read or change the database through GetData and ExecuteSQL. They
 * return 1 or -1 and pass results back through ref strings: a log the job adds to and an error
 * message. Most catch their own exceptions and turn them into that message. ClearCache calls
 * ClearJvueCache, AutoScheduleTasks calls ScheduleTasks, and HandlePDFQueue wraps
 * ProcessDocumentQueue. AutoFetchMails sets the iGenokey and iLinkReply fields before each
 * FetchMails call, so those assignments must stay ahead of the call.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;
using System.Collections;
using Nucleus_GateWay;
using ZenteVik.SatelliteServer;
using System.Drawing;
using System.Collections.Generic;

namespace ZenteVik
{
    /// <summary>
    /// Summary description for SchedulerTools.
    /// </summary>
    public partial class SchedulerTools
    {
        # region "PUBLIC FUNCTIONS"

        /// <summary>
        /// Sends reminder mails for correspondence that needs a reply and has none yet. Each
        /// notification row is checked against three date rules, all compared by calendar day
        /// through "dd-MMM-yyyy" strings. A mail goes out on the expected reply date when
        /// SEND_MAIL_ON_REPLY_DATE is 1. One goes out DAYS_WHEN_DELAYED days after a reply date
        /// that has passed, and one goes out DAYS_BEFORE_REPLY_DATE days before a reply date still
        /// ahead. The result is 1 even when single sends fail. Those failures appear only in
        /// sLogMessage.
        /// </summary>
        public int CorrespondenceNotification(ref string sLogMessage, ref string rsErr)
        {
            int nReturnStatus = -1;
            int nResult = 0;
            string sSendError = "";
            string[] sSQL = new string[2];
            int[] iOutRows = new int[1];
            DataSet oDataSet = new DataSet();
            try
            {
                string sHour = (oDatabaseType == DatabaseType.SQLServer) ? "hour" : "'h'";

                sSQL[0] = "*, SELECT ON_REPLY_DATE AS SEND_MAIL_ON_REPLY_DATE, DAYS_AFTER_REPLY_DATE AS DAYS_WHEN_DELAYED, DAYS_BEFORE_REPLY_DATE, CORR_NOTIFICATION.SUBJECT, CORR_NOTIFICATION.MESSGE,EXPECTED_REPLY_RECEIPT_DATE AS RCV_BACK_DATE,CORR_NOTIFICATION.CORR_ID AS MAIL_ID " +
               " FROM DOC_CORRESPONDENCE " +
               " INNER JOIN CORR_NOTIFICATION  ON DOC_CORRESPONDENCE.CORR_ID = CORR_NOTIFICATION.CORR_ID AND  REPLY_REQUIRED=1 AND EXPECTED_REPLY_RECEIPT_DATE IS NOT NULL AND ISNULL(REPLY_STATUS,0)=0";

                sSQL[1] = "*, SELECT LOGIN_NAME,CORR_NOTIFICATION_USERS.CORR_ID AS MAIL_ID " +
               " FROM DOC_CORRESPONDENCE " +
               " INNER JOIN CORR_NOTIFICATION_USERS  ON DOC_CORRESPONDENCE.CORR_ID = CORR_NOTIFICATION_USERS.CORR_ID AND  REPLY_REQUIRED=1 AND EXPECTED_REPLY_RECEIPT_DATE IS NOT NULL AND ISnuLL(REPLY_STATUS,0)=0";

                // The first query fills Tables[0] with one row of settings per correspondence. The
                // second fills Tables[1] with its recipients, and both carry MAIL_ID as the key
                // between them.
                nReturnStatus = this.GetData(sSQL, ref oDataSet, ref rsErr);
                if (nReturnStatus == -1)
                {
                    sLogMessage = sLogMessage + "Failed: " + rsErr + "\n";
                    return nReturnStatus;
                }
                // An empty result is a normal outcome. It returns 1 with a status line instead of
                // an error.
                if (oDataSet == null || oDataSet.Tables.Count == 0 || oDataSet.Tables[0].Rows.Count == 0)
                {
                    nReturnStatus = 1;
                    sLogMessage = sLogMessage + "Status : No active notification pending.\n";
                    return nReturnStatus;
                }

                foreach (DataRow oDataRow in oDataSet.Tables[0].Rows)
                {
                    // When the flag is 1 but the reply date is not today, control falls to the
                    // else branch. The delayed and before-date rules still apply to that row.
                    if (Convert.ToInt32(oDataRow["SEND_MAIL_ON_REPLY_DATE"].ToString()) == 1 && oDataRow["RCV_BACK_DATE"].ToString() != string.Empty && Convert.ToDateTime(oDataRow["RCV_BACK_DATE"].ToString()).ToString("dd-MMM-yyyy") == DateTime.Now.ToString("dd-MMM-yyyy"))
                    {
                        // Picks this correspondence's recipients from the second table with a
                        // numeric filter such as "MAIL_ID=15". Each matching login gets its own
                        // mail.
                        DataRow[] oDataRowArray = oDataSet.Tables[1].Select("MAIL_ID=" + oDataRow["MAIL_ID"].ToString());
                        if (oDataRowArray.Length > 0)
                        {
                            Nucleus_GateWay oNucleusGateway = new Nucleus_GateWay();

                            List<string> sDistulist = new List<string>();

                            foreach (DataRow oDataRowArrayDisLis in oDataRowArray)
                            {
                                // nReturnStatus is overwritten by each send and reset to 1 at the
                                // end. Each send result is only logged or counted, and nResult
                                // counts the successful sends.
                                nReturnStatus = SendMail(oDataRowArrayDisLis["LOGIN_NAME"].ToString().Trim(), oDataRow["SUBJECT"].ToString(), oDataRow["MESSGE"].ToString(), Enumerators.ExternalMailList.Correspondance_Notification, ref sSendError);

                                if (nReturnStatus == -1)
                                {
                                    sLogMessage = sLogMessage + "Failed: " + sSendError + "\n";
                                }
                                else nResult++;
                            }
                        }
                    }
                    else
                    {
                        // The reply date has passed, time of day included. A mail goes out when
                        // the date plus DAYS_WHEN_DELAYED is today. For example, a date of the 1st
                        // with 5 days sends on the 6th.
                        if (Convert.ToDateTime(oDataRow["RCV_BACK_DATE"].ToString()) < DateTime.Now)
                        {
                            if (oDataRow["RCV_BACK_DATE"].ToString() != string.Empty && Convert.ToDateTime(oDataRow["RCV_BACK_DATE"].ToString()).AddDays(Convert.ToInt32(oDataRow["DAYS_WHEN_DELAYED"].ToString())).ToString("dd-MMM-yyyy") == DateTime.Now.ToString("dd-MMM-yyyy"))
                            {
                                DataRow[] oDataRowArray = oDataSet.Tables[1].Select("MAIL_ID=" + oDataRow["MAIL_ID"].ToString());
                                if (oDataRowArray.Length > 0)
                                {
                                    foreach (DataRow oDataRowArrayDisLis in oDataRowArray)
                                    {
                                        nReturnStatus = SendMail(oDataRowArrayDisLis["LOGIN_NAME"].ToString().Trim(), oDataRow["SUBJECT"].ToString(), oDataRow["MESSGE"].ToString(), Enumerators.ExternalMailList.Correspondance_Notification, ref sSendError);

                                        if (nReturnStatus == -1)
                                        {
                                            sLogMessage = sLogMessage + "Failed: " + sSendError + "\n";
                                        }
                                        else nResult++;
                                    }
                                }
                            }
                        }
                        else if (Convert.ToDateTime(oDataRow["RCV_BACK_DATE"].ToString()) > DateTime.Now)
                        {
                            // The reply date is still ahead. The day count is negated so the mail
                            // goes out that many days early. For example, a date of the 20th with
                            // 3 days sends on the 17th.
                            if (Convert.ToDateTime(oDataRow["RCV_BACK_DATE"].ToString()).AddDays((Convert.ToInt32(oDataRow["DAYS_BEFORE_REPLY_DATE"].ToString()) * -1)).ToString("dd-MMM-yyyy") == DateTime.Now.ToString("dd-MMM-yyyy"))
                            {
                                DataRow[] oDataRowArray = oDataSet.Tables[1].Select("MAIL_ID=" + oDataRow["MAIL_ID"].ToString());
                                if (oDataRowArray.Length > 0)
                                {
                                    foreach (DataRow oDataRowArrayDisLis in oDataRowArray)
                                    {
                                        nReturnStatus = SendMail(oDataRowArrayDisLis["LOGIN_NAME"].ToString().Trim(), oDataRow["SUBJECT"].ToString(), oDataRow["MESSGE"].ToString(), Enumerators.ExternalMailList.Correspondance_Notification, ref sSendError);

                                        if (nReturnStatus == -1)
                                        {
                                            sLogMessage = sLogMessage + "Failed: " + sSendError + "\n";
                                        }
                                        else nResult++;
                                    }
                                }
                            }
                        }
                    }
                }
                // The count covers all three rules together. A run where no date matches logs
                // "Mails Send : 0".
                sLogMessage = sLogMessage + "Mails Send : " + nResult.ToString() + "\n";
            }
            catch (Exception Ex)
            {
                // Mails already sent before the exception stay sent, but the count line is not
                // written.
                rsErr = Ex.Message;
                return -1;
            }
            nReturnStatus = 1;
            return nReturnStatus;
        }

        /// <summary>
        /// Marks documents obsolete through the OBSOLETE_OBJECT procedure with the 'DOC' argument.
        /// It writes the same "Items Archived" log text as ArchiveOutboxItems.
        /// </summary>
        public int ObsoleteDocument(ref string sLogMessage, ref string rsErr)
        {
            string[] sSqlArray = new string[] { "EXEC OBSOLETE_OBJECT 'DOC'" };
            int[] iArrRows = new int[1];
            int iReturn = -1;

            try
            {
                iReturn = ExecuteSQL(sSqlArray, ref iArrRows, ref rsErr);
                // Any result other than exactly 1 counts as failure. The log then carries the
                // error text from ExecuteSQL.
                if (iReturn != 1)
                {
                    sLogMessage = sLogMessage + " Error occured: " + rsErr + "\n";
                    return -1;
                }
                sLogMessage = sLogMessage + " Items Archived \n";
                return 1;
            }
            catch (System.Exception eX)
            {
                rsErr = eX.Message;
                return -1;
            }
        }

        /// <summary>
        ///  Autoarchive outbox items through the auto archival procedure.
        /// </summary>
        public int ArchiveOutboxItems(ref string sLogMessage, ref string rsErr)
        {
            string[] sSqlArray = new string[] { "EXEC AUTO_ARCHIVAL" };
            int[] iArrRows = new int[1];
            int iReturn = -1;

            try
            {
                iReturn = ExecuteSQL(sSqlArray, ref iArrRows, ref rsErr);
                // Any ExecuteSQL result other than 1 is treated as failure and logged with the
                // error text from ExecuteSQL.
                if (iReturn != 1)
                {
                    sLogMessage = sLogMessage + " Error occured: " + rsErr + "\n";
                    return -1;
                }
                sLogMessage = sLogMessage + " Items Archived \n";
                return 1;
            }
            catch (System.Exception eX)
            {
                rsErr = eX.Message;
                return -1;
            }
        }

        /// <summary>
        /// Handles the PDF conversion queue.
        /// </summary>
        public int HandlePDFQueue(ref string sLogData, ref string rsErr)
        {
            // A failed queue run passes its error text on in rsErr.
            sLogData = string.Empty;
            string sErr = string.Empty;
            // The log is cleared first, so text the caller had already gathered in sLogData is
            // lost. On success rsErr is left as it was.
            int iReturn = this.ProcessDocumentQueue(ref sLogData, ref sErr);
            if (iReturn == 1)
            {
                return 1;
            }

            else
            {
                rsErr = sErr;
                return -1;
            }
        }

        /// <summary>
        /// Processes the PDF queue by invoking the publishing servers that have pending conversion requests
        /// </summary>
        private int ProcessDocumentQueue(ref string sLogData, ref string sErr)
        {
            string[] sSql = new string[1];
            sErr = string.Empty;
            System.Data.DataSet oDs = null;
            WrenchServer oWServer = null;
            int iReturn = -1;
            try
            {
                // DISTINCT returns each publishing server that is not deleted once, however many
                // of its requests have status 0 or 2. Each server is therefore invoked at most
                // once per run.
                sSql[0] = "*,SELECT DISTINCT PM.PUBLISH_SERVER_URL,PM.PUBLISH_SERV_ID " +
                " FROM PUBLISH_MST PM" +
                " INNER JOIN PDF_CONVERSION_REQUEST PR " +
                " ON PM.PUBLISH_SERV_ID=PR.PUBLISH_SERV_ID " +
                " WHERE PM.IS_DELETED=0 AND (PR.STATUS=0 OR PR.STATUS=2)";
                if (GetData(sSql, ref oDs, ref sErr) == 1)
                {
                    if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
                    {
                        string sServerUrl = string.Empty;
                        string sServerMessage = string.Empty;
                        int nFlag = -1;
                        string[] arr = null;
                        foreach (DataRow oDr in oDs.Tables[0].Rows)
                        {
                            // A fresh argument array per server holds the server id and the
                            // literal "FORCE". It is passed together with a flag of -1 and an
                            // empty string.
                            arr = new string[2];
                            arr[0] = oDr["PUBLISH_SERV_ID"].ToString();
                            arr[1] = "FORCE";
                            sServerUrl = oDr["PUBLISH_SERVER_URL"].ToString();
                            // A new WrenchServer is created for each row with its Url set to that
                            // row's address. InvokePublisingServer's return value and
                            // sServerMessage are not read, so a server's reply does not change the
                            // result.
                            oWServer = new WrenchServer();
                            oWServer.Url = sServerUrl;
                            oWServer.InvokePublisingServer(nFlag, string.Empty, arr, sServerUrl, ref sServerMessage);
                        }
                    }
                }
                // The result is 1 even when the query fails or finds no servers. Only an exception
                // returns -1, with its message, and that exception also skips the servers still
                // left in the loop.
                iReturn = 1;
            }
            catch (Exception ex)
            {
                sErr = ex.Message;
            }
            return iReturn;
        }

        /// <summary>
        /// Fetches mails in two passes: first for projects, then for level documents. A project
        /// qualifies when its ORDER_MASTER row has AUTO_FETCH_MAILS = 1, ORDER_STATUS other than 1
        /// and a mail key. The document pass covers DP_LEVEL_DOC rows with AUTO_FETCH_MAILS = 1 and
        /// a non-empty IN_MAIL_ID. The results of the FetchMails calls are not checked. The job
        /// returns -1 only when a query fails or an exception occurs.
        /// </summary>
        public int AutoFetchMails(ref string sLog, ref string rsErr)
        {
            int nReturnStatus = -1;
            string[] strSqlArray = new string[1];
            DataSet oData = new DataSet();
            try
            {
                strSqlArray[0] = "*,SELECT ORDER_ID, ORDER_NO , MAIL_GENO_KEY,LINK_REPLY FROM ORDER_MASTER WHERE AUTO_FETCH_MAILS = 1 AND ORDER_STATUS <> 1 AND MAIL_GENO_KEY IS NOT NULL";

                nReturnStatus = GetData(strSqlArray, ref oData, ref rsErr);
                if (nReturnStatus == -1)
                {
                    // A failed query is rethrown so the catch puts its text into rsErr. A failure
                    // here also skips the document pass.
                    throw new Exception(rsErr);
                }
                else if (oData != null && oData.Tables.Count > 0 && oData.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow oRow in oData.Tables[0].Rows)
                    {
                        sLog = sLog + "Fetchmail started : Project No : " + oRow["ORDER_NO"].ToString();
                        // The iGenokey and iLinkReply fields are set for FetchMails to use. They
                        // must be assigned before the call on the next line.
                        iGenokey = Convert.ToInt32(oRow["MAIL_GENO_KEY"].ToString());
                        iLinkReply = Convert.ToInt32(oRow["LINK_REPLY"].ToString());
                        nReturnStatus = this.FetchMails(true, Convert.ToInt32(oRow["ORDER_ID"].ToString()), Convert.ToInt32(oRow["MAIL_GENO_KEY"].ToString()), ref sLog, ref rsErr);
                        sLog = sLog + "Fetchmail Finished : Project No : " + oRow["ORDER_NO"].ToString();
                    }
                }

                strSqlArray[0] = "*,SELECT GENO_KEY FROM DP_LEVEL_DOC WHERE AUTO_FETCH_MAILS = 1 AND ISNULL(IN_MAIL_ID,'')<>''";

                nReturnStatus = GetData(strSqlArray, ref oData, ref rsErr);
                if (nReturnStatus == -1)
                {
                    throw new Exception(rsErr);
                }
                else if (oData != null && oData.Tables.Count > 0 && oData.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow oRow in oData.Tables[0].Rows)
                    {
                        iGenokey = Convert.ToInt32(oRow["GENO_KEY"].ToString());
                        iLinkReply = -1;
                        // The document pass passes false and -2 in place of an order id, after
                        // setting iLinkReply to -1.
                        nReturnStatus = this.FetchMails(false, -2, Convert.ToInt32(oRow["GENO_KEY"].ToString()), ref sLog, ref rsErr);
                    }
                }

                return 1;
            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// Moves mails to the deleted state, FOLDER_ID 3 with MAIL_STATUS 2, once DATE_SENT plus a
        /// user's AUTO_MAIL_DEL_DAYS has passed. Adding an int to a datetime in SQL Server adds
        /// days, so a mail sent on the 1st with 30 days qualifies from the 31st. Rows with status
        /// 4, and rows already in folder 3 or at status 2, are left alone, so running the job again
        /// changes nothing for mails it already moved.
        /// </summary>
        public int MoveMailsToDeleteFolder(ref string sLogData, ref string sErr)
        {
            int inRetVal = -1;

            string strErr = "";
            int[] iRows = new int[1];
            string[] strSqlArray = new string[4];
            DataSet oData = new DataSet();

            try
            {
                // This update uses the recipient's own deletion days and records the recipient as
                // DELETED_BY.
                strSqlArray[0] = " UPDATE MAIL_RECIPIENTS  set Folder_id= 3, MAIL_STATUS = 2, DELETED_BY=MAIL_TO " +
                                 " WHERE MAIL_RECIPIENTS.MAIL_STATUS NOT IN (4) AND  MAIL_ID IN (SELECT DISTINCT  MBOX.MAIL_ID " +
                                 " FROM MAIL_BOX MBOX" +
                                 "   INNER JOIN USER_MSTR UM ON UM.LOGIN_NAME = MAIL_RECIPIENTS.MAIL_TO " +
                                 "   WHERE" +
                                 "   MBOX.MAIL_ID = MAIL_RECIPIENTS.MAIL_ID AND MAIL_RECIPIENTS.MAIL_STATUS NOT IN (4) AND(MBOX.DATE_SENT + UM.AUTO_MAIL_DEL_DAYS) <= GETDATE()" +
                                 "  AND MAIL_RECIPIENTS.Folder_id <> 3 AND " +
                                 "  MAIL_RECIPIENTS.MAIL_STATUS <> 2) ";
                // This update uses the sender's deletion days. It marks the mail's recipient rows
                // as deleted with the sender recorded in DELETED_BY.
                strSqlArray[1] = " UPDATE MAIL_RECIPIENTS  set Folder_id= 3, MAIL_STATUS = 2, DELETED_BY=(SELECT MAIL_FROM FROM MAIL_BOX WHERE MAIL_BOX.MAIL_ID =MAIL_RECIPIENTS.MAIL_ID )" +
                                 " WHERE MAIL_ID IN" +
                                 "  (SELECT MBOX.MAIL_ID" +
                                 " FROM MAIL_BOX MBOX INNER JOIN" +
                                 "   USER_MSTR UM ON UM.LOGIN_NAME = MBOX.MAIL_FROM" +
                                 " WHERE" +
                                 "  MAIL_RECIPIENTS.MAIL_ID = MBOX.MAIL_ID" +
                                 "   AND  " +
                                 "  MAIL_RECIPIENTS.MAIL_STATUS NOT IN (4) AND MBOX.MAIL_FROM = UM.LOGIN_NAME AND(MBOX.DATE_SENT + UM.AUTO_MAIL_DEL_DAYS) <= GETDATE()" +
                                 " AND MAIL_RECIPIENTS.Folder_id <> 3 AND " +
                                 "  MAIL_RECIPIENTS.MAIL_STATUS <> 2) ";
                // This update again uses the recipient's own setting. The recipient match is
                // written both in the join and in the WHERE clause.
                strSqlArray[2] = " UPDATE MAIL_RECIPIENTS SET MAIL_STATUS = 2,FOLDER_ID = 3, DELETED_BY = MAIL_TO" +
                                 " WHERE MAIL_ID IN" +
                                 " (SELECT MBOX.MAIL_ID FROM " +
                                 " MAIL_BOX MBOX" +
                                 " INNER JOIN USER_MSTR UM ON UM.LOGIN_NAME = MAIL_RECIPIENTS.MAIL_TO" +
                                 " WHERE" +
                                 " MAIL_RECIPIENTS.MAIL_ID = MBOX.MAIL_ID" +
                                 " AND MAIL_RECIPIENTS.MAIL_STATUS NOT IN (4) AND MAIL_RECIPIENTS.FOLDER_ID NOT IN (3) AND MAIL_RECIPIENTS.MAIL_TO = UM.LOGIN_NAME" +
                                 " AND(MBOX.DATE_SENT + UM.AUTO_MAIL_DEL_DAYS) <= GETDATE()" +
                                 " AND MAIL_RECIPIENTS.Folder_id <> 3 AND " +
                                 "  MAIL_RECIPIENTS.MAIL_STATUS <> 2) ";

                // The three updates go in one ExecuteSQL call, and only a negative result counts
                // as failure. The caller then sees a fixed message, because strErr is not copied
                // to sErr.
                if (this.ExecuteSQL(strSqlArray, ref iRows, ref strErr) < 0)
                {
                    throw new Exception("Error while updating data ");
                }
                sLogData = sLogData + "Mails Deleted Successfully.";
                inRetVal = 1;

            }
            catch (System.Exception oEx)
            {
                // inRetVal is still -1 at this point, so the caller receives failure.
                sErr = oEx.Message;
                return inRetVal;
            }

            return inRetVal;
        }
        /// <summary>
        /// This clearcache clears the cache files from folder TEMP.
        /// </summary>
        public int ClearCache(ref string rsErr)
        {
            int nReturnStatus = -1;
            string strDirectory = string.Empty;
            try
            {
                // GetServiceInstalledPath is joined to "TEMP" without a separator. The result is
                // the TEMP subfolder only when that path ends in one.
                strDirectory = GetServiceInstalledPath() + "TEMP";
                // GetFiles lists only the top level of the folder. A missing folder throws, which
                // returns -1 and skips the JVue cleanup.
                string[] sFileNames = Directory.GetFiles(strDirectory, "*.*");
                if (sFileNames != null)

                    for (int i = 0; i < sFileNames.Length; i++)
                    {
                        try
                        {
                            {
                                System.IO.FileInfo fileInfo = new System.IO.FileInfo(sFileNames[i]);
                                // A file qualifies when it was created at least 24 hours ago,
                                // measured from now and not by calendar day. Errors on single
                                // files are swallowed, so a locked file does not stop the rest.
                                if (fileInfo.CreationTime <= DateTime.Now.AddDays(-1))
                                    System.IO.File.Delete(sFileNames[i]);
                            }
                        }
                        catch
                        { }
                    }

                // ClearJvueCache's status and error text are passed through unchanged.
                nReturnStatus = ClearJvueCache(ref rsErr);
                if (nReturnStatus != 1)
                {
                    return nReturnStatus;
                }
                nReturnStatus = 1;
            }
            catch (System.Exception Ex)
            {
                rsErr = Ex.Message;
                return nReturnStatus;
            }
            return nReturnStatus;
        }

        /// <summary>
        /// this method gets the native server id from sys_config 
        /// </summary>
        public int GetNativeServerID()
        {
            List<string> sSQL = null;
            string strResultError = string.Empty;
            DataSet oResultArgs = new DataSet();
            int nReturn = -1;
            // Stays -1 when the query fails or returns no rows. The query's error text is dropped,
            // and an exception from GetData reaches the caller because there is no catch.
            int nNativeServerID = -1;

            try
            {
                sSQL = new List<string>();
                sSQL.Add("*,SELECT NATIVE_SERVER_ID FROM SYS_CONFIG");

                nReturn = this.GetData(sSQL.ToArray(), ref oResultArgs, ref strResultError);
                if (nReturn == 1)
                {
                    if (oResultArgs != null && oResultArgs.Tables.Count > 0 && oResultArgs.Tables[0].Rows.Count > 0)
                    {
                        // TryParse writes 0 when the value is empty or not a number. In that case
                        // the method returns 0, not -1.
                        int.TryParse(oResultArgs.Tables[0].Rows[0]["NATIVE_SERVER_ID"].ToString(), out nNativeServerID);
                    }
                }
            }
            finally
            {
                sSQL = null;
                oResultArgs = null;
            }

            return nNativeServerID;
        }
        /// <summary>
        /// Reads the JVue settings from CONFIG_JVUE. For each settings row it deletes whole
        /// subfolders of the cache folder created more than a day ago. Files that sit directly in
        /// the cache folder are not touched.
        /// </summary>
        private int ClearJvueCache(ref string rsErr)
        {
            int nReturnStatus = -1;
            string[] strSqlArray = new string[1];
            DataSet oData = new DataSet();
            string sJCache = string.Empty;
            string sUserProfile = string.Empty;
            string sMarkup = string.Empty;

            try
            {
                CTools oCommon = new CTools();
                strSqlArray[0] = "*, Select JVIEW_CASHE_FOLDER,USER_PROFILE_FILE_PATH,MARKUP_PATH FROM CONFIG_JVUE ";


                nReturnStatus = this.GetData(strSqlArray, ref oData, ref rsErr);
                if (nReturnStatus != 1)
                {
                    return nReturnStatus;
                }
                if (!(oData != null && oData.Tables != null && oData.Tables.Count > 0 && oData.Tables[0].Rows != null && oData.Tables[0].Rows.Count > 0
                    && oData.Tables[0].Rows[0]["JVIEW_CASHE_FOLDER"] != null && oData.Tables[0].Rows[0]["JVIEW_CASHE_FOLDER"].ToString() != string.Empty && oData.Tables[0].Rows[0]["USER_PROFILE_FILE_PATH"] != null) ||
                    oData.Tables[0].Rows[0]["USER_PROFILE_FILE_PATH"].ToString() == string.Empty)
                {
                    // Missing settings are reported with a fixed message. ClearCache passes that
                    // message on as its own error.
                    nReturnStatus = -1;
                    rsErr = "Jview setting not found.";
                    return nReturnStatus;
                }

                foreach (System.Data.DataRow oRow in oData.Tables[0].Rows)
                {
                    sJCache = oRow["JVIEW_CASHE_FOLDER"].ToString();
                    sUserProfile = oRow["USER_PROFILE_FILE_PATH"].ToString();
                    sMarkup = oRow["MARKUP_PATH"].ToString();
                    try
                    {
                        // A cache folder that does not exist is skipped. Errors inside a row are
                        // swallowed, so the method still returns 1.
                        if (Directory.Exists(sJCache))
                        {

                            System.IO.DirectoryInfo jDir = new System.IO.DirectoryInfo(sJCache);

                            foreach (System.IO.DirectoryInfo subDir in jDir.GetDirectories())
                            {
                                // This check uses a strict comparison, unlike the "<=" used for
                                // TEMP files in ClearCache. Delete(true) also removes everything
                                // inside the subfolder.
                                if (subDir.CreationTime < DateTime.Now.AddDays(-1))
                                    subDir.Delete(true);
                            }
                        }
                    }
                    catch
                    { }
                }

                return 1;
            }
            catch (System.Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Queues due tasks in two passes. The first pass takes tasks whose own WBS_DETAILS row has
        /// a scheduling option other than Manual. The second pass takes the remaining tasks and
        /// uses the option, day count and scheduling user from the WBS header. A task's own setting
        /// therefore wins over the header. Both passes take only tasks with STATUS 0. A failed pass
        /// adds a line to rsErr, and rsErr is added to rather than reset.
        /// </summary>
        public int AutoScheduleTasks(ref string rsErr)
        {
            string[] sSQL = new string[1];
            DataSet oDsSchedulerOptionSet = null;
            DataSet oDsTasks = null;
            int nResult = -1;
            string sRetErr = string.Empty;
            int IReturn = 1;
            try
            {

                #region Task Review started
                oDsSchedulerOptionSet = new DataSet();
                sSQL[0] = "*, SELECT WD.STATUS,WH.ORDER_ID,WD.WBS_ID,WD.TASK_ID,WD.FORECAST_START_DATE, WD.AUTO_SCH_OPTION,WD.NO_OF_DAYS,WD.AUTO_SCHEDULED_BY " +
                           " FROM WBS_HEADER WH " +
                           " INNER JOIN WBS_DETAILS WD ON WD.WBS_ID = WH.WBS_ID AND WD.FORECAST_START_DATE IS NOT NULL AND WD.STATUS = 0 " +
                           " AND WD.AUTO_SCH_OPTION <> " + (int)Enumerators.SchedulerOption.Manual;

                nResult = this.GetData(sSQL, ref oDsSchedulerOptionSet, ref sRetErr);
                if (nResult == -1)
                {
                    rsErr = rsErr + sRetErr + "\n";
                    sRetErr = string.Empty;
                    // A failed first query does not stop the second pass. The final result becomes
                    // -1.
                    IReturn = -1;
                }
                else if (nResult == 1)
                {
                    if (oDsSchedulerOptionSet != null && oDsSchedulerOptionSet.Tables.Count > 0 && oDsSchedulerOptionSet.Tables[0].Rows.Count > 0)
                    {
                        nResult = this.ScheduleTasks(oDsSchedulerOptionSet, ref sRetErr);
                        if (nResult == -1)
                        {
                            rsErr = rsErr + sRetErr + "\n";
                            sRetErr = string.Empty;
                            IReturn = -1;
                        }
                    }
                }

                oDsTasks = new DataSet();
                // NOT IN excludes tasks already handled by the first pass. Rows here may lack a
                // forecast date, and ScheduleTasks skips those rows.
                sSQL[0] = "*,SELECT WD.STATUS,WH.ORDER_ID,WD.WBS_ID,WD.TASK_ID,WD.FORECAST_START_DATE, WH.AUTO_SCH_OPTION,WH.NO_OF_DAYS,WH.AUTO_SCHEDULED_BY " +
                            " FROM WBS_HEADER WH " +
                            " INNER JOIN WBS_DETAILS WD ON WD.WBS_ID = WH.WBS_ID AND WH.AUTO_SCH_OPTION IS NOT NULL AND WD.STATUS = 0" +
                            " WHERE WD.TASK_ID NOT IN( SELECT TASK_ID FROM WBS_DETAILS WHERE AUTO_SCH_OPTION <> " + (int)Enumerators.SchedulerOption.Manual + " ) " +
                            
                            " AND WH.AUTO_SCH_OPTION <> " + (int)Enumerators.SchedulerOption.Manual;

                nResult = this.GetData(sSQL, ref oDsTasks, ref sRetErr);
                if (nResult == -1)
                {
                    rsErr = rsErr + sRetErr + "\n";
                    sRetErr = string.Empty;
                    IReturn = -1;
                }
                else if (nResult == 1)
                {
                    if (oDsTasks != null && oDsTasks.Tables.Count > 0 && oDsTasks.Tables[0].Rows.Count > 0)
                    {
                        nResult = this.ScheduleTasks(oDsTasks, ref sRetErr);
                        if (nResult == -1)
                        {
                            rsErr = rsErr + sRetErr + "\n";
                            sRetErr = string.Empty;
                            IReturn = -1;
                        }
                    }
                }
                return IReturn;
            }
            #endregion
            catch (System.Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }
            finally
            {
                sSQL = null;
                oDsSchedulerOptionSet = null;
            }
        }

        /// <summary>
        /// Schedule the Task
        /// </summary>
        private int ScheduleTasks(DataSet oDsTasks, ref string rsErr)
        {
            int nReturnStatus = -1;
            int iReturn = 1;
            string[] sSQL = new string[1];
            int[] nOutRows = new int[1];

            ArrayList oTasks = new ArrayList();
            string stemp1 = string.Empty;
            string sResult = string.Empty;
            int nBuss = 2;
            int iPos = 0;
            int iNoOfDays = 0;
            int iAutScheduledBy = 0;
            Nucleus_GateWay oGateWay = null;
            string sResultErr = string.Empty;
            DataSet oResultArgs = new DataSet();
            DataRow oDr;
            int iProcessId = 1;
            try
            {
                if (oDsTasks != null && oDsTasks.Tables.Count > 0 && oDsTasks.Tables[0].Rows.Count > 0)
                {
                    DataTable oDsDistinct = new DataTable();
                    DataSet oDsOrderPW = null;
                    // Groups the rows by WBS_ID. Each distinct WBS is handled on its own.
                    oDsDistinct = new DataView(oDsTasks.Tables[0]).ToTable(true, new string[] { "WBS_ID" });
                    if (oDsDistinct != null && oDsDistinct.Rows.Count > 0)
                    {
                        foreach (DataRow oDr1 in oDsDistinct.Rows)
                        {
                            oDsOrderPW = new DataSet();
                            // Clone copies only the table structure. Merge then adds this WBS's
                            // rows, so oDsOrderPW holds one WBS at a time.
                            oDsOrderPW = oDsTasks.Clone();
                            DataRow[] oDrArray = oDsTasks.Tables[0].Select("WBS_ID = " + oDr1["WBS_ID"].ToString());
                            if (oDrArray != null && oDrArray.Length > 0)
                            {
                                oDsOrderPW.Merge(oDrArray);
                                if (oDsOrderPW != null && oDsOrderPW.Tables.Count > 0 && oDsOrderPW.Tables[0].Rows.Count > 0)
                                {
                                    // Within a WBS, the rows are split again by AUTO_SCHEDULED_BY.
                                    // Each group is sent through a gateway created for that user.
                                    DataTable oDsDist = new DataView(oDsOrderPW.Tables[0]).ToTable(true, new string[] { "AUTO_SCHEDULED_BY" });

                                    if (oDsDist != null && oDsDist.Rows.Count > 0)
                                    {
                                        foreach (DataRow odr in oDsDist.Rows)
                                        {
                                            oTasks.Clear();
                                            DataRow[] oDrTasks = oDsOrderPW.Tables[0].Select("AUTO_SCHEDULED_BY = '" + odr["AUTO_SCHEDULED_BY"].ToString() + "'");
                                            if (oDrTasks != null && oDrTasks.Length > 0)
                                            {
                                                oGateWay = new Nucleus_GateWay(oDrTasks[0]["AUTO_SCHEDULED_BY"].ToString());
                                                oResultArgs = new DataSet();
                                                // Gets the input structure that holds the INPUT_MAIN
                                                // table. If this fails, the method returns -1 at
                                                // once, and the remaining groups and WBSs are not
                                                // processed.
                                                if (oGateWay.GetSchemaTaskScheduleAndStartWorkflow(ref oResultArgs, ref sResultErr) != 1) return -1;
                                                // PROCESS_ID starts again at 1 for each group and
                                                // rises by one for each task added.
                                                iProcessId = 1;
                                                foreach (DataRow oTask in oDrTasks)
                                                {
                                                    if (oTask["FORECAST_START_DATE"].ToString().Length > 0 && oTask["STATUS"].ToString().Length > 0 && Convert.ToInt32(oTask["STATUS"].ToString()) == (int)Enumerators.TaskStatus.Yet_To_Start
                                                        && oTask["AUTO_SCH_OPTION"].ToString().Length > 0)
                                                    {
                                                        int iAutoSCHOption = Convert.ToInt32(oTask["AUTO_SCH_OPTION"].ToString());
                                                        DateTime dStart = Convert.ToDateTime(oTask["FORECAST_START_DATE"].ToString());
                                                        DateTime dCur = DateTime.Now;
                                                        int.TryParse(oTask["NO_OF_DAYS"].ToString(), out iNoOfDays);
                                                        // With the Baseline option and a positive
                                                        // NO_OF_DAYS, "now" is moved forward, so the task is
                                                        // queued that many days before its forecast start.
                                                        // For example, a start on the 15th with 5 days is
                                                        // queued from the 10th.
                                                        if (iNoOfDays > 0 && iAutoSCHOption == (int)Enumerators.AutoSchedulerOption.Baseline)
                                                        {
                                                            dCur = dCur.AddDays(iNoOfDays);
                                                        }
                                                        // Every other option queues the task once the
                                                        // current time reaches its forecast start. Manual is
                                                        // excluded again here.
                                                        if (dCur >= dStart && iAutoSCHOption != (int)Enumerators.SchedulerOption.Manual)
                                                        {
                                                            oDr = oResultArgs.Tables["INPUT_MAIN"].NewRow();
                                                            oDr["PROCESS_ID"] = iProcessId;
                                                            oDr["TASK_ID"] = Convert.ToInt32(oTask["TASK_ID"].ToString());
                                                            oResultArgs.Tables["INPUT_MAIN"].Rows.Add(oDr);
                                                            iProcessId++;
                                                        }
                                                    }
                                                }
                                                // The workflow call is made only when the first
                                                // table of the result set has rows. A failed call
                                                // records the error and sets -1, and the loop goes
                                                // on with the next group.
                                                if (oResultArgs != null && oResultArgs.Tables.Count > 0 && oResultArgs.Tables[0].Rows.Count > 0)
                                                {
                                                    if (oGateWay.TaskScheduleAndStartWorkflow(ref oResultArgs, ref sResultErr) != 1)
                                                    {
                                                        rsErr = rsErr + sResultErr + "\n";
                                                        stemp1 = string.Empty;
                                                        iReturn = -1;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                return iReturn;
            }
            catch (Exception ex)
            {
                rsErr = rsErr + ex.Message + "\n";
                return -1;
            }
            finally
            {
                sSQL = null;
                oTasks = null;
                nOutRows = null;
            }
        }

        /// <summary>
        /// This method generates the Thumbnail for the batch mode event
        /// </summary>
        public void GenerateThumbNails()
        {
            ThumbnailCreator oThumbnailCreator = new ThumbnailCreator();
            Bitmap oThumbnail=null;
            DataSet oDsfileIndex = null;
            DataSet oDsfileReplica = null;
            string[] sSQL = new string[1];
            string[] sSQL1 = new string[1];
            string[] sSQL2 = new string[1];
            int nReturnStatus = -1;
            int nReturnStatusReplica = -1;
            string sErrMsg = string.Empty;
            string srvPath = string.Empty;
            string sPath = string.Empty;
            string sThumbnailName = string.Empty;
            string sThumbnailPath = string.Empty;
            int serId = -1;
            int fileId = -1;
            int fileId1 = -1;
            int[] nOutRows = new int[1];
            try
            {
                // Takes every file whose thumbnail status is not 1. Replica rows are read only
                // when their STATUS is 2.
                sSQL[0] = "*, SELECT FILE_ID,VAULT_PATH, SERVER_ID,IS_ENCRYPTED,TN_STATUS,TN_FILE_PATH,PDF_CREATION_STATUS,LOGIN_NAME FROM FILE_INDEX WHERE TN_STATUS <> 1";

                sSQL1[0] = "*, SELECT FILE_ID,SERVER_ID,VAULT_PATH,HIT_COUNT,LAST_ACCESSED,PROCESSED_ON,STATUS,REMARKS FROM FILE_REPLICA WHERE STATUS = 2";
                nReturnStatus = GetData(sSQL, ref oDsfileIndex, ref sErrMsg);
                nReturnStatusReplica = GetData(sSQL1, ref oDsfileReplica, ref sErrMsg);
                // Both queries must succeed or nothing is done. The method returns nothing, so the
                // caller sees neither success nor error.
                if (nReturnStatus == 1 && nReturnStatusReplica == 1)
                {

                    // Files on server 1 need no replica row; other files take their path from one.
                    if (oDsfileIndex != null && oDsfileReplica != null && oDsfileIndex.Tables.Count > 0 &&
                        oDsfileReplica.Tables.Count > 0 && oDsfileIndex.Tables[0].Rows.Count > 0)
                    {

                        foreach (System.Data.DataRow dr in oDsfileIndex.Tables[0].Rows)
                        {
                            sPath = string.Empty;
                            sThumbnailPath = string.Empty;
                            int.TryParse(dr["FILE_ID"].ToString(), out fileId1);

                            int.TryParse(dr["SERVER_ID"].ToString(), out serId);
                            if (serId == 1)
                            {
                                sPath = dr["VAULT_PATH"].ToString();
                            }
                            else
                            {
                                // Every replica row is scanned. When one file has several matching
                                // replicas, the last match sets the path.
                                foreach (DataRow dr1 in oDsfileReplica.Tables[0].Rows)
                                {
                                    int.TryParse(dr1["FILE_ID"].ToString(), out fileId);
                                    int.TryParse(dr["FILE_ID"].ToString(), out fileId1);
                                    if (fileId == fileId1)
                                    {
                                        sPath = dr1["VAULT_PATH"].ToString();
                                    }
                                }
                            }

                            if (sPath != string.Empty)
                            {
                                // A file that yields no thumbnail is skipped without a status
                                // change, so it is tried again on the next run.
                                oThumbnail = oThumbnailCreator.GetThumbnail(sPath);

                                if (oThumbnail == null)
                                {
                                    continue;
                                }
                                // The folder is the part of the path before the last backslash.
                                // For example, C:\V\a\f.pdf gives C:\V\a.
                                int length = sPath.LastIndexOf("\\");//searching the last occurance of '\'

                                // substring of FilePath . This output will be Folder Name.
                                srvPath = sPath.Substring(0, length);

                                // Checking if directory exists
                                if (System.IO.Directory.Exists(srvPath))
                                {
                                    // The check is case-sensitive and matches "ThumbNails"
                                    // anywhere in the path. If the path has it, the image is saved
                                    // in that folder. Otherwise a ThumbNails subfolder is created
                                    // or reused.
                                    if (!srvPath.Contains("ThumbNails"))
                                    {
                                        // If not creating a ThumbNails folder
                                        srvPath = System.IO.Path.Combine(srvPath, "ThumbNails");
                                        System.IO.Directory.CreateDirectory(srvPath);
                                    }

                                    // The file id goes in front of the fixed suffix. For example,
                                    // file 42 gives "42thumbnail.jpeg".
                                    sThumbnailName = fileId1.ToString() + "thumbnail.jpeg";
                                    sThumbnailPath = System.IO.Path.Combine(srvPath, sThumbnailName);
                                    oThumbnail.Save(sThumbnailPath);

                                }
                                // Each bitmap is disposed whether or not it was saved. A folder
                                // that does not exist leaves the path empty, and the status stays
                                // unchanged.
                                oThumbnail.Dispose();

                                // sThumbnailPath is reset for every row, so the status is updated
                                // only when a thumbnail was saved for this file. If the update
                                // fails, the row keeps TN_STATUS <> 1 and is tried again on a
                                // later run.
                                if (sThumbnailPath != null && sThumbnailPath.Length > 0)
                                {
                                    // Single quotes in the path are doubled so the path stays
                                    // inside the SQL string literal. The ExecuteSQL result is not
                                    // checked.
                                    sSQL2[0] = "*, UPDATE FILE_INDEX SET TN_STATUS = 1, TN_FILE_PATH = '" + sThumbnailPath.Replace("'", "''") + "' WHERE FILE_ID =" + fileId1;
                                    ExecuteSQL(sSQL2, ref nOutRows, ref sErrMsg);
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }
            }
            catch (System.Exception Ex)
            {
                // The message is kept only in a local variable. An exception ends the run for all
                // files not yet processed.
                sErrMsg = Ex.Message;
            }
        }

        
        #endregion
    }
}
