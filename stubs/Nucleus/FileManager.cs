// Stand-in for the application server's Nucleus file manager web service, called in process. The
// server's temporary folder is ServerFiles/TEMP beside the program; FileServer serves the same
// folder over HTTP.
using System;
using System.IO;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_FileManager
{
    [WebServiceBinding(Name = "FileManagerSoap", Namespace = "http://tempuri.org/")]
    public class FileManager : NucleusService
    {
        public static string TempFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerFiles", "TEMP"); }
        }

        /// <summary>
        /// The server's temporary folder, with a trailing separator.
        /// </summary>
        public string GetTempFilePath(ref string sToken, ref string[] sMsg)
        {
            Directory.CreateDirectory(TempFolder);
            return TempFolder + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Appends a chunk to the target file, which the first chunk starts afresh.
        /// </summary>
        public int PutFile(ref string sToken, string sTargetPath, byte[] abBuffer, bool bLastChunk, long lTotalSize, ref string[] sMsg)
        {
            try
            {
                using (FileStream oFile = new FileStream(sTargetPath, File.Exists(sTargetPath) && new FileInfo(sTargetPath).Length < lTotalSize ? FileMode.Append : FileMode.Create))
                    oFile.Write(abBuffer, 0, abBuffer.Length);
                return 1;
            }
            catch (Exception ex)
            {
                return Fail(ref sMsg, ex.Message);
            }
        }

        public int GetFileInfo(ref string sToken, string sPath, ref string sDestPath, ref string sMachine, ref long lSize, ref string[] sMsg)
        {
            if (!File.Exists(sPath))
                return Fail(ref sMsg, "File " + sPath + " does not exist.");
            sDestPath = sPath;
            sMachine = Environment.MachineName;
            lSize = new FileInfo(sPath).Length;
            return 1;
        }

        /// <summary>
        /// Copies a local file into the server's temporary folder; returns its URL there.
        /// </summary>
        public int CopyFile(ref string sToken, string sLocalPath, string sUrl, ref string sFileUrl, ref string[] sMsg)
        {
            if (!File.Exists(sLocalPath))
                return Fail(ref sMsg, "File " + sLocalPath + " does not exist.");
            Directory.CreateDirectory(TempFolder);
            string sName = Path.GetFileName(sLocalPath.Replace('\\', '/'));
            File.Copy(sLocalPath, Path.Combine(TempFolder, sName), true);
            sFileUrl = sUrl.Substring(0, sUrl.Length - Path.GetFileName(sUrl).Length) + "TEMP/" + sName;
            return 1;
        }
    }
}
