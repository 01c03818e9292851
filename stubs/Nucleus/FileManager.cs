// Stand-in for the application server's Nucleus FileManager web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_FileManager
{
    [WebServiceBinding(Name = "FileManagerSoap", Namespace = "http://tempuri.org/")]
    public class FileManager : SoapHttpClientProtocol
    {
        public int CopyFile(ref string sToken, string sLocalPath, string sUrl, ref string sFileUrl, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public string GetTempFilePath(ref string sToken, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int PutFile(ref string sToken, string sTargetPath, byte[] abBuffer, bool bLastChunk, long lTotalSize, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetFileInfo(ref string sToken, string sPath, ref string sDestPath, ref string sMachine, ref long lSize, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
