// Stand-in for the application server's Nucleus document web service, called in process.
// Documents, correspondence, files and associated files are written to the native database and
// the vault of the native server (a folder on this machine); replication requests are taken into
// processing (FILE_REPLICA.STATUS 3) so that they are not sent twice; the Wrench drive path of a
// file is worked out from its project's drive folder; every other call is recorded in the journal.
using System.Data;
using System.IO;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_Document
{
    [WebServiceBinding(Name = "DocumentSoap", Namespace = "http://tempuri.org/")]
    public class Document : NucleusService
    {
        private const int Processing = 3;
        private const int Create = 0;

        public int GetSchemaProcessReplicationRequest(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            oDsSchema = Schema("INPUT_MAIN:PROCESS_ID#,FILE_ID#,SERVER_ID#");
            return 1;
        }

        public int ProcessReplicationRequest(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "No replication request is given.");
            Journal("ProcessReplicationRequest", oDsInput);
            foreach (DataRow oRow in oDsInput.Tables["INPUT_MAIN"].Rows)
                Database.Execute("UPDATE FILE_REPLICA SET STATUS = @p0 WHERE FILE_ID = @p1 AND SERVER_ID = @p2", Processing, oRow["FILE_ID"], oRow["SERVER_ID"]);
            return 1;
        }

        /// <summary>
        /// The file's place in the Wrench drive: the static drive folder of its document's project
        /// (or genealogy) and the file's own name.
        /// </summary>
        public int GetWrenchdrivePath(ref string sToken, int iFileId, ref string sPath, ref string[] sMsg)
        {
            DataTable oPath = Database.Query("SELECT WDPS.STATIC_PATH, FI.VAULT_PATH FROM FILE_INDEX FI JOIN DOC_INFO DI ON DI.FILE_ID = FI.FILE_ID"
                + " JOIN WRENCH_DRIVE_PATH_STATIC WDPS ON WDPS.ORDER_ID = DI.ORDER_ID OR WDPS.GENO_KEY = DI.GENO_KEY WHERE FI.FILE_ID = @p0 LIMIT 1", iFileId);
            if (oPath.Rows.Count == 0)
                return Fail(ref sMsg, "File " + iFileId + " has no Wrench drive folder.");
            sPath = oPath.Rows[0]["STATIC_PATH"].ToString().TrimEnd('\\') + "\\" + Path.GetFileName(oPath.Rows[0]["VAULT_PATH"].ToString().Replace('\\', '/'));
            return 1;
        }

        public int ManageWrenchDriveDocument(ref string sToken, int iFileId, ref string[] sMsg)
        {
            return Journal("ManageWrenchDriveDocument", iFileId);
        }

        public int ProcessDocumentEscalation(ref string sToken, string sLoginName, ref string[] sMsg)
        {
            return Journal("ProcessDocumentEscalation", sLoginName);
        }

        public int Release(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "No document is given.");
            return Journal("Release", oDsInput);
        }

        public int GetDocumentDetails(ref string sToken, int iDocId, int iRevNo, int[] iProperties, ref DataSet oDsDetails, ref string[] sMsg)
        {
            DataTable oDoc = Database.Query("SELECT DI.IDOC_ID, DI.DOC_NO, DI.DOC_DESCRIPTION, DI.ORDER_ID, DI.GENO_KEY, DI.FILE_ID, DC.CORR_ID, DC.IS_CONFIDENTIAL"
                + " FROM DOC_INFO DI LEFT JOIN DOC_CORRESPONDENCE DC ON DC.IDOC_ID = DI.IDOC_ID WHERE DI.IDOC_ID = @p0", iDocId);
            if (oDoc.Rows.Count == 0)
                return Fail(ref sMsg, "Document " + iDocId + " does not exist.");
            oDsDetails = new DataSet();
            oDsDetails.Tables.Add(oDoc);
            return 1;
        }

        public int GetSchema_Document(ref string sToken, int iOperation, ref DataSet oDsSchema, ref string[] sMsg)
        {
            if (iOperation != Create)
                return Fail(ref sMsg, "Document operation " + iOperation + " has no input schema.");
            oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,DOC_TYPE,GENO_KEY,DOC_NO,DOC_DESCRIPTION,IS_RELEASED,SHEET_NO,NO_OF_SHEETS,ORDER_ID,REV_SERIES_ID,REV_NO_INDEX,FILE_COMPOSITION,DOC_WF_TEAM_ID,IDOC_ID,FILE_ID,CORR_ID",
                "INPUT_DOC_CORRESPONDENCE:PROCESS_ID,MAIL_FROM,SHORT_MESSAGE,MAIL_TO,MAIL_CC,REPLY_REQUIRED,MAIL_RECEIPT_DATE,AGEING_DAYS_PRIORITY,MAIL_SUBJECT,MAIL_DIRECTION,"
                + "LETTER_DATE,CORR_RECEIPT_DATE,UNIQUE_MAIL_ID,CORR_SOURCE,IS_CONFIDENTIAL,FETCH_MODE,FETCH_MAIL_INFO_ID,PARENT_CORR_ID",
                "CORRESPONDENCE_RECIPIENTS:PROCESS_ID,RECIPIENTS_TYPE,GROUP_TYPE,GROUP_ID,RECIPIENTS,READ_STATUS,RECIPIENTS_MODE");
            return 1;
        }

        /// <summary>
        /// Creates each INPUT_MAIN document (DOC_INFO) with its correspondence (DOC_CORRESPONDENCE),
        /// and writes the new IDOC_ID, FILE_ID and CORR_ID back to the input.
        /// </summary>
        public int AddDocument(ref string sToken, ref DataSet oDsInput, bool bCheckIn, bool bRelease, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "No document is given.");
            Journal("AddDocument", oDsInput);
            foreach (DataRow oMain in oDsInput.Tables["INPUT_MAIN"].Rows)
            {
                if (oMain["DOC_NO"].ToString().Length == 0)
                    return Fail(ref sMsg, "The document has no number.");
                int iDocId = Next("NEXT_DOC_ID"), iFileId = Next("NEXT_FILE_ID");
                Database.Execute("INSERT INTO DOC_INFO (IDOC_ID, DOC_NO, DOC_DESCRIPTION, DOC_TYPE, ORDER_ID, GENO_KEY, FILE_ID, REVISION_NO, VERSION_NO, INT_REV_NO, STATUS)"
                    + " VALUES (@p0, @p1, @p2, CAST(NULLIF(@p3, '') AS int), CAST(NULLIF(@p4, '') AS int), CAST(NULLIF(@p5, '') AS int), @p6, 0, 0, 0, CAST(NULLIF(@p7, '') AS int))",
                    iDocId, oMain["DOC_NO"].ToString(), oMain["DOC_DESCRIPTION"].ToString(), oMain["DOC_TYPE"].ToString(), oMain["ORDER_ID"].ToString(),
                    oMain["GENO_KEY"].ToString(), iFileId, oMain["IS_RELEASED"].ToString());
                oMain["IDOC_ID"] = iDocId;
                oMain["FILE_ID"] = iFileId;
                foreach (DataRow oCorr in oDsInput.Tables["INPUT_DOC_CORRESPONDENCE"].Select("PROCESS_ID = '" + oMain["PROCESS_ID"] + "'"))
                {
                    int iCorrId = System.Convert.ToInt32(Database.Query("SELECT COALESCE(MAX(CORR_ID), 0) + 1 FROM DOC_CORRESPONDENCE").Rows[0][0]);
                    Database.Execute("INSERT INTO DOC_CORRESPONDENCE (CORR_ID, IDOC_ID, MAIL_FROM, MAIL_SUBJECT, MAIL_RECEIPT_DATE, REPLY_REQUIRED, REPLY_STATUS)"
                        + " VALUES (@p0, @p1, @p2, @p3, CAST(NULLIF(@p4, '') AS timestamp), CAST(NULLIF(@p5, '') AS int), 0)",
                        iCorrId, iDocId, oCorr["MAIL_FROM"].ToString(), oCorr["MAIL_SUBJECT"].ToString(), oCorr["MAIL_RECEIPT_DATE"].ToString(), oCorr["REPLY_REQUIRED"].ToString());
                    oMain["CORR_ID"] = iCorrId;
                }
            }
            oDsInput.AcceptChanges();
            return 1;
        }

        /// <summary>
        /// Stores the file at sFileUrl (a path on this machine) in the vault of the native server
        /// as "&lt;FILE_ID&gt;_&lt;name&gt;" and registers it in FILE_INDEX.
        /// </summary>
        public int ManageFile(ref string sToken, ref int iFileId, string sFileName, string sFileUrl, string sSourceLocation, int iDocType, int iEncrypted, string sFileType, int iOperation, string sExtra, ref string[] sMsg)
        {
            if (!File.Exists(sFileUrl))
                return Fail(ref sMsg, "File " + sFileUrl + " does not exist.");
            DataTable oVault = Database.Query("SELECT SERVER_VAULT_PATH FROM SERVER_MST WHERE SERVER_ID = 1 AND COALESCE(SERVER_VAULT_PATH, '') <> ''");
            if (oVault.Rows.Count == 0)
                return Fail(ref sMsg, "The vault of the native server is not configured.");
            if (iFileId <= 0)
                iFileId = Next("NEXT_FILE_ID");
            string sVaultPath = Path.Combine(oVault.Rows[0][0].ToString(), iFileId + "_" + sFileName);
            File.Copy(sFileUrl, sVaultPath, true);
            Database.Execute("INSERT INTO FILE_INDEX (FILE_ID, VAULT_PATH, SERVER_ID, SOURCE_LOCATION, IS_ENCRYPTED, VAULT_TYPE) VALUES (@p0, @p1, 1, @p2, @p3, 0)",
                iFileId, sVaultPath, sFileName, iEncrypted);
            return 1;
        }

        public int GetSchemaAddAssoDocument(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,MAIN_DOC_ID,MAIN_DOC_REV_NO",
                "INPUT_DOC_ATTACHMENTS:PROCESS_ID,ASSO_TYPE,SOURCE_LOCATION,DESCRIPTION,FILE_NAME,TEMP_FILE_URL");
            return 1;
        }

        /// <summary>
        /// Stores each attachment (TEMP_FILE_URL, a path on this machine) as a file of the vault and
        /// links it to its main document in DOC_INFO_ASSO.
        /// </summary>
        public int AddAssoDocument(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "No main document is given.");
            foreach (DataRow oMain in oDsInput.Tables["INPUT_MAIN"].Rows)
                foreach (DataRow oFile in oDsInput.Tables["INPUT_DOC_ATTACHMENTS"].Select("PROCESS_ID = '" + oMain["PROCESS_ID"] + "'"))
                {
                    int iFileId = -1;
                    if (ManageFile(ref sToken, ref iFileId, oFile["FILE_NAME"].ToString(), oFile["TEMP_FILE_URL"].ToString(), oFile["SOURCE_LOCATION"].ToString(), 0, 0, "", 0, "", ref sMsg) != 1)
                        return -1;
                    Database.Execute("INSERT INTO DOC_INFO_ASSO (DOC_ID_ASSO, ASSOCIATION_TYPE, LINK_OBJECT_ID, LINK_OBJECT_REV_NO, LINK_OBJECT_TYPE, DESCRIPTION, ORIGINAL_F_NAME, FILE_ID, CREATED_BY, CREATED_ON)"
                        + " VALUES (@p0, CAST(@p1 AS int), CAST(@p2 AS int), CAST(NULLIF(@p3, '') AS int), 'DOC', @p4, @p5, @p6, @p7, localtimestamp)",
                        Next("NEXT_DOC_ID"), oFile["ASSO_TYPE"].ToString(), oMain["MAIN_DOC_ID"].ToString(), oMain["MAIN_DOC_REV_NO"].ToString(),
                        oFile["DESCRIPTION"].ToString(), oFile["FILE_NAME"].ToString(), iFileId, Login(sToken));
                }
            return 1;
        }

        private int Next(string sCounter)
        {
            return System.Convert.ToInt32(Database.Query("UPDATE SYS_COUNTERS SET " + sCounter + " = " + sCounter + " + 1 RETURNING " + sCounter + " - 1").Rows[0][0]);
        }
    }
}
