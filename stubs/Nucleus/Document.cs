// Stand-in for the application server's Nucleus document web service, called in process.
// Replication requests are taken into processing (FILE_REPLICA.STATUS 3) so that they are not
// sent twice, the Wrench drive path of a file is worked out from its project's drive folder, and
// every call is recorded in the journal.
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
            throw new System.NotImplementedException("Mail fetch: issue 6");
        }

        public int GetSchema_Document(ref string sToken, int iOperation, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new System.NotImplementedException("Mail fetch: issue 6");
        }

        public int GetSchemaAddAssoDocument(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new System.NotImplementedException("Mail fetch: issue 6");
        }

        public int AddAssoDocument(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new System.NotImplementedException("Mail fetch: issue 6");
        }

        public int AddDocument(ref string sToken, ref DataSet oDsInput, bool bCheckIn, bool bRelease, ref string[] sMsg)
        {
            throw new System.NotImplementedException("Mail fetch: issue 6");
        }

        public int ManageFile(ref string sToken, ref int iFileId, string sFileName, string sFileUrl, string sSourceLocation, int iDocType, int iEncrypted, string sFileType, int iOperation, string sExtra, ref string[] sMsg)
        {
            throw new System.NotImplementedException("Mail fetch: issue 6");
        }
    }
}
