/*
 * Imports mails that were fetched over POP3 and staged in a DataSet as correspondence documents,
 * one document per mail. It then optionally asks the gateway to delete each handled mail from the
 * server and finally removes the staged mail and attachment files. SaveMailDetails first reads
 * per-object settings (revision series, correspondence source, release and confidentiality flags).
 * It then walks the mail rows, skipping ones already stored, and for each new mail fills the
 * gateway's add-document schema, adds the document, stores its HTML file and attachments, and
 * records the fetch time and a PROJECT_MAIL_DETAILS row. A PROCESS_ID counter ties together the
 * rows built for one mail, ids returned by the gateway are written back into the caller's mail
 * rows, and any thrown error stops the loop, is copied into sErr and sLog, and makes the method
 * return -1.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

using System.Globalization;
using System.Data;


using System.Data.Sql;
using System.Data.SqlClient;

 

using Rebex.Net;
using System.Net.Mail;
namespace ZenteVik
{
    public partial class SchedulerTools
    {


        /// <summary>
        /// Expects oDsPOP3Mails.Tables[0] to hold one row per mail with MAILID, SenderName,
        /// Subject, ReceivedTime, SentOn, To, CC, SHORT_MESSAGE, UNIQUE_MAIL_ID and MailFilePath
        /// columns, plus a table named Attachments with MailID and AttachmentFilePath columns. The
        /// mail rows are also written to: PROCESS_ID, IDOC_ID, CORR_ID, GENO_KEY, REVISION_NO,
        /// MAIL_ADDED and, for projects and tasks, COR_MAIL_ID. iDeleteMails equal to 1 turns on
        /// server deletion; any other value leaves mails on the server.
        /// </summary>
        public int SaveMailDetails(int iSequenceNumber, ref Rebex.Net.Pop3 pop3Client, ref System.Data.DataSet oDsPOP3Mails, int iGenokey, int iObjectType, int iProjectID, int iParentObjectId, int iDeleteMails, string SUserName, int iFetchId, ref string  sLog, ref string sErr)
        {
            int iRetFlag = -1;
            // Result code: stays -1 unless the whole run completes, and is reused along the way
            // for the return values of GetData, GenerateDocumentNo and GetNextID.
            int iRet = -1;
            int iCorrNumber = -1;
            // Batch of query strings passed to GetData; all three slots are filled for the
            // settings lookup, later single queries reuse slot 0, and from the fetch-time update
            // onward the array is replaced by one-element arrays.
            string[] sSQL = new string[3];
            DataSet oDS = null;
            int iRevisionSeriesId = -1;
            // Correspondence source read from DP_LEVEL_DOC; the value 1 turns on recipient rows,
            // the confidential flag and the draft/work-in-progress release rules below.
            int iSourceCorres = 0;
            // Release flag for new documents; starts at 1 and may be turned to 0 by the
            // ADD_AS_RELEASED, draft or work-in-progress settings read below.
            int iAddAsRelease = 1;
            DataSet oDs = null;
            string strSentOn = string.Empty;
            string strReceivedDate = string.Empty;
            string strTo = string.Empty;
            string strCc = string.Empty;
            string strSubject = string.Empty;
            string strMailBody = string.Empty;
            DataRow oDr = null;
            int iFileId = -1;
            int iDocId = -1;
            int iFileSize = 0;
            string strHtmlExtn = string.Empty;
            string strFileName = string.Empty;
            string strFileLocation = string.Empty;
            string strExt = string.Empty;
            int iCorrDocID = -1;
            // Stays 0 in this method and is copied into each mail row's REVISION_NO.
            int iVersionNo = 0;
            string strTargetLocation = string.Empty;
            int[] iRows = new int[1];
            int i = -1;
            // Receives the result of the DOC_NO uniqueness check for each mail.
            DataSet ods = new DataSet();
            // Reused for every delete request; GetSchemaDeleteMailFromMailServer refills it before
            // each use.
            DataSet odsDoc = new DataSet();
            // Confidentiality from the genealogy field CONFIDENTIAL_MAIL, possibly replaced by the
            // parent document's IS_CONFIDENTIAL; -1 means not set.
            int iIsConfidential=-1;
             // Counts mails with a non-empty MAILID, giving 1, 2, 3 and so on as PROCESS_ID so the
             // main, correspondence and recipient rows for one mail share a key.
             int iProcessId=0; 

            // Separate gateway instance used only for the delete-from-server requests at the end
            // of each iteration.
            Nucleus_GateWay oNucleus_GateWay = new Nucleus_GateWay();
            // Parent correspondence id; only values above 0 are written as PARENT_CORR_ID.
            int iCorrId = -1;
            // Object id sent with delete requests: the project id for projects, the genealogy key
            // for genealogies, and -1 for any other object type such as Task.
            int iObjectId = -1;

            DataRow oRow = null;
            try
            {
                if (iObjectType == (int)Enumerators.Objects.Project)
                {
                    iObjectId = iProjectID;
                }
                else if (iObjectType == (int)Enumerators.Objects.Genealogy)
                {
                    iObjectId = iGenokey;
                }

                // A failing call aborts the run before any mail is touched; sErr carries its
                // message into the catch block.
                if (GenerateCorrespondenceDocumentNumber(true, ref iCorrNumber, ref sErr) != 1)
                    throw new Exception(sErr);

                // Dropping and re-adding PROCESS_ID clears values left from an earlier call on the
                // same DataSet, so each mail row only carries the counter assigned during this
                // run.
                if (!oDsPOP3Mails.Tables[0].Columns.Contains("PROCESS_ID"))
                    oDsPOP3Mails.Tables[0].Columns.Add("PROCESS_ID", typeof(int));
                else
                {
                    oDsPOP3Mails.Tables[0].Columns.Remove("PROCESS_ID");
                    oDsPOP3Mails.Tables[0].Columns.Add("PROCESS_ID", typeof(int));
                }

                Nucleus_GateWay oGateWay = new Nucleus_GateWay();
                DataSet oDsSchema = null;
                // The schema DataSet is fetched once and reused for every mail; its INPUT_MAIN,
                // INPUT_DOC_CORRESPONDENCE and CORRESPONDENCE_RECIPIENTS tables are cleared before
                // each mail is filled in.
                if (oGateWay.GetSchema_AddDocument(ref oDsSchema, ref sErr) != 1)
                {
                    throw new Exception(sErr);
                }
                
                // Settings are read only when a genealogy key above 0 is given; otherwise the
                // defaults above stand and the revision series comes from CONFIG_DOC.
                if (iGenokey > 0)
                {
                    sSQL[0] = "*,SELECT REVISION_SERIES_ID,CORR_SOURCE,ADD_AS_RELEASED,FETCH_MAIL_AS_WORK_IN_PROGRESS FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenokey;
                    sSQL[1] = "*,SELECT isnull(DEFAULT_VALUE_INTERNAL,-1) CONFIDENTIAL  from OBJECT_GENO_FIELDS  where geno_key =" + iGenokey + " and is_selected_view=1   and  FIELD_NAME='CONFIDENTIAL_MAIL'";
                    sSQL[2] = "*,SELECT isnull(FETCH_CORRES_AS_DRAFT,0) AS FETCH_CORRES_AS_DRAFT FROM ORDER_MASTER WHERE ORDER_ID =" + iProjectID;
                    // The code expects one result table per statement in the same order: table 0
                    // holds the DP_LEVEL_DOC row, table 1 the confidentiality default and table 2
                    // the project's draft flag. Only a return of -1 is treated as failure here,
                    // and a failure just skips these settings instead of stopping the run.
                    iRet = GetData(sSQL,ref  oDS,ref  sErr);
                    if (iRet != -1)
                    {
                        // Int32.TryParse writes 0 when the text is not a number, so an unparseable
                        // series id falls through to the CONFIG_DOC lookup below because it is not
                        // above 0.
                        if (oDS != null && oDS.Tables.Count > 0 && oDS.Tables[0].Rows.Count > 0 && oDS.Tables[0].Rows[0]["REVISION_SERIES_ID"].ToString().Length > 0)
                        {
                            Int32.TryParse(oDS.Tables[0].Rows[0]["REVISION_SERIES_ID"].ToString(), out iRevisionSeriesId);
                        }
                        if (oDS != null && oDS.Tables.Count > 0 && oDS.Tables[0].Rows.Count > 0)
                        {
                            if (oDS.Tables[0].Rows[0]["CORR_SOURCE"] != null && oDS.Tables[0].Rows[0]["CORR_SOURCE"].ToString().Trim() != string.Empty)
                                Int32.TryParse(oDS.Tables[0].Rows[0]["CORR_SOURCE"].ToString(), out iSourceCorres);

                            // TryParse overwrites the default of 1, so a non-numeric
                            // ADD_AS_RELEASED yields 0.
                            if (oDS.Tables[0].Rows[0]["ADD_AS_RELEASED"] != null && oDS.Tables[0].Rows[0]["ADD_AS_RELEASED"].ToString().Trim() != string.Empty)
                                Int32.TryParse(oDS.Tables[0].Rows[0]["ADD_AS_RELEASED"].ToString(), out iAddAsRelease);
                        }
                        if (oDS != null && oDS.Tables.Count > 1 && oDS.Tables[1].Rows.Count > 0)
                        {
                            if (oDS.Tables[1].Rows[0]["CONFIDENTIAL"] != null && oDS.Tables[1].Rows[0]["CONFIDENTIAL"].ToString().Trim() != string.Empty)
                                Int32.TryParse(oDS.Tables[1].Rows[0]["CONFIDENTIAL"].ToString().Trim(), out iIsConfidential);

                        }

                        // For source 1 the release flag is decided again, regardless of
                        // ADD_AS_RELEASED: a project draft flag of 1 gives 0; otherwise a
                        // work-in-progress flag of 1 gives 0 and anything else gives 1. Example:
                        // draft 0 and work-in-progress 1 give 0, while draft 0 and
                        // work-in-progress 0 give 1. When the draft table has no row, only the
                        // work-in-progress flag decides.
                        if (iSourceCorres == 1)
                        {
                            if (oDS != null && oDS.Tables.Count > 2 && oDS.Tables[2].Rows.Count > 0)
                            {
                                if (oDS.Tables[2].Rows[0]["FETCH_CORRES_AS_DRAFT"] != null && oDS.Tables[2].Rows[0]["FETCH_CORRES_AS_DRAFT"].ToString().Trim() != string.Empty && oDS.Tables[2].Rows[0]["FETCH_CORRES_AS_DRAFT"].ToString().Trim() == "1")
                                    iAddAsRelease = 0;
                                else
                                {
                                    if (oDS.Tables[0].Rows.Count > 0)
                                    {
                                        if (oDS.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"] != null && oDS.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() != string.Empty && oDS.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() == "1")
                                            iAddAsRelease = 0;
                                        else
                                            iAddAsRelease = 1;
                                    }
                                }
                            }
                            else if (oDS != null && oDS.Tables.Count > 0 && oDS.Tables[0].Rows.Count > 0)
                            {
                                if (oDS.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"] != null && oDS.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() != string.Empty && oDS.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() == "1")
                                    iAddAsRelease = 0;
                                else
                                    iAddAsRelease = 1;
                            }
                        }
                    }
                }
                // Fallback used when no positive series came from DP_LEVEL_DOC, including every
                // call where iGenokey is 0 or less.
                if (iRevisionSeriesId <= 0)
                {
                    sSQL[0] = "*,SELECT REV_SERIES_ID FROM CONFIG_DOC";
                    iRet = GetData(sSQL,ref  oDS,ref  sErr);
                    if (iRet != -1)
                    {
                        if (oDS != null && oDS.Tables.Count > 0 && oDS.Tables[0].Rows.Count > 0 && oDS.Tables[0].Rows[0]["REV_SERIES_ID"].ToString().Length > 0)
                        {
                            Int32.TryParse(oDS.Tables[0].Rows[0]["REV_SERIES_ID"].ToString(), out iRevisionSeriesId);
                        }
                    }
                }
                // Rows with an empty MAILID are skipped entirely: they get no PROCESS_ID, no
                // import and no delete request, though their staged files are still deleted after
                // the loop.
                foreach (DataRow _dr in oDsPOP3Mails.Tables[0].Rows)
                {
                    if (_dr["MAILID"].ToString().Trim().Length > 0) // Check for Empty Mails.
                    {
                        iProcessId = iProcessId + 1;
                        
                        // Duplicate check: counts stored correspondence with the same sender,
                        // subject and receipt time to the second, scoped to the project or, for
                        // other object types, to the genealogy key. The yyyy-MM-dd HH:mm:ss text
                        // matches the SQL Server convert style 20 that the query applies to
                        // MAIL_RECEIPT_DATE.
                        if (iObjectType == (int)Enumerators.Objects.Project)
                        {
                            sSQL[0] = "*,SELECT count(*) MAIL_ID FROM DOC_CORRESPONDENCE INNER JOIN DOC_INFO ON DOC_CORRESPONDENCE.IDOC_ID=DOC_INFO.IDOC_ID WHERE MAIL_FROM = N'" + CompileSQuote(_dr["SenderName"].ToString()) + "' AND MAIL_SUBJECT = N'" + CompileSQuote(_dr["Subject"].ToString()) + "' AND convert(varchar,MAIL_RECEIPT_DATE,20)='" + Convert.ToDateTime(_dr["ReceivedTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "' AND ORDER_ID=" + iProjectID;
                        }
                        else
                            sSQL[0] = "*,SELECT count(*) MAIL_ID FROM DOC_CORRESPONDENCE INNER JOIN DOC_INFO ON DOC_CORRESPONDENCE.IDOC_ID=DOC_INFO.IDOC_ID WHERE MAIL_FROM = N'" + CompileSQuote(_dr["SenderName"].ToString()) + "' AND MAIL_SUBJECT = N'" + CompileSQuote(_dr["Subject"].ToString()) + "' AND convert(varchar,MAIL_RECEIPT_DATE,20)='" + Convert.ToDateTime(_dr["ReceivedTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "' AND GENO_KEY =" + iGenokey;

                        // GetData must return exactly 1 here; anything else ends the run.
                        if (GetData(sSQL, ref oDs, ref sErr) != 1)
                            throw new ApplicationException(sErr);
                        
                        sSQL[0] = null;

                        if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
                        {
                            // A count of 0 means the mail is new and is imported; any other count
                            // only adds a note to sLog.
                            if (Convert.ToInt32(oDs.Tables[0].Rows[0]["MAIL_ID"].ToString()) == 0)
                            {
                                // This SentOn text uses the current culture; it is rebuilt with
                                // en-US formatting before being used in SQL further down.
                                if (_dr["SentOn"] != null && _dr["SentOn"].ToString() != string.Empty)
                                    strSentOn = "'" + Convert.ToDateTime(_dr["SentOn"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss") + "'";
                                else
                                    strSentOn = "NULL";
                                // Prepares oTools, whose GetData and CompileSQL are used below for
                                // the user lookups and recipient parsing.
                                OpenConfig(ref oTools);
                                
                                string strDocNo = string.Empty;
                                // Only -1 counts as failure here; the uniqueness check that
                                // follows additionally requires a result of exactly 1.
                                iRet = GenerateDocumentNo(iObjectType, iGenokey, ref iProjectID, ref strDocNo, ref sErr, iAddAsRelease);
                                if (iRet == -1)
                                {
                                    throw new Exception("Failed to generate correspondence document number.");
                                    
                                }
                               
                                // Checks whether the generated number already exists in DOC_INFO.
                                // If it does and generation returned 1, the number is appended
                                // with a timestamp to DocNo.txt in the application folder and one
                                // new number is generated; that second number is not checked
                                // again.
                                sSQL[0] = "*,SELECT COUNT(*)DOC_COUNT FROM DOC_INFO WHERE DOC_NO='" + CompileSQuote(strDocNo) + "'";
                                GetData(sSQL, ref ods, ref sErr); 
                                if ((iRet == 1) && ods.Tables.Count>0 && ods.Tables[0].Rows.Count>0 && Convert.ToInt32(ods.Tables[0].Rows[0]["DOC_COUNT"])>0)
                                {
                                    string path = Path.Combine(Application.StartupPath, "DocNo.txt");
                                    
                                    File.AppendAllText(path, DateTime.Now.ToString("dd-MMM-yyyy HH:mm") + "\tDocNo:" + strDocNo + Environment.NewLine);
                                    strDocNo = string.Empty;
                                    iRet = GenerateDocumentNo(iObjectType, iGenokey, ref iProjectID, ref strDocNo, ref sErr, iAddAsRelease);
                                    if (iRet == -1)
                                    {
                                        throw new Exception("Failed to generate correspondence document number.");

                                    }
                                }
                                // With a parent object, its general properties supply the parent
                                // correspondence id and replace the confidentiality setting when
                                // IS_CONFIDENTIAL is non-empty; if the lookup fails both are reset
                                // to -1.
                                if (iParentObjectId > 0)
                                {
                                    DataSet oParentDocDetails = new DataSet();
                                    List<Enumerators.NucleusEnumerators.Document.DocumentProperties> oDocumentProperties = new List<Enumerators.NucleusEnumerators.Document.DocumentProperties>();
                                    oDocumentProperties.Add(Enumerators.NucleusEnumerators.Document.DocumentProperties.General);
                                    if (oGateWay.GetDocumentDetails(iParentObjectId, 0, oDocumentProperties, ref oParentDocDetails, ref sErr) == Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success)
                                    {
                                        if (oParentDocDetails != null)
                                            if (oParentDocDetails.Tables.Count > 0 && oParentDocDetails.Tables[0].Rows.Count > 0)
                                                if (oParentDocDetails.Tables[0].Rows[0]["CORR_ID"].ToString() != string.Empty)
                                                    Int32.TryParse(oParentDocDetails.Tables[0].Rows[0]["CORR_ID"].ToString(), out iCorrId);

                                        if (oParentDocDetails.Tables[0].Rows[0]["IS_CONFIDENTIAL"].ToString() != string.Empty)
                                        {
                                            Int32.TryParse(oParentDocDetails.Tables[0].Rows[0]["IS_CONFIDENTIAL"].ToString(), out iIsConfidential);
                                        }
                                    }
                                    else
                                    {
                                        iCorrId = -1;
                                        iIsConfidential = -1;
                                    }
                                }
                                else
                                    iCorrId = -1;
                               

                                #region Date Format
                                // Text containing 0001 is treated as no date, which covers
                                // DateTime.MinValue; the receipt date is then left empty and
                                // MAIL_RECEIPT_DATE is not set.
                                if (_dr["ReceivedTime"] != null && _dr["ReceivedTime"].ToString() != string.Empty && !_dr["ReceivedTime"].ToString().Contains("0001"))
                                {
                                    strReceivedDate = Convert.ToDateTime(_dr["ReceivedTime"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss");
                                }
                                else
                                    strReceivedDate = string.Empty;
                                #endregion

                                #region Subject,To,CC, Format
                                // Reset per mail so values from the previous mail never carry over
                                // into this one's rows.
                                strSubject = string.Empty;
                                strTo = string.Empty;
                                strCc = string.Empty;
                                strMailBody = string.Empty;
                                if (_dr["To"].ToString() != string.Empty)
                                {
                                    strTo = _dr["To"].ToString();
                                }
                                if (_dr["CC"].ToString() != string.Empty)
                                {
                                    strCc = _dr["CC"].ToString();
                                }
                                if (_dr["SHORT_MESSAGE"].ToString() != string.Empty)
                                {
                                    strMailBody = _dr["SHORT_MESSAGE"].ToString();
                                    
                                }
                                if (_dr["Subject"].ToString() != string.Empty)
                                {
                                    strSubject = _dr["Subject"].ToString();
                                    if (strSubject != string.Empty)
                                    {
                                        // Subjects are capped at 1000 characters for MAIL_SUBJECT;
                                        // a 1500-character subject keeps its first 1000.
                                        // DOC_DESCRIPTION below still receives the full subject.
                                        if (strSubject.Length > 1000)
	                                    {
		                                    strSubject=strSubject.Substring(0,1000);
	                                    }
                                    }
                                }
                                #endregion

                                #region Users List Format
                                string strRecipients = string.Empty;
                                string strId = string.Empty;
                                string strUsers = string.Empty;
                                string strRecipients1 = string.Empty;
                                string strId1 = string.Empty;
                                string strUsers1 = string.Empty;
                                DataSet oDsUsers = new DataSet();
                                // Recipients are split on spaces; only tokens containing @ and no
                                // double quote are looked up, so display-name words are dropped.
                                string[] strResult = strTo.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                if (strResult.Length != 0)
                                {
                                    for (int iTo = 0; iTo < strResult.Length; iTo++)
                                    {
                                        if (strResult[iTo].Contains("@") && !strResult[iTo].Contains("\""))
                                        {
                                            string strMailId = CompileSpecialCharacter(strResult[iTo].ToString());
                                            // After CompileSpecialCharacter, a token wrapped in
                                            // single quotes has both quotes removed before it is
                                            // quoted again for the IN clause.
                                            string strQ1 = strMailId.Substring(0, 1);
                                            string strQ2 = strMailId.Substring(strMailId.Length - 1, 1);

                                            if (strQ1 == "'" && strQ2 == "'")
                                            {
                                                string strMailId1 = strMailId.Substring(1, strMailId.Length - 2);

                                                strId = "'" + CompileSingleQuoteForQuery(strMailId1.ToString()) + "'";
                                            }
                                            else
                                                strId = "'" + CompileSingleQuoteForQuery(strMailId.ToString()) + "'";


                                            // The cleaned token plus ; is the fallback entry used
                                            // when no enabled user has this external mail id.
                                            strRecipients = CompileSpecialCharacter(strResult[iTo].ToString()) + ";";

                                            // search in user_mstr to get login_name as users list.
                                            sSQL[0] = "*, SELECT LOGIN_NAME,USER_NAME FROM USER_MSTR WHERE USERDISABLED = 0 AND EXT_MAIL_ID in (" + strId + ")";
                                            // Only the first matching user's LOGIN_NAME is taken.
                                            // The list grows as entries each ending in ;, so two
                                            // matched users give u1;u2; and the trailing ; is cut
                                            // when MAIL_TO is set.
                                            if (oTools.GetData(oTools.Native, sSQL, ref  oDsUsers, ref  sErr) != 1)
                                                throw new ApplicationException(sErr);
                                            if (oDsUsers != null && oDsUsers.Tables.Count > 0 && oDsUsers.Tables[0].Rows.Count > 0)
                                            {
                                                strUsers = strUsers + oDsUsers.Tables[0].Rows[0]["LOGIN_NAME"].ToString() + ";";
                                            }
                                            else
                                                strUsers += strRecipients;
                                        }
                                    }
                                }

                                // CC recipients go through the same lookup as To, building
                                // strUsers1 for MAIL_CC.
                                DataSet oDsUsersCc = new DataSet();
                                string[] strResultCc = strCc.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                if (strResultCc.Length != 0)
                                {
                                    for (int iTo = 0; iTo < strResultCc.Length; iTo++)
                                    {
                                        if (strResultCc[iTo].Contains("@") && !strResultCc[iTo].Contains("\""))
                                        {
                                            string strMailId = CompileSpecialCharacter(strResultCc[iTo].ToString());
                                            string strQ1 = strMailId.Substring(0, 1);
                                            string strQ2 = strMailId.Substring(strMailId.Length - 1, 1);
                                            if (strQ1 == "'" && strQ2 == "'")
                                            {
                                                string strMailId1 = strMailId.Substring(1, strMailId.Length - 2);

                                                strId1 = "'" + CompileSingleQuoteForQuery(strMailId1.ToString()) + "'";
                                            }
                                            else
                                                strId1 = "'" + CompileSingleQuoteForQuery(strMailId.ToString()) + "'";

                                            strRecipients1 = CompileSpecialCharacter(strResultCc[iTo].ToString()) + ";";

                                            // search in user_mstr to get login_name as users list.
                                            sSQL[0] = "*, SELECT LOGIN_NAME,USER_NAME FROM USER_MSTR WHERE USERDISABLED = 0 AND EXT_MAIL_ID in (" + strId1 + ")";
                                            if (oTools.GetData(oTools.Native, sSQL, ref  oDsUsersCc, ref  sErr) != 1)
                                                throw new ApplicationException(sErr);
                                            if (oDsUsersCc != null && oDsUsersCc.Tables.Count > 0 && oDsUsersCc.Tables[0].Rows.Count > 0)
                                            {
                                                strUsers1 = strUsers1 + oDsUsersCc.Tables[0].Rows[0]["LOGIN_NAME"].ToString() + ";";
                                            }
                                            else
                                                strUsers1 += strRecipients1;
                                        }
                                    }
                                }
                                #endregion

                                #region InputMainRow
                                // Rows from the previous mail are removed so AddDocument receives
                                // exactly one mail's rows.
                                oDsSchema.Tables["INPUT_MAIN"].Rows.Clear();
                                oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].Rows.Clear();
                                oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Clear();

                                oDr = oDsSchema.Tables["INPUT_MAIN"].NewRow();
                                
                                // The same counter is written to the caller's mail row, so each
                                // mail row can be matched to the rows generated for it.
                                _dr["PROCESS_ID"] = iProcessId;
                                oDr["PROCESS_ID"] = iProcessId;
                                oDr["DOC_TYPE"] = (int)Enumerators.NucleusEnumerators.Document.DocumentType.Correspondence;
                                oDr["GENO_KEY"] = iGenokey;
                                oDr["DOC_NO"] = strDocNo;
                                oDr["DOC_DESCRIPTION"] = _dr["Subject"].ToString();
                                oDr["IS_RELEASED"] = iAddAsRelease;
                                oDr["SHEET_NO"] = 1;
                                oDr["NO_OF_SHEETS"] = 1;
                                oDr["ORDER_ID"] = iProjectID;
                                // Either the series from DP_LEVEL_DOC or the CONFIG_DOC fallback;
                                // it stays -1 if neither produced a number.
                                oDr["REV_SERIES_ID"] = iRevisionSeriesId;
                                oDr["REV_NO_INDEX"] = 0;
                                oDr["FILE_COMPOSITION"] = (int)Enumerators.NucleusEnumerators.Document.FileComposition.File;
                                oDr["DOC_WF_TEAM_ID"] = -1;
                                oDsSchema.Tables["INPUT_MAIN"].Rows.Add(oDr);
                                #endregion

                                #region InputDocCorrespondenceRow
                                oDr = oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].NewRow();

                                oDr["PROCESS_ID"] = iProcessId;

                                oDr["MAIL_FROM"] = _dr["SenderName"].ToString();

                                // Optional columns are set only when there is a value, leaving
                                // them at their schema default otherwise.
                                if (strMailBody.Length > 0)
                                {
                                    oDr["SHORT_MESSAGE"]= strMailBody;
                                }

                                if (strUsers.Length > 0)
                                    oDr["MAIL_TO"] = strUsers.Substring(0, strUsers.Length - 1);
                                if (strUsers1.Length > 0)
                                    oDr["MAIL_CC"] = strUsers1.Substring(0, strUsers1.Length - 1);
                                oDr["REPLY_REQUIRED"] = 0;
                                if (strReceivedDate.Length > 0)
                                    oDr["MAIL_RECEIPT_DATE"] = strReceivedDate;
                                oDr["AGEING_DAYS_PRIORITY"] = 2;
                                oDr["MAIL_SUBJECT"] = strSubject;
                                oDr["MAIL_DIRECTION"] = 0;
                              

                                // LETTER_DATE and CORR_RECEIPT_DATE use the receipt time when it
                                // is usable and the current time otherwise; en-US formatting keeps
                                // the MMM month abbreviation in English.
                                if (_dr["ReceivedTime"] != null && _dr["ReceivedTime"].ToString() != string.Empty && !_dr["ReceivedTime"].ToString().Contains("0001"))
                                {
                                    oDr["LETTER_DATE"] = Convert.ToDateTime(_dr["ReceivedTime"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.CreateSpecificCulture("en-US"));
                                }
                                else
                                {
                                    oDr["LETTER_DATE"] = Convert.ToDateTime(DateTime.Now.ToString()).ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.CreateSpecificCulture("en-US"));
                                }
                                if (_dr["ReceivedTime"] != null && _dr["ReceivedTime"].ToString() != string.Empty && !_dr["ReceivedTime"].ToString().Contains("0001"))
                                {
                                    oDr["CORR_RECEIPT_DATE"] = Convert.ToDateTime(_dr["ReceivedTime"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.CreateSpecificCulture("en-US")); 
                                }
                                else
                                {
                                    oDr["CORR_RECEIPT_DATE"] = Convert.ToDateTime(DateTime.Now.ToString()).ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.CreateSpecificCulture("en-US"));
                                }
                                oDr["UNIQUE_MAIL_ID"] = _dr["UNIQUE_MAIL_ID"].ToString();
                                // Source values 1 and 0 are copied as they are; any other value,
                                // such as 2 or the default when no settings were read, becomes 0
                                // or DBNull accordingly.
                                if (iSourceCorres == 1)
                                    oDr["CORR_SOURCE"] = 1;
                                else if (iSourceCorres == 0)
                                    oDr["CORR_SOURCE"] = 0;
                                else
                                    oDr["CORR_SOURCE"] = DBNull.Value;


                                // Confidential is set only when the source is 1 and the resolved
                                // confidentiality is 1; every other combination stores 0.
                                if ((iSourceCorres == 1 && iIsConfidential == 1))
                                    oDr["IS_CONFIDENTIAL"] = 1;
                                else
                                    oDr["IS_CONFIDENTIAL"] = 0;

                                // FETCH_MODE is written only if the schema provides that column.
                                if(oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].Columns.Contains("FETCH_MODE"))
                                oDr["FETCH_MODE"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceFetchMode.Auto;

                                oDr["FETCH_MAIL_INFO_ID"] = iFetchId;
                                
                                if (iCorrId >0 )
                                    oDr["PARENT_CORR_ID"] = iCorrId;
                                oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].Rows.Add(oDr);
                                // Recipient rows are built only for source 1. Entries in strUsers
                                // without @ are resolved login names (mode 1, text before any (
                                // kept); entries with @ are unresolved addresses (mode 2, group
                                // 0).
                                if(iSourceCorres == 1) // Fetch mail source
                                {
                                    // iFlag ties each recipient row to this mail's INPUT_MAIN and
                                    // INPUT_DOC_CORRESPONDENCE rows.
                                    int iFlag = iProcessId;
                                    string[] strUsersTo = oTools.CompileSQL(strUsers).Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int k = 0; k < strUsersTo.Length; k++)
                                    {
                                        
                                        if (!strUsersTo[k].Contains("@"))
                                        {
                                            DataRow oDrChild;
                                            DataRow[] odr1=null;
                                            oDrChild = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                            oDrChild["PROCESS_ID"] = iFlag;
                                            oDrChild["RECIPIENTS_TYPE"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceRecipientType.To;
                                            oDrChild["GROUP_TYPE"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceRecipientGroupType.None;
                                            // Splitting on ( keeps only the part before it, so
                                            // NAME(X) becomes NAME.
                                            string[] strUsersTo2 = oTools.CompileSQL(strUsersTo[k].ToString()).Trim().Split(new char[] { '(' }, StringSplitOptions.RemoveEmptyEntries);
                                            oDrChild["RECIPIENTS"] = strUsersTo2[0].ToString();
                                            oDrChild["READ_STATUS"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceReadStatus.UnRead;
                                            // A recipient already in the table is not added twice;
                                            // Select is skipped while the table is still empty.
                                            if (oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Count > 0)
                                            {
                                                odr1=oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Select("RECIPIENTS ='" + strUsersTo2[0].ToString()+"'");
                                            }

                                            oDrChild["RECIPIENTS_MODE"] = 1;
                                            if (odr1==null || (odr1.Length==0))
                                            oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oDrChild);
                                        }
                                        else
                                        {
                                            DataRow oDrChild;
                                            DataRow[] odr1 = null;
                                            oDrChild = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                            oDrChild["PROCESS_ID"] = iFlag;
                                            oDrChild["RECIPIENTS_TYPE"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceRecipientType.To;
                                            oDrChild["RECIPIENTS"] = strUsersTo[k].ToString();
                                            oDrChild["RECIPIENTS_MODE"] = 2;
                                            oDrChild["GROUP_ID"] = 0;
                                            oDrChild["GROUP_TYPE"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceRecipientGroupType.None;
                                          
                                            if (oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Count > 0)
                                            {
                                                // This filter compares against the lower-cased
                                                // address, while the new row stores the address as
                                                // given.
                                                odr1 = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Select("RECIPIENTS ='" + strUsersTo[k].ToString().ToLower() + "'");
                                            }

                                            if (odr1 == null || (odr1.Length == 0))
                                            oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oDrChild);
                                        }
                                    }
                                    // CC recipients follow the same rules as To, with
                                    // RECIPIENTS_TYPE Cc; any leftover ; is removed before
                                    // splitting on (.
                                    string[] strUsersCC = oTools.CompileSQL(strUsers1).Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int j = 0; j < strUsersCC.Length; j++)
                                    {
                                        
                                        DataRow oDrChild;
                                        DataRow[] odr1 = null;
                                        oDrChild = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                        oDrChild["PROCESS_ID"] = iFlag;
                                        oDrChild["RECIPIENTS_TYPE"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceRecipientType.Cc;
                                        string[] strUserCc = oTools.CompileSQL(strUsersCC[j].ToString().Replace(";","")).Trim().Split(new char[] { '(' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (!strUsersCC[j].Contains("@"))
                                        {
                                            oDrChild["RECIPIENTS_MODE"] = 1;
                                            oDrChild["RECIPIENTS"] = strUserCc[0].ToString();
                                        }
                                        else
                                        {
                                            oDrChild["RECIPIENTS_MODE"] = 2;
                                            oDrChild["RECIPIENTS"] = strUsersCC[j].ToString();
                                        }
                                        oDrChild["GROUP_ID"] = 0;
                                        oDrChild["GROUP_TYPE"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceRecipientGroupType.None;
                                        oDrChild["READ_STATUS"] = (int)Enumerators.NucleusEnumerators.Correspondence.CorrespondenceReadStatus.UnRead;
                                        if (oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Count > 0)
                                        {
                                            // The duplicate filter uses the text before (, so a CC
                                            // user already listed under To is not added again.
                                            odr1 = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Select("RECIPIENTS ='" + strUserCc[0].ToString() + "'");
                                        }
                                        
                                        if (odr1 == null || (odr1.Length == 0))
                                        oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oDrChild);
                                    }
                                }
                                #endregion

                                // AddDocument receives the schema by reference; the code below
                                // reads FILE_ID, IDOC_ID and CORR_ID from the first row of its
                                // first table, so it relies on the gateway writing those back.
                                if (oGateWay.AddDocument(ref oDsSchema, ref sErr) != 1)
                                {
                                    throw new ApplicationException(sErr);
                                }

                                iFileId = -1;
                                iDocId = -1;
                                iFileSize = 0;
                                strHtmlExtn = string.Empty;
                                strFileName = string.Empty;
                                strFileLocation = string.Empty;
                                strExt = string.Empty;
                                DataRow[] dr = null;

                                // The HTML file name comes from the subject: cleaned, capped at
                                // 100 characters, then .html appended, so a 150-character subject
                                // gives a 105-character name.
                                strFileName = CompileSQL(_dr["Subject"].ToString());
                                strFileName = RemoveIllegalCharacters_In_FileNames(strFileName);
                                if (strFileName.Length > 100)
                                    strFileName = strFileName.Substring(0, 100);

                                strExt = System.IO.Path.GetExtension(strFileName);
                                strFileName += ".html";

                                strHtmlExtn = ".html";

                                Int32.TryParse(oDsSchema.Tables[0].Rows[0]["FILE_ID"].ToString(), out iFileId);
                                Int32.TryParse(oDsSchema.Tables[0].Rows[0]["IDOC_ID"].ToString(), out iDocId);
                                Int32.TryParse(oDsSchema.Tables[0].Rows[0]["CORR_ID"].ToString(), out iCorrDocID);

                                // Written back so the caller can see which document and
                                // correspondence each mail became.
                                _dr["IDOC_ID"] = iDocId;
                                _dr["CORR_ID"] = iCorrDocID;
                                _dr["GENO_KEY"] = iGenokey;
                                _dr["REVISION_NO"] = iVersionNo;

                                strTargetLocation = "";

                                // The staged file path from the mail row is handed to ManageFile
                                // together with the new FILE_ID, an empty target location and size
                                // 0; a failure ends the run.
                                strFileLocation = _dr["MailFilePath"].ToString();

                                if (oGateWay.ManageFile(ref iFileId, strFileName, strFileLocation, strTargetLocation, iFileSize, ref sErr, strHtmlExtn, Enumerators.NucleusEnumerators.Document.DocumentType.Correspondence, 0) != 1)
                                {
                                    iRetFlag = 1;
                                    throw new ApplicationException(sErr);
                                }

                                // SentOn becomes either a quoted en-US date or the literal NULL,
                                // ready to be spliced into the fetch-time statements below.
                                if (_dr["SentOn"] != null && _dr["SentOn"].ToString() != string.Empty)
                                    strSentOn = "'" + Convert.ToDateTime(_dr["SentOn"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.CreateSpecificCulture("en-US")) + "'";
                                else
                                    strSentOn = "NULL";

                                // Attachment rows are matched to this mail by MailID and attached
                                // to the new document as associated files.
                                dr = oDsPOP3Mails.Tables["Attachments"].Select("MailID=" + _dr["MailID"]);

                                if (dr.Length > 0)
                                {
                                    AddAttachmentsAsAssociated(iDocId, 0, dr);
                                }

                                // Projects and tasks link the correspondence to the project and
                                // update MAIL_FETCH_ON on the ADMIN row in ORDER_RESOURCES; other
                                // object types update or insert the ADMIN row in GENO_FETCH_MAIL
                                // for the genealogy key.
                                if (iObjectType == (int)Enumerators.Objects.Project || iObjectType == (int)Enumerators.Objects.Task)
                                {
                                    if (LinkCorrespondenceToProject(iProjectID, iCorrDocID, "",ref  sErr) != 1)
                                        throw new ApplicationException(sErr);
                                    _dr["COR_MAIL_ID"] = iCorrDocID;

                                    // A fresh one-element array drops the leftover slots of the
                                    // three-query batch, so ExecuteSQL sees only this statement;
                                    // later iterations keep using one-element arrays.
                                    sSQL = new string[1];
                                    sSQL[0] = "Update ORDER_RESOURCES set MAIL_FETCH_ON =" + strSentOn +
                                        " WHERE LOGIN_NAME = 'ADMIN' AND ORDER_ID=" + iProjectID;
                                
                                   
                                    // Only a negative result is treated as failure here.
                                    if (ExecuteSQL(sSQL, ref iRows, ref sErr) < 0)
                                    {
                                        throw new Exception("Error while updating data ");
                                    }

                                }
                                else
                                {

                                    sSQL = new string[1];
                                    sSQL[0] = "IF EXISTS (SELECT * FROM GENO_FETCH_MAIL WHERE LOGIN_NAME = 'ADMIN' AND GENO_KEY =" + iGenokey + ") Update GENO_FETCH_MAIL set MAIL_FETCH_ON =" + strSentOn +
                                        " WHERE LOGIN_NAME = 'ADMIN' AND GENO_KEY =" + iGenokey + 
                                        " ELSE INSERT INTO GENO_FETCH_MAIL (GENO_KEY, MAIL_FETCH_ON, LOGIN_NAME) VALUES (" + 
                                        iGenokey + ", " + strSentOn + ",'ADMIN')";
                                    if (ExecuteSQL(sSQL, ref iRows, ref sErr) < 0)
                                    {
                                        throw new Exception("Error while updating data ");
                                    }
                                }


                                int iMailId = -1;
                                
                                // The row id comes from the NEXT_PROJECT_MAIL_DETAILS_ID counter
                                // in SYS_COUNTERS.
                                iRet = GetNextID("NEXT_PROJECT_MAIL_DETAILS_ID", "SYS_COUNTERS", ref iMailId, ref sErr);
                                if (iRet != 1)
                                {
                                    throw new Exception(sErr);
                                }   

                                sSQL = new string[1];
                                // Stores CORR_ID, read back from the mail row set above, with
                                // SUserName as EMAIL_ID and the server's unique mail id.
                                // iProjectID is written as ORDER_ID for every object type.
                                sSQL[0] = "INSERT INTO PROJECT_MAIL_DETAILS ( CORR_ID , EMAIL_ID , UNIQUE_ID , ORDER_ID , ID )\r\n                                                VALUES ( " + _dr["CORR_ID"].ToString() + ", '" + CompileSQuote(SUserName) + "' , '" + CompileSQuote(_dr["UNIQUE_MAIL_ID"].ToString()) + "' , " + iProjectID + "," + iMailId + " )";
                                
                                // Unlike the fetch-time updates, this insert must return exactly
                                // 1.
                                if (ExecuteSQL(sSQL, ref iRows, ref sErr) != 1)
                                    throw new ApplicationException(sErr);

                                i = 1;
                                // MAIL_ADDED marks imported mails; duplicates keep whatever value
                                // they had.
                                _dr["MAIL_ADDED"] = 1;
                            }
                            else
                            {
                                // Duplicates are only logged, with no separator between repeated
                                // messages.
                                sLog = sLog + "Mail Already existing in Wrench";
                            }
                        }
                        strTargetLocation = string.Empty;
                        strFileName = string.Empty;
                        strHtmlExtn = string.Empty;
                        // Accepting changes after each mail marks the columns written above as
                        // unchanged in the caller's DataSet.
                        oDsPOP3Mails.Tables[0].AcceptChanges();
                    }
                    // Deletion runs for every mail with a MAILID, whether it was just imported or
                    // found to be a duplicate. Failures of either gateway call are logged and do
                    // not stop the loop.
                    if (iDeleteMails == 1 && _dr["MAILID"].ToString().Trim().Length > 0)
                    {
                        if (oNucleus_GateWay.GetSchemaDeleteMailFromMailServer(ref odsDoc, ref sErr) != Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success)
                        {
                            sLog = sLog + "Failed to delete mail from server. " + sErr;
                        }

                        // The request carries one INPUT_MAIN row with the object type and id and
                        // one INPUT_MAIL_DETAILS row with the server's unique mail id, both keyed
                        // by PROCESS_ID 1.
                        oRow = odsDoc.Tables["INPUT_MAIN"].NewRow();

                        oRow["PROCESS_ID"] = 1;
                        oRow["OBJECT_TYPE"] = iObjectType;
                        oRow["OBJECT_ID"] = iObjectId;
                        odsDoc.Tables["INPUT_MAIN"].Rows.Add(oRow);
                        odsDoc.AcceptChanges();

                        oRow = null;
                        oRow = odsDoc.Tables["INPUT_MAIL_DETAILS"].NewRow();
                        oRow["PROCESS_ID"] = 1;
                        oRow["MAIL_SERVER_UID"] = _dr["UNIQUE_MAIL_ID"];
                        odsDoc.Tables["INPUT_MAIL_DETAILS"].Rows.Add(oRow);
                        odsDoc.AcceptChanges();

                        if (oNucleus_GateWay.DeleteMailFromMailServer(ref odsDoc, ref sErr) != Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success)
                        {
                            sLog = sLog + "Failed to delete mail from server. " + sErr;
                        }
                    }
                }

                // Delete downloaded files from temporary folder.
                foreach (DataRow _dr in oDsPOP3Mails.Tables[0].Rows)
                {
                    // Each file is deleted in its own try, so one failure is logged and the rest
                    // still run. File.Delete does not throw for a missing file. This cleanup sits
                    // inside the outer try, so it is reached only when no mail raised an error.
                    try
                    {
                        File.Delete(_dr["MailFilePath"].ToString());
                    }
                    catch (Exception ex)
                    {
                        sLog = sLog + "Failed to delete mail from Wrench temp. " + ex.Message;
                    }
                }

                // Attachment files are cleaned up the same way, for every row in the Attachments
                // table.
                foreach (DataRow _dr in oDsPOP3Mails.Tables["Attachments"].Rows)
                {
                    try
                    {
                        File.Delete(_dr["AttachmentFilePath"].ToString());
                    }
                    catch (Exception ex)
                    {
                        sLog = sLog + "Failed to delete attachment from Wrench temp. " + ex.Message; 
                    }
                }


                // Reached only when every mail was handled without an exception.
                iRet = 1;

            }
            catch (Exception ex)
            {
                // Every error, including each ApplicationException from a failed data call, ends
                // here: the message goes to sErr, is appended to sLog, and the method returns -1.
                // Mails handled before the failure stay stored.
                sErr = ex.Message;

                sLog = sLog + sErr;
                iRet = -1;
            }
            return iRet;

        }
    }
    
}
