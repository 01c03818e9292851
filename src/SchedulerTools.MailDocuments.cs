/*
 * Builds mail data in memory and produces file and document records for it. CreateMailDataSet must
 * run on a DataSet before FillRecipients, which reads the MailDetails row for a mail and splits
 * its TO and CC text into Recipient rows. FileSave copies or encrypts a file into the server vault
 * under an id from GetNextID and records it in FILE_INDEX. The two GenerateDocumentNo overloads
 * build a correspondence number, either through a number template sent to Nucleus_GateWay or as a
 * prefix plus the next numeric suffix found in DOC_INFO. Most methods return 1 on success and -1
 * on failure, with the message in a ref string. Results pass back through ref parameters.
 */
using System;
using System.Data;
using System.IO;

namespace ZenteVik
{
    public partial class SchedulerTools
    {
        /// <summary>
        /// Adds three tables, MailDetails, Recipient and Attachments, to the caller's DataSet. They
        /// are linked only by matching MailID values, because no relations or primary keys are
        /// defined. The method returns nothing, so the caller learns of a failure only through
        /// rsErr. Calling it twice on the same DataSet fails at the first Tables.Add, because
        /// DataTableCollection rejects a duplicate table name.
        /// </summary>
        private void CreateMailDataSet(ref DataSet oDsPop3Mails, ref string rsErr)
        {
            try
            {
                // MailDetails holds one row per message, and FillRecipients finds that row by
                // filtering on MailID.
                oDsPop3Mails.Tables.Add("MailDetails");
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("MailID", typeof(Int32));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("UNIQUE_MAIL_ID", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("BODY", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("CC", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("RECEIVEDTIME", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("SenderName", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("SentOn", typeof(DateTime));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("Subject", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("TO", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("MAILFILEPATH", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("INBOX_POSITION", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("MAIL_ADDED", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("CORR_ID", typeof(Int32));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("IDOC_ID", typeof(Int32));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("COR_MAIL_ID", typeof(Int32));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("GENO_KEY", typeof(Int32));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("REVISION_NO", typeof(Int32));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("DOC_NO", typeof(string));
                oDsPop3Mails.Tables["MailDetails"].Columns.Add("REV_ADDRESS", typeof(string));
                //Add Recipient table
                oDsPop3Mails.Tables.Add("Recipient");
                // Recipient receives one row per address that FillRecipients extracts, keyed back
                // to the message by MailID.
                oDsPop3Mails.Tables["Recipient"].Columns.Add("MailID", typeof(Int32));
                oDsPop3Mails.Tables["Recipient"].Columns.Add("ADDRESS", typeof(string));
                oDsPop3Mails.Tables["Recipient"].Columns.Add("NAME", typeof(string));
                //Add Attachments table
                oDsPop3Mails.Tables.Add("Attachments");
                // Attachments carries its own ATT_ID and the owning MailID, and POSITION is typed
                // int, unlike the string position columns in MailDetails.
                oDsPop3Mails.Tables["Attachments"].Columns.Add("ATT_ID", typeof(Int32));
                oDsPop3Mails.Tables["Attachments"].Columns.Add("MailID", typeof(Int32));
                oDsPop3Mails.Tables["Attachments"].Columns.Add("DisplayName", typeof(string));
                oDsPop3Mails.Tables["Attachments"].Columns.Add("FILENAME", typeof(string));
                oDsPop3Mails.Tables["Attachments"].Columns.Add("PATHNAME", typeof(string));
                oDsPop3Mails.Tables["Attachments"].Columns.Add("POSITION", typeof(int));
                oDsPop3Mails.Tables["Attachments"].Columns.Add("ATTACHMENTFILEPATH", typeof(string));
            }
            catch (Exception ex)
            {
                // A failure part-way leaves the tables and columns added so far in the DataSet, so
                // the schema can be incomplete even though the method returned normally.
                rsErr = ex.Message;
            }
        }

        private int FillRecipients(ref DataSet oDsPop3Mails, int iMailID, ref int iRows, ref string rsErr)
        {
            char[] ch={','};
            string[] strAll;
            try
            {
                // If no MailDetails row has this MailID, dr[0] throws IndexOutOfRangeException,
                // which the catch turns into -1. If several rows match, only the first is used.
                DataRow[] dr = oDsPop3Mails.Tables["MailDetails"].Select("MailID = " + iMailID.ToString());
                // A DBNull TO converts to an empty string, which splits into a single empty entry
                // that the filter below skips.
                strAll = dr[0]["TO"].ToString().Split(ch);
                foreach (string sT in strAll)
                {
                    // An entry qualifies if it is non-empty and contains "@". ADDRESS and NAME
                    // both get the raw entry, because no display name is separated out.
                    if (sT != string.Empty && sT.Contains("@") == true)
                    {
                        oDsPop3Mails.Tables["Recipient"].Rows.Add();
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["MailID"] = iMailID;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["ADDRESS"] = sT;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["NAME"] = sT;
                        // AcceptChanges on the whole DataSet commits pending changes in every
                        // table, including MailDetails, so RowState is reset to Unchanged after
                        // each recipient.
                        oDsPop3Mails.AcceptChanges();
                        iRows = iRows + 1;
                    }
                }
                // DataRow column lookup by name falls back to a case-insensitive match, so "Cc"
                // resolves to the "CC" column created in CreateMailDataSet.
                strAll = dr[0]["Cc"].ToString().Split(ch);
                foreach (string sC in strAll)
                {
                    if (sC != string.Empty && sC.Contains("@") == true)
                    {
                        oDsPop3Mails.Tables["Recipient"].Rows.Add();
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["MailID"] = iMailID;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["ADDRESS"] = sC;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["NAME"] = sC;
                        oDsPop3Mails.AcceptChanges();
                        iRows = iRows + 1;
                    }
                }
                // Success is reported even when neither TO nor CC produced a qualifying address.
                return 1;
            }
            catch (Exception ex)
            {
                // Rows added before the failure stay in Recipient, and iRows already counts them.
                rsErr = ex.Message;
                return -1;
            }
        }

        private string RemoveIllegalCharacters_In_FileNames(string FileNameToBeCorrected)
        {
            try
            {
                // Each character that Windows rejects in file names becomes a space, so the length
                // is unchanged. Example: "Re: Q1/Q2?" becomes "Re  Q1 Q2 ". A null argument throws
                // inside the try, the empty catch swallows it, and null is returned.
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("/", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\\", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace(":", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("*", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("?", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\"", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("<", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace(">", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("|", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\t", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\n", " ");
            }
            catch { }
            return FileNameToBeCorrected;
        }

        /// <summary>
        /// Reads CORR_NUM_TEMPLATE from SYS_CONFIG into iNumTemplate and returns 1 or -1. If the
        /// column is empty, iNumTemplate keeps the caller's value and the result is still 1. If the
        /// value is not an integer, Convert.ToInt32 throws and the result is -1.
        /// </summary>
        private int GenerateCorrespondenceDocumentNumber(bool blnHideForm, ref int iNumTemplate, ref string rsErr)
        {
            int iOutPut = -1;
            string[] strSQL = new string[1];
            DataSet dsTemp = new DataSet();
            try
            {
                strSQL[0] = "*, Select CORR_NUM_TEMPLATE From SYS_CONFIG";
                int iRet = -1;
                iRet = GetData(strSQL, ref dsTemp, ref rsErr);
                if (iRet != -1)
                {
                    if (dsTemp != null && dsTemp.Tables.Count > 0 && dsTemp.Tables[0].Rows.Count > 0)
                    {
                        // Only the first SYS_CONFIG row is consulted. Any further rows are
                        // ignored.
                        if (dsTemp.Tables[0].Rows[0]["CORR_NUM_TEMPLATE"].ToString() != string.Empty)
                            iNumTemplate = Convert.ToInt32(dsTemp.Tables[0].Rows[0]["CORR_NUM_TEMPLATE"].ToString());
                    }
                    else//Add this code for Number Generation
                    {
                        // When the query succeeds but returns no rows, this is treated as a
                        // failure. The catch puts this message into rsErr, and iOutPut stays -1.
                        throw new Exception("Create a template for generating Number");
                    }
                }
                // A failed read returns -1, with its message in rsErr.
                if (iRet != -1) iOutPut = 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
            }
            finally
            {
                // The locals are cleared whichever path ran. The return value depends only on
                // iOutPut.
                strSQL = null;
                dsTemp = null;
            }
            return iOutPut;
        }

        /// <summary>
        /// Gets the next identifier by sending a GET_NEXT_ID command with the given counter field
        /// and table through GetData. It reads the first column of the first row. FileSave calls it
        /// with NEXT_FILE_ID and SYS_COUNTERS. On any failure NextID is left as it was, and the
        /// method returns -1 with the message in ErrorOnFailure.
        /// </summary>
        public int GetNextID(string Field, string Table, ref int NextID, ref string ErrorOnFailure)
        {
            try
            {
                string[] strsql = new string[1];
                DataSet ds = new DataSet();
                strsql[0] = "*, GET_NEXT_ID " + Field + ", " + Table;
                // The check here is stricter than the -1 checks elsewhere in this class: a result
                // of 0 also counts as failure, and the exception carries whatever message GetData
                // left.
                if (GetData(strsql, ref ds, ref ErrorOnFailure) < 1) throw new Exception(ErrorOnFailure);
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0 ||
                    ds.Tables[0].Rows[0][0].ToString().Trim().Equals(string.Empty)) throw new Exception("Failed to generate new object id, configuration settings are missing");
                // Only a whole number converts. A value such as "12.5" makes Convert.ToInt32
                // throw, which ends in -1.
                NextID = Convert.ToInt32(ds.Tables[0].Rows[0][0].ToString());
                return 1;
            }
            catch (Exception ex)
            {
                ErrorOnFailure = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Stores a file in the vault named by SERVER_MST row 1 as "&lt;FileID&gt;_&lt;name&gt;"
        /// and then records it in FILE_INDEX. FileID is in/out. A positive value is kept, and zero
        /// or a negative value allocates a new id through GetNextID. On any failure FileID becomes
        /// -1, even if the caller supplied it, and -1 is returned.
        /// </summary>
        private int FileSave(ref int FileID, string SourceFileName, ref string ErrorOnFailure)
        {
            int iRetVal = -1;
            string[] strSQL = new string[1];
            int[] iRows = new int[1];
            DataSet ds = new DataSet();
            try
            {
                // The existence check comes first, so no id is allocated for a missing source
                // file.
                if (!File.Exists(SourceFileName)) throw new Exception("Given file does not exists");

                if (FileID <= 0)
                {
                    // A new id is taken only when the caller has none. Passing the same positive
                    // id again produces the same destination name.
                    iRetVal = GetNextID("NEXT_FILE_ID", "SYS_COUNTERS", ref FileID, ref ErrorOnFailure);
                    if (iRetVal != 1) throw new Exception(ErrorOnFailure);
                }
                string sPath = string.Empty, sServerUrl = string.Empty;
                int iFileEncrypted = 0;
                strSQL[0] = "*,SELECT SERVER_VAULT_PATH,SERVER_URL FROM SERVER_MST WHERE SERVER_ID = 1";
                iRetVal = GetData(strSQL, ref ds, ref ErrorOnFailure);
                // If the server query fails, sPath stays empty and the empty-path check below
                // stops the method. If the query succeeds but returns no rows, Rows[0] throws and
                // the outer catch handles it.
                if (iRetVal != -1)
                {
                    sPath = ds.Tables[0].Rows[0]["SERVER_VAULT_PATH"].ToString();
                    sServerUrl = ds.Tables[0].Rows[0]["SERVER_URL"].ToString();
                }

                string FileName = Path.GetFileName(SourceFileName);
                string extension = Path.GetExtension(SourceFileName);
                // The GetFileName result is overwritten here. The base name without its extension
                // is cut to 120 characters, and the extension is added back afterwards. Example: a
                // 150-character base name with ".pdf", FileID 42 and vault "D:\Vault" gives
                // "D:\Vault\42_" plus the first 120 characters plus ".pdf".
                FileName = Path.GetFileNameWithoutExtension(SourceFileName);
                if (FileName.Length > 120)
                {
                    FileName = FileName.Substring(0, 120);
                }
                FileName = FileName + extension;
                string DestinationFileName = sPath + "\\" + FileID.ToString() + "_" + FileName;

                // The destination string is built before this check, but it is not used if sPath
                // turned out empty.
                if (sPath.Equals(string.Empty)) throw new Exception("Server settings are missing or not yet configured, Please contact your administrator");
                // A failure while encrypting or copying stops the method before the FILE_INDEX
                // insert below.
                try
                {
                    // When IsGenoSecure returns 1, FileEncrypt writes the destination, given the
                    // FileID and server URL, and IS_ENCRYPTED is recorded as 1. Otherwise a plain
                    // copy is made and the flag stays 0.
                    if (IsGenoSecure() == 1)
                    {
                        if (FileEncrypt(SourceFileName, DestinationFileName, FileID, sServerUrl, ref ErrorOnFailure) != 1) throw new Exception(ErrorOnFailure);
                        iFileEncrypted = 1;
                    }
                    else
                    {
                        // File.Copy without the overwrite flag throws IOException when the
                        // destination already exists, for example when the same FileID and name
                        // are saved twice.
                        File.Copy(SourceFileName, DestinationFileName);
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }

                // CompileSQL is applied to the path before it is placed inside the quoted literal.
                // SERVER_ID is fixed at 1, which matches the SERVER_MST row the vault path came
                // from.
                strSQL[0] = "INSERT INTO FILE_INDEX (FILE_ID, VAULT_PATH, SERVER_ID,IS_ENCRYPTED) VALUES(" + FileID.ToString() + ", '" + CompileSQL(DestinationFileName) + "', 1," + iFileEncrypted + ")";
                // ExecuteSQL results below 1 count as failure, and they reach the catch that
                // resets FileID.
                if (ExecuteSQL(strSQL, ref iRows, ref ErrorOnFailure) < 1) throw new Exception(ErrorOnFailure);
                return 1;
            }
            catch (Exception ex)
            {
                FileID = -1;
                ErrorOnFailure = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Produces a correspondence number in rsDocRefNo. When addAsReleased is 1 and the
        /// genealogy level has a number template, the template is resolved and Nucleus_GateWay
        /// generates the number. Otherwise, or when the template path is skipped, the number
        /// becomes "Temporary-CORR-&lt;code&gt;-&lt;n&gt;". If rsDocRefNo arrives non-empty and no
        /// template runs, it is returned unchanged with result 1. rsDocRefNo must not be null, or
        /// Trim throws and the result is -1.
        /// </summary>
        private int GenerateDocumentNo(int iObjectType, int iGenokey, ref int iProjectID, ref string rsDocRefNo, ref string rsErr, int addAsReleased)
        {
            string[] strSQL = new string[1];
            DataSet ds = new DataSet();
            DataSet dsOrder = new DataSet();
            DataSet dsBlkTmpl = new DataSet();
            DataRow dr = null;
            DataSet dsMFValues = new DataSet();
            string strPrfx = string.Empty;
            int iRetVal = -1;
            int iGenTmplID = -1;
            try
            {

                if (addAsReleased == 1)
                {

                    // DP_LEVEL_DOC links the genealogy key to a template. int.TryParse sets
                    // iGenTmplID to 0 when the value is empty or not numeric, and both 0 and -1
                    // skip the template path.
                    strSQL[0] = "*,SELECT DOC_NUM_TMPL_ID FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenokey.ToString();
                    iRetVal = GetData(strSQL, ref dsOrder, ref rsErr);
                    if (iRetVal != -1)
                    {
                        if (dsOrder != null && dsOrder.Tables.Count > 0 && dsOrder.Tables[0].Rows.Count > 0)
                        {
                            int.TryParse(dsOrder.Tables[0].Rows[0]["DOC_NUM_TMPL_ID"].ToString(), out iGenTmplID);
                        }
                    }


                    if (iGenTmplID > 0)
                    {
                        strSQL[0] = "*,SELECT NGEN_TEMPLATE_DETAILS.TEMPLATE_ID,NGEN_BLOCK_MASTER.BLOCK_ID, NGEN_BLOCK_MASTER.BLOCK_CODE, NGEN_BLOCK_MASTER.BLOCK_DESC, NGEN_BLOCK_MASTER.BLOCK_TYPE," +
                            "NGEN_BLOCK_MASTER.LENGTH, NGEN_BLOCK_MASTER.DATA_TYPE,  NGEN_TEMPLATE_DETAILS.POSITION, NGEN_TEMPLATE_DETAILS.IS_INDEPENDENT, NGEN_TEMPLATE_DETAILS.START_NO, " +
                            "NGEN_TEMPLATE_DETAILS.END_NO,NGEN_TEMPLATE_DETAILS.NEXT_NO, NGEN_TEMPLATE_DETAILS.SEPERATOR, NGEN_TEMPLATE_DETAILS.DEPENDENT_QUERY, " +
                            "NGEN_TEMPLATE_DETAILS.DISPLAY_ORDER,NGEN_BLOCK_MASTER.DEFAULT_VALUE,NGEN_BLOCK_MASTER.QUERY, NGEN_BLOCK_MASTER.DATE_FORMAT,NGEN_TEMPLATE_DETAILS.MAPPING_FIELD " +
                            " FROM NGEN_TEMPLATE_DETAILS INNER JOIN NGEN_BLOCK_MASTER  ON NGEN_TEMPLATE_DETAILS.BLOCK_ID = NGEN_BLOCK_MASTER.BLOCK_ID WHERE NGEN_TEMPLATE_DETAILS.TEMPLATE_ID= "
                            + iGenTmplID.ToString() + " ORDER BY NGEN_TEMPLATE_DETAILS.POSITION";
                        // The block rows come ordered by POSITION, and that order is kept in the
                        // INPUT_BLOCK_DETAILS rows built below. GetmappingFieldName takes
                        // iProjectID by ref, so it may change the project id used later.
                        iRetVal = GetData(strSQL, ref dsBlkTmpl, ref rsErr);
                        GetmappingFieldName(iGenokey, ref iProjectID, ref dsMFValues);
                        string sValue = string.Empty; int iMaxLen = 0;
                        DataRow drRow = null; int iRowLength = 0;
                        DataSet dsTmp = new DataSet();
                        if (iRetVal == 1 && dsBlkTmpl != null && dsBlkTmpl.Tables.Count > 0)
                        {
                            // BLK_NEW_VALUE holds the value resolved for each block. Blocks that
                            // are not MANUAL keep DBNull here, which becomes an empty BLOCK_VALUE
                            // later.
                            if (!dsBlkTmpl.Tables[0].Columns.Contains("BLK_NEW_VALUE")) dsBlkTmpl.Tables[0].Columns.Add("BLK_NEW_VALUE", typeof(string));
                            dsBlkTmpl.Tables[0].AcceptChanges();

                            foreach (DataRow drowBlkTmpl in dsBlkTmpl.Tables[0].Rows)
                            {
                                drRow = null;
                                iRowLength = 0;
                                // A MANUAL block takes the mapped field value, cut to LENGTH, when
                                // one is found. Otherwise it takes DEFAULT_VALUE, and with neither
                                // it stays empty.
                                if (drowBlkTmpl["BLOCK_TYPE"].ToString().ToUpper() == "MANUAL")
                                {
                                    if (drowBlkTmpl["MAPPING_FIELD"].ToString() != "" && dsMFValues != null && dsMFValues.Tables.Count > 0 && dsMFValues.Tables[0].Rows.Count > 0)
                                    {
                                        // Rows.Find needs a primary key on the first dsMFValues
                                        // table, and it searches with the uppercased
                                        // MAPPING_FIELD. A missing key makes Find throw, which
                                        // ends the method with -1.
                                        drRow = dsMFValues.Tables[0].Rows.Find(drowBlkTmpl["MAPPING_FIELD"].ToString().ToUpper());
                                        if (drRow != null && drRow["FIELD_NAME"].ToString() != "")
                                        {
                                            // Example: with LENGTH 4, the VALUE "ABCDEF" becomes
                                            // "ABCD", while "AB" is kept whole. An empty or
                                            // non-numeric LENGTH makes Convert.ToInt32 throw.
                                            iRowLength = Convert.ToInt32(drowBlkTmpl["LENGTH"].ToString());
                                            if (iRowLength < drRow["VALUE"].ToString().Length)
                                            {
                                                drowBlkTmpl["BLK_NEW_VALUE"] = drRow["VALUE"].ToString().Substring(0, iRowLength);
                                            }
                                            else
                                            {
                                                drowBlkTmpl["BLK_NEW_VALUE"] = drRow["VALUE"].ToString();
                                            }

                                        }
                                        else if (drowBlkTmpl["DEFAULT_VALUE"].ToString() != "")
                                        {
                                            // The mapping field matched no row, or the row has an
                                            // empty FIELD_NAME, so the block's default is used
                                            // instead.
                                            drowBlkTmpl["BLK_NEW_VALUE"] = drowBlkTmpl["DEFAULT_VALUE"].ToString();
                                        }
                                        else
                                        {
                                            // it is free text
                                        }
                                    }
                                    else if (drowBlkTmpl["DEFAULT_VALUE"].ToString() != "")
                                    {
                                        drowBlkTmpl["BLK_NEW_VALUE"] = drowBlkTmpl["DEFAULT_VALUE"].ToString();
                                    }
                                }

                                // Only column values change inside the loop, not the row
                                // collection, so the foreach enumeration stays valid while each
                                // edit is committed.
                                dsBlkTmpl.Tables[0].AcceptChanges();
                            }
                            dsBlkTmpl.Tables[0].AcceptChanges();
                            Nucleus_GateWay oGateway = new Nucleus_GateWay();
                            dsOrder = new DataSet();
                            // The gateway supplies the request schema. Whether this step worked is
                            // judged only by whether dsOrder now has tables.
                            iRetVal = oGateway.GetSchemaGenerateNumber(ref dsOrder, ref rsErr);
                            if (dsOrder != null && dsOrder.Tables.Count > 0)
                            {
                                dr = dsOrder.Tables["INPUT_MAIN"].NewRow();
                                // The main row and every block row carry PROCESS_ID 1, which ties
                                // the blocks to the template in this single request.
                                dr["PROCESS_ID"] = 1;
                                dr["TEMPLATE_ID"] = iGenTmplID;
                                dsOrder.Tables["INPUT_MAIN"].Rows.Add(dr);
                                dsOrder.AcceptChanges();
                                for (int i = 0; i < dsBlkTmpl.Tables[0].Rows.Count; i++)
                                {
                                    dr = dsOrder.Tables["INPUT_BLOCK_DETAILS"].NewRow();
                                    dr["PROCESS_ID"] = 1;
                                    dr["BLOCK_ID"] = Convert.ToInt32(dsBlkTmpl.Tables[0].Rows[i]["BLOCK_ID"].ToString());
                                    try
                                    {
                                        // A DATE block with a value is parsed with the current
                                        // culture and rewritten in the en-US format "yyyy/MMM/dd
                                        // HH:mm:ss". If parsing fails, the empty catch leaves
                                        // BLOCK_VALUE unset, but the row is still added.
                                        if (dsBlkTmpl.Tables[0].Rows[i]["BLOCK_TYPE"].ToString().ToUpper() == "DATE" && dsBlkTmpl.Tables[0].Rows[i]["BLK_NEW_VALUE"].ToString().Trim().Length > 0)
                                        {
                                            dr["BLOCK_VALUE"] = Convert.ToDateTime(dsBlkTmpl.Tables[0].Rows[i]["BLK_NEW_VALUE"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                        }
                                        else
                                        {
                                            dr["BLOCK_VALUE"] = dsBlkTmpl.Tables[0].Rows[i]["BLK_NEW_VALUE"].ToString();
                                        }
                                    }
                                    catch { }
                                    dsOrder.Tables["INPUT_BLOCK_DETAILS"].Rows.Add(dr);
                                    dsOrder.AcceptChanges();
                                }
                                // iNCounter is a class field. It is reset before every
                                // GenerateNumber call and passed by ref, so its value afterwards
                                // belongs to this call.
                                iNCounter = 0;
                                iRetVal = oGateway.GenerateNumber(ref dsOrder, ref rsErr, ref iNCounter);
                                if (iRetVal == 1)
                                {
                                    // The number is read only when GEN_NO exists on INPUT_MAIN
                                    // after GenerateNumber. Otherwise rsDocRefNo keeps what it
                                    // held before.
                                    if (dsOrder.Tables["INPUT_MAIN"].Columns.Contains("GEN_NO"))
                                    {
                                        rsDocRefNo = dsOrder.Tables["INPUT_MAIN"].Rows[0]["GEN_NO"].ToString();
                                    }
                                }
                            }
                        }
                        // Once a template is configured, an empty result is a failure, and the
                        // temporary numbering below is not tried.
                        if (rsDocRefNo.Trim().Length == 0) throw new Exception("Failed to create correspondence number");
                    }
                }


                if (rsDocRefNo.Trim().Length == 0)
                {
                    DataSet dsMFValues1 = new DataSet();
                    // The call runs again before the project lookup, so any change it makes to
                    // iProjectID applies to the ORDER_MASTER query. The dataset it fills is not
                    // read here.
                    GetmappingFieldName(iGenokey, ref iProjectID, ref dsMFValues1);
                    // A project takes its code from the order number of iProjectID. Every other
                    // object type takes it from the genealogy LEVEL_CODE. If no row is found, the
                    // prefix stays empty.
                    if (iObjectType == (int)Enumerators.Objects.Project)
                    {
                        strSQL[0] = "*,SELECT ORDER_NO FROM ORDER_MASTER WHERE ORDER_ID = " + iProjectID.ToString();
                        iRetVal = GetData(strSQL, ref ds, ref rsErr);
                        if (iRetVal != -1)
                        {
                            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                            {
                                strPrfx = "Temporary-CORR-" + ds.Tables[0].Rows[0]["ORDER_NO"].ToString() + "-";
                            }
                        }
                    }
                    else
                    {
                        strSQL[0] = "*,SELECT LEVEL_CODE FROM GENEALOGY WHERE GENO_KEY = " + iGenokey.ToString();
                        iRetVal = GetData(strSQL, ref ds, ref rsErr);
                        if (iRetVal != -1)
                        {
                            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                            {
                                strPrfx = "Temporary-CORR-" + ds.Tables[0].Rows[0]["LEVEL_CODE"].ToString() + "-";
                            }
                        }
                    }

                    // Quotes in the prefix are doubled for the SQL literal. The query strips the
                    // prefix from each matching DOC_NO, casts the rest to INT and adds one to the
                    // maximum. Example: the prefix "Temporary-CORR-P100-" is 20 characters, so
                    // "Temporary-CORR-P100-7" yields 7 and DOC_REF 8. With an empty prefix the
                    // pattern matches every DOC_NO, and the number has no prefix.
                    string strPrfxSql = strPrfx.Replace("'", "''");
                    strSQL[0] = "*,SELECT MAX(CAST(SUBSTRING(DOC_NO,LEN('" + strPrfxSql + "')+1,LEN(DOC_NO)-LEN('" + strPrfxSql + "')+1) AS INT))+1 AS DOC_REF FROM DOC_INFO WHERE DOC_NO LIKE '" + strPrfxSql + "%'";
                    iRetVal = GetData(strSQL, ref ds, ref rsErr);
                    // If the query fails, the method returns -1 with its message.
                    if (iRetVal != -1)
                    {
                        if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            // MAX over no matching rows yields NULL, which reads as an empty
                            // string, so numbering starts at 1, as in "Temporary-CORR-P100-1".
                            if (ds.Tables[0].Rows[0]["DOC_REF"].ToString() != string.Empty)
                            {
                                rsDocRefNo = strPrfx + ds.Tables[0].Rows[0]["DOC_REF"].ToString();
                            }
                            else
                            {
                                rsDocRefNo = strPrfx + (1).ToString();
                            }
                        }
                        else
                        {
                            // A result set with no rows at all also starts the sequence at 1.
                            rsDocRefNo = strPrfx + "1";
                        }
                    }
                    else throw new Exception(rsErr);
                }
                // The number is only computed here. Nothing is inserted into DOC_INFO by this
                // method.
                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Works like the overload above, but the template path always runs when DP_LEVEL_DOC gives
        /// a template id. The fallback prefix is "CORR-" instead of "Temporary-CORR-". Without a
        /// template, GetmappingFieldName is not called, so the project lookup uses iProjectID
        /// exactly as the caller passed it.
        /// </summary>
        private int GenerateDocumentNo(int iObjectType, int iGenokey, ref int iProjectID, ref string rsDocRefNo, ref string rsErr)
        {
            string[] strSQL = new string[1];
            DataSet ds = new DataSet();
            DataSet dsOrder = new DataSet();
            DataSet dsBlkTmpl = new DataSet();
            DataRow dr = null;
            DataSet dsMFValues = new DataSet();
            string strPrfx = string.Empty;
            int iRetVal = -1;
            int iGenTmplID = -1;
            try
            {

                // The template lookup runs on every call, whatever the caller's intent. A missing
                // DP_LEVEL_DOC row or an unparsable id leaves the fallback numbering in charge.
                strSQL[0] = "*,SELECT DOC_NUM_TMPL_ID FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenokey.ToString();
                iRetVal = GetData(strSQL, ref dsOrder, ref rsErr);
                if (iRetVal != -1)
                {
                    if (dsOrder != null && dsOrder.Tables.Count > 0 && dsOrder.Tables[0].Rows.Count > 0)
                    {
                        int.TryParse(dsOrder.Tables[0].Rows[0]["DOC_NUM_TMPL_ID"].ToString(), out iGenTmplID);
                    }
                }

                if (iGenTmplID > 0)
                {
                    strSQL[0] = "*,SELECT NGEN_TEMPLATE_DETAILS.TEMPLATE_ID,NGEN_BLOCK_MASTER.BLOCK_ID, NGEN_BLOCK_MASTER.BLOCK_CODE, NGEN_BLOCK_MASTER.BLOCK_DESC, NGEN_BLOCK_MASTER.BLOCK_TYPE," +
                        "NGEN_BLOCK_MASTER.LENGTH, NGEN_BLOCK_MASTER.DATA_TYPE,  NGEN_TEMPLATE_DETAILS.POSITION, NGEN_TEMPLATE_DETAILS.IS_INDEPENDENT, NGEN_TEMPLATE_DETAILS.START_NO, " +
                        "NGEN_TEMPLATE_DETAILS.END_NO,NGEN_TEMPLATE_DETAILS.NEXT_NO, NGEN_TEMPLATE_DETAILS.SEPERATOR, NGEN_TEMPLATE_DETAILS.DEPENDENT_QUERY, " +
                        "NGEN_TEMPLATE_DETAILS.DISPLAY_ORDER,NGEN_BLOCK_MASTER.DEFAULT_VALUE,NGEN_BLOCK_MASTER.QUERY, NGEN_BLOCK_MASTER.DATE_FORMAT,NGEN_TEMPLATE_DETAILS.MAPPING_FIELD " +
                        " FROM NGEN_TEMPLATE_DETAILS INNER JOIN NGEN_BLOCK_MASTER  ON NGEN_TEMPLATE_DETAILS.BLOCK_ID = NGEN_BLOCK_MASTER.BLOCK_ID WHERE NGEN_TEMPLATE_DETAILS.TEMPLATE_ID= "
                        + iGenTmplID.ToString() + " ORDER BY NGEN_TEMPLATE_DETAILS.POSITION";
                    // The blocks come in POSITION order, and the mapping values fetched next are
                    // what MANUAL blocks draw on, so both must be loaded before the loop.
                    iRetVal = GetData(strSQL, ref dsBlkTmpl, ref rsErr);
                    GetmappingFieldName(iGenokey, ref iProjectID, ref dsMFValues);
                    string sValue = string.Empty; int iMaxLen = 0;
                    DataRow drRow = null; int iRowLength = 0;
                    DataSet dsTmp = new DataSet();
                    // If the block query did not return 1, no request is built, rsDocRefNo stays
                    // as passed, and the check after this block decides the outcome.
                    if (iRetVal == 1 && dsBlkTmpl != null && dsBlkTmpl.Tables.Count > 0)
                    {
                        if (!dsBlkTmpl.Tables[0].Columns.Contains("BLK_NEW_VALUE")) dsBlkTmpl.Tables[0].Columns.Add("BLK_NEW_VALUE", typeof(string));
                        dsBlkTmpl.Tables[0].AcceptChanges();

                        foreach (DataRow drowBlkTmpl in dsBlkTmpl.Tables[0].Rows)
                        {
                            drRow = null;
                            iRowLength = 0;
                            if (drowBlkTmpl["BLOCK_TYPE"].ToString().ToUpper() == "MANUAL")
                            {
                                if (drowBlkTmpl["MAPPING_FIELD"].ToString() != "" && dsMFValues != null && dsMFValues.Tables.Count > 0 && dsMFValues.Tables[0].Rows.Count > 0)
                                {
                                    // The lookup key is uppercased, so the mapping table's key
                                    // values must match in uppercase for a block to pick up its
                                    // value.
                                    drRow = dsMFValues.Tables[0].Rows.Find(drowBlkTmpl["MAPPING_FIELD"].ToString().ToUpper());
                                    if (drRow != null && drRow["FIELD_NAME"].ToString() != "")
                                    {
                                        iRowLength = Convert.ToInt32(drowBlkTmpl["LENGTH"].ToString());
                                        if (iRowLength < drRow["VALUE"].ToString().Length)
                                        {
                                            drowBlkTmpl["BLK_NEW_VALUE"] = drRow["VALUE"].ToString().Substring(0, iRowLength);
                                        }
                                        else
                                        {
                                            drowBlkTmpl["BLK_NEW_VALUE"] = drRow["VALUE"].ToString();
                                        }

                                    }
                                    else if (drowBlkTmpl["DEFAULT_VALUE"].ToString() != "")
                                    {
                                        drowBlkTmpl["BLK_NEW_VALUE"] = drowBlkTmpl["DEFAULT_VALUE"].ToString();
                                    }
                                    else
                                    {
                                        // it is free text
                                    }
                                }
                                else if (drowBlkTmpl["DEFAULT_VALUE"].ToString() != "")
                                {
                                    drowBlkTmpl["BLK_NEW_VALUE"] = drowBlkTmpl["DEFAULT_VALUE"].ToString();
                                }
                            }

                            dsBlkTmpl.Tables[0].AcceptChanges();
                        }
                        dsBlkTmpl.Tables[0].AcceptChanges();
                        Nucleus_GateWay oGateway = new Nucleus_GateWay();
                        dsOrder = new DataSet();
                        // The schema request may fail without tables. In that case no number is
                        // generated, and the empty-number check throws.
                        iRetVal = oGateway.GetSchemaGenerateNumber(ref dsOrder, ref rsErr);
                        if (dsOrder != null && dsOrder.Tables.Count > 0)
                        {
                            dr = dsOrder.Tables["INPUT_MAIN"].NewRow();
                            dr["PROCESS_ID"] = 1;
                            dr["TEMPLATE_ID"] = iGenTmplID;
                            dsOrder.Tables["INPUT_MAIN"].Rows.Add(dr);
                            dsOrder.AcceptChanges();
                            for (int i = 0; i < dsBlkTmpl.Tables[0].Rows.Count; i++)
                            {
                                dr = dsOrder.Tables["INPUT_BLOCK_DETAILS"].NewRow();
                                dr["PROCESS_ID"] = 1;
                                dr["BLOCK_ID"] = Convert.ToInt32(dsBlkTmpl.Tables[0].Rows[i]["BLOCK_ID"].ToString());
                                try
                                {
                                    if (dsBlkTmpl.Tables[0].Rows[i]["BLOCK_TYPE"].ToString().ToUpper() == "DATE" && dsBlkTmpl.Tables[0].Rows[i]["BLK_NEW_VALUE"].ToString().Trim().Length > 0)
                                    {
                                        dr["BLOCK_VALUE"] = Convert.ToDateTime(dsBlkTmpl.Tables[0].Rows[i]["BLK_NEW_VALUE"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                    }
                                    else
                                    {
                                        dr["BLOCK_VALUE"] = dsBlkTmpl.Tables[0].Rows[i]["BLK_NEW_VALUE"].ToString();
                                    }
                                }
                                catch { }
                                dsOrder.Tables["INPUT_BLOCK_DETAILS"].Rows.Add(dr);
                                dsOrder.AcceptChanges();
                            }
                            // The counter field is reset before every GenerateNumber call, so this
                            // call starts from zero.
                            iNCounter = 0;
                            iRetVal = oGateway.GenerateNumber(ref dsOrder, ref rsErr, ref iNCounter);
                            if (iRetVal == 1)
                            {
                                if (dsOrder.Tables["INPUT_MAIN"].Columns.Contains("GEN_NO"))
                                {
                                    rsDocRefNo = dsOrder.Tables["INPUT_MAIN"].Rows[0]["GEN_NO"].ToString();
                                }
                            }
                        }
                    }
                    // A configured template that produces nothing is a failure here as well. The
                    // CORR- fallback below only runs when no template id was found.
                    if (rsDocRefNo.Trim().Length == 0) throw new Exception("Failed to create correspondence number");
                }



                if (rsDocRefNo.Trim().Length == 0)
                {
                    // A project uses the ORDER_NO of iProjectID. Other object types use the
                    // genealogy LEVEL_CODE. With no row, the prefix stays empty.
                    if (iObjectType == (int)Enumerators.Objects.Project)
                    {
                        strSQL[0] = "*,SELECT ORDER_NO FROM ORDER_MASTER WHERE ORDER_ID = " + iProjectID.ToString();
                        iRetVal = GetData(strSQL, ref ds, ref rsErr);
                        if (iRetVal != -1)
                        {
                            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                            {
                                // Example: ORDER_NO "P100" gives the prefix "CORR-P100-".
                                strPrfx = "CORR-" + ds.Tables[0].Rows[0]["ORDER_NO"].ToString() + "-";
                            }
                        }
                    }
                    else
                    {
                        strSQL[0] = "*,SELECT LEVEL_CODE FROM GENEALOGY WHERE GENO_KEY = " + iGenokey.ToString();
                        iRetVal = GetData(strSQL, ref ds, ref rsErr);
                        if (iRetVal != -1)
                        {
                            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                            {
                                strPrfx = "CORR-" + ds.Tables[0].Rows[0]["LEVEL_CODE"].ToString() + "-";
                            }
                        }
                    }

                    string strPrfxSql = strPrfx.Replace("'", "''");
                    // The query is the same as in the other overload but uses the CORR- prefix.
                    // Example: with DOC_NO values "CORR-P100-3" and "CORR-P100-9", the maximum 9
                    // plus one gives "CORR-P100-10".
                    strSQL[0] = "*,SELECT MAX(CAST(SUBSTRING(DOC_NO,LEN('" + strPrfxSql + "')+1,LEN(DOC_NO)-LEN('" + strPrfxSql + "')+1) AS INT))+1 AS DOC_REF FROM DOC_INFO WHERE DOC_NO LIKE '" + strPrfxSql + "%'";
                    iRetVal = GetData(strSQL, ref ds, ref rsErr);
                    if (iRetVal != -1)
                    {
                        if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            if (ds.Tables[0].Rows[0]["DOC_REF"].ToString() != string.Empty)
                            {
                                rsDocRefNo = strPrfx + ds.Tables[0].Rows[0]["DOC_REF"].ToString();
                            }
                            else
                            {
                                // No prefix match in DOC_INFO gives a NULL maximum, so numbering
                                // starts at "<prefix>1".
                                rsDocRefNo = strPrfx + (1).ToString();
                            }
                        }
                        else
                        {
                            rsDocRefNo = strPrfx + "1";
                        }
                    }
                    else throw new Exception(rsErr);
                }
                // If the caller passed a non-empty rsDocRefNo and no template id was found, that
                // value comes back unchanged with result 1.
                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }
    }
}
