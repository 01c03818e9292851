// Stand-in for the satellite and publishing server's web service (WrenchServer), called in
// process. Vault paths are paths on this machine, so its file methods work on local files; its
// data methods run on the native database; invoking the publishing server (a PDF renderer) is
// recorded in the journal.
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.SatelliteServer
{
    [WebServiceBinding(Name = "WrenchServerSoap", Namespace = "http://tempuri.org/")]
    public class WrenchServer : NucleusService
    {
        public bool IsFileExists(string sToken, string sPath)
        {
            return File.Exists(sPath);
        }

        public int KillFile(string sToken, string sPath, ref string rsErr)
        {
            return Try(() => File.Delete(sPath), ref rsErr);
        }

        /// <summary>
        /// Appends a chunk to the temporary file; the last chunk moves it to the target path.
        /// </summary>
        public int PutFileNew2(string sToken, string sTargetPath, string sTempPath, byte[] abChunk, bool bLastChunk, int iTotalLength, ref string rsErr)
        {
            return Try(() =>
            {
                using (FileStream oFile = new FileStream(sTempPath, FileMode.Append))
                    oFile.Write(abChunk, 0, abChunk.Length);
                if (bLastChunk)
                {
                    File.Delete(sTargetPath);
                    File.Move(sTempPath, sTargetPath);
                }
            }, ref rsErr);
        }

        public int GetTempFilePath(string sToken, int iMode, string sFileName, ref string rsServerPath, ref string rsErr)
        {
            string sFolder = Path.Combine(Path.GetTempPath(), "WrenchSatellite");
            Directory.CreateDirectory(sFolder);
            rsServerPath = Path.Combine(sFolder, Guid.NewGuid().ToString("N") + "_" + sFileName);
            return 1;
        }

        public int GetFileInfo(string sPath, ref string rsName, ref string rsDirectory, ref long rlLength, ref string rsErr)
        {
            if (!File.Exists(sPath))
            {
                rsErr = "File " + sPath + " does not exist.";
                return -1;
            }
            FileInfo oInfo = new FileInfo(sPath);
            rsName = oInfo.Name;
            rsDirectory = oInfo.DirectoryName;
            rlLength = oInfo.Length;
            return 1;
        }

        public int CloneFile(string sToken, string sSource, string sTarget, ref string rsErr)
        {
            return Try(() => File.Copy(sSource, sTarget, true), ref rsErr);
        }

        /// <summary>
        /// Reads the chunk at offset riSize into rabData and moves the offset on; returns 1 with
        /// the last chunk, 0 while more follow.
        /// </summary>
        public int GetFileNew(string sToken, string sVaultPath, ref byte[] rabData, ref int riSize, int iChunkSize, ref string rsErr)
        {
            try
            {
                using (FileStream oFile = File.OpenRead(sVaultPath))
                {
                    oFile.Position = riSize;
                    byte[] abChunk = new byte[Math.Min(iChunkSize, oFile.Length - riSize)];
                    oFile.Read(abChunk, 0, abChunk.Length);
                    rabData = abChunk;
                    riSize += abChunk.Length;
                    return riSize >= oFile.Length ? 1 : 0;
                }
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
        }

        public int GetData(string sToken, string[] vsSqls, int iTransaction, ref DataSet roDs, ref string rsMsg, ref int riRecordsAffected)
        {
            return Database.GetData(Database.Native, vsSqls, ref roDs, ref rsMsg);
        }

        /// <summary>
        /// GetData's DataSet, binary serialised and deflated.
        /// </summary>
        public int GetDataZipped(string sToken, string[] vsSqls, int iTransaction, ref byte[] rabData, ref string rsErr)
        {
            DataSet oDs = null;
            if (Database.GetData(Database.Native, vsSqls, ref oDs, ref rsErr) != 1)
                return -1;
            oDs.RemotingFormat = SerializationFormat.Binary;
            using (MemoryStream oZipped = new MemoryStream())
            {
                using (DeflateStream oDeflate = new DeflateStream(oZipped, CompressionMode.Compress, true))
                    new BinaryFormatter().Serialize(oDeflate, oDs);
                rabData = oZipped.ToArray();
            }
            return 1;
        }

        public int InvokePublisingServer(int iFlag, string sToken, string[] asArgs, string sUrl, ref string rsServerMessage)
        {
            return Journal("InvokePublisingServer", iFlag, sUrl, string.Join(",", asArgs ?? new string[0]));
        }

        private static int Try(Action oWork, ref string rsErr)
        {
            try
            {
                oWork();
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
