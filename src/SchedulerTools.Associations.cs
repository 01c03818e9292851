/*
 * Provides scheduler-side helpers for documents and notifications: reading the database type from
 * SYS_CONFIG, recording a file as an association row in DOC_INFO_ASSO, passing mail attachments to
 * a gateway, encrypting a file into a vault path, taking distinct rows from a DataTable, and
 * mailing WBS task alerts. Most methods build SQL text, read it through GetData into a DataSet or
 * run it through ExecuteSQL, and report 1 for success or -1 with the message in the ref rsErr
 * argument. Add_Associated follows a fixed order: validate the input row and file, allocate an ID,
 * save the file, insert the row, write the generated values back, then recalculate the linked
 * document's ASSOCIATION_STATUS. SetDatabaseType changes the shared oDatabaseType field, and
 * IsGenoSecure reads the shared iGenokey field.
 */
#region Using Directives
using System.Data;
using Shared;
using System;
using System.IO;
using System.Data.Common;

#endregion

namespace ZenteVik
{
    public partial class SchedulerTools
    {
        #region Private Variables Declarations

        private int miFileTransportMode = -1;
        private int miFileChunkSize = 300000;
        /// <summary>
        /// GENO_KEY value that IsGenoSecure uses to filter DP_LEVEL_DOC.
        /// </summary>
        private int iGenokey = 0;
        private int iLinkReply = 0;
        private string sWebAPIURL = string.Empty;
        public Tools oTools = new Tools();
        private ZenteVik.SatelliteServer.WrenchServer oWrenchServer = new ZenteVik.SatelliteServer.WrenchServer();
        private int miDataTransportMode = 0;
        private int miTransaction = -1;
        private string sServerToken_UserID = "----------";
        private string sServerToken_MACID = "00:13:D3:C7:D2:05";
        private string sServerToken_DateTime = "31-DEC-3000";
        private string msApplication = "OPTIONS";
        private string DOC_COPY = "DOC_COPY";

        /// <summary>
        /// Starts as SQL Server; SetDatabaseType overwrites it from SYS_CONFIG, and an unrecognised
        /// DB_TYPE also sets it back to SQL Server.
        /// </summary>
        private DatabaseType oDatabaseType = DatabaseType.SQLServer;

        #endregion
        #region Constructors
        /// <summary>
        /// oTools is passed by reference, so OpenConfig may replace the instance created by the
        /// field initializer.
        /// </summary>
        public SchedulerTools()
        {
            OpenConfig(ref oTools);
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Reads only the first SYS_CONFIG row and sets oDatabaseType from its DB_TYPE. Returns 1
        /// on success, or -1 with rsErr on a query failure, a missing row or a blank DB_TYPE;
        /// oDatabaseType is left unchanged in those cases.
        /// </summary>
        public int SetDatabaseType(ref string rsErr)
        {
            string sErr = "";
            string[] sSQL = new string[1];
            DataSet oDS = new DataSet();

            try
            {
                // The leading "*, " prefix appears on every query string this file passes to
                // GetData.
                sSQL[0] = "*, SELECT DB_TYPE FROM SYS_CONFIG";
                if (GetData(sSQL, ref oDS, ref sErr) != 1)
                    throw new Exception(sErr);

                // A null DataSet, a DataSet with no tables and an empty table all raise the same
                // missing-control-data error.
                if (oDS == null || oDS.Tables.Count == 0 || oDS.Tables[0].Rows.Count == 0) throw new Exception("Control data is missing, please contact your administrator");

                // The blank check trims the value but the switch compares it untrimmed, so
                // "ORACLE" followed by a space falls to the default and selects SQL Server.
                if (oDS.Tables[0].Rows[0]["DB_TYPE"].ToString().Trim().Equals(string.Empty)) throw new Exception("Database type is not defined, please contact your administrator");
                    switch (oDS.Tables[0].Rows[0]["DB_TYPE"].ToString())
                {
                    case "SQL_SERVER":
                        oDatabaseType = DatabaseType.SQLServer;
                        break;
                    case "ORACLE":
                        oDatabaseType = DatabaseType.Oracle;
                        break;
                    default:
                        oDatabaseType = DatabaseType.SQLServer;
                        break;

                }
                 
                return 1;
            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }
        }
        #endregion
        #region privates
        int iNCounter = 0;

        /// <summary>
        /// Returns the DOC_ENCRYPTION value of the first DP_LEVEL_DOC row whose GENO_KEY equals
        /// iGenokey. A query failure, no matching row, a DBNull value and a non-numeric value all
        /// raise inside the try and are swallowed, returning 0, so a 0 result cannot be told apart
        /// from a failure.
        /// </summary>
        private int IsGenoSecure()
        {
            int iRetValue = 0;

            try
            {
                string sErr = string.Empty;
                string[] sSQL = new string[1];
                DataSet oDS = new DataSet();

                sSQL[0] = "*, SELECT DOC_ENCRYPTION FROM DP_LEVEL_DOC WHERE GENO_KEY = '" + iGenokey.ToString() + "'";

                // Any GetData result below 1 counts as failure here, whereas most other calls in
                // this file require exactly 1.
                if (GetData(sSQL, ref oDS, ref sErr) < 1) throw new Exception(sErr);

                iRetValue = Convert.ToInt32(oDS.Tables[0].Rows[0]["DOC_ENCRYPTION"].ToString());

                return iRetValue;

            }
            catch
            {
                return iRetValue;
            }
        }



        /// <summary>
        /// Loads the DOC_INFO_ASSO rows whose DOC_ID_ASSO is -999 into roDs. Returns 1 only when
        /// GetData returns exactly 1; otherwise it returns -1 with the message in rsErr.
        /// </summary>
        private int Get_Associated(ref DataSet roDs, ref string rsErr)
        {
            int iRetVal = -1;
            string[] sSQL = new string[1];
            sSQL[0] = "*, Select * From DOC_INFO_ASSO Where DOC_ID_ASSO = -999 ";

            try
            {
                iRetVal = GetData(sSQL, ref roDs, ref rsErr);
                if (iRetVal != 1)
                {
                    throw new Exception(rsErr);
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
        /// Sets ASSOCIATION_STATUS for one document revision to a sum of bit flags, one for each
        /// association type present among the DOC_INFO_ASSO rows that link to it: type 4 adds 1, 6
        /// adds 2, 0 adds 4, 1 adds 8, 10 adds 16 and 11 adds 32. For example, one type 6 row and
        /// two type 1 rows give 2 + 8 = 10, because each flag counts once however many rows share
        /// the type.
        /// </summary>
        private int ReCalculateAssociationStatus(int iDocID, int iRevisionNo, ref string rsErr)
        {

            try
            {
                string sErr = string.Empty;
                string[] SQL = new string[1];
                int[] iRetVal = new int[1];

                // The innermost query counts the links for every DOC_INFO row. The correlated
                // WHERE picks the status computed for the row being updated, and the final WHERE
                // limits the UPDATE to iDocID and iRevisionNo.
                SQL[0] = "UPDATE DOC_INFO SET ASSOCIATION_STATUS = " +
                    "(SELECT STATUS FROM " +
                    "(SELECT IDOC_ID, REVISION_NO, SC + AC + MC + CC + SQ + CCC STATUS FROM " +
                    "(SELECT IDOC_ID, REVISION_NO, CASE WHEN SPECTER_COUNT > 0 THEN 1 ELSE 0 END " +
                    " SC, CASE WHEN ATTACHMENT_COUNT > 0 THEN 2 ELSE 0 END AC, CASE WHEN " +
                    "MARKUP_COUNT > 0 THEN 4 ELSE 0 END " +
                    " MC, CASE WHEN COMMENT_COUNT > 0 THEN 8 " +
                    "ELSE 0 END CC, CASE WHEN SQUADCHECK_COUNT > 0 THEN 16 " +
                    "ELSE 0 END " +
                    " SQ, CASE WHEN CLIENT_COMMENTS_COUNT > 0 THEN 32 " +
                    "ELSE 0 END " +
                    " CCC FROM (SELECT IDOC_ID, " +
                    "REVISION_NO, (SELECT COUNT(*) FROM DOC_INFO_ASSO WHERE LINK_OBJECT_ID = DOC_INFO.IDOC_ID AND LINK_OBJECT_REV_NO = DOC_INFO.REVISION_NO AND ASSOCIATION_TYPE = 4) SPECTER_COUNT, (SELECT COUNT(*) FROM DOC_INFO_ASSO WHERE LINK_OBJECT_ID = DOC_INFO.IDOC_ID AND LINK_OBJECT_REV_NO = DOC_INFO.REVISION_NO AND ASSOCIATION_TYPE = 6) " +
                    "ATTACHMENT_COUNT, (SELECT COUNT(*) FROM DOC_INFO_ASSO WHERE LINK_OBJECT_ID = DOC_INFO.IDOC_ID AND LINK_OBJECT_REV_NO = DOC_INFO.REVISION_NO AND ASSOCIATION_TYPE = 0) " +
                    "MARKUP_COUNT, (SELECT COUNT(*) FROM DOC_INFO_ASSO WHERE LINK_OBJECT_ID = DOC_INFO.IDOC_ID AND LINK_OBJECT_REV_NO = DOC_INFO.REVISION_NO AND ASSOCIATION_TYPE = 1) " +
                    "COMMENT_COUNT, (SELECT COUNT(*) FROM DOC_INFO_ASSO WHERE LINK_OBJECT_ID = DOC_INFO.IDOC_ID  AND LINK_OBJECT_REV_NO = DOC_INFO.REVISION_NO AND ASSOCIATION_TYPE = 10)SQUADCHECK_COUNT, " +
                    "(SELECT COUNT(*) FROM DOC_INFO_ASSO WHERE LINK_OBJECT_ID = " +
                    "DOC_INFO.IDOC_ID  AND LINK_OBJECT_REV_NO = DOC_INFO.REVISION_NO AND ASSOCIATION_TYPE = 11)CLIENT_COMMENTS_COUNT " +
                    "FROM DOC_INFO) DOC_STATUS) DOC_STATUS_01 ) DOC_STATUS_02 " +
                    "WHERE DOC_INFO.IDOC_ID = DOC_STATUS_02.IDOC_ID AND DOC_INFO.REVISION_NO = DOC_STATUS_02.REVISION_NO) WHERE DOC_INFO.IDOC_ID = " + iDocID.ToString() +
                    " AND DOC_INFO.REVISION_NO = " + iRevisionNo.ToString();


                // A result below 1 from ExecuteSQL is raised and turned into -1, with the message
                // copied to rsErr.
                if (ExecuteSQL(SQL, ref iRetVal, ref sErr) < 1) throw new Exception(sErr);
                return 1;
            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }
        }

        #endregion
        #region Add_Associated
        /// <summary>
        /// Uses the first row of roDs to describe the association and vsAssociatedFilePath to name
        /// the file to attach. Dataset, file and ID-allocation problems are thrown out of the
        /// method as exceptions. After the ID is allocated, failures return -1 with rsErr instead.
        /// On success the row is updated in place and 1 is returned.
        /// </summary>
        public int Add_Associated(string vsAssociatedFilePath, ref DataSet roDs, ref string rsErr)
        {

            int iRes = -1;
            int iDocIdAsso = 0;
            int iRevNo = 0;
            int iSheetNo = 0;
            int iLink_ID = 0;
            int iLink_ref = 0;
            int iLink_ver = 0;
            int iRunID = 0;
            int iRoutingID = 0;

            int iRoutingSubID = 0;
            int iAssociationType = -1;
            string sFileName = "";
            string sCurrentDate = "";
            string sPurpose = String.Empty;


            string[] SQL = new string[1];
            int[] iRows = new int[1];
            FileStream fStream = null;

            // A null DataSet, a DataSet with no tables and an empty first table all raise the same
            // message.
            if (roDs == null)
            {
                throw new Exception("Supplied dataset is invalid");
            }
            if (roDs.Tables.Count == 0)
            {
                throw new Exception("Supplied dataset is invalid");
            }
            if (roDs.Tables[0].Rows.Count == 0)
            {
                throw new Exception("Supplied dataset is invalid");
            }

            if (roDs.Tables[0].Rows[0]["ASSOCIATION_TYPE"].ToString().Equals(""))
            {
                throw new Exception("Assoication type is not found in the supplied dataset");
            }
            // Parsed at this point so that a non-numeric type throws FormatException before any
            // file work begins; the value is read again before the insert.
            iAssociationType = Convert.ToInt32(roDs.Tables[0].Rows[0]["ASSOCIATION_TYPE"].ToString());
            if (roDs.Tables[0].Rows[0]["LINK_OBJECT_ID"].ToString().Equals(""))
            {
                throw new Exception("Link object id is not found in the supplied dataset");
            }
            // A non-numeric id throws FormatException from Convert, and an id of 0 is rejected
            // explicitly.
            if (Convert.ToInt32(roDs.Tables[0].Rows[0]["LINK_OBJECT_ID"].ToString()) == 0)
            {
                throw new Exception("Link object id is not valid");
            }

            if (roDs.Tables[0].Rows[0]["LINK_OBJECT_TYPE"].ToString().Equals(""))
            {
                throw new Exception("Link object type is not found in the supplied dataset");
            }

            if (File.Exists(vsAssociatedFilePath) == false)
            {
                rsErr = "Supplied file name is not existing";
                throw new Exception(rsErr);
            }
            // FileAttributes.ToString lists combined flags by name, for example "ReadOnly,
            // Archive", so Contains also catches read-only files that carry other attributes.
            if (File.GetAttributes(vsAssociatedFilePath).ToString().Contains("ReadOnly"))
            {
                throw new Exception("The file selected to add is 'ReadOnly' and you cannot add a 'ReadOnly' file" +
                " to 'Wrench'.  Please change the 'ReadOnly' file property of the selected file and" +
                " try again");
            }
            sFileName = Path.GetFileName(vsAssociatedFilePath);
            // The 128-character limit applies to the name taken from the path; an ORIGINAL_F_NAME
            // supplied in the dataset replaces this name later without this check.
            if (sFileName.Length > 128)
            {
                throw new Exception("The filename of the selected file cannot be greater than 128.");
            }

            try
            {
                // Opening the file both proves it can be read and provides its length. Any open
                // failure is reported as the file being open elsewhere.
                fStream = File.OpenRead(vsAssociatedFilePath);
            }
            catch
            {
                throw new Exception("Failed to attach file. The selected file is open. Please close the file and then try again.");
            }


            // Zero-length files are rejected. The stream is closed on both the rejection path and
            // the normal path before the method continues.
            if (fStream.Length == 0)
            {
                rsErr = "You cannot add a blank file.Please select another file.";
                fStream.Close();
                throw new Exception(rsErr);
            }
            fStream.Close();
            sCurrentDate = DateTime.Now.ToString();
            // The round trip through a string drops the seconds, so 14:05:37 becomes 14:05. This
            // minute-precision value is written only to the DataSet; the inserted row takes its
            // times from the database's GETDATE().
            sCurrentDate = Convert.ToDateTime(sCurrentDate).ToString("yyyy/MM/dd HH:mm");

            try
            {
                // Allocates the new DOC_ID_ASSO from the NEXT_DOC_ID counter. A failure here is
                // rethrown rather than returned as -1.
                iRes = GetNextID("NEXT_DOC_ID", "SYS_COUNTERS", ref iDocIdAsso, ref rsErr);
                if (iRes != 1)
                {
                    throw new Exception(rsErr);
                }
            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;
                throw new Exception(rsErr);
            }


            try
            {

                int iFileID = -1;
                // FileSave fills iFileID, which becomes the row's FILE_ID. Any result below 1 ends
                // the method with -1.
                if (FileSave(ref iFileID, vsAssociatedFilePath, ref rsErr) < 1) throw new Exception(rsErr);


                iAssociationType = Convert.ToInt32(roDs.Tables[0].Rows[0]["ASSOCIATION_TYPE"].ToString());
                // Both the sheet number and the link revision are taken from LINK_OBJECT_REV_NO,
                // and a DBNull value becomes 0 for each.
                iSheetNo = roDs.Tables[0].Rows[0]["LINK_OBJECT_REV_NO"] == DBNull.Value ? 0 : Convert.ToInt32(roDs.Tables[0].Rows[0]["LINK_OBJECT_REV_NO"].ToString());
                iRevNo = roDs.Tables[0].Rows[0]["ASSO_VER_NO"] == DBNull.Value ? 0 : Convert.ToInt32(roDs.Tables[0].Rows[0]["ASSO_VER_NO"].ToString());
                iLink_ID = Convert.ToInt32(roDs.Tables[0].Rows[0]["LINK_OBJECT_ID"].ToString());
                iLink_ref = roDs.Tables[0].Rows[0]["LINK_OBJECT_REV_NO"] == DBNull.Value ? 0 : Convert.ToInt32(roDs.Tables[0].Rows[0]["LINK_OBJECT_REV_NO"].ToString());
                // A DBNull purpose turns into an empty string through ToString.
                sPurpose = roDs.Tables[0].Rows[0]["ASSOC_PURPOSE"] == (object)string.Empty ? sPurpose : roDs.Tables[0].Rows[0]["ASSOC_PURPOSE"].ToString();
                iLink_ver = roDs.Tables[0].Rows[0]["LINK_OBJECT_VER_NO"] == DBNull.Value ? 0 : Convert.ToInt32(roDs.Tables[0].Rows[0]["LINK_OBJECT_VER_NO"].ToString());
                iRunID = roDs.Tables[0].Rows[0]["RUN_ID"] == DBNull.Value ? 0 : Convert.ToInt32(roDs.Tables[0].Rows[0]["RUN_ID"].ToString());
                iRoutingID = roDs.Tables[0].Rows[0]["ROUTING_ID"] == DBNull.Value ? 0 : Convert.ToInt32(roDs.Tables[0].Rows[0]["ROUTING_ID"].ToString());
                iRoutingSubID = roDs.Tables[0].Rows[0]["ROUTING_SUB_ID"] == DBNull.Value ? 0 : Convert.ToInt32(roDs.Tables[0].Rows[0]["ROUTING_SUB_ID"].ToString());
                // A file name supplied in the dataset takes priority over the one taken from the
                // path.
                sFileName = roDs.Tables[0].Rows[0]["ORIGINAL_F_NAME"] == DBNull.Value ? sFileName : roDs.Tables[0].Rows[0]["ORIGINAL_F_NAME"].ToString();



                // Numbers are inserted with ToString and text passes through CompileSQL inside
                // quotes. The creator and editor are both fixed as 'ADMIN', and both timestamps
                // come from GETDATE().
                SQL[0] = "Insert into DOC_INFO_ASSO " +
                    "(DOC_ID_ASSO, ASSOCIATION_TYPE, ASSO_SHEET_NO, " +
                    "ASSO_VER_NO, LINK_OBJECT_ID, LINK_OBJECT_TYPE, LINK_OBJECT_REV_NO, LINK_OBJECT_VER_NO, " +
                    "RUN_ID, ROUTING_ID, ROUTING_SUB_ID, DESCRIPTION, ORIGINAL_F_NAME, FILE_ID, " +
                    "REMARKS, CREATED_BY, CREATED_ON, LAST_EDITED_BY, LAST_EDITED_ON,ASSOC_PURPOSE) Values" +
                    "(" + iDocIdAsso.ToString() + ", " + iAssociationType.ToString() + ", " + iSheetNo.ToString() +
                    ", " + iRevNo.ToString() + ", " + iLink_ID.ToString() + ", " +
                    "'" + CompileSQL(roDs.Tables[0].Rows[0]["LINK_OBJECT_TYPE"].ToString()) + "', " + iLink_ref.ToString() + ", " +
                    iLink_ver.ToString() + ", " + iRunID.ToString() + ", " + iRoutingID.ToString() +
                    ", " + iRoutingSubID.ToString() + ", " +
                    "'" + CompileSQL(roDs.Tables[0].Rows[0]["DESCRIPTION"].ToString()) + "', " +
                    "'" + CompileSQL(sFileName) + "', " + iFileID.ToString() + ", " +
                    "'" + CompileSQL(roDs.Tables[0].Rows[0]["REMARKS"].ToString()) + "', " +
                    "'ADMIN', " + "GETDATE(), " + "'ADMIN', " +
                    "GETDATE(),'" + CompileSQL(sPurpose) + "')";

                iRes = ExecuteSQL(SQL, ref iRows, ref rsErr);
                if (iRes != 1)
                {
                    throw new Exception(rsErr);
                }



                // Copies the generated values back into the caller's row. AcceptChanges then marks
                // the row Unchanged, so the caller sees no pending edits.
                roDs.Tables[0].Rows[0]["DOC_ID_ASSO"] = iDocIdAsso;
                roDs.Tables[0].Rows[0]["ORIGINAL_F_NAME"] = sFileName;
                roDs.Tables[0].Rows[0]["FILE_ID"] = iFileID;
                roDs.Tables[0].Rows[0]["CREATED_BY"] = "ADMIN";
                roDs.Tables[0].Rows[0]["CREATED_ON"] = Convert.ToDateTime(sCurrentDate);
                roDs.Tables[0].Rows[0]["LAST_EDITED_BY"] = "ADMIN";
                roDs.Tables[0].Rows[0]["LAST_EDITED_ON"] = Convert.ToDateTime(sCurrentDate);
                roDs.AcceptChanges();
                // Only links whose trimmed type is "DOC" trigger a status recalculation, using the
                // link id and LINK_OBJECT_REV_NO. Its result is not checked, so this method still
                // returns 1 even if the recalculation fails, although rsErr may then hold that
                // failure's message.
                if (roDs.Tables[0].Rows[0]["LINK_OBJECT_TYPE"].ToString().Trim().Equals("DOC"))
                {
                    ReCalculateAssociationStatus(iLink_ID, iLink_ref, ref rsErr);
                }

                return 1;
            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }

        }


        #endregion


        #region AddAttachmentsAsAssociated
        /// <summary>
        /// For each row in oDrC, which must have AttachmentFilePath and FileName columns, adds an
        /// INPUT_MAIN row and an INPUT_DOC_ATTACHMENTS row that share a PROCESS_ID, then sends the
        /// whole batch in one AddAssociatedDocument call. Any exception ends up only in the local
        /// sErr, and the gateway's result is not checked, so callers receive no success or failure
        /// signal.
        /// </summary>
        private void AddAttachmentsAsAssociated(int iDocID, int iRevNo, DataRow[] oDrC)
        {
            string sErr = string.Empty;
            string sRemarks = string.Empty;

            DataSet oDs = null;
            // '-------Start--------Check For Associated Existance----------------
            DataSet oDsAssociated = new DataSet();
            DataSet oDSSchema = new DataSet();
            Nucleus_GateWay oGateWay;
            DataRow oDR = null;
            string sGatewayErr = String.Empty;
            int iProcess = 0;
            int iRet = -1;
            int iFiles = 0;
            DataRow[] rows = null;
            string strright = String.Empty;

            try
            {

                // If Get_Associated fails, the method stops before any schema is built.
                if (Get_Associated(ref oDsAssociated, ref sErr) < 0) throw new Exception(sErr);
                // '-------End----------Check For Associated Existance----------------


                // '-------Create Schema---------------------
                oGateWay = new Nucleus_GateWay();
                if (!(oGateWay.GetSchemaAddAssoDocument(ref oDSSchema, ref sGatewayErr) == 1))
                {
                    throw new Exception(sGatewayErr);
                }


                // '---Add Attachments to a DataTable----
                foreach (DataRow r in oDrC)
                {
                    iFiles = 0;
                    strright = String.Empty;
                    sRemarks = String.Empty;
                    // Process ids run 1, 2, 3 and so on, one per attachment; putting the same id
                    // on both rows ties the attachment to its main-document row.
                    iProcess = iProcess + 1;


                    oDR = oDSSchema.Tables["INPUT_MAIN"].NewRow();
                    oDR["PROCESS_ID"] = iProcess;
                    oDR["MAIN_DOC_ID"] = iDocID;
                    oDR["MAIN_DOC_REV_NO"] = iRevNo;
                    oDSSchema.Tables["INPUT_MAIN"].Rows.Add(oDR);


                    oDR = oDSSchema.Tables["INPUT_DOC_ATTACHMENTS"].NewRow();
                    oDR["PROCESS_ID"] = iProcess;
                    oDR["ASSO_TYPE"] = (int)Enumerators.NucleusEnumerators.Document.AssociationType.Attachment;
                    oDR["SOURCE_LOCATION"] = r["AttachmentFilePath"].ToString();
                    sRemarks = r["FileName"].ToString();
                    // Each of these two steps drops the text up to and including the first
                    // underscore found from index 1. For example, "12_34_report.pdf" becomes
                    // "34_report.pdf" and then "report.pdf". If no underscore is found, IndexOf
                    // returns -1 and Substring(0) keeps the whole string.
                    sRemarks = sRemarks.Substring(sRemarks.IndexOf("_", 1) + 1);
                    sRemarks = sRemarks.Substring(sRemarks.IndexOf("_", 1) + 1);
                    oDR["DESCRIPTION"] = "Mail Attachment - " + r["FileName"].ToString();
                    // The description is cut to 128 characters.
                    if (oDR["DESCRIPTION"].ToString().Length > 128) oDR["DESCRIPTION"] = oDR["DESCRIPTION"].ToString().Substring(0, 128);
                    oDR["FILE_NAME"] = r["FileName"].ToString();
                    // A name longer than 128 characters is cut to its first 100 characters and its
                    // extension is appended again. For example, a 150-character name ending in
                    // ".pdf" becomes 100 characters plus ".pdf", which is 104.
                    if (oDR["FILE_NAME"].ToString().Length > 128) oDR["FILE_NAME"] = oDR["FILE_NAME"].ToString().Substring(0, 100) + System.IO.Path.GetExtension(oDR["FILE_NAME"].ToString());
                    oDR["TEMP_FILE_URL"] = r["AttachmentFilePath"].ToString();
                    oDSSchema.Tables["INPUT_DOC_ATTACHMENTS"].Rows.Add(oDR);



                }

                //Call method in Nucleus GDI to Add Associated document   
                oGateWay.AddAssociatedDocument(ref oDSSchema, ref sGatewayErr);



            }
            catch (Exception Ex)
            {
                sErr = Ex.Message;
            }
            finally
            {

            }

        }


        #endregion

        #region code to implement Encypted files

        /// <summary>
        /// The Public method to ecnrypt the file in the directiory so that other tools should not be able to open it in thier application
        /// </summary>
        /// <param name="filePath">The file to encrypt</param>
        /// <param name="vsVaultPath">The path the encrypted file is copied to</param>
        /// <param name="fileID">The file id</param>
        /// <param name="ServerURL">The server url</param>
        /// <param name="rsErr">The error message if any</param>
        /// <returns>-1 if failed, 1 if success</returns>
        public int FileEncrypt(string filePath, string vsVaultPath, int fileID,
          object ServerURL, ref string rsErr)
        {
            // Temporary copies are built under the folder named by the TEMP environment variable.
            string sTempFolderName = string.Empty;
            sTempFolderName = System.Environment.GetEnvironmentVariable("TEMP");
            string sFilePath = filePath;
            string sFilePath2 = string.Empty;


            rsErr = string.Empty;

            try
            {
                if (System.IO.File.Exists(sFilePath))
                {
                    // For fileID 42 and "plan.dwg", the plain copy is 42Copy_plan.dwg and the
                    // encrypted file is 42_plan.dwg, both in TEMP.
                    sFilePath2 = sTempFolderName + @"\" + fileID.ToString() + "Copy_" + System.IO.Path.GetFileName(sFilePath);


                    if (System.IO.File.GetAttributes(sFilePath).ToString().Contains("ReadOnly"))
                    {

                        // The read-only flag is cleared on the source file itself and is not
                        // restored afterwards.
                        System.IO.File.SetAttributes(sFilePath, FileAttributes.Normal);
                        // File.Copy without overwrite throws IOException when the target already
                        // exists, for example a temp copy with the same fileID and name left from
                        // an earlier call; the exception leads to a return of -1.
                        System.IO.File.Copy(sFilePath, sFilePath2);

                    }

                    else { System.IO.File.Copy(sFilePath, sFilePath2); }
                }
                else throw new Exception("Given file does not exists");

                if (System.IO.File.Exists(sFilePath2))
                {

                    string sFilePath3 = string.Empty;
                    sFilePath3 = sTempFolderName + @"\" + fileID.ToString() + "_" + System.IO.Path.GetFileName(sFilePath);

                    // Any Encrypt_File result of 0 or below counts as failure, and its message is
                    // carried in rsErr.
                    if (Cryptography.Encrypt_File(sFilePath2, sFilePath3, ref rsErr) <= 0) throw new Exception(rsErr);

                    // vsVaultPath is the full destination file name, and copying to an existing
                    // file throws. The temp files are deleted only after the copy succeeds, so an
                    // exception before that point leaves them in TEMP.
                    System.IO.File.Copy(sFilePath3, vsVaultPath);
                    System.IO.File.Delete(sFilePath3);
                    System.IO.File.Delete(sFilePath2);

                }

                return 1;
            }

            catch (Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }


        }

        #endregion

        #region private//delegate

        /// <summary>
        /// Returns a new table that holds only the named columns, with their source types, and one
        /// row for each distinct combination of their values. Rows are sorted by those columns so
        /// that duplicates sit next to each other, and a row is kept only when it differs from the
        /// last row kept. For example, (A,1),(B,2),(A,1) sorts to (A,1),(A,1),(B,2) and yields
        /// (A,1),(B,2).
        /// </summary>
        private DataTable SelectDistinct(DataTable SourceTable, params string[] FieldNames)
        {
            // A null or empty field list is rejected, since it would give no columns to compare.
            if (FieldNames == null || FieldNames.Length == 0) throw new ArgumentNullException("FieldNames");

            object[] lastValues = new object[FieldNames.Length];
            DataTable oTable = new DataTable();
            DataRow[] rows;

            foreach (string fieldName in FieldNames)
                oTable.Columns.Add(fieldName, SourceTable.Columns[fieldName].DataType);

            // An empty filter keeps every row; the sort string lists the fields joined by commas,
            // for example "A, B".
            rows = SourceTable.Select("", string.Join(", ", FieldNames));

            foreach (DataRow dr in rows)
            {
                if (!fieldValuesAreEqual(lastValues, dr, FieldNames))
                {
                    oTable.Rows.Add(createRowClone(dr, oTable.NewRow(), FieldNames));
                    setLastValues(lastValues, dr, FieldNames);
                }
            }

            return oTable;
        }
        /// <summary>
        /// Returns true only when every field equals the value stored from the last row kept. On
        /// the first row the stored values are null, so that row is always kept. DBNull.Value
        /// equals itself, so rows with null columns group together.
        /// </summary>
        private bool fieldValuesAreEqual(object[] lastValues, DataRow currentRow, string[] fieldNames)
        {
            bool bRetVal = true;

            for (int i = 0; i < fieldNames.Length; i++)
            {
                if (lastValues[i] == null || !lastValues[i].Equals(currentRow[fieldNames[i]]))
                {
                    bRetVal = false;
                    break;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Copies only the listed fields into newRow and returns the same row object.
        /// </summary>
        private DataRow createRowClone(DataRow sourceRow, DataRow newRow, string[] fieldNames)
        {
            foreach (string field in fieldNames)
                newRow[field] = sourceRow[field];

            return newRow;
        }
        /// <summary>
        /// Stores the current row's key values as the basis for the next comparison.
        /// </summary>
        private void setLastValues(object[] lastValues, DataRow sourceRow, string[] fieldNames)
        {
            for (int i = 0; i < fieldNames.Length; i++)
                lastValues[i] = sourceRow[fieldNames[i]];
        }

        #endregion

        #region Notifications
        /// <summary>
        /// Mails a notice for each WBS_NOTIFICATION row with ONDELAY = 1 and ONDELAY_STATUS = 0,
        /// and appends a count and any per-mail errors to sLogMessage. Returns 1 even when some
        /// sends fail. Returns -1 with rsErr when the query fails or an exception occurs.
        /// </summary>
        public int WBS_DelayNotification(ref string sLogMessage, ref string rsErr)
        {
            int iRetVal = -1;
            int SentCount = 0;
            string sLogInfo = "";
            string sMailID = "";
            string sMsg = "";
            string sSubject = "";
            string sQuery = "";
            string[] SQL = new string[1];
            DataSet oDs = new DataSet();
            try
            {

                // The flag conditions sit in the ORDER_MASTER ON clause, but because that join is
                // an inner join they still filter the rows. The later inner join on
                // WBS_DETAILS.WBS_ID also drops notifications that have no matching detail row,
                // despite the LEFT OUTER JOIN.
                SQL[0] = "*, SELECT WBS_NOTIFICATION.LOGIN_NAME, WBS_DETAILS.TASK_NAME, WBS_NOTIFICATION.TASK_ID " +
                        " ,WBS_HEADER.WBS_REF_NO,  WBS_HEADER.WBS_NAME,   ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, ORDER_MASTER.ORDER_NO " +
                         " FROM WBS_NOTIFICATION LEFT OUTER JOIN WBS_DETAILS " +
                         " ON WBS_NOTIFICATION.TASK_ID = WBS_DETAILS.TASK_ID INNER JOIN WBS_HEADER " +
                         " ON WBS_DETAILS.WBS_ID = WBS_HEADER.WBS_ID INNER JOIN ORDER_MASTER ON " +
                         " ORDER_MASTER.ORDER_ID=WBS_HEADER.ORDER_ID " +
                         " AND WBS_NOTIFICATION.ONDELAY = 1 AND WBS_NOTIFICATION.ONDELAY_STATUS = 0 ";


                iRetVal = GetData(SQL, ref oDs, ref rsErr);
                if (iRetVal != 1)
                    throw new Exception(rsErr);

                if (oDs == null || oDs.Tables.Count == 0 || oDs.Tables[0].Rows.Count == 0)
                {
                    sLogMessage = sLogMessage + "Status : No active notification pending.\n";
                    return 1;
                }

                sSubject = "Task Delayed";
                foreach (DataRow r in oDs.Tables[0].Rows)
                {
                    sMailID = r["LOGIN_NAME"].ToString();
                    sMsg = " The following task is delayed \r\n TASK NAME : " + r["TASK_NAME"].ToString() +
                    "\r\n WBS CODE : " + r["WBS_REF_NO"].ToString() + "\r\n WBS NAME : " + r["WBS_NAME"].ToString() +
                     "\r\n Project Id : " + r["ORDER_NO"].ToString() + "\r\n Project Name : " + r["ORDER_NAME"].ToString();
                    // Builds an UPDATE that sets ONDELAY_STATUS to 1 for this task and login and
                    // hands it to SendMail together with the message. LOGIN_NAME serves as the
                    // mail address.
                    sQuery = "UPDATE WBS_NOTIFICATION SET ONDELAY_STATUS=1 WHERE TASK_ID= " + r["TASK_ID"].ToString() +
                         " AND LOGIN_NAME='" + CompileSQL(r["LOGIN_NAME"].ToString()) + "'";

                    iRetVal = SendMail(sMailID, sSubject, sMsg, sQuery, Enumerators.ExternalMailList.WBS_Delay, ref sLogInfo);

                    // Any result other than 1 is logged; only a result of exactly 1 is counted as
                    // sent.
                    if (iRetVal != 1)
                    {
                        sLogMessage = sLogMessage + "Error occured: " + sLogInfo + "\n";
                    }
                    else if (iRetVal == 1)
                    {
                        SentCount++;
                    }
                }

                sLogMessage = sLogMessage + "Mails Send : " + SentCount.ToString() + "\n";

                return 1;
            }

            catch (Exception Ex)
            {
                rsErr = Ex.Message;
                return -1;
            }



        }
        /// <summary>
        /// Mails a notice for each row whose start-notice flag is 0 and whose notice window has
        /// opened. In SQL Server, subtracting an integer from a datetime subtracts days, so a start
        /// on day 10 with DAYS_BEFORE_START = 3 qualifies from day 7 onward.
        /// </summary>
        public int WBS_Days_BeforeStart_Notification(ref string sLogMessage, ref string rsErr)
        {
            int iRetVal = -1;
            int SentCount = 0;

            string sLogInfo = "";
            string sMailID = "";
            string sMsg = "";
            string sSubject = "";
            string sQuery = "";
            string[] SQL = new string[1];
            int[] iRetVal1 = new int[1];
            DataSet oDs = new DataSet();

            try
            {

                SQL[0] = "*, SELECT WBS_NOTIFICATION.LOGIN_NAME, WBS_DETAILS.TASK_NAME, WBS_NOTIFICATION.TASK_ID " +
                        " ,WBS_HEADER.WBS_REF_NO,  WBS_HEADER.WBS_NAME,   ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, ORDER_MASTER.ORDER_NO, " +
                        " WBS_DETAILS.FORECAST_START_DATE " +
                         " FROM WBS_NOTIFICATION LEFT OUTER JOIN WBS_DETAILS " +
                         " ON WBS_NOTIFICATION.TASK_ID = WBS_DETAILS.TASK_ID INNER JOIN WBS_HEADER " +
                         " ON " +
                         " WBS_DETAILS.WBS_ID = WBS_HEADER.WBS_ID " +
                         " INNER JOIN ORDER_MASTER ON " +
                         " ORDER_MASTER.ORDER_ID=WBS_HEADER.ORDER_ID " +
                         " AND getdate() >= (WBS_DETAILS.FORECAST_START_DATE - WBS_NOTIFICATION.DAYS_BEFORE_START) " +
                         " AND " +
                         " WBS_NOTIFICATION.DAYS_BEFORE_START_STATUS = 0";


                iRetVal = GetData(SQL, ref oDs, ref rsErr);
                if (iRetVal != 1)
                    throw new Exception(rsErr);

                if (oDs == null || oDs.Tables.Count == 0 || oDs.Tables[0].Rows.Count == 0)
                {
                    sLogMessage = sLogMessage + "Status : No active notification pending.\n";
                    return 1;
                }

                sSubject = "Task start notification";
                foreach (DataRow r in oDs.Tables[0].Rows)
                {
                    sMailID = r["LOGIN_NAME"].ToString();
                    sMsg = " The following task is scheduled to start on " + r["FORECAST_START_DATE"].ToString() +
                    "\r\n TASK NAME : " + r["TASK_NAME"].ToString() +
                    "\r\n WBS CODE : " + r["WBS_REF_NO"].ToString() + "\r\n WBS NAME : " + r["WBS_NAME"].ToString() +
                     "\r\n Project Id : " + r["ORDER_NO"].ToString() + "\r\n Project Name : " + r["ORDER_NAME"].ToString();
                    sQuery = "UPDATE WBS_NOTIFICATION SET DAYS_BEFORE_START_STATUS=1 WHERE TASK_ID= " + r["TASK_ID"].ToString() +
                         " AND LOGIN_NAME='" + CompileSQL(r["LOGIN_NAME"].ToString()) + "'";

                    iRetVal = SendMail(sMailID, sSubject, sMsg, sQuery, Enumerators.ExternalMailList.WBS_Days_BeforeStart, ref sLogInfo);
                    // Only a result of -1 is logged; any other value that is not 1 is neither
                    // logged nor counted.
                    if (iRetVal == -1)
                    {
                        sLogMessage = sLogMessage + "Error occured: " + sLogInfo + "\n";
                    }
                    else if (iRetVal == 1)
                    {
                        SentCount++;
                    }
                }

                sLogMessage = sLogMessage + "Mails Send : " + SentCount.ToString() + "\n";
                iRetVal = 1;

            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;

            }
            // Returns iRetVal as it stood, so after an exception the value may be a GetData or
            // SendMail result rather than -1; callers should check rsErr as well.
            return iRetVal;
        }
        /// <summary>
        /// Works like the start notice but uses FORECAST_FINISH_DATE, DAYS_BEFORE_FINISH and
        /// DAYS_BEFORE_FINISH_STATUS, and logs failures with the prefix "Failed:".
        /// </summary>
        public int WBS_Days_BeforeFinish_Notification(ref string sLogMessage, ref string rsErr)
        {
            int iRetVal = -1;
            int SentCount = 0;

            string sLogInfo = "";
            string sMailID = "";
            string sMsg = "";
            string sSubject = "";
            string sQuery = "";
            string[] SQL = new string[1];
            int[] iRetVal1 = new int[1];
            DataSet oDs = new DataSet();

            try
            {
                SQL[0] = "*, SELECT WBS_NOTIFICATION.LOGIN_NAME, WBS_DETAILS.TASK_NAME, WBS_NOTIFICATION.TASK_ID " +
                        " ,WBS_HEADER.WBS_REF_NO,  WBS_HEADER.WBS_NAME,   ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, ORDER_MASTER.ORDER_NO, " +
                        " WBS_DETAILS.FORECAST_FINISH_DATE " +
                         " FROM WBS_NOTIFICATION LEFT OUTER JOIN WBS_DETAILS " +
                         " ON WBS_NOTIFICATION.TASK_ID = WBS_DETAILS.TASK_ID " +
                         " INNER JOIN WBS_HEADER ON WBS_DETAILS.WBS_ID = WBS_HEADER.WBS_ID " +
                         " INNER JOIN ORDER_MASTER ON " +
                         " ORDER_MASTER.ORDER_ID=WBS_HEADER.ORDER_ID " +
                         " AND getdate() >= (WBS_DETAILS.FORECAST_FINISH_DATE - WBS_NOTIFICATION.DAYS_BEFORE_FINISH) " +
                         " AND " +
                         " WBS_NOTIFICATION.DAYS_BEFORE_FINISH_STATUS = 0";


                iRetVal = GetData(SQL, ref oDs, ref rsErr);
                // Only -1 from GetData is logged and returned straight away; any other result goes
                // on to the row checks.
                if (iRetVal == -1)
                {
                    sLogMessage = sLogMessage + "Failed: " + rsErr + "\n";
                    return iRetVal;
                }
                if (oDs == null || oDs.Tables.Count == 0 || oDs.Tables[0].Rows.Count == 0)
                {
                    iRetVal = 1;
                    sLogMessage = sLogMessage + "Status : No active notification pending.\n";
                    return iRetVal;
                }

                sSubject = "Task completion notification";
                foreach (DataRow r in oDs.Tables[0].Rows)
                {

                    sMailID = r["LOGIN_NAME"].ToString();
                    sMsg = " The following task is scheduled to complete on " + r["FORECAST_FINISH_DATE"].ToString() +
                    "\r\n TASK NAME : " + r["TASK_NAME"].ToString() +
                    "\r\n WBS CODE : " + r["WBS_REF_NO"].ToString() + "\r\n WBS NAME : " + r["WBS_NAME"].ToString() +
                     "\r\n Project Id : " + r["ORDER_NO"].ToString() + "\r\n Project Name : " + r["ORDER_NAME"].ToString();

                    sQuery = "UPDATE WBS_NOTIFICATION SET DAYS_BEFORE_FINISH_STATUS=1 WHERE TASK_ID= " + r["TASK_ID"].ToString() +
                         " AND LOGIN_NAME='" + CompileSQL(r["LOGIN_NAME"].ToString()) + "'";

                    iRetVal = SendMail(sMailID, sSubject, sMsg, sQuery, Enumerators.ExternalMailList.WBS_Days_BeforeFinish, ref sLogInfo);
                    // Only -1 is logged as a failure; 1 is counted and any other value is ignored.
                    if (iRetVal == -1)
                    {
                        sLogMessage = sLogMessage + "Failed: " + sLogInfo + "\n";
                    }
                    else if (iRetVal == 1)
                    {
                        SentCount++;
                    }
                }

                sLogMessage = sLogMessage + "Mails Send : " + SentCount.ToString() + "\n";
                iRetVal = 1;

            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;

            }

            // An exception sets rsErr but leaves iRetVal as last assigned, which may be 1 after a
            // successful send.
            return iRetVal;
        }
        #endregion
    }
}
