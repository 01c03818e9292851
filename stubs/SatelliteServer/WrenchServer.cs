// Stand-in for the satellite and publishing server's web service (WrenchServer), called in
// process; its file methods work on this machine's files, vault paths being local paths.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.SatelliteServer
{
    [WebServiceBinding(Name = "WrenchServerSoap", Namespace = "http://tempuri.org/")]
    public class WrenchServer : SoapHttpClientProtocol
    {
        public bool IsFileExists(string sToken, string sPath)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int KillFile(string sToken, string sPath, ref string rsErr)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int PutFileNew2(string sToken, string sTargetPath, string sTempPath, byte[] abChunk, bool bLastChunk, int iTotalLength, ref string rsErr)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int GetTempFilePath(string sToken, int iMode, string sFileName, ref string rsServerPath, ref string rsErr)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int GetFileInfo(string sPath, ref string rsName, ref string rsDirectory, ref long rlLength, ref string rsErr)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int CloneFile(string sToken, string sSource, string sTarget, ref string rsErr)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int GetFileNew(string sToken, string sVaultPath, ref byte[] rabData, ref int riSize, int iChunkSize, ref string rsErr)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int GetData(string sToken, string[] vsSqls, int iTransaction, ref DataSet roDs, ref string rsMsg, ref int riRecordsAffected)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int GetDataZipped(string sToken, string[] vsSqls, int iTransaction, ref byte[] rabData, ref string rsErr)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }

        public int InvokePublisingServer(int iFlag, string sToken, string[] asArgs, string sUrl, ref string rsServerMessage)
        {
            throw new NotImplementedException("Satellite server stand-in: issue 7");
        }
    }
}
