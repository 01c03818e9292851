// Stand-in for the application server's Nucleus Document web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_Document
{
    [WebServiceBinding(Name = "DocumentSoap", Namespace = "http://tempuri.org/")]
    public class Document : SoapHttpClientProtocol
    {
        public int GetDocumentDetails(ref string sToken, int iDocId, int iRevNo, int[] iProperties, ref DataSet oDsDetails, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetSchema_Document(ref string sToken, int iOperation, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetSchemaAddAssoDocument(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int AddAssoDocument(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int AddDocument(ref string sToken, ref DataSet oDsInput, bool bCheckIn, bool bRelease, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int Release(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int ManageFile(ref string sToken, ref int iFileId, string sFileName, string sFileUrl, string sSourceLocation, int iDocType, int iEncrypted, string sFileType, int iOperation, string sExtra, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int ManageWrenchDriveDocument(ref string sToken, int iDocId, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetSchemaProcessReplicationRequest(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int ProcessReplicationRequest(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int ProcessDocumentEscalation(ref string sToken, string sLoginName, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetWrenchdrivePath(ref string sToken, int iObjectId, ref string sPath, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
