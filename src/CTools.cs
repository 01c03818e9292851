/*
 * Works from the folder of the running executable. It appends timestamped lines to
 * ReplicationLog.txt there and reads settings from EPCSysConfig.xml in the same folder through
 * Nucleus_GateWay.ReadData, decrypting them on request. Program reads its scheduling frequency
 * through GetConfigFileValue.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Shared;

namespace ZenteVik
{
    /// <summary>
    /// Service helpers of the file replication: install path, log and EPCSysConfig.xml settings.
    /// </summary>
    public class CTools
    {
        public static string GetServiceInstalledPath()
        {
            // Application.ExecutablePath is the full path of the executable, including its file
            // name, so callers take Path.GetDirectoryName of it to get the folder.
            return Application.ExecutablePath;
        }

        public static void WriteLog(string sLog)
        {
            // Every exception while writing the log is swallowed, so a locked or unwritable log
            // file never makes the caller fail.
            try
            {
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(GetServiceInstalledPath()), "ReplicationLog.txt"), DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss ") + sLog + Environment.NewLine);
            }
            catch
            {
            }
        }

        public static int ReadConfigData(string vsApp, string vsKey, ref string rsValue, string vsFile, ref string rsErr)
        {
            return Nucleus_GateWay.ReadData(vsApp, vsKey, ref rsValue, vsFile, ref rsErr);
        }

        /// <summary>
        /// Returns an empty string when the key cannot be read or decrypted.
        /// </summary>
        public static string GetConfigFileValue(string sApp, string sKey, bool bDecrypt)
        {
            string sValue = string.Empty;
            string sDecrypted = string.Empty;
            string sErr = string.Empty;
            // Any ReadData result other than 1 gives an empty string, and sErr is dropped.
            if (ReadConfigData(sApp, sKey, ref sValue, Path.Combine(Path.GetDirectoryName(GetServiceInstalledPath()), "EPCSysConfig.xml"), ref sErr) != 1)
                return string.Empty;
            if (!bDecrypt)
                return sValue;
            // Every NUL character is stripped from the decrypted text. A failed decryption also
            // gives an empty string, so callers cannot tell a failure from an empty setting.
            return Cryptography.Decrypt_String(sValue, ref sDecrypted, ref sErr) == 1 ? sDecrypted.Replace("\0", string.Empty) : string.Empty;
        }
    }
}
