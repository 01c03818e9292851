/*
 * Moves files between this client and the server, loads the settings a transfer needs, and wraps
 * several remote services behind a common error-reporting pattern. There are two upload paths. One
 * sends chunks through the file manager service. The other either streams an HTTP PUT or hands the
 * file to an UploadFile helper, then checks the size of the server copy. All of these methods
 * share the instance's sToken, oTools and service proxies. GetDetailsForFileTransfer also replaces
 * oTools, so the credentials and token lookups made after it use the new object. Most methods
 * return 1 on success and -1 on failure with text in a ref string, or use ReturnCode_Nucleus. The
 * service wrappers pass their error arrays through RemoveMessageTag to produce that text.
 */
#region source using
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Windows.Forms;
using Shared;
#endregion
namespace ZenteVik
    {
    public partial class Nucleus_GateWay
        {
        #region UploadFile
        /// <summary>
        /// Sends the local file to sTargetPath through the file manager service, one PutFile call
        /// per chunk, passing the full file size each time and flagging the final chunk. iChunkSize
        /// is in thousands of bytes. Returns 1 once the whole file has been read, or -1 with rsErr
        /// set. A service failure stops at the failing chunk, after earlier chunks have already
        /// been sent.
        /// </summary>
        int UploadFile_InChunks(string sLocalPath, string sTargetPath, string sServerURL, int iChunkSize, ref string rsErr)
            {
            #region Variables
            long iChunkSizeInBytes = 20000000L;
            long iFileSizeInBytes = 0L;
            // Starting at 1 makes the loop run at least once. After that, iStatus holds the byte
            // count of the last Read, and the loop ends when Read returns 0.
            int iStatus = 1;
            long iRemained = 0L;
            long iToRead = 0L;
            long iTotalBytesRead = 0;
            bool bLastChunk;
            FileStream fs = null;
            byte[] abytBuffer = null;
            DateTime dtStart;
            int iSpeed = 0;
            string sTransferSpeed = string.Empty;
            TimeSpan oTs = TimeSpan.Zero;
            string[] sErrors = null;
            int iActionStatus = -1;


            #endregion
            try
                {
                // Reuses the token already held by oTools, so a new token is generated further
                // down only when neither object has one.
                if (sToken.Length <= 0 && oTools.sToken.Length > 0)
                    sToken = oTools.sToken;

                //Validations 
                if (sLocalPath.Length == 0 || sServerURL.Length == 0)
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_6742");
                    return -1;
                    }

                if (!File.Exists(sLocalPath))
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_6227");
                    return -1;
                    }

                // Converts the argument to bytes: 64 becomes 64,000 bytes per chunk.
                iChunkSizeInBytes = iChunkSize * 1000;

                //Creating couplings 
                oNucleusFileManager.Credentials = oTools.oCredentials;

                // The caller passes the main service URL, and the file manager sits beside it, so
                // only that file name is swapped, ignoring case. A URL that does not contain the
                // name is used as given.
                oNucleusFileManager.Url = Regex.Replace(sServerURL, "WrenchENTService.asmx", "FileManager.asmx", RegexOptions.IgnoreCase);

                // The using block disposes the stream, and the finally block closes it again.
                using (fs = File.OpenRead(sLocalPath))
                    {
                    iFileSizeInBytes = fs.Length;

                    while (iStatus > 0)
                        {
                        //Find the chunk size
                        iRemained = iFileSizeInBytes - iTotalBytesRead;
                        // Both this line and the if/else below give the same length: a full chunk
                        // while at least a full chunk remains, else the remainder. Example: a
                        // 1,200,000-byte file with 500,000-byte chunks reads 500,000, then
                        // 500,000, then 200,000.
                        iToRead = iRemained > iChunkSizeInBytes ? iChunkSizeInBytes : iRemained;

                        if (!(iTotalBytesRead + iChunkSizeInBytes > iFileSizeInBytes))
                            iToRead = iChunkSizeInBytes;
                        else
                            iToRead = iFileSizeInBytes - iTotalBytesRead;


                        //Setting up chunk buffer 
                        abytBuffer = null;
                        // The buffer is sized to exactly iToRead, so PutFile never receives
                        // padding. A chunk counts as last when it is short or ends exactly at the
                        // file end. With a 1,000,000-byte file and 500,000-byte chunks, the second
                        // chunk is flagged through the zero remainder, and the following pass
                        // reads 0 bytes and leaves the loop.
                        abytBuffer = new byte[iToRead];

                        //Checking if last chunk
                        if (iToRead < iChunkSizeInBytes || (iFileSizeInBytes - (iTotalBytesRead + iChunkSizeInBytes)) == 0)
                            bLastChunk = true;
                        else
                            bLastChunk = false;

                        //Storing start time
                        dtStart = DateTime.Now;
                        //getting file chunk into buffer
                        iStatus = fs.Read(abytBuffer, 0, (int)iToRead);
                        // A zero-byte read skips the service call. An empty file therefore makes
                        // no PutFile call at all, and the method still returns 1.
                        if (iStatus != 0)
                            {
                            // A token is generated only on first need, and later chunks then reuse
                            // it.
                            if (sToken.Length == 0)
                                {
                                sToken = GenerateToken(oTools.ServerID.ToString(), "-1", "ADMIN", GetMachineIp());
                                }

                            // sToken is passed by ref, so if the service assigns it a new value,
                            // the next chunk sends that value.
                            iActionStatus = oNucleusFileManager.PutFile(ref sToken, sTargetPath, abytBuffer, bLastChunk, iFileSizeInBytes, ref sErrors);
                            if (iActionStatus == -1)
                                {
                                // Prefers the first error the service reported and falls back to a
                                // generic message.
                                if (sErrors != null && sErrors.Length != 0)
                                    rsErr = sErrors[0];
                                else
                                    rsErr = WMsg.MsgManager.GetMessage("M_6210");
                                return -1;
                                }
                            }
                        // Advances by the bytes actually read, not by the requested size.
                        iTotalBytesRead = iTotalBytesRead + iStatus;

                        // The elapsed time covers both the read and the PutFile for this chunk.
                        oTs = DateTime.Now - dtStart;

                        // iStatus / 1000 is integer division into whole thousands of bytes, which
                        // is then divided by elapsed seconds. A zero elapsed time counts as 1 ms
                        // so the division stays defined. Example: 500,000 bytes in 250 ms gives
                        // 500 / 0.25 = 2000.
                        if (oTs.TotalMilliseconds == 0)
                            iSpeed = Convert.ToInt32((iStatus / 1000 / (1.0 / 1000)));
                        else
                            iSpeed = Convert.ToInt32((iStatus / 1000 / (oTs.TotalMilliseconds / 1000)));

                        // Above 1024 the figure is shown in MB/s using integer division, so 2000
                        // becomes "1 MB/s".
                        if (iSpeed > 1024)
                            {
                            sTransferSpeed = (iSpeed / 1024).ToString() + " MB/s ";
                            }
                        else
                            {
                            sTransferSpeed = (iSpeed).ToString() + " KB/s ";
                            }
                        }
                    } /*End of while*/
                }
            catch (Exception Ex)
                {

                // Messages that mention Arithmetic get their own text (M_6241). All other errors
                // get M_7361 followed by the exception text.
                if (Ex.Message.Contains("Arithmetic"))
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_6241");
                    }
                else
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_7361") + Ex.Message;
                    }
                return -1;
                }
            finally
                {
                // Because of the using block, fs may already be disposed here, and closing a
                // disposed FileStream again does nothing.
                if (fs != null)
                    fs.Close();

                fs = null;
                abytBuffer = null;
                }

            // Reached only after the loop has read through the file without a service failure.
            return 1;
            }

        /// <summary>
        /// Uploads according to the transport mode. Mode 3 passes the file to an UploadFile helper
        /// aimed at the server's Upload.aspx. Mode 2 streams the raw file as an HTTP PUT into the
        /// server's TEMP folder. Then, for every mode, the method asks the file manager for the
        /// size of its temp copy and fails unless that size equals the local size. Other mode
        /// values upload nothing and go straight to that check. Returns 1 or -1 with rsErr set.
        /// </summary>
        int UploadFile_Webrequest(string sLocalPath, string sServerURL, int iTransportMode, int iChunkSize, ref string rsErr)
            {
            #region Variables

            string strBaseURL = string.Empty;
            Uri uriObject = null;
            HttpWebRequest httpRequest = null;
            string strBoundary;
            long iFileSizeInBytes = 0L;
            FileStream fs = null;
            Stream httpRequestStream = null;
            byte[] abytBuffer = null;
            DateTime dtTransferStart;
            string sDate = string.Empty;
            int iBytesRead = 0;
            long iTotalBytesRead = 0;
            TimeSpan ts = TimeSpan.Zero;
            string sTransferSpeed = string.Empty;
            int iSpeed = 0;
            System.Net.WebResponse webResponse = null;
            System.IO.Stream respStream = null;
            System.IO.StreamReader reader = null;
            double iFileSize = 0;
            long iFileSizeIN_Vault = 0L;
            string sMachineName = "";
            string sVaultPath = "";
            string sDestFilePath = "";
            string[] sErrors = null;
            int iFilePathResult = -1;
            #endregion
            try
                {
                //Validations 
                if (sLocalPath.Length == 0 || sServerURL.Length == 0)
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_6742");
                    return -1;
                    }

                if (!File.Exists(sLocalPath))
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_6227");
                    return -1;
                    }
                // The file is opened before the mode branch, and the finally block closes it on
                // every return path.
                fs = File.OpenRead(sLocalPath);
                iFileSizeInBytes = fs.Length;

                // Both branches find the base by removing the last path segment of sServerURL and
                // keeping the trailing slash. Mode 3 then appends Upload.aspx.
                if (iTransportMode == 3)
                    {
                    //Upload Files  
                    strBaseURL = sServerURL.Substring(0, sServerURL.Length - Path.GetFileName(sServerURL).Length);
                    strBaseURL += "Upload.aspx";

                    UploadFile oUpload = new UploadFile();
                    oUpload.Credentials = oTools.oCredentials;
                    // fs is still open here. File.OpenRead shares the file for reading, so other
                    // readers can open it.
                    oUpload.UploadFile(strBaseURL, sLocalPath);

                    oUpload = null;
                    }
                else if (iTransportMode == 2)
                    {
                    // Path.Combine adds no separator because the base already ends with '/', so
                    // the result is base + "TEMP/" + the local file name.
                    strBaseURL = Path.Combine(sServerURL.Substring(0, sServerURL.Length - Path.GetFileName(sServerURL).Length), "TEMP/" + Path.GetFileName(sLocalPath));

                    uriObject = new Uri(strBaseURL);

                    // The tick-based boundary appears only in the Content-Type header. The body
                    // written below is the raw file bytes.
                    strBoundary = "----------" + DateTime.Now.Ticks.ToString("x");
                    httpRequest = (HttpWebRequest)WebRequest.Create(uriObject);
                    httpRequest.ContentType = "multipart/form-data; boundary=" + strBoundary;
                    httpRequest.Method = "PUT";
                    httpRequest.Credentials = oTools.oCredentials;
                    // With buffering off and a fixed ContentLength, the body streams straight to
                    // the connection, so the bytes written must add up to exactly the file size.
                    httpRequest.AllowWriteStreamBuffering = false;
                    httpRequest.ContentLength = iFileSizeInBytes;
                    httpRequest.KeepAlive = false;
                    // 14,400,000 ms is four hours.
                    httpRequest.Timeout = 14400000;
                    // Getting the request stream opens the connection before the start time is
                    // fetched.
                    httpRequestStream = httpRequest.GetRequestStream();

                    // Here iChunkSize is a count of bytes, not thousands of bytes as in
                    // UploadFile_InChunks.
                    abytBuffer = new byte[iChunkSize];

                    // If the date lookup fails, the method returns -1 with the request stream
                    // already open. The finally block then closes that partial body.
                    if (!(oTools.GetDate(ref sDate, ref rsErr) == 1))
                        {
                        rsErr = WMsg.MsgManager.GetMessage("M_5994");
                        return -1;
                        }
                    dtTransferStart = Convert.ToDateTime(sDate);
                    // Reads until Read returns 0 and writes exactly the bytes read each time.
                    while ((iBytesRead = fs.Read(abytBuffer, 0, abytBuffer.Length)) != 0)
                        {
                        httpRequestStream.Write(abytBuffer, 0, iBytesRead);
                        iTotalBytesRead = iTotalBytesRead + iBytesRead;

                        // Time is measured from the transfer start, but only this buffer's bytes
                        // are counted. Example: a 64,000-byte buffer written 2 s after the start
                        // gives 64 / 2 = 32 KB/s.
                        ts = DateTime.Now - dtTransferStart;

                        if (ts.TotalMilliseconds == 0)
                            iSpeed = Convert.ToInt32((iBytesRead / 1000 / (1.0 / 1000)));
                        else
                            iSpeed = Convert.ToInt32((iBytesRead / 1000 / (ts.TotalMilliseconds / 1000)));

                        if (iSpeed > 1024)
                            {
                            sTransferSpeed = (iSpeed / 1024).ToString() + " MB/s ";
                            }
                        else
                            {
                            sTransferSpeed = (iSpeed).ToString() + " KB/s ";
                            }
                        }

                    // GetResponse completes the request, and an error status comes back as a
                    // WebException handled in the catch. The response text goes into rsErr even on
                    // success.
                    webResponse = httpRequest.GetResponse();
                    respStream = webResponse.GetResponseStream();
                    reader = new System.IO.StreamReader(respStream);

                    rsErr = reader.ReadToEnd();
                    // Only the reader reference is dropped here; the finally block closes
                    // respStream.
                    reader = null;
                    }

                /*Checking uploaded file is corrupted or not*/

                oNucleusFileManager.Credentials = oTools.oCredentials;

                // Uses the same URL swap as the chunked upload, because the check below goes
                // through the file manager.
                oNucleusFileManager.Url = Regex.Replace(sServerURL, "WrenchENTService.asmx", "FileManager.asmx", RegexOptions.IgnoreCase);

                // The server reports its temp folder path. The local file name is appended to find
                // the uploaded copy. A token is made first when this instance has none.
                if (sToken.Length == 0)
                    {
                    sToken = GenerateToken(oTools.ServerID.ToString(), "-1", "ADMIN", GetMachineIp());
                    }
                // The returned folder path is joined to the file name by plain concatenation.
                sVaultPath = oNucleusFileManager.GetTempFilePath(ref sToken, ref sErrors);

                sVaultPath += Path.GetFileName(sLocalPath);
                // GetFileInfo returns 1 when the file is found and fills iFileSizeIN_Vault with
                // its size.
                iFilePathResult = oNucleusFileManager.GetFileInfo(ref sToken, sVaultPath, ref sDestFilePath, ref sMachineName, ref iFileSizeIN_Vault, ref sErrors);

                if (iFilePathResult == 1)
                    {
                    // Only the sizes are compared. Equal sizes count as an intact upload.
                    if (iFileSizeIN_Vault != iFileSizeInBytes)
                        {
                        rsErr = WMsg.MsgManager.GetMessage("M_5569");
                        return -1;
                        }
                    }
                else
                    {
                    // If the service reported errors, the first one follows the M_5787 text.
                    // Otherwise whatever rsErr already held, such as the mode 2 response text,
                    // follows it.
                    if (sErrors != null && sErrors.Length != 0)
                        rsErr = sErrors[0];
                    rsErr = WMsg.MsgManager.GetMessage("M_5787") + rsErr;
                    return -1;
                    }
                }
            catch (Exception objEx)
                {
                // A connection forcibly closed while writing gets M_6241, matched on the English
                // message text.
                if (objEx.Message.Contains("Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host."))
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_6241");
                    }
                else
                    {
                    // For other errors the default text is M_6246, but a file larger than
                    // 1,073,741,824 bytes (1024³) gets M_6241 instead. If GetFileSize itself
                    // fails, the message it returns replaces rsErr.
                    rsErr = WMsg.MsgManager.GetMessage("M_6246");

                    try
                        {
                        if (GetFileSize(sLocalPath, ref iFileSize, ref rsErr) == 1)
                            if (iFileSize > 1073741824.0)
                                {
                                rsErr = WMsg.MsgManager.GetMessage("M_6241");
                                }
                        }
                    catch
                        {
                        }
                    }
                return -1;
                }
            finally
                {
                // The response stream is closed first, then the request body, then the local file.
                if (respStream != null)
                    {
                    respStream.Close();
                    respStream = null;
                    }

                // Closing the request stream ends the request body. It runs even when an exception
                // occurred partway through the upload; closing a body cut short throws, which must
                // not replace the result.
                try
                    {
                    if (httpRequestStream != null)
                        {
                        httpRequestStream.Flush();
                        httpRequestStream.Close();
                        httpRequestStream = null;
                        }
                    }
                catch
                    {
                    }
                // The file is closed last, after the request body has ended.
                if (fs != null)
                    {
                    fs.Close();
                    fs = null;
                    }
                httpRequest = null;
                uriObject = null;
                abytBuffer = null;
                webResponse = null;
                reader = null;
                }

            return 1;
            }

        /// <summary>
        /// Returns 1 and sets iFileSize to the file's length in bytes when the path is non-empty
        /// and the file exists. An empty path or a missing file gives -1 with M_6949. Any
        /// exception, such as a null path, gives -1 with the exception text. iFileSize is left
        /// untouched on failure.
        /// </summary>
        private int GetFileSize(string sFilePath, ref double iFileSize, ref string sErr)
            {
            int iReturn = -1;
            try
                {
                if (sFilePath.Length > 0 && System.IO.File.Exists(sFilePath))
                    {
                    System.IO.FileInfo oFileInfo = new System.IO.FileInfo(sFilePath);
                    iFileSize = oFileInfo.Length;
                    iReturn = 1;
                    }
                else
                    sErr = WMsg.MsgManager.GetMessage("M_6949");
                }
            catch (Exception ex)
                {
                sErr = ex.Message;
                }

            return iReturn;
            }

        #endregion
        /// <summary>
        /// Loads six result sets describing how a transfer should run, all in one GetData call
        /// against the native database, and names them in query order. Returns 1 only when at least
        /// six tables came back and the first three have rows; otherwise returns -1 with rsErr set.
        /// </summary>
        public int GetDetailsForFileTransfer(int iMode, int iServerID, int iGenoKey, int iFileID, ref DataSet oDsDetails, ref string rsErr)
            {
            #region variables 	
            string[] sArrSql;
            string sAlternativeColumn = string.Empty;
            List<string> oArraySql = new List<string>();
            // Replaces this instance's oTools with the one from a new SchedulerTools. Later calls
            // on this instance use that object, including the upload methods' credentials, token
            // and ServerID.
            ZenteVik.SchedulerTools oSchTools = new ZenteVik.SchedulerTools();
            oTools = oSchTools.oTools;
            #endregion

            try
                {
                // Mode 0 reads DATA_ZIP; every other mode reads FILE_TRANSPORT.
                if (iMode == 0)
                    sAlternativeColumn = "DATA_ZIP";
                else if (iMode == 1)
                    sAlternativeColumn = "FILE_TRANSPORT";
                else
                    sAlternativeColumn = "FILE_TRANSPORT";


                // The order of these queries fixes the table indexes renamed below.
                oArraySql.Add("*," + "SELECT " + sAlternativeColumn + " FROM CONFIG_TRANSPORT");
                // The login name passes through CompileSQL before it is quoted. The numeric ids in
                // the later queries are concatenated directly.
                oArraySql.Add("*, SELECT FILE_UPLOAD_MODE FROM USER_MSTR WHERE LOGIN_NAME = '" + oTools.CompileSQL(oTools.LoginName) + "'");
                oArraySql.Add("*, SELECT FILE_CHUNK_SIZE FROM SYS_CONFIG");
                oArraySql.Add("*, SELECT SERVER_DESC, SERVER_URL, SERVER_VAULT_PATH,EXT_SERVER_URL FROM SERVER_MST WHERE SERVER_ID = " + iServerID);
                oArraySql.Add("*, SELECT DOC_ENCRYPTION FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenoKey);
                oArraySql.Add(@"*, SELECT FI.SERVER_ID,SM.SERVER_URL,FI.IS_ENCRYPTED FROM FILE_INDEX FI 
                                            INNER JOIN SERVER_MST SM
                                            ON FI.SERVER_ID=SM.SERVER_ID WHERE FILE_ID=" + iFileID);

                sArrSql = new string[oArraySql.Count];
                oArraySql.CopyTo(sArrSql);
                if (oTools.GetData(oTools.Native, sArrSql, ref oDsDetails, ref rsErr) < 1)
                    return -1;

                // The server, document-setting and file-index tables may come back empty, so
                // callers must check their rows themselves. A null dataset also leads to M_5969.
                if (oDsDetails != null && (oDsDetails.Tables.Count >= 6 && oDsDetails.Tables[0].Rows.Count != 0 && oDsDetails.Tables[1].Rows.Count != 0 && oDsDetails.Tables[2].Rows.Count != 0))
                    {
                    oDsDetails.Tables[0].TableName = "TRANSPORT_DET";
                    oDsDetails.Tables[1].TableName = "FILE_UPLOAD_DET";
                    oDsDetails.Tables[2].TableName = "CONFIG_DET";
                    oDsDetails.Tables[3].TableName = "SERVER_DET";
                    oDsDetails.Tables[4].TableName = "DOC_GENO_SETTINGS";
                    oDsDetails.Tables[5].TableName = "FILE_INDEX";
                    }
                else
                    {
                    rsErr = WMsg.MsgManager.GetMessage("M_5969");
                    return -1;
                    }

                }
            catch (Exception Ex)
                {
                rsErr = Ex.Message;
                return -1;
                }
            finally
                {
                sArrSql = null;
                oArraySql = null;
                }

            return 1;
            }

        #region File Encryption
        /// <summary>
        /// Encrypts the source file into the target path with Cryptography.Encrypt_File after
        /// checking that both paths are given, the source exists and the target folder exists.
        /// Returns 1 on success. Returns -1 with rsErr set otherwise, including when Encrypt_File
        /// returns zero or less.
        /// </summary>
        private int FileEncrypt(string sSourceFilePath, string sTargetFilePath, ref string rsErr)
            {
            try
                {
                if (sSourceFilePath.Length == 0 || sTargetFilePath.Length == 0)
                    {
                    rsErr = "Program Error.Invalid Parameter.";
                    return -1;
                    }

                if (!File.Exists(sSourceFilePath))
                    {
                    rsErr = "File does not exist.";
                    return -1;
                    }

                // A bare file name has an empty directory part, which Directory.Exists rejects, so
                // the target must include a folder.
                if (!Directory.Exists(Path.GetDirectoryName(sTargetFilePath)))
                    {
                    rsErr = "Target location is not valid";
                    return -1;
                    }

                // The old target is deleted before encryption starts, so it is gone even if
                // Encrypt_File then fails.
                if (File.Exists(sTargetFilePath))
                    {
                    File.Delete(sTargetFilePath);
                    }


                if (Cryptography.Encrypt_File(sSourceFilePath, sTargetFilePath, ref rsErr) <= 0)
                    return -1;
                }
            catch (Exception Ex)
                {
                rsErr = "Unexpected error during file encrypt operation. \r\nERROR : " + Ex.Message;
                return -1;
                }
            finally
                {
                }
            return 1;
            }
        #endregion
        /// <summary>
        /// Returns DOC_ENCRYPTION for the key as an int. It returns 0 when the query fails, no row
        /// matches, or the value is not an integer, so a stored 0 and a failure look the same to
        /// the caller.
        /// </summary>
        int IsGenoSecure(int iGenoKey)
            {
            SchedulerTools oSchTools = new SchedulerTools();
            int iIsEncrypted = 0;
            try
                {
                string sErrMsg = string.Empty;
                string[] sSql = new string[1];
                DataSet ds = new DataSet();
                // The integer key is quoted as text in the SQL.
                sSql[0] = "*, SELECT DOC_ENCRYPTION FROM DP_LEVEL_DOC WHERE GENO_KEY = '" + iGenoKey.ToString() + "'";
                if (oSchTools.GetData(sSql, ref ds, ref sErrMsg) < 1)
                    throw (new Exception(sErrMsg));
                // Only the first matching row is read.
                iIsEncrypted = Convert.ToInt32(ds.Tables[0].Rows[0]["DOC_ENCRYPTION"].ToString());
                return iIsEncrypted;
                }
            catch
                {
                return iIsEncrypted;
                }
            finally
                {
                oSchTools = null;
                }

            }

        /// <summary>
        /// Inserts one DOC_CORRESPONDENCE_DET row linking a correspondence to an object. If
        /// iObjectID is 0 or less, nothing is written and Success is returned. Returns
        /// ReturnCode_Nucleus as an int; on failure, rsErr comes from ExecuteSQL or from the
        /// exception.
        /// </summary>
        public int Link_Task_Project_Correspondence(int iCorrespondenceId, int iParentCorrId, int iGroupCorrId, int iObjectID, int iObjectType, string sSubject, string sRepliedBy, ref string rsErr)
            {
            string[] sSql = new string[1];
            Int32[] iArr = new Int32[1];
            SchedulerTools oSchTools;
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success;
            try
                {
                oSchTools = new SchedulerTools();

                if (iObjectID > 0)
                    {

                    // An empty value becomes the unquoted literal NULL, so the column gets SQL
                    // NULL. Other values are escaped with CompileSQL and quoted. A null string
                    // throws and the method returns Failure.
                    if (sRepliedBy.Length == 0)
                        sRepliedBy = "NULL";
                    else if (sRepliedBy.Length > 0)
                        {
                        sRepliedBy = "'" + oSchTools.CompileSQL(sRepliedBy) + "'";
                        }

                    if (sSubject.Length == 0)
                        sSubject = "NULL";
                    else if (sSubject.Length > 0)
                        {
                        sSubject = "'" + oSchTools.CompileSQL(sSubject) + "'";
                        }

                    // The subject is stored in GROUP_CAPTION.
                    sSql[0] = "INSERT INTO DOC_CORRESPONDENCE_DET(CORR_ID,PARENT_CORR_ID,GROUP_CORR_ID,GROUP_CAPTION,OBJECT_TYPE,OBJECT_ID,REPLIED_BY) VALUES(" + iCorrespondenceId.ToString() + "," + iParentCorrId.ToString() + "," + iGroupCorrId.ToString() + "," + sSubject + "," + iObjectType.ToString() + "," + iObjectID.ToString() + "," + sRepliedBy + ")";
                    if (oSchTools.ExecuteSQL(sSql, ref iArr, ref rsErr) != 1)
                        {
                        iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;
                        }
                    }

                }
            catch (Exception Ex)
                {
                rsErr = Ex.Message;
                iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;
                }


            return (int)iReturn;
            }

        /// <summary>
        /// Joins the messages one per line and drops a leading tag: any entry containing "&lt;ID "
        /// and "&gt;" keeps only the text after its first '&gt;'. Example: {"&lt;ID 12&gt;Disk
        /// full", null, "Retry"} gives "Disk full\nRetry". Null entries are skipped, and a null or
        /// empty array gives an empty string.
        /// </summary>
        public static string RemoveMessageTag(string[] sErr)
            {
            int iIndex = 0;
            string sErrorList = string.Empty;
            try
                {
                if (sErr != null && sErr.Length != 0)
                    {
                    for (int i = 0; i < sErr.Length; i++)
                        {
                        if (null != sErr[i])
                            {
                            if (sErr[i].Contains("<ID ") && sErr[i].Contains(">"))
                                {
                                // Takes the first '>' anywhere in the entry, not only the one
                                // closing the tag.
                                iIndex = sErr[i].IndexOf(">");
                                iIndex++;
                                sErrorList = sErrorList + "\n" + sErr[i].Substring(iIndex, sErr[i].Length - iIndex);
                                }
                            else
                                sErrorList = sErrorList + "\n" + sErr[i];
                            }
                        }
                    }
                }
            catch (Exception Ex)
                {
                // Rethrown as a plain Exception that carries only the original message.
                throw new Exception(Ex.Message);
                }
            // Trim removes the newline placed before the first entry.
            return sErrorList.Trim();
            }

        /// <summary>
        /// Process Replication Request
        /// </summary>
        /// <param name="sError"></param>
        /// <returns></returns>
        public int ProcessingReplicationRequests(ref string sError)
            {
            // Fetches the replication input schema, fills its INPUT_MAIN table with pending
            // replica files for this server, and submits the dataset to ProcessReplicationRequest.
            // When nothing is pending it returns 1 without submitting. On failure, sError gets the
            // last entry of the service's error list.
            int iReturn = -1;
            string[] sErr = null;
            string[] sSql = new string[1];
            string sErrMsg = string.Empty;
            DataSet dsForFileRepl = new DataSet();
            DataSet ds = new DataSet();
            SchedulerTools oSchTools = new SchedulerTools();
            int iNativeServerID = -1;
            try
                {
                //First create input schema dataset
                iReturn = oNucleusDocument.GetSchemaProcessReplicationRequest(ref sToken, ref ds, ref sErr);
                // If the service gives no error text, sError keeps the value the caller passed in.
                if (iReturn == -1)
                    {
                    if (sErr != null && sErr.Length != 0)
                        {
                        sError = sErr[sErr.Length - 1];
                        }
                    return iReturn;
                    }

                iNativeServerID = oSchTools.GetNativeServerID();
                // A replica is pending when it has no vault path yet and status 0 or 1. Both
                // source and target servers must be enabled and allow replication. The target must
                // be this native server, or a type 2 server whose parent is this server. FILE_ID
                // also serves as PROCESS_ID.
                sSql[0] = @"*, SELECT DISTINCT FI.FILE_ID,FI.FILE_ID AS PROCESS_ID, FR.SERVER_ID 
                            FROM FILE_REPLICA FR INNER JOIN
                            FILE_INDEX FI ON FR.FILE_ID = FI.FILE_ID 
                            INNER JOIN
                            SERVER_MST SERVER_MST_ORIGINAL ON FI.SERVER_ID = SERVER_MST_ORIGINAL.SERVER_ID
                            INNER JOIN
                            SERVER_MST SERVER_MST_TARGET ON FR.SERVER_ID = SERVER_MST_TARGET.SERVER_ID
                            WHERE FR.VAULT_PATH IS NULL AND (FR.STATUS=1 OR FR.STATUS=0) AND
                            SERVER_MST_ORIGINAL.DISABLED = 0 AND SERVER_MST_TARGET.DISABLED = 0 AND
                            SERVER_MST_TARGET.ALLOW_REPLICATION = 1 AND SERVER_MST_ORIGINAL.ALLOW_REPLICATION = 1
                            AND (SERVER_MST_TARGET.SERVER_ID = " + iNativeServerID.ToString() + " OR (SERVER_MST_TARGET.PARENT_SERVER_ID = " + iNativeServerID.ToString() + " AND SERVER_MST_TARGET.SERVER_TYPE = 2))";

                if (oSchTools.GetData(sSql, ref dsForFileRepl, ref sErrMsg) < 1)
                    {
                    sError = sErrMsg;
                    iReturn = -1;
                    return iReturn;
                    }

                if (dsForFileRepl != null && dsForFileRepl.Tables.Count > 0 && dsForFileRepl.Tables[0].Rows.Count > 0)
                    {
                    // If the schema has no INPUT_MAIN table, this line throws, and the catch
                    // returns -1.
                    ds.Tables["INPUT_MAIN"].Merge(dsForFileRepl.Tables[0]);
                    }

                // The row count is checked after the merge, so any rows the schema already held
                // also count.
                if (ds.Tables["INPUT_MAIN"].Rows.Count > 0)
                    {
                    iReturn = oNucleusDocument.ProcessReplicationRequest(ref sToken, ref ds, ref sErr);
                    }
                else
                    {
                    iReturn = 1;
                    }

                if (iReturn != 1 && sErr != null && sErr.Length != 0)
                    sError = sErr[sErr.Length - 1];

                }
            catch (Exception Ex)
                {
                sError = Ex.Message;
                iReturn = -1;
                }
            finally
                {
                dsForFileRepl = null;
                ds = null;
                sErr = null;
                oSchTools = null;
                }
            return iReturn;
            }

        /// <summary>
        /// Forwards to the WBS service, passing the event as an int and casting the result back. An
        /// exception keeps Failure and puts its message in the first error slot. The finally block
        /// always flattens the errors through RemoveMessageTag, so rsError is empty when none were
        /// reported.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus ProcessWBSNotification(string sLoginName, Enumerators.NucleusEnumerators.WorkbreakdownStructure.NotificationEvent NotificationEvent, ref System.Data.DataSet roDsErrors, ref string rsError)
            {
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;

            string[] sErr = new string[1];
            try
                {
                iReturn = (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)oNucleusWorkBreakdownStructure.ProcessWBSNotification(ref sToken, sLoginName, (int)NotificationEvent, ref roDsErrors, ref sErr);
                }
            catch (Exception ex)
                {
                // If the service left sErr null or empty, a new one-slot array holds the message.
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }
            return iReturn;
            }

        /// <summary>
        /// Same pattern as ProcessWBSNotification. roDsErrors is not passed to the service, so it
        /// returns to the caller unchanged.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus ProcessDocumentEscalation(string sLoginName, ref System.Data.DataSet roDsErrors, ref string rsError)
            {
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;

            string[] sErr = new string[1];
            try
                {
                iReturn = (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)oNucleusDocument.ProcessDocumentEscalation(ref sToken, sLoginName, ref sErr);
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }
            return iReturn;
            }


        /// <summary>
        /// Recalculates the customer weightage, then updates the WBS percentage unless the first
        /// call returned Failure. Both calls share sErr, so rsError reflects the array as the last
        /// call left it.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus ProcessUpdateWBSPercentage(int iWBS_ID, ref string rsError)
            {
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;

            string[] sErr = new string[1];
            try
                {
                iReturn = (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)oNucleusWorkBreakdownStructure.CalculateCustomerWeightage(ref sToken, iWBS_ID, ref sErr);
                if (iReturn != Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure)
                    {
                    iReturn = (Enumerators.NucleusEnumerators.ReturnCode_Nucleus)oNucleusWorkBreakdownStructure.UpdateWBSPercentage(ref sToken, iWBS_ID, ref sErr);
                    }
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }
            return iReturn;
            }


        /// <summary>
        /// API to get the schema for applying Windows security of Folders
        /// </summary>
        /// <param name="roDsSecurity"></param>
        /// <param name="rsError"></param>
        /// <returns></returns>
        public int GetSchemaApplyWindowsSecurity(ref System.Data.DataSet roDsSecurity, ref string rsError)
            {
            // Returns the utility service's int unchanged, or -1 if the call throws; the errors go
            // through RemoveMessageTag as in the other wrappers.
            string[] sErr = new string[1];
            int iReturn = -1;
            try
                {
                iReturn = oUtility.GetSchemaApplyWindowsSecurityToDirectory(ref sToken, ref roDsSecurity, ref sErr);
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }
            return iReturn;
            }

        /// <summary>
        /// Builds a dataset with the same schema that holds only rows whose PROCESS_ID equals
        /// iProcessId, taken from each table that has that column. Tables without the column stay
        /// empty. There is no catch, so errors from Select or ImportRow reach the caller.
        /// </summary>
        public System.Data.DataSet GetSingleProcessInputData(long iProcessId, DataSet oDsInputData)
            {
            DataSet oDsInputClone = null;
            DataRow[] oDrArray;
            try
                {
                if (oDsInputData == null || oDsInputData.Tables.Count == 0 || oDsInputData.Tables[0].Rows.Count == 0 || iProcessId < 0)
                    {
                    // Returns the caller's own dataset, not a copy, when there is nothing to
                    // filter or the id is negative.
                    return oDsInputData;
                    }
                // Clone copies the schema only, with no rows.
                oDsInputClone = oDsInputData.Clone();

                for (int iCount = 0; iCount < oDsInputData.Tables.Count; iCount++)
                    {
                    if (oDsInputData.Tables[iCount].Columns.Contains("PROCESS_ID"))
                        {
                        // An id of 7 gives the filter "PROCESS_ID=7".
                        oDrArray = oDsInputData.Tables[iCount].Select("PROCESS_ID=" + iProcessId.ToString());
                        if (oDrArray != null && oDrArray.Length > 0)
                            {
                            for (int iSubCount = 0; iSubCount < oDrArray.Length; iSubCount++)
                                {
                                // ImportRow keeps each row's values and state; AcceptChanges then
                                // marks every imported row unchanged.
                                oDsInputClone.Tables[iCount].ImportRow(oDrArray[iSubCount]);
                                }
                            }
                        }
                    }
                oDsInputClone.AcceptChanges();
                }
            finally
                {
                oDrArray = null;
                }
            return oDsInputClone;
            }


        /// <summary>
        /// API to apply Windows security of Folders
        /// </summary>
        /// <param name="roDsSecurity"></param>
        /// <param name="rsError"></param>
        /// <returns></returns>
        public int ApplyWindowsSecurity(ref System.Data.DataSet roDsSecurity, ref string rsError)
            {
            // Applies security one process at a time. For each row it reads the row's PROCESS_ID,
            // builds a sub-dataset of the matching rows, calls the utility service, writes the
            // status into the sub-dataset's first INPUT_DIRECTORY row, and merges that table back
            // into roDsSecurity. Returns the status of the last row processed, or 1 when there are
            // no rows.
            string[] sErr = new string[1];
            System.Data.DataSet oDsOutput = new DataSet();
            int iProcessId;
            int iStatus = 1;
            try
                {
                // The loop counts the rows of the first table and reads INPUT_DIRECTORY at the
                // same index.
                for (int iCount = 0; iCount < roDsSecurity.Tables[0].Rows.Count; iCount++)
                    {
                    iStatus = -1;
                    // An id that fails to parse leaves iProcessId at 0, which then filters on
                    // PROCESS_ID=0.
                    int.TryParse(roDsSecurity.Tables["INPUT_DIRECTORY"].Rows[iCount]["PROCESS_ID"].ToString(), out iProcessId);
                    oDsOutput = null;
                    oDsOutput = new DataSet();
                    oDsOutput = GetSingleProcessInputData(iProcessId, roDsSecurity);
                    //Setup the Windows Security identity.
                    iStatus = oUtility.ApplyWindowsSecurityToDirectory(ref sToken, ref oDsOutput, ref sErr);

                    // The status column is added to the sub-dataset. DataTable.Merge's default
                    // schema handling then adds it to roDsSecurity's table as well.
                    if (!oDsOutput.Tables["INPUT_DIRECTORY"].Columns.Contains("_PROCESS_STATUS_"))
                        oDsOutput.Tables["INPUT_DIRECTORY"].Columns.Add("_PROCESS_STATUS_", typeof(string));

                    // Only the first matching row gets the status. A process with no matching row
                    // throws here, and the catch ends the loop.
                    oDsOutput.Tables["INPUT_DIRECTORY"].Rows[0]["_PROCESS_STATUS_"] = iStatus;
                    roDsSecurity.Tables["INPUT_DIRECTORY"].Merge(oDsOutput.Tables["INPUT_DIRECTORY"]);
                    }
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }
            return iStatus;
            }

        /// <summary>
        /// Get WrenchDrive Shared Path
        /// </summary>
        /// <param name="iFileId">int</param>
        /// <param name="sSharedPath">string</param>
        /// <param name="rsError">string</param>
        /// <returns>Enumerators.NucleusEnumerators.ReturnCode_Nucleus Enum</returns>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus GetWrenchDrivePath(int iFileId, ref string sSharedPath, ref string rsError)
            {
            // Returns Success only when the service returns 1; any other value gives Failure even
            // without an exception.
            string[] sErr = new string[1];
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;
            try
                {
                if (oNucleusDocument.GetWrenchdrivePath(ref sToken, iFileId, ref sSharedPath, ref sErr) == 1)
                    {
                    iReturn = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success;
                    }
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }
            return iReturn;
            }

        public int GetSchemaUpdateProject(ref DataSet roDsInput, Int32[] iUpdTypes, ref string rsErr)
            {
            // There is no catch, so exceptions reach the caller; the finally block still fills
            // rsErr from whatever sErr holds.
            int iReturn = -1;
            string[] sErr = new string[1];
            try
                {
                iReturn = oNucleusProject.GetSchemaUpdateProject(ref sToken, ref roDsInput, iUpdTypes, ref sErr);
                }
            finally
                {
                rsErr = RemoveMessageTag(sErr);
                sErr = null;
                }

            return iReturn;
            }

        public int UpdateProject(ref DataSet roDsInput, ref string rsError)
            {
            // The service result is returned as-is; an exception leaves -1 and puts its message in
            // rsError.
            int iReturn = -1;
            string[] sErr = new string[1];
            try
                {
                iReturn = oNucleusProject.UpdateProject(ref sToken, ref roDsInput, ref sErr);
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }

            return iReturn;
            }

        #region Number Generator
        public int GetSchemaGenerateNumber(ref DataSet roDsInput, ref string rsErr)
            {
            // Like GetSchemaUpdateProject, exceptions propagate while the finally block still sets
            // rsErr.
            int iReturn = -1;
            string[] sErr = new string[1];
            try
                {
                iReturn = oNucleusNumberGenerator.GetSchemaGenerateNumber(ref sToken, ref roDsInput, ref sErr);
                }
            finally
                {
                rsErr = RemoveMessageTag(sErr);
                sErr = null;
                }

            return iReturn;
            }

        public int GenerateNumber(ref DataSet roDsInput, ref string rsError)
            {
            // Always asks the service with a counter of 1.
            int iReturn = -1;
            string[] sErr = new string[1];
            try
                {
                iReturn = oNucleusNumberGenerator.GenerateNumber(ref sToken, ref roDsInput, ref sErr, 1);
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }

            return iReturn;
            }

        public int GenerateNumber(ref DataSet roDsInput, ref string rsError, ref int iNCounter)
            {
            // iNCounter is passed to the service without ref, so this call never changes the
            // caller's variable.
            int iReturn = -1;
            string[] sErr = new string[1];
            try
                {
                iReturn = oNucleusNumberGenerator.GenerateNumber(ref sToken, ref roDsInput, ref sErr, iNCounter);
                }
            catch (Exception ex)
                {
                if (sErr == null || sErr.Length == 0)
                    sErr = new string[1];
                sErr[0] = ex.Message;
                }
            finally
                {
                rsError = RemoveMessageTag(sErr);
                sErr = null;
                }

            return iReturn;
            }
        #endregion
        }
    }
