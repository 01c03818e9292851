/*
 * Imports fetched POP3 mails into the document store as correspondence records. Each mail row with
 * a non-empty MAILID is first checked against existing correspondence, and mails already stored
 * are skipped. A new mail fills the INPUT_MAIN and INPUT_DOC_CORRESPONDENCE rows, plus
 * CORRESPONDENCE_RECIPIENTS rows for one correspondence source, and these go through the gateway's
 * AddDocument. Its HTML body file and attachments are then stored and the project or genealogy
 * fetch bookkeeping is updated. Release, revision-series, source and confidentiality settings are
 * read once before the loop and shared by every mail. On request each mail is also deleted from
 * the mail server, and the temporary files of all rows are removed at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using static ZenteVik.Enumerators;
using System.IO;
using System.Web.Services.Protocols;
using System.Web;
using System.Net.Mail;
using WMsg;
using static ZenteVik.Nucleus_GateWay;

namespace ZenteVik
{
    public partial class SchedulerTools
    {

        #region Mail Details
        /// <summary>
        /// Returns 1 when the whole batch completes and -1 on the first exception, with the message
        /// in sErr and appended to sLog; sLog also gathers duplicate and delete-failure notes.
        /// Mails imported before a failure stay imported. Table 0 must already have the
        /// PROCESS_ID-independent columns IDOC_ID, CORR_ID, GENO_KEY, REVISION_NO and MAIL_ADDED
        /// (plus COR_MAIL_ID for project and task mails), since they are written without being
        /// added, and an "Attachments" table must exist too.
        /// </summary>
        public int SaveMailDetails1(int iSequenceNumber, ref Rebex.Net.Pop3 pop3Client,
            ref DataSet oDsPOP3Mails, int iGenokey, int iObjectType, int iProjectID, int iDeleteMails
            , string SUserName
            , ref string sLog, ref string sErr)
        {

            int iRetVal = -1;
            int iCorrNumber = -1;
            int iProcessId = 0;
            // Three slots hold the batched configuration queries. Later the array is replaced by
            // one-slot arrays, and the duplicate check writes only slot 0, so it works with either
            // length.
            string[] sSQL = new string[3];
            DataSet oDsMailCount = null;
            // Stays -1 unless a configuration query yields a value; a value that fails to parse
            // becomes 0, which also triggers the CONFIG_DOC fallback.
            int iRevision_Series = -1;
            int iCorrSource = 0;
            int iIsConfidential = 0;
            DataSet oDsGenoProject = new DataSet();
            // The default of 1 applies when no genealogy key is given or no setting row is found.
            int iAddAsRelease = 1;
            string sFilePath = string.Empty;
            string sMail_Fetch_On = string.Empty;
            string sMail_Date = string.Empty;
            string strFName = string.Empty;
            string strFExt = string.Empty;
            int iCorr_ID = -1;
            int[] iRows = new int[1];
            // Used only by the mail-server delete request; stays -1 for object types other than
            // Project and Genealogy, for example Task.
            int iObjectID = -1;
            Nucleus_GateWay oNucleus_GateWay = new Nucleus_GateWay();
            DataSet oDbDataSet = new DataSet();
            DataRow oDataRow = null;

            try
            {
                if (iObjectType == (int)Objects.Project)
                {
                    iObjectID = iProjectID;
                }
                else if (iObjectType == (int)Objects.Genealogy)
                {
                    iObjectID = iGenokey;
                }

                // Any return other than 1 aborts the batch before any mail is touched.
                if (GenerateCorrespondenceDocumentNumber(true, ref iCorrNumber, ref sErr) != 1)
                    throw new Exception(sErr);
                // Removing and re-adding the column clears values left by an earlier call, so
                // every row starts as DBNull and only imported mails get a number.
                if (!oDsPOP3Mails.Tables[0].Columns.Contains("PROCESS_ID"))
                    oDsPOP3Mails.Tables[0].Columns.Add("PROCESS_ID",typeof(System.Int32));
                else
                {
                    oDsPOP3Mails.Tables[0].Columns.Remove("PROCESS_ID");
                    oDsPOP3Mails.Tables[0].Columns.Add("PROCESS_ID", typeof(System.Int32));
                }
                Nucleus_GateWay oGateWay = new Nucleus_GateWay();
                DataSet oDsSchema = null;

                // The schema is fetched once and reused for every mail; its three input tables are
                // emptied before each mail is filled in.
                if (oGateWay.GetSchema_AddDocument(ref oDsSchema, ref sErr) != 1)
                {
                    throw new Exception(sErr);
                }                
            
                // Without a genealogy key, source and confidentiality stay 0, the release flag
                // stays 1 and the revision series comes from CONFIG_DOC.
                if (iGenokey > 0)
                {
                    sSQL[0] = "*,SELECT REVISION_SERIES_ID,CORR_SOURCE,ADD_AS_RELEASED,FETCH_MAIL_AS_WORK_IN_PROGRESS FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenokey.ToString();

                    sSQL[1] = "*,SELECT isnull(DEFAULT_VALUE_INTERNAL,-1) CONFIDENTIAL  from OBJECT_GENO_FIELDS  where geno_key =" + iGenokey.ToString() + " and is_selected_view=1   and  FIELD_NAME='CONFIDENTIAL_MAIL'";
                    sSQL[2] = "*,SELECT isnull(FETCH_CORRES_AS_DRAFT,0) AS FETCH_CORRES_AS_DRAFT FROM ORDER_MASTER WHERE ORDER_ID ="+iProjectID.ToString();
                    // The result holds one table per query, in order: table 0 the document-level
                    // settings, table 1 the confidentiality default, table 2 the project draft
                    // flag. Any return other than -1 is accepted here.
                    iRetVal = GetData(sSQL, ref oDsGenoProject, ref sErr);

                    if (iRetVal != -1)
                    {
                        if (oDsGenoProject != null && oDsGenoProject.Tables.Count > 0 && oDsGenoProject.Tables[0].Rows.Count > 0 && oDsGenoProject.Tables[0].Rows[0]["REVISION_SERIES_ID"].ToString().Length > 0)
                        {
                            // A failed parse leaves 0, which the fallback below treats the same as
                            // no value.
                            int.TryParse(oDsGenoProject.Tables[0].Rows[0]["REVISION_SERIES_ID"].ToString(), out iRevision_Series);
                        }

                        if (oDsGenoProject != null && oDsGenoProject.Tables.Count > 0 && oDsGenoProject.Tables[0].Rows.Count > 0)
                        {
                            if (oDsGenoProject.Tables[0].Rows[0]["CORR_SOURCE"] != null && oDsGenoProject.Tables[0].Rows[0]["CORR_SOURCE"].ToString().Trim() != string.Empty)
                                int.TryParse(oDsGenoProject.Tables[0].Rows[0]["CORR_SOURCE"].ToString(), out iCorrSource);

                            // int.TryParse writes 0 when it fails, so a non-numeric
                            // ADD_AS_RELEASED makes mails drafts rather than released.
                            if (oDsGenoProject.Tables[0].Rows[0]["ADD_AS_RELEASED"] != null && oDsGenoProject.Tables[0].Rows[0]["ADD_AS_RELEASED"].ToString().Trim() != string.Empty)
                                int.TryParse(oDsGenoProject.Tables[0].Rows[0]["ADD_AS_RELEASED"].ToString(), out iAddAsRelease);
                        }
                        if (oDsGenoProject != null && oDsGenoProject.Tables.Count > 1 && oDsGenoProject.Tables[1].Rows.Count > 0)
                        {
                            // Only used when the source is 1; an unparsable value counts as not
                            // confidential.
                            if (oDsGenoProject.Tables[1].Rows[0]["CONFIDENTIAL"] != null && oDsGenoProject.Tables[1].Rows[0]["CONFIDENTIAL"].ToString().Trim() != string.Empty)
                                int.TryParse(oDsGenoProject.Tables[1].Rows[0]["CONFIDENTIAL"].ToString().Trim(), out iIsConfidential);
                        }
                        // For source 1 the ADD_AS_RELEASED value read above is replaced. A project
                        // FETCH_CORRES_AS_DRAFT of "1" gives 0; otherwise a
                        // FETCH_MAIL_AS_WORK_IN_PROGRESS of "1" gives 0 and anything else gives 1.
                        // For example, a draft flag of "0" and an empty work-in-progress flag give
                        // 1.
                        if (iCorrSource == 1)
                        {
                            if (oDsGenoProject != null && oDsGenoProject.Tables.Count > 2 && oDsGenoProject.Tables[2].Rows.Count > 0)
                            {
                                if (oDsGenoProject.Tables[2].Rows[0]["FETCH_CORRES_AS_DRAFT"] != null && oDsGenoProject.Tables[2].Rows[0]["FETCH_CORRES_AS_DRAFT"].ToString().Trim() != string.Empty && oDsGenoProject.Tables[2].Rows[0]["FETCH_CORRES_AS_DRAFT"].ToString().Trim() == "1")
                                    iAddAsRelease = 0;
                                else
                                {
                                    // If table 0 has no row, the release flag keeps whatever it
                                    // already holds.
                                    if (oDsGenoProject.Tables[0].Rows.Count > 0)
                                    {
                                        if (oDsGenoProject.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"] != null && oDsGenoProject.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() != string.Empty && oDsGenoProject.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() == "1")
                                            iAddAsRelease = 0;
                                        else
                                            iAddAsRelease = 1;
                                    }
                                }
                            }
                            else if (oDsGenoProject != null && oDsGenoProject.Tables.Count > 0 && oDsGenoProject.Tables[0].Rows.Count > 0)
                            {
                                // Reached when the project query returned no row, for example when
                                // iProjectID matches no order; the same work-in-progress rule then
                                // applies.
                                if (oDsGenoProject.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"] != null && oDsGenoProject.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() != string.Empty && oDsGenoProject.Tables[0].Rows[0]["FETCH_MAIL_AS_WORK_IN_PROGRESS"].ToString().Trim() == "1")
                                    iAddAsRelease = 0;
                                else
                                    iAddAsRelease = 1;
                            }
                        }
                    }
                }

                // Covers both "nothing found" (-1) and a parse failure (0).
                if (!(iRevision_Series > 0))
                {
                    sSQL[0] = "*,SELECT REV_SERIES_ID FROM CONFIG_DOC";
                    // When the genealogy queries were set, slots 1 and 2 still hold them, so
                    // GetData receives them again; only table 0, the CONFIG_DOC result, is read.
                    iRetVal = GetData(sSQL, ref oDsGenoProject, ref sErr);

                    // As above, any result other than -1 counts as success.
                    if (iRetVal != -1)
                    {
                        if (oDsGenoProject != null && oDsGenoProject.Tables.Count > 0 && oDsGenoProject.Tables[0].Rows.Count > 0 && oDsGenoProject.Tables[0].Rows[0]["REV_SERIES_ID"].ToString().Length > 0)
                        {
                            int.TryParse(oDsGenoProject.Tables[0].Rows[0]["REV_SERIES_ID"].ToString(), out iRevision_Series);
                        }
                    }
                }

                // Rows may be edited but not added or removed while this loop enumerates the
                // table's Rows.
                foreach (DataRow dr in oDsPOP3Mails.Tables[0].Rows)
                {
                    // Rows with a blank MAILID are neither imported nor deleted from the server,
                    // though their temp file is still removed after the loop.
                    if (dr["MAILID"].ToString().Trim().Length > 0)
                    {
                        // Counts every non-blank mail, duplicates included, so imported mails can
                        // get numbers with gaps, such as 1 and 3 when the second mail already
                        // exists.
                        iProcessId++;                        
                        // A mail counts as existing when sender, subject and receipt time to the
                        // second all match; SQL Server style 20 renders the stored date as
                        // yyyy-mm-dd hh:mi:ss to compare with the formatted value. Project mails
                        // are scoped by ORDER_ID and every other type, Task included, by GENO_KEY.
                        // A blank or unparsable ReceivedTime makes Convert.ToDateTime throw and
                        // ends the batch.
                        if (iObjectType == (int)Objects.Project)
                            sSQL[0] = "*,SELECT count(*) MAIL_ID FROM DOC_CORRESPONDENCE INNER JOIN DOC_INFO ON DOC_CORRESPONDENCE.IDOC_ID=DOC_INFO.IDOC_ID WHERE MAIL_FROM = N'" + CompileSQuote(dr["SenderName"].ToString()) + "' AND MAIL_SUBJECT = N'" + CompileSQuote(dr["Subject"].ToString()) + "' AND convert(varchar,MAIL_RECEIPT_DATE,20)='" + Convert.ToDateTime(dr["ReceivedTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "' AND ORDER_ID=" + iProjectID.ToString();
                        else
                            sSQL[0] = "*,SELECT count(*) MAIL_ID FROM DOC_CORRESPONDENCE INNER JOIN DOC_INFO ON DOC_CORRESPONDENCE.IDOC_ID=DOC_INFO.IDOC_ID WHERE MAIL_FROM = N'" + CompileSQuote(dr["SenderName"].ToString()) + "' AND MAIL_SUBJECT = N'" + CompileSQuote(dr["Subject"].ToString()) + "' AND convert(varchar,MAIL_RECEIPT_DATE,20)='" + Convert.ToDateTime(dr["ReceivedTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "' AND GENO_KEY =" + iGenokey.ToString();


                        // Here only an exact 1 counts as success.
                        if (GetData(sSQL, ref oDsMailCount, ref sErr) != 1)
                            throw new ApplicationException(sErr);


                        sSQL[0] = null;
                        if (oDsMailCount != null && oDsMailCount.Tables.Count > 0 && oDsMailCount.Tables[0].Rows.Count > 0)
                        {
                            // Zero matches means the mail is new; any other count sends it to the
                            // log branch.
                            if (Convert.ToInt32(oDsMailCount.Tables[0].Rows[0]["MAIL_ID"].ToString()) == 0)
                            {
                                if (dr["SentOn"] != null && dr["SentOn"].ToString() != string.Empty)
                                    sMail_Fetch_On = "'" + DateTime.Parse(dr["SentOn"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss") + "'";
                                else
                                    sMail_Fetch_On = "NULL";



                                // oTools must be opened before its GetData and CompileSQL calls in
                                // the recipient lookups below.
                                OpenConfig(ref oTools);
                                string strDocNo = string.Empty;
                                // iProjectID is passed by ref, so a value changed here is the one
                                // used by the document rows, links and SQL for this and every
                                // later mail.
                                iRetVal = GenerateDocumentNo(iObjectType, iGenokey, ref iProjectID, ref strDocNo, ref sErr);
                                if (iRetVal == -1)
                                {
                                    throw new Exception("Failed to generate correspondence document number.");
                                }
                                // Formatted with the current culture, so the month abbreviation
                                // follows the thread's culture; LETTER_DATE below forces en-US
                                // instead.
                                if (dr["ReceivedTime"] != null && dr["ReceivedTime"].ToString() != string.Empty)
                                    sMail_Date = DateTime.Parse(dr["ReceivedTime"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss");
                                else
                                    sMail_Date = string.Empty;

                                string sTOAddress = string.Empty;
                                string sCcAddress = string.Empty;
                                string sShortMessage = string.Empty;
                                string sSubject = string.Empty;


                                sTOAddress = string.Empty;
                                sCcAddress = string.Empty;

                                sShortMessage = string.Empty; sSubject = string.Empty;

                                // To and CC are cut to 200 characters and the subject to 1000.
                                if (dr["To"].ToString() != string.Empty)
                                {
                                    sTOAddress = dr["To"].ToString();
                                    if (sTOAddress != string.Empty)
                                    {
                                        if (sTOAddress.Length > 200)
                                        {
                                            sTOAddress = sTOAddress.Substring(0, 200);
                                        }
                                    }
                                }
                                if (dr["CC"].ToString() != string.Empty)
                                {
                                    sCcAddress = dr["CC"].ToString();
                                    if (sCcAddress != string.Empty)
                                    {
                                        if (sCcAddress.Length > 200)
                                        {
                                            sCcAddress = sCcAddress.Substring(0, 200);
                                        }
                                    }
                                }
                                // The short message is copied whole, with no length limit.
                                if (dr["SHORT_MESSAGE"].ToString() != string.Empty)
                                {
                                    sShortMessage = dr["SHORT_MESSAGE"].ToString();

                                }

                                if (dr["Subject"].ToString() != string.Empty)
                                {
                                    sSubject = dr["Subject"].ToString();
                                    if (sSubject != string.Empty)
                                    {
                                        if (sSubject.Length > 1000)
                                        {
                                            sSubject = sSubject.Substring(0, 1000);
                                        }
                                    }
                                }

                                string toUserName = string.Empty, toUSer = string.Empty, toUserList = string.Empty, ccUserList = string.Empty;
                                DataSet dsUSer = new DataSet();


                                // Addresses are split on spaces. Only tokens holding an @ and no
                                // double quote are taken as addresses, so a quoted display name
                                // before an address is dropped.
                                string[] strtoUser = sTOAddress.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                for (int k = 0; k < strtoUser.Length; k++)
                                {

                                    if (strtoUser[k].Contains("@") && !strtoUser[k].Contains("\""))
                                    {

                                        // If the cleaned token is wrapped in single quotes, they
                                        // are stripped before its inner quotes are escaped, and it
                                        // is then wrapped again as one SQL literal.
                                        string strU = CompileSpecialCharacter(strtoUser[k].ToString());
                                        string strU1 = strU.Substring(0, 1);
                                        string strU2 = strU.Substring(strU.Length - 1, 1);
                                        if (strU1 == "'" && strU2 == "'")
                                        {
                                            string strU3 = strU.Substring(1, strU.Length - 2);
                                            toUSer = "'" + CompileSingleQuoteForQuery(strU3.ToString()) + "'";
                                        }
                                        else
                                            toUSer = "'" + CompileSingleQuoteForQuery(strU.ToString()) + "'";

                                        // Fallback entry used when no user has this external
                                        // address.
                                        toUserName = CompileSpecialCharacter(strtoUser[k].ToString()) + ";";
                                        sSQL[0] = "*, SELECT LOGIN_NAME,USER_NAME FROM USER_MSTR WHERE EXT_MAIL_ID in (" + toUSer + ")";
                                        // A match contributes the user's LOGIN_NAME instead of the
                                        // address, so toUserList mixes login names and raw
                                        // addresses, each followed by ;. For example, one matched
                                        // user with login ABC and one unknown address give ABC;
                                        // then that address and a final ;.
                                        if (oTools.GetData(oTools.Native, sSQL, ref dsUSer, ref sErr) != 1)
                                            throw new ApplicationException(sErr);
                                        if (dsUSer != null && dsUSer.Tables.Count > 0 && dsUSer.Tables[0].Rows.Count > 0)
                                        {

                                            toUserList = toUserList + dsUSer.Tables[0].Rows[0]["LOGIN_NAME"].ToString() + ";";
                                        }
                                        else
                                            toUserList += toUserName;


                                    }
                                }

                                string ccUserName = string.Empty,
                                    ccUser1 = string.Empty;

                                // A fresh dataset, so the CC lookups do not start from the last To
                                // result.
                                dsUSer = new DataSet();
                                string[] strccUser = sCcAddress.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                if (strccUser.Length > 0)
                                {
                                    for (int k = 0; k < strccUser.Length; k++)
                                    {
                                        // Same rules as the To list: address tokens only, the
                                        // login name when known and the cleaned address otherwise.
                                        if (strccUser[k].Contains("@") && !strccUser[k].Contains("\""))
                                        {
                                            string strC = CompileSpecialCharacter(strccUser[k].ToString());
                                            string strC1 = strC.Substring(0, 1);
                                            string strC2 = strC.Substring(strC.Length - 1, 1);
                                            if (strC1 == "'" && strC2 == "'")
                                            {
                                                string strC3 = strC.Substring(1, strC.Length - 2);
                                                ccUser1 = "'" + CompileSingleQuoteForQuery(strC3.ToString()) + "'";
                                            }
                                            else
                                                ccUser1 = "'" + CompileSingleQuoteForQuery(strC.ToString()) + "'";

                                            ccUserName = CompileSpecialCharacter(strccUser[k].ToString()) + ";";
                                            sSQL[0] = "*, SELECT LOGIN_NAME,USER_NAME FROM USER_MSTR WHERE EXT_MAIL_ID in (" + ccUser1 + ")";
                                            if (oTools.GetData(oTools.Native, sSQL, ref dsUSer, ref sErr) != 1)
                                                throw new ApplicationException(sErr);
                                            if (dsUSer != null && dsUSer.Tables.Count > 0 && dsUSer.Tables[0].Rows.Count > 0)
                                            {

                                                ccUserList = ccUserList + dsUSer.Tables[0].Rows[0]["LOGIN_NAME"].ToString() + ";";
                                            }
                                            else
                                                ccUserList += ccUserName;



                                        }
                                    }

                                }


                                // Emptied because the schema is shared by all mails; without this,
                                // AddDocument would also see the previous mail's rows.
                                oDsSchema.Tables["INPUT_MAIN"].Rows.Clear();
                                oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].Rows.Clear();
                                oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Clear();

                                DataRow oDatarow = oDsSchema.Tables["INPUT_MAIN"].NewRow();

                                // The same PROCESS_ID on the mail row and every input row ties the
                                // correspondence and recipient rows to this mail's INPUT_MAIN row.
                                dr["PROCESS_ID"] = iProcessId;
                                oDatarow["PROCESS_ID"] = iProcessId;
                                oDatarow["DOC_TYPE"] = (int)NucleusEnumerators.Document.DocumentType.Correspondence;
                                oDatarow["GENO_KEY"] = iGenokey;
                                oDatarow["DOC_NO"] = strDocNo;
                                // The description takes the full subject, while MAIL_SUBJECT below
                                // uses the copy cut to 1000 characters.
                                oDatarow["DOC_DESCRIPTION"] = dr["Subject"].ToString();
                                oDatarow["IS_RELEASED"] = iAddAsRelease;
                                oDatarow["SHEET_NO"] = 1;
                                oDatarow["NO_OF_SHEETS"] = 1;
                                oDatarow["ORDER_ID"] = iProjectID;
                                // May still be -1 or 0 when neither configuration query gave a
                                // positive series.
                                oDatarow["REV_SERIES_ID"] = iRevision_Series;
                                oDatarow["REV_NO_INDEX"] = 0;
                                oDatarow["FILE_COMPOSITION"] = (int)NucleusEnumerators.Document.FileComposition.File;
                                oDatarow["DOC_WF_TEAM_ID"] = -1;
                                oDsSchema.Tables["INPUT_MAIN"].Rows.Add(oDatarow);


                                
                                oDatarow = oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].NewRow();
                                                               
                                oDatarow["PROCESS_ID"] = iProcessId;
                                oDatarow["MAIL_FROM"] = dr["SenderName"].ToString();
                                if (sShortMessage.Length > 0)
                                {                                   
                                    oDatarow["SHORT_MESSAGE"] = sShortMessage;
                                }

                                // Drops the trailing ;, so "ABC;XYZ;" is stored as "ABC;XYZ".
                                if (toUserList.Length > 0)
                                    oDatarow["MAIL_TO"] = toUserList.Substring(0, toUserList.Length - 1);
                                if (ccUserList.Length > 0)
                                    oDatarow["MAIL_CC"] = ccUserList.Substring(0, ccUserList.Length - 1);

                                oDatarow["REPLY_REQUIRED"] = 0;
                                // The column is left unset when there is no receipt time.
                                if (sMail_Date.Length > 0)
                                    oDatarow["MAIL_RECEIPT_DATE"] = sMail_Date;

                                oDatarow["AGEING_DAYS_PRIORITY"] = 2;
                                oDatarow["MAIL_SUBJECT"] = sSubject;
                                oDatarow["MAIL_DIRECTION"] = 0;
                                // DataTable column lookup is case-insensitive, so RECEIVEDTIME
                                // reads the same column as ReceivedTime; en-US keeps the month
                                // abbreviation English whatever the current culture.
                                oDatarow["LETTER_DATE"] = Convert.ToDateTime(dr["RECEIVEDTIME"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                oDatarow["CORR_RECEIPT_DATE"] = Convert.ToDateTime(dr["RECEIVEDTIME"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                oDatarow["UNIQUE_MAIL_ID"] = dr["UNIQUE_MAIL_ID"].ToString();

                                // Only 0 and 1 are stored; any other source value, for example 2,
                                // becomes DBNull.
                                if (iCorrSource == 1)
                                    oDatarow["CORR_SOURCE"] = 1;
                                else if (iCorrSource == 0)
                                    oDatarow["CORR_SOURCE"] = 0;
                                else
                                    oDatarow["CORR_SOURCE"] = DBNull.Value;

                                // The confidential default applies only to source 1; otherwise the
                                // mail is not confidential.
                                if (iCorrSource == 1 && iIsConfidential == 1)
                                    oDatarow["IS_CONFIDENTIAL"] = 1;
                                else
                                    oDatarow["IS_CONFIDENTIAL"] = 0;

                                // Set only when the schema offers the column.
                                if (oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].Columns.Contains("FETCH_MODE"))
                                    oDatarow["FETCH_MODE"] = (int)NucleusEnumerators.Correspondence.CorrespondenceFetchMode.Auto;

                                oDsSchema.Tables["INPUT_DOC_CORRESPONDENCE"].Rows.Add(oDatarow);


                                // Recipient rows are built only for source 1; otherwise the To and
                                // CC lists exist only in MAIL_TO and MAIL_CC.
                                if (iCorrSource == 1)
                                {
                                    int iProcessRecipientID = iProcessId;

                                    string[] recipient = oTools.CompileSQL(toUserList).Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                    for (int irec = 0; irec < recipient.Length; irec++)
                                    {
                                        // Entries without @ are login names: mode 1 stores the
                                        // part before any "(", so "ABC(x)" becomes "ABC". Entries
                                        // with @ are unmatched addresses, stored whole in mode 2,
                                        // and those To rows get no READ_STATUS.
                                        if (!recipient[irec].Contains("@"))
                                        {
                                            DataRow oDataRow_CorrRec = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                            oDataRow_CorrRec["PROCESS_ID"] = iProcessRecipientID;
                                            oDataRow_CorrRec["RECIPIENTS_TYPE"] = (int)NucleusEnumerators.Correspondence.CorrespondenceRecipientType.To;
                                            string[] userid = oTools.CompileSQL(recipient[irec].ToString()).Trim().Split(new char[] { '(' }, StringSplitOptions.RemoveEmptyEntries);
                                            oDataRow_CorrRec["RECIPIENTS"] = userid[0].ToString();
                                            oDataRow_CorrRec["RECIPIENTS_MODE"] = 1;
                                            oDataRow_CorrRec["GROUP_ID"] = 0;
                                            oDataRow_CorrRec["GROUP_TYPE"] = (int)NucleusEnumerators.Correspondence.CorrespondenceRecipientGroupType.None;
                                            oDataRow_CorrRec["READ_STATUS"] = (int)NucleusEnumerators.Correspondence.CorrespondenceReadStatus.UnRead;
                                            oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oDataRow_CorrRec);
                                        }
                                        else
                                        {
                                            DataRow oDataRow_CorrRec = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                            oDataRow_CorrRec["PROCESS_ID"] = iProcessRecipientID;
                                            oDataRow_CorrRec["RECIPIENTS_TYPE"] = (int)NucleusEnumerators.Correspondence.CorrespondenceRecipientType.To;
                                            oDataRow_CorrRec["RECIPIENTS_MODE"] = 2;
                                            oDataRow_CorrRec["GROUP_ID"] = 0;
                                            oDataRow_CorrRec["GROUP_TYPE"] = (int)NucleusEnumerators.Correspondence.CorrespondenceRecipientGroupType.None;
                                            oDataRow_CorrRec["RECIPIENTS"] = recipient[irec].ToString();
                                            oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oDataRow_CorrRec);
                                        }
                                    }

                                    string[] ccrecipient = oTools.CompileSQL(ccUserList).Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                    // CC rows follow the same mode 1 and mode 2 split as To rows,
                                    // but every CC row is marked unread.
                                    for (int icc = 0; icc < ccrecipient.Length; icc++)
                                    {
                                        DataRow oDataRow_CorrRec = oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                        oDataRow_CorrRec["PROCESS_ID"] = iProcessRecipientID;
                                        oDataRow_CorrRec["RECIPIENTS_TYPE"] = (int)NucleusEnumerators.Correspondence.CorrespondenceRecipientType.Cc;
                                        string[] userid = oTools.CompileSQL(ccrecipient[icc].ToString().Replace(";", "")).Trim().Split(new char[] { '(' }, StringSplitOptions.RemoveEmptyEntries);

                                        if (!ccrecipient[icc].Contains("@"))
                                        {
                                            oDataRow_CorrRec["RECIPIENTS_MODE"] = 1;
                                            oDataRow_CorrRec["RECIPIENTS"] = userid[0].ToString();
                                        }
                                        else
                                        {
                                            oDataRow_CorrRec["RECIPIENTS_MODE"] = 2;
                                            oDataRow_CorrRec["RECIPIENTS"] = ccrecipient[icc].ToString();
                                        }


                                        oDataRow_CorrRec["GROUP_ID"] = 0;
                                        oDataRow_CorrRec["GROUP_TYPE"] = (int)NucleusEnumerators.Correspondence.CorrespondenceRecipientGroupType.None;
                                        oDataRow_CorrRec["READ_STATUS"] = (int)NucleusEnumerators.Correspondence.CorrespondenceReadStatus.UnRead;
                                        oDsSchema.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oDataRow_CorrRec);
                                    }
                                }




                                // On success the gateway writes the new FILE_ID, IDOC_ID and
                                // CORR_ID into the first row of the schema's first table, which
                                // the lines below read. A failure ends the batch after earlier
                                // mails are already stored.
                                if (oGateWay.AddDocument(ref oDsSchema, ref sErr) != 1)
                                {
                                    throw new ApplicationException(sErr);
                                }

                                // iVersion stays 0, so both the stored file and the REVISION_NO
                                // written back are revision 0.
                                int iFileID = -1, iIDOC_ID = -1;
                                int iVersion = 0;
                                string strTargetLocation = string.Empty, strFileLocation = string.Empty; DataRow[] oDataRows = null;
                                // The stored file is named after the subject, cleaned for SQL and
                                // file-name use, cut to 100 characters and given .html, so a
                                // 150-character subject yields a 105-character name.
                                strFName = dr["Subject"].ToString();
                                strFName = CompileSQL(strFName);
                                strFName = RemoveIllegalCharacters_In_FileNames(strFName);
                                if (strFName.Length > 100)
                                    strFName = strFName.Substring(0, 100);

                                strFExt = Path.GetExtension(strFName);
                                strFName = strFName + ".html";
                                strFExt = ".html";
                                // A missing or non-numeric value parses to 0.
                                int.TryParse(oDsSchema.Tables[0].Rows[0]["FILE_ID"].ToString(), out iFileID);
                                int.TryParse(oDsSchema.Tables[0].Rows[0]["IDOC_ID"].ToString(), out iIDOC_ID);
                                int.TryParse(oDsSchema.Tables[0].Rows[0]["CORR_ID"].ToString(), out iCorr_ID);


                                // Writing these back lets the caller see what each mail became;
                                // each column must already exist in the mail table, or the
                                // assignment throws and ends the batch.
                                dr["IDOC_ID"] = iIDOC_ID;
                                dr["CORR_ID"] = iCorr_ID;
                                dr["GENO_KEY"] = iGenokey;                               
                                dr["REVISION_NO"] = iVersion;

                                strTargetLocation = "";
                                strFileLocation = dr["MailFilePath"].ToString();
                                // Hands the temporary mail file at MailFilePath to the gateway
                                // under the new file id as revision 0; iFileID is passed by ref.
                                if (oGateWay.ManageFile(ref iFileID, strFName, strFileLocation, strTargetLocation, iVersion, ref sErr, strFExt, NucleusEnumerators.Document.DocumentType.Correspondence, 0) != 1)
                                {
                                    throw new ApplicationException(sErr);
                                }

                                // Quoted, or the bare word NULL, because the value is spliced
                                // straight into the update SQL below; en-US keeps the month name
                                // English.
                                if (dr["SentOn"] != null && dr["SentOn"].ToString() != string.Empty)
                                    sMail_Fetch_On = "'" + DateTime.Parse(dr["SentOn"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")) + "'";
                                else
                                    sMail_Fetch_On = "NULL";

                                // Attachment rows are matched through their MailID column, with
                                // the value put into the filter unquoted.
                                oDataRows = oDsPOP3Mails.Tables["Attachments"].Select("MailID=" + dr["MailID"]?.ToString());

                                if (oDataRows.Length > 0)
                                {
                                    AddAttachmentsAsAssociated(iIDOC_ID, 0, oDataRows);
                                }
                                // Project and Task mails are linked to the project and stamp
                                // MAIL_FETCH_ON on the project's ADMIN resource row; every other
                                // type records the time in GENO_FETCH_MAIL instead.
                                if ((iObjectType == (int)Objects.Project) || (iObjectType == (int)Objects.Task))
                                {
                                    if (LinkCorrespondenceToProject(iProjectID, iCorr_ID, "", ref sErr) != 1)
                                        throw new ApplicationException(sErr);

                                    // COR_MAIL_ID is set only on this branch.
                                    dr["COR_MAIL_ID"] = iCorr_ID;

                                    // From here on a one-slot array replaces the three-slot one,
                                    // for this and every later mail.
                                    sSQL = new string[1];
                                    sSQL[0] = "Update ORDER_RESOURCES set MAIL_FETCH_ON =" + sMail_Fetch_On + " WHERE LOGIN_NAME = 'ADMIN' AND ORDER_ID=" + iProjectID.ToString();
                                    // Only a negative result counts as failure here, unlike the
                                    // insert below, which needs exactly 1.
                                    if (this.ExecuteSQL(sSQL, ref iRows, ref sErr) < 0)
                                    {
                                        throw new Exception("Error while updating data ");
                                    }


                                }
                                else
                                {
                                    sSQL = new string[1];
                                    // Updates the ADMIN row for this genealogy key, or inserts it
                                    // when absent, so repeated fetches keep one row per key.
                                    sSQL[0] = "IF EXISTS (SELECT * FROM GENO_FETCH_MAIL WHERE LOGIN_NAME = 'ADMIN' AND GENO_KEY =" + iGenokey.ToString() +
                                            ") Update GENO_FETCH_MAIL set MAIL_FETCH_ON =" + sMail_Fetch_On + " WHERE LOGIN_NAME = 'ADMIN' AND GENO_KEY =" + iGenokey.ToString() +
                                        " ELSE INSERT INTO GENO_FETCH_MAIL (GENO_KEY, MAIL_FETCH_ON, LOGIN_NAME) VALUES (" + iGenokey.ToString() + ", " + sMail_Fetch_On + ",'ADMIN')";
                                    if (this.ExecuteSQL(sSQL, ref iRows, ref sErr) < 0)
                                    {
                                        throw new Exception("Error while updating data ");
                                    }

                                }

                                // manage the easy  feed view part
                                int iEasyFeed_ID = -1;

                                // Takes the next id from the named SYS_COUNTERS counter for the
                                // PROJECT_MAIL_DETAILS row.
                                iRetVal = GetNextID("NEXT_PROJECT_MAIL_DETAILS_ID", "SYS_COUNTERS", ref iEasyFeed_ID, ref sErr);
                                if (iRetVal != 1)
                                {
                                    throw new Exception(sErr);
                                }

                                sSQL = new string[1];
                                // Single quotes in the user name and the unique mail id are
                                // doubled so they stay inside the SQL literals, and a null
                                // SUserName becomes an empty string. The order id is written for
                                // genealogy mails too.
                                sSQL[0] = "INSERT INTO PROJECT_MAIL_DETAILS" + @" ( CORR_ID , EMAIL_ID , UNIQUE_ID , ORDER_ID , ID )
                                                VALUES ( " + dr["CORR_ID"].ToString() + ", '" + (SUserName ?? string.Empty).Replace("'", "''") + "' , '" + dr["UNIQUE_MAIL_ID"].ToString().Replace("'", "''") + "' , " + iProjectID.ToString() + "," + iEasyFeed_ID.ToString() + " )";

                                if (ExecuteSQL(sSQL, ref iRows, ref sErr) != 1)
                                    throw new ApplicationException(sErr);

                                // Set only for newly imported mails; duplicates and skipped rows
                                // keep their earlier value.
                                dr["MAIL_ADDED"] = 1;

                            }
                            else
                            {
                                // Appended with no separator after the previous log text.
                                sLog = sLog + "Mail Already existing in Wrench";
                            }
                        }
                        strFName = string.Empty;
                        strFExt = string.Empty;

                        // Commits this row's edits, so the table reports no pending changes.
                        oDsPOP3Mails.Tables[0].AcceptChanges();
                    }
                    // Runs for duplicates as well as new mails, so a mail already stored is still
                    // removed from the server.
                    if (iDeleteMails == 1 && dr["MAILID"].ToString().Trim().Length > 0)
                    {
                        // A failure is only logged, and the request below is still built.
                        if (oNucleus_GateWay.GetSchemaDeleteMailFromMailServer(ref oDbDataSet, ref sErr) != Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success)
                        {
                            sLog = sLog + "Failed to delete mail from server. " + sErr;
                        }

                        oDataRow = oDbDataSet.Tables["INPUT_MAIN"].NewRow();
                        // PROCESS_ID 1 pairs this INPUT_MAIN row with the INPUT_MAIL_DETAILS row
                        // below.
                        oDataRow["PROCESS_ID"] = 1;
                        oDataRow["OBJECT_TYPE"] = iObjectType;
                        oDataRow["OBJECT_ID"] = iObjectID;
                        oDbDataSet.Tables["INPUT_MAIN"].Rows.Add(oDataRow);
                        oDbDataSet.AcceptChanges();

                        oDataRow = null;
                        oDataRow = oDbDataSet.Tables["INPUT_MAIL_DETAILS"].NewRow();
                        oDataRow["PROCESS_ID"] = 1;
                        // The server identifies the mail by the same UNIQUE_MAIL_ID that was
                        // stored with the correspondence.
                        oDataRow["MAIL_SERVER_UID"] = dr["UNIQUE_MAIL_ID"];
                        oDbDataSet.Tables["INPUT_MAIL_DETAILS"].Rows.Add(oDataRow);
                        oDbDataSet.AcceptChanges();

                        if (oNucleus_GateWay.DeleteMailFromMailServer(ref oDbDataSet, ref sErr) != Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success)
                        {
                            sLog = sLog + "Failed to delete mail from server. " + sErr;
                        }
                    }

                }


                //Delete all temporary mails and attachments
                foreach (DataRow dr in oDsPOP3Mails.Tables[0].Rows)
                {
                    try
                    {
                        // Every row's temp file is removed, whether it was imported, a duplicate
                        // or skipped. File.Delete ignores a missing file, and other errors, such
                        // as an empty path, are only logged.
                        File.Delete(dr["MAILFILEPATH"].ToString());
                    }
                    catch (Exception Ex)
                    {
                        sLog = sLog + "Failed to delete mail from Wrench temp. " + Ex.Message;
                    }
                }

                foreach (DataRow dr in oDsPOP3Mails.Tables["Attachments"].Rows)
                {
                    try
                    {
                        // Attachment temp files follow the same rule: each is removed and errors
                        // are only logged.
                        File.Delete(dr["ATTACHMENTFILEPATH"].ToString());
                    }
                    catch (Exception Ex)
                    {
                        sLog = sLog + "Failed to delete attachment from Wrench temp. " + Ex.Message;
                    }
                }
                // Reached only when every mail went through without an exception.
                iRetVal = 1;
            }
            catch (Exception Ex)
            {
                // An exception skips the temp-file cleanup above, so those files stay on disk, and
                // rows already imported are not rolled back here.
                sErr = Ex.Message;
                sLog = sLog + sErr;
                iRetVal = -1;
            }
            finally
            {
            }

            return iRetVal;
        }

        #endregion
    }

}
