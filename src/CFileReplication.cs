/*
 * Processes pending file replication and replica deletion requests recorded in the database,
 * moving files between servers and writing each outcome back. HandleReplication is the entry
 * point: it runs the copy pass, then the deletion pass, then closes the shared CDatabase
 * connection. The copy pass claims each pending FILE_REPLICA row by setting it to Processing.
 * TransferFile then picks a download and upload route from the two server IDs and the configured
 * transport mode, and the row is finally set to Processed or Failed with the stored path.
 * Transport mode, chunk size and the encrypted token are loaded into fields on first use and
 * reused for the life of the instance. Most helpers report through an int result, 1 meaning
 * success, and an error string passed by ref.
 */
using System;
using Shared;
using System.Data;
using System.IO;

namespace ZenteVik
{
    /// <summary>
    /// Instance state is shared by all methods and filled on first use: the database connection,
    /// transport mode, chunk size and token. Settings read once stay in force for the instance's
    /// life.
    /// </summary>
    public class CFileReplication
    {
        /// <summary>
        /// -1 means not loaded yet; GetFileTransportDetails reads the configured value only while
        /// it is -1. Other values match TransportModeFiles, and any value outside 1 to 3 makes
        /// TransferFile report the transport as not configured.
        /// </summary>
        private int miFileTransportMode = -1;
        /// <summary>
        /// Bytes per piece for chunked uploads and downloads, and the buffer size for the
        /// web-request streams; 300000 stays unless SYS_CONFIG supplies FILE_CHUNK_SIZE.
        /// </summary>
        private int miFileChunkSize = 300000;
        /// <summary>
        /// Encrypted token sent with every remote call; empty until CreateToken builds it, after
        /// which it is reused unchanged.
        /// </summary>
        private string msToken = string.Empty;
        /// <summary>
        /// One connection shared by every query and update in this class; HandleReplication closes
        /// it after both passes.
        /// </summary>
        private CDatabase moDB = new CDatabase();
        /// <summary>
        /// The numeric values are what the STATUS column holds: Failed 0, Raised 1, Processed 2,
        /// Processing 3. getReplicationStatus maps a NULL status to 0, so an unset row reads as
        /// Failed and is processed again.
        /// </summary>
        private enum ReplicationStatus
        {
            Failed,
            Raised,
            Processed,
            Processing,
        }
        /// <summary>
        /// Values match the FILE_TRANSPORT setting in CONFIG_TRANSPORT and select the upload and
        /// download routines used in TransferFile.
        /// </summary>
        private enum TransportModeFiles
        {
            ChunkBased = 1,
            WebRequest = 2,
            WebRequestPost= 3
        }
        /// <summary>
        /// Builds msToken only while it is still empty. It reads the license file beside the
        /// service's install folder, takes its MACID, joins a fixed user name, the MACID, a UTC
        /// timestamp and a UTC time code with '|', and encrypts the result. Any failure throws, so
        /// callers such as TransferFile and DeleteFile turn it into a failed operation.
        /// </summary>
        private void CreateToken()
        {
            string sLicPath = string.Empty;
            string sLicErr = string.Empty;
            string sMsg = string.Empty;
            string sToken = string.Empty;

            // Computed on every call but used only when a new token is built; for 14:05:09.27 UTC
            // it is 14050927.
            string sTime = DateTime.UtcNow.ToString("HHmmssff");

            if (msToken == string.Empty)
            {
                // Initial values passed by ref to GetLicenseData; only the MACID it leaves behind
                // is used below.
                Enumerators.LicenseData stLicense = new Enumerators.LicenseData(0, 10, string.Empty, Enumerators.LicenseMode.Licensed, string.Empty, Enumerators.ServerType.Both, DateTime.Now);

                sLicPath = Path.Combine(Path.GetDirectoryName(CTools.GetServiceInstalledPath()), "WrenchLicenseEPC.LIC");
                if (!File.Exists(sLicPath))
                    throw new Exception("License file not found.");

                // A result below 1 means the license could not be read, and the returned error
                // text becomes the exception message.
                if (CLicenseInterpreter.GetLicenseData(ref stLicense, sLicPath, ref sLicErr) < 1)
                    throw new Exception(sLicErr);

                // Without a MACID the token would carry no server code, so token creation stops
                // here.
                if (stLicense.MACID.Equals(string.Empty)) throw new Exception("Failed to get server code to create server Token");

                // Four '|'-separated fields: the literal Admin, the MACID, the UTC date and time
                // to hundredths, and the time code taken at the start of the call.
                sMsg = "Admin" + "|" + stLicense.MACID + "|" + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss:ff") + "|" + sTime;

                // Only a result of exactly 1 counts as success. msToken is assigned only after
                // encryption succeeds, so a failure leaves it empty and the next call tries again.
                if (Cryptography.Encrypt_String(sMsg, ref sToken, ref sLicErr) != 1)
                    throw new Exception("Unable to create token " + sLicErr);

                msToken = sToken;
            }
        }
        /// <summary>
        /// Runs the copy pass and then the deletion pass, and returns 1 only when neither reported
        /// a failure. rsErr is rebuilt as a two-section log: the copy pass's summary under
        /// REPLICATION LOG and the deletion pass's error text under REPLICATION DELETION LOG.
        /// </summary>
        public int HandleReplication(ref string rsErr)
        {
            // Stays -1 unless both passes returned 1.
            int iRetVal = -1;
            int iErrorCnt = 0;
            string sErr = string.Empty;

            try
            {
                // sErr carries each pass's message out and is reused for the second call, so its
                // first value is copied into rsErr before that call.
                if (HandleReplicationFileRequests(ref sErr) != 1) iErrorCnt++;
                rsErr = "REPLICATION LOG:\r\n" + sErr;

                if (HandleReplicationDeleteRequests(ref sErr) != 1) iErrorCnt++;
                rsErr = rsErr + "\r\nREPLICATION DELETION LOG:\r\n" + sErr;

                // Closed after both passes; the cached transport settings and token remain in the
                // fields.
                if (moDB != null)
                    moDB.CloseDataBase();
            }
            catch (Exception exp)
            {
                // An exception replaces the whole log built so far with the exception text.
                rsErr = "Unexpected error while processing replication requests. ERROR : " + exp.ToString();
            }
            finally
            {
                if (iErrorCnt == 0)
                    iRetVal = 1;
            }

            return iRetVal;
        }
        /// <summary>
        /// Copy pass. Reads every FILE_REPLICA row without a VAULT_PATH whose source and target
        /// servers are both enabled and allow replication. For each row it checks and claims the
        /// status, transfers the file and records the outcome. Failed rows keep VAULT_PATH NULL, so
        /// the next run selects them again; rows marked Processed get the target path and drop out
        /// of the query. rsMsg gathers a start line, the count found and a final failure count,
        /// while per-file detail goes to the log.
        /// </summary>
        private int HandleReplicationFileRequests(ref string rsMsg)
        {
            int iRetVal = -1;
            string sErr = string.Empty;
            string sSQL = string.Empty;
            int iStatus = -1;
            int iFileID = -1;
            int iOriginalServerID = -1;
            int iTargetServerID = -1;
            int iStat = 0;
            int iErrors = 0;
            // GetData and ExecuteSQL take arrays of statements; only the first slot is filled
            // here.
            string[] sStatement = new string[2];
            int[] iParam = new int[1];
            string sFile = string.Empty;
            DataSet dsRequests = null;
            string sSourceServerURL = string.Empty;
            string sTargetServerURL = string.Empty;
            string sSourcePath = string.Empty;
            string sTargetPath = string.Empty;
            string sTargetFile = string.Empty;

            try
            {
                dsRequests = new DataSet();
                // rsMsg is replaced, not appended to, so any content the caller passed in is
                // dropped.
                rsMsg = "File replication started @ " + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff");
                dsRequests = null;

                // FILE_INDEX supplies the source server and its vault path. SERVER_MST is joined
                // twice, once as the source and once as the target, to get both URLs and the
                // target's vault folder. Every read in this class starts its statement with '*,'
                // before the SELECT.
                sStatement[0] = "*, SELECT FILE_INDEX.FILE_ID, FILE_INDEX.SERVER_ID AS ORIGINAL_SERVER_ID, FILE_REPLICA.SERVER_ID AS TARGET_SERVER_ID, SERVER_MST_ORIGINAL.SERVER_URL AS ORIGINAL_SERVER_URL, SERVER_MST_TARGET.SERVER_URL AS TARGET_SERVER_URL, FILE_INDEX.VAULT_PATH AS ORIGINAL_VAULT_PATH, SERVER_MST_TARGET.SERVER_VAULT_PATH AS TARGET_VAULT_PATH FROM FILE_REPLICA INNER JOIN FILE_INDEX ON FILE_REPLICA.FILE_ID = FILE_INDEX.FILE_ID INNER JOIN SERVER_MST SERVER_MST_ORIGINAL ON FILE_INDEX.SERVER_ID = SERVER_MST_ORIGINAL.SERVER_ID INNER JOIN SERVER_MST SERVER_MST_TARGET ON FILE_REPLICA.SERVER_ID = SERVER_MST_TARGET.SERVER_ID WHERE FILE_REPLICA.VAULT_PATH IS NULL AND SERVER_MST_ORIGINAL.DISABLED = 0 AND SERVER_MST_TARGET.DISABLED = 0 AND SERVER_MST_TARGET.ALLOW_REPLICATION = 1 AND SERVER_MST_ORIGINAL.ALLOW_REPLICATION = 1";

                // A result below 1 means the request list could not be read; the pass jumps to
                // ExitLn with one failure counted.
                if (moDB.GetData(sStatement, ref dsRequests, ref sErr) < 1)
                {
                    rsMsg = rsMsg + "\nFile Replication Aborted. Failed to read replication requests. ERROR : " + sErr;
                    CTools.WriteLog(rsMsg);
                    iErrors++;
                    goto ExitLn;
                }
                else
                {
                    // An empty result is not an error; the pass returns 1 with a 'No files found'
                    // note.
                    if (dsRequests != null && dsRequests.Tables.Count != 0 && dsRequests.Tables[0].Rows.Count != 0)
                    {
                        CTools.WriteLog(dsRequests.Tables[0].Rows.Count.ToString() + " Replication requests found.");
                        rsMsg = rsMsg + dsRequests.Tables[0].Rows.Count.ToString() + " Replication requests found.";

                        foreach (DataRow drFileIndex in dsRequests.Tables[0].Rows)
                        {
                            try
                            {
                                CTools.WriteLog("File ID " + iFileID.ToString() + " started");
                                // Values are parsed through ToString, so a NULL id gives an empty
                                // string that Convert.ToInt32 rejects, and the per-row catch below
                                // handles it.
                                iFileID = Convert.ToInt32(drFileIndex["FILE_ID"].ToString());
                                iOriginalServerID = Convert.ToInt32(drFileIndex["ORIGINAL_SERVER_ID"].ToString());
                                iTargetServerID = Convert.ToInt32(drFileIndex["TARGET_SERVER_ID"].ToString());

                                // The status is read again for each row because it may have
                                // changed since the list was loaded. If the lookup finds no row,
                                // iStatus stays Raised and the file is processed. A status that
                                // does not parse as a number becomes 0.
                                getReplicationStatus(iFileID, iTargetServerID, ref iStatus, ref sErr);
                                // Processing (3) and Processed (2) are skipped. Failed (0) and
                                // Raised (1) go ahead, which is how failed transfers are retried
                                // on later runs.
                                if (iStatus == (int)ReplicationStatus.Processing || iStatus == (int)ReplicationStatus.Processed)
                                {
                                    CTools.WriteLog("File ID " + iFileID.ToString() + " has been processed already / is being processed by another process. Skipped");
                                    continue;
                                }

                                CTools.WriteLog("File ID " + iFileID.ToString() + " got status");

                                //Set the status stopping anybody else to overlap this item for processing and it will stop the next iteration of the loop
                                if (UpdateReplicationStatus(iFileID, iTargetServerID, (int)ReplicationStatus.Processing, ref sErr) != 1)
                                {
                                    iErrors++;
                                    CTools.WriteLog("File ID " + iFileID.ToString() + " (" + drFileIndex["ORIGINAL_VAULT_PATH"].ToString().Trim() + ") Skipped as failed to update status. ERROR : " + sErr);
                                    continue;
                                }
                               
                                CTools.WriteLog("File ID " + iFileID.ToString() + " updated status");
                                // Trimmed because these values are used to build URLs and file
                                // paths.
                                sSourceServerURL = drFileIndex["ORIGINAL_SERVER_URL"].ToString().Trim();
                                sTargetServerURL = drFileIndex["TARGET_SERVER_URL"].ToString().Trim();
                                sSourcePath = drFileIndex["ORIGINAL_VAULT_PATH"].ToString().Trim();
                                sTargetPath = drFileIndex["TARGET_VAULT_PATH"].ToString().Trim();
                                // Cleared so this row's log cannot show the previous row's error
                                // when TransferFile leaves the text untouched.
                                sFile = string.Empty;

                                //File transfer
                                if (TransferFile(iOriginalServerID, iTargetServerID, sSourceServerURL, sTargetServerURL, sSourcePath, sTargetPath, ref sFile) < 1)
                                {
                                    // sFile carries TransferFile's error text, not a file name;
                                    // any result below 1 marks the row Failed.
                                    iErrors++;
                                    iStat = (int)ReplicationStatus.Failed;
                                    // The error is cut to 425 characters here and again to 224 by
                                    // UpdateFinalReplicationStatus. A 500-character error becomes
                                    // the 21-character prefix plus 425 characters, and 224 of
                                    // those are stored.
                                    sErr = "Replication Failed : " + (sFile.Length > 425 ? sFile.Substring(0, 425) : sFile);
                                    CTools.WriteLog("Replication Failed : file ID " + iFileID.ToString() + " to server " + iTargetServerID.ToString() + " ERROR : " + sFile);
                                }
                                else
                                {
                                    // On success sErr is reused as the remark written to REMARKS.
                                    iStat = (int)ReplicationStatus.Processed;
                                    sErr = "Replicated automatically";
                                }

                                CTools.WriteLog("File ID " + iFileID.ToString() + "  transfer file completed");

                                // Same path TransferFile writes to, the target vault folder plus
                                // the source file's name. F:\Rep with E:\V\12\report.pdf gives
                                // F:\Rep\report.pdf. It is stored only when the status is
                                // Processed.
                                sTargetFile = Path.Combine(sTargetPath, Path.GetFileName(sSourcePath));
                                //Update final replication status
                                if (UpdateFinalReplicationStatus(iFileID, iTargetServerID, iStat, sTargetFile, sErr) != 1)
                                {
                                    // If this update fails, the row stays in Processing and later
                                    // runs skip it until its status is changed manually;
                                    // UpdateFinalReplicationStatus logs the details.
                                    CTools.WriteLog("Failed to update Replication Status after trying to replication, File ID " + iFileID.ToString() + " to server " + iTargetServerID.ToString());
                                    iErrors++;
                                }

                                CTools.WriteLog("File ID " + iFileID.ToString() + " completed");
                            }
                            catch (Exception exp)
                            {
                                // An exception in one row is logged, the row is marked Failed so
                                // its Processing claim is released, and the loop moves on. The
                                // target path argument has no effect because the status is Failed.
                                CTools.WriteLog("Unexpected error while processing file ID " + iFileID.ToString() + " to server " + iTargetServerID.ToString() + " ERROR : " + exp.ToString());
                                UpdateFinalReplicationStatus(iFileID, iTargetServerID, (int)ReplicationStatus.Failed, "NULL", "Replication Failed : " + (exp.Message.Length > 425 ? exp.Message.Substring(0, 425) : exp.Message));
                            }
                        }
                    }
                    else
                    {
                        rsMsg = rsMsg + "\nNo files found for replication.";
                        iRetVal = 1;
                    }
                }
            }
            catch (Exception exp)
            {
                iErrors++;
                CTools.WriteLog("Unexpected error while processing replication requests. ERROR : " + exp.ToString());
            }

        // Reached by the goto after a failed read, after the outer catch, and after normal
        // completion, so the summary line is appended in every case.
        ExitLn:
            rsMsg = rsMsg + "\nFile Replication completed. There were " + iErrors.ToString() + " Failures.";
            if (iErrors == 0)
                iRetVal = 1;
            return iRetVal;
        }
        /// <summary>
        /// Writes the final outcome for one file and target server. FILE_REPLICA gets the status,
        /// remarks, processing time and, for Processed only, the target path. FILE_REPLICATION_LOG
        /// gets the status and time. Both statements go to ExecuteSQL together, and the result is 1
        /// only when it returns 1. A failure is logged as a stuck claim, because the row then keeps
        /// the Processing status set before the transfer.
        /// </summary>
        private int UpdateFinalReplicationStatus(int viFileID, int viTargetServerID, int viRepliStatus, string vsTargetPath, string vsRemarks)
        {
            int iRetVal = -1;
            string sTargetPath = string.Empty;
            string[] sStatement = new string[2];
            int[] iParam = new int[1];
            string sErr = string.Empty;

            try
            {
                // Any status other than Processed stores an unquoted SQL NULL, which keeps the row
                // in the pending query. Processed stores the path as a quoted literal with single
                // quotes doubled.
                if (viRepliStatus != (int)ReplicationStatus.Processed)
                    sTargetPath = "NULL";
                else
                    sTargetPath = " '" + (vsTargetPath ?? string.Empty).Replace("'", "''") + "' ";

                // Remarks are cut to 224 characters and their single quotes are doubled so the
                // text can sit inside the SQL literal.
                sStatement[0] = "UPDATE FILE_REPLICA SET VAULT_PATH = " + sTargetPath.ToString() + ", STATUS= " + viRepliStatus.ToString() + ", REMARKS= '" + (vsRemarks.Length > 224 ? vsRemarks.Substring(0, 224) : vsRemarks.ToString()).Replace("'", "''") + "', PROCESSED_ON='" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "' WHERE FILE_ID = " + viFileID.ToString() + " AND SERVER_ID = " + viTargetServerID.ToString();
                // This statement filters by FILE_ID alone, so it sets the status on every log row
                // for the file regardless of server.
                sStatement[1] = "UPDATE FILE_REPLICATION_LOG SET STATUS=" + viRepliStatus.ToString() + ", PROCESSED_ON='" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "' WHERE FILE_ID = " + viFileID.ToString();
                if (moDB.ExecuteSQL(sStatement, ref iParam, ref sErr) == 1)
                    iRetVal = 1;
                else
                    CTools.WriteLog("\r\nCRITICAL ERROR : File ID " + viFileID.ToString() + ", replicating to [" + vsTargetPath + "] is now stuck as the system failed to release its status lock. Please update its status to 0. ERROR : " + sErr);

            }
            catch (Exception exp)
            {
                CTools.WriteLog("\r\nCRITICAL ERROR : File ID " + viFileID.ToString() + ", replicating to [" + vsTargetPath + "] is now stuck as the system received an EXCEPTION while releasing its status lock. Please update its status to 0. ERROR : " + exp.ToString());
            }
            finally
            {
                sStatement = null;
                iParam = null;
            }

            return iRetVal;
        }

        /// <summary>
        /// Copies one file between two servers, choosing the route by which ID equals 1. ID 1 is
        /// read or written through the local file system, and other IDs through the remote server
        /// proxy at their URL. Source 1 to another server: the local file is uploaded. Another
        /// server to 1: the file is downloaded to a local temp file, then copied into place in
        /// chunk mode or uploaded to TargetServerURL in the web modes. Between two other servers:
        /// download to a temp file, then upload. When both IDs are 1, no branch runs and -1 is
        /// returned with ErrorOnFailure unchanged.
        /// </summary>
        private int TransferFile(int SourceServerID, int TargetServerID, string SourceServerURL, string TargetServerURL, string SourceFileVaultPath, string TargetServerVaultPath, ref string ErrorOnFailure)
        {
            string sTempPath = string.Empty;
            string sPath = string.Empty;
            int iOperationStatus = -1;

            try
            {
                // Both calls do work only the first time and later calls reuse the cached mode,
                // chunk size and token. CreateToken throws on failure, and the catch below turns
                // that into an error message.
                GetFileTransportDetails();
                CreateToken();

                if (SourceServerID == 1 && TargetServerID != 1)
                {
                    if (TargetServerURL != string.Empty)
                    {
                        // The destination is the target vault folder plus the source file name,
                        // matching the path the copy pass records.
                        sPath = Path.Combine(TargetServerVaultPath, Path.GetFileName(SourceFileVaultPath));

                        if (miFileTransportMode == (int)TransportModeFiles.ChunkBased)
                        {
                            if (PutFile_InChunks(msToken, SourceFileVaultPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                iOperationStatus = 1;
                        }
                        else if (miFileTransportMode == (int)TransportModeFiles.WebRequest)
                        {
                            if (PutFile_WebRequest(msToken, SourceFileVaultPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                iOperationStatus = 1;
                        }
                        else if (miFileTransportMode == (int)TransportModeFiles.WebRequestPost)
                        {
                            if (PutFile_WebRequestPOST(msToken, SourceFileVaultPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                iOperationStatus = 1;
                        }
                        else
                        {
                            ErrorOnFailure = "File transport not configured. File operation aborted";
                        }
                    }
                    else
                    {
                        ErrorOnFailure = "Invalid target server URL. File replication aborted";
                    }
                }
                else if (SourceServerID != 1 && TargetServerID == 1)
                {
                    if (SourceServerURL != string.Empty)
                    {
                        sPath = Path.Combine(TargetServerVaultPath, Path.GetFileName(SourceFileVaultPath));

                        if (miFileTransportMode == (int)TransportModeFiles.ChunkBased)
                        {
                            // The download lands in a new local temp file whose path comes back in
                            // sTempPath, so the finally block can remove it even if a later step
                            // fails.
                            if (GetFile_InChunks(msToken, SourceFileVaultPath, SourceServerURL, ref sTempPath, ref ErrorOnFailure) == 1)
                            {
                                // File.Copy without overwrite throws if the target file already
                                // exists. The catch block then turns that into a failed transfer,
                                // and the finally block deletes the temp file.
                                File.Copy(sTempPath, sPath);
                                File.Delete(sTempPath);
                                iOperationStatus = 1;
                            }
                        }
                        else if (miFileTransportMode == (int)TransportModeFiles.WebRequest || miFileTransportMode == (int)TransportModeFiles.WebRequestPost)
                        {
                            if (GetFile_WebRequest(msToken, SourceFileVaultPath, SourceServerURL, ref sTempPath, ref ErrorOnFailure) == 1)
                            {
                                // In the web modes the downloaded copy is sent to TargetServerURL
                                // with the same upload routine used elsewhere, rather than copied
                                // locally.
                                if (miFileTransportMode == (int)TransportModeFiles.WebRequest)
                                {
                                    if (PutFile_WebRequest(msToken, sTempPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                        iOperationStatus = 1;
                                    // The temp file is deleted whether or not the upload worked;
                                    // the finally block covers the case where an exception skips
                                    // this line.
                                    File.Delete(sTempPath);
                                }
                                else
                                { 
                                    if (PutFile_WebRequestPOST(msToken, sTempPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                        iOperationStatus = 1;
                                    File.Delete(sTempPath);
                                }
                                
                            }
                            else
                            {
                                ErrorOnFailure = "Failed to download file [" + SourceFileVaultPath + "] from source server. ERROR : " + ErrorOnFailure;
                            }
                        }
                        else
                        {
                            ErrorOnFailure = "File transport not configured. File operation aborted";
                        }
                    }
                    else
                    {
                        ErrorOnFailure = "Invalid source server URL. File replication aborted";
                    }
                }
                else if (SourceServerID != 1 && TargetServerID != 1)
                {
                    // Both ends are remote and the file passes through a local temp file, so both
                    // URLs must be non-empty.
                    if (SourceServerURL != string.Empty && TargetServerURL != string.Empty)
                    {
                        sPath = Path.Combine(TargetServerVaultPath, Path.GetFileName(SourceFileVaultPath));

                        if (miFileTransportMode == (int)TransportModeFiles.ChunkBased)
                        {
                            if (GetFile_InChunks(msToken, SourceFileVaultPath, SourceServerURL, ref sTempPath, ref ErrorOnFailure) == 1)
                            {
                                if (PutFile_InChunks(msToken, sTempPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                    iOperationStatus = 1;
                                File.Delete(sTempPath);
                            }
                            else
                            {
                                ErrorOnFailure = "Failed to download file [" + SourceFileVaultPath + "] from source server. ERROR : " + ErrorOnFailure;
                            }
                        }
                        else if (miFileTransportMode == (int)TransportModeFiles.WebRequest || miFileTransportMode == (int)TransportModeFiles.WebRequestPost)
                        {
                            if (GetFile_WebRequest(msToken, SourceFileVaultPath, SourceServerURL, ref sTempPath, ref ErrorOnFailure) == 1)
                            {
                                if (miFileTransportMode == (int)TransportModeFiles.WebRequest)
                                {
                                    if (PutFile_WebRequest(msToken, sTempPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                        iOperationStatus = 1;
                                    File.Delete(sTempPath);
                                }
                                else
                                {
                                    if (PutFile_WebRequestPOST(msToken, sTempPath, sPath, TargetServerURL, ref ErrorOnFailure) == 1)
                                        iOperationStatus = 1;
                                    File.Delete(sTempPath);
                                }
                               
                            }
                            else
                            {
                                ErrorOnFailure = "Failed to download file [" + SourceFileVaultPath + "] from source server. ERROR : " + ErrorOnFailure;
                            }
                        }
                        else
                        {
                            ErrorOnFailure = "File transport not configured. File operation aborted";
                        }
                    }
                    else
                    {
                        ErrorOnFailure = "Invalid source/target server URLs. File replication aborted";
                    }
                }
            }
            catch (Exception exp)
            {
                ErrorOnFailure = "File transfer failed. ERROR : " + exp.ToString();
            }
            finally
            {
                // Removes any local temp file left by a failed or interrupted step; a file already
                // deleted above is skipped by the Exists check.
                if (sTempPath != string.Empty && File.Exists(sTempPath)) File.Delete(sTempPath);
            }
            
            return iOperationStatus;
        }

        /// <summary>
        /// Picks a free temporary name on the remote server in the target's folder by trying
        /// T_0_&lt;name&gt; through T_10_&lt;name&gt;, eleven names in all. A name is taken when
        /// the server reports no such file, or when an existing file with that name is deleted
        /// successfully. For D:\Vault\a.doc the first try is D:\Vault\T_0_a.doc. If all eleven
        /// exist and none can be deleted, the result is -1 with the last KillFile error.
        /// </summary>
        private int ConstructTempPath(string vsToken, string vsTargetPath, ref string rsTempFileName, ref SatelliteServer.WrenchServer oSrv, ref string rsErr)
        {
            int iRetVal = -1;
            string sSrvToken = vsToken;
            string sWorkingToken = vsToken; // Working token and server token are the same in this instance.

            try
            {
                for (int iCnt = 0; iCnt <= 10; iCnt++)
                {
                    // The separator is a literal backslash, so the name is built as a
                    // Windows-style path for the server.
                    rsTempFileName = Path.GetDirectoryName(vsTargetPath) + "\\T_" + iCnt.ToString() + "_" + Path.GetFileName(vsTargetPath);
                    if (oSrv.IsFileExists(sSrvToken, rsTempFileName))
                    {
                        if (oSrv.KillFile(sWorkingToken, rsTempFileName, ref rsErr) == 1)
                        {
                            iRetVal = 1;
                            break;
                        }
                    }
                    else
                    {
                        iRetVal = 1;
                        break;
                    }
                }
            }
            catch (Exception exp)
            {
                rsErr = "Failed to create Temporary file. Please try later. ERROR : " + exp.ToString();
            }
            return iRetVal;
        }
        /// <summary>
        /// The file is uploaded in pieces of miFileChunkSize bytes to a temporary name on the
        /// satellite server. The last piece is marked with bIsLastChunk.
        /// </summary>
        private int PutFile_InChunks(string vsToken, string vsLocalPath, string vsTargetPath, string vsServerURL, ref string rsErr)
        {
            int iRetVal = -1;
            int iTotalLen = 0;
            // Starts at 1 so the loop runs at least once; the loop ends when a read returns 0
            // bytes.
            int iActualLen = 1;
            int iChunkLength = 0;
            int iCummulativeLen = 0;
            bool bIsLastChunk;
            string sTempFileName = string.Empty;

            string[] sFileNames = new string[1];
            FileStream oFileStream = null;
            SatelliteServer.WrenchServer oSrv = null;
            byte[] bufferChunk = null;

            try
            {
                // Both setup steps must return 1. Otherwise nothing is sent and -1 is returned
                // with their error in rsErr.
                if (InitialiseSatelliteServer(vsServerURL, ref oSrv, ref rsErr) == 1)
                {
                    if (ConstructTempPath(vsToken, vsTargetPath, ref sTempFileName, ref oSrv, ref rsErr) == 1)
                    {
                        using (oFileStream = File.OpenRead(vsLocalPath))
                        {
                            // The length is taken once, before reading, and sent with every piece.
                            iTotalLen = (int)oFileStream.Length;
                            while (iActualLen > 0)
                            {
                                // The last piece is shortened to what remains: with 700000 bytes
                                // the pieces are 300000, 300000 and 100000.
                                if (iCummulativeLen + miFileChunkSize > iTotalLen)
                                    iChunkLength = iTotalLen - iCummulativeLen;
                                else
                                    iChunkLength = miFileChunkSize;

                                // bIsLastChunk is true only for the chunk that reaches the end of
                                // the file. With 600000 bytes, the second chunk is the last one
                                // because 300000 + 300000 is not less than 600000. An empty file
                                // goes up as one empty last chunk.
                                if (iCummulativeLen + miFileChunkSize < iTotalLen)
                                    bIsLastChunk = false;
                                else
                                    bIsLastChunk = true;

                                bufferChunk = null;
                                bufferChunk = new byte[iChunkLength];

                                iActualLen = oFileStream.Read(bufferChunk, 0, iChunkLength);
                                // After the last piece, one more pass has iChunkLength 0, reads 0
                                // bytes and sends nothing, which ends the loop; for 600000 bytes
                                // this is the third pass. An empty file is the exception and is
                                // sent once so the server still receives a last chunk.
                                if (iActualLen != 0 || iTotalLen == 0)
                                {
                                    // Each piece goes to the temp name chosen by ConstructTempPath
                                    // together with the final target path. Only a result of -1 is
                                    // treated as failure, and it aborts the upload through the
                                    // catch.
                                    if (oSrv.PutFileNew2(vsToken, vsTargetPath, sTempFileName, bufferChunk, bIsLastChunk, iTotalLen, ref rsErr) == -1)
                                        throw new Exception(rsErr);
                                }
                                iCummulativeLen = iCummulativeLen + iActualLen;
                            }
                            bufferChunk = null;
                            // Success here means every piece was accepted; this routine does no
                            // size check against the server.
                            iRetVal = 1;
                        }
                    }

                }

            }
            catch (Exception exp)
            {
                rsErr = "Unexpected error while uploading file to server. \r\nERROR : " + exp.ToString();
            }
            finally
            {
                // Closing a stream the using block already disposed has no effect, and errors from
                // closing are ignored.
                if (oFileStream != null)
                {
                    try
                    {
                        oFileStream.Close();
                    }
                    catch (Exception) { }
                }

                sFileNames = null;
                oFileStream = null;
                oSrv = null;
                bufferChunk = null;
            }

            return iRetVal;
        }
        /// <summary>
        /// Uploads one local file to a remote server with an HTTP PUT into the server's TEMP
        /// folder, then moves it into place. The steps are: ask the server for a temp file path,
        /// PUT the file bytes to the matching TEMP URL, and read the size the server reports for
        /// that temp file. If that size equals the local size, the temp file is cloned to
        /// vsTargetPath and deleted. Any mismatch or failed step returns -1 with a message in
        /// rsErr.
        /// </summary>
        private int PutFile_WebRequest(string vsToken, string vsLocalPath, string vsTargetPath, string vsServerURL, ref string rsErr)
        {
            int iRetVal = -1;
            int iLenRead, iTotalLen, iReturned;
            long lFileLength = 0;
            string sServerPath = string.Empty;
            string sPostPath = string.Empty;
            string sBoundary;
            string sFileName = string.Empty, sFilePath = string.Empty;
            string sCheck = string.Empty;
            long lLen = 0;
            byte[] abBuffer = null;
            SatelliteServer.WrenchServer oSrv = null;
            System.Uri oUri = null;
            System.Net.HttpWebRequest oHttpRequest = null;
            FileStream fsLoad = null;
            Stream oOutStream = null;

            System.Net.WebResponse oResp;
            StreamReader oRdr = null;
            Stream oInStrm = null;

            try
            {
                if (InitialiseSatelliteServer(vsServerURL, ref oSrv, ref rsErr) == 1)
                {
                    // Mode argument 1 and the target file's name are passed; sServerPath comes
                    // back as the server-side temp file that is later sized, cloned and deleted.
                    iReturned = oSrv.GetTempFilePath(vsToken, 1, Path.GetFileName(vsTargetPath), ref sServerPath, ref rsErr);
                    if (iReturned == 1)
                    {
                        sPostPath = Path.Combine(oSrv.Url.Substring(0, oSrv.Url.Length - Path.GetFileName(oSrv.Url).Length), "TEMP/" + Path.GetFileName(sServerPath));

                        oUri = new Uri(sPostPath);
                        sBoundary = "----------" + DateTime.Now.Ticks.ToString("x");

                        oHttpRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(oUri);
                        oHttpRequest.ContentType = "multipart/form-data; boundary=" + sBoundary;
                        oHttpRequest.Method = "PUT";
                        // With buffering off and ContentLength set, the body streams straight to
                        // the connection and must be exactly the file's length in bytes.
                        oHttpRequest.AllowWriteStreamBuffering = false;

                        fsLoad = File.OpenRead(vsLocalPath);
                        lFileLength = fsLoad.Length;
                        oHttpRequest.ContentLength = lFileLength;
                        oHttpRequest.KeepAlive = false;
                        // 240 minutes, which is 14,400,000 ms.
                        oHttpRequest.Timeout = 240 * 60 * 1000;

                        oOutStream = oHttpRequest.GetRequestStream();

                        abBuffer = new byte[miFileChunkSize];
                        // The file is copied in buffers of miFileChunkSize bytes until Read
                        // returns 0.
                        while ((iLenRead = fsLoad.Read(abBuffer, 0, abBuffer.Length)) != 0)
                        {
                            oOutStream.Write(abBuffer, 0, iLenRead);
                        }
                        oResp = oHttpRequest.GetResponse();
                        oInStrm = oResp.GetResponseStream();
                        oRdr = new StreamReader(oInStrm);

                        // The response is read to completion and its text placed in rsErr; later
                        // steps may replace it.
                        rsErr = oRdr.ReadToEnd();
                        oRdr.Close();
                        oInStrm.Close();

                        oOutStream.Flush();
                        oOutStream.Close();
                        fsLoad.Close();
                        oHttpRequest = null;
                        // The size reported for the server temp file must equal the local length
                        // before the file is cloned, so a truncated upload is not moved into the
                        // vault.
                        if (oSrv.GetFileInfo(sServerPath, ref sFileName, ref sFilePath, ref lLen, ref rsErr) == 1)
                        {
                            if (lLen == lFileLength)
                            {
                                if (oSrv.CloneFile(vsToken, sServerPath, vsTargetPath, ref rsErr) == 1)
                                {
                                    iRetVal = 1;
                                    // The temp copy is deleted only after a successful clone, and
                                    // the result of the delete is not checked.
                                    oSrv.KillFile(vsToken, sServerPath, ref rsErr);
                                }
                                else
                                {
                                    rsErr = "Failed to copy file to vault. Please try again. \r\nERROR : " + rsErr;
                                }
                            }
                            else
                            {
                                rsErr = "Data lost during file transport. Please try again later.";
                            }
                        }
                        else
                        {
                            rsErr = "Error while retrieving file length from server. Please try again. \r\nERROR : " + rsErr;
                        }
                    }
                    else
                    {
                        rsErr = "Failed to make temporary file export location on server. Please try later. ERROR : " + rsErr;
                    }

                }
            }
            catch (Exception exp)
            {
                rsErr = "Unexpected error during file upload. ERROR : " + exp.ToString();
            }
            finally
            {
                // Streams are closed again here for paths that threw before the explicit closes,
                // and errors from closing are ignored.
                try
                {
                    if (fsLoad != null) fsLoad.Close();
                    if (oOutStream != null) oOutStream.Close();
                }
                catch (Exception) { }

                fsLoad = null;
                oOutStream = null;
                abBuffer = null;
                oUri = null;
                oHttpRequest = null;
                oResp = null;
                oRdr = null;
                oInStrm = null;
            }
            return iRetVal;
        }
        /// <summary>
        /// Follows the same outline as PutFile_WebRequest, but the bytes travel through UploadFile
        /// to the Upload.aspx page beside the service URL. The temp path is requested with mode
        /// argument 2. The local file is copied into a TEMP folder under the application's base
        /// directory, named after the server temp file, and then posted, after which the local copy
        /// is deleted. The server-side size check, clone and temp delete follow as in the PUT
        /// version. ServerURL is an object and is used through ToString.
        /// </summary>
        private int PutFile_WebRequestPOST(string vsToken, string vsLocalPath, string vsTargetPath, object ServerURL, ref string rsErr)
        {
            int iRetVal = -1;
            long lFileLength = 0;
            string sServerPath = string.Empty;
            string sPostPath = string.Empty;
            string sBoundary;
            string sFileName = string.Empty, sFilePath = string.Empty;
            long lLen = 0;
            SatelliteServer.WrenchServer oSrv = null;
            System.Uri oUri = null;
            FileStream fsLoad = null;
            Stream oOutStream = null;
            string sBaseDir = string.Empty;
            string sUploadUrl = string.Empty;
            string sUploadFile = string.Empty;

            try
            {
                InitialiseSatelliteServer(ServerURL.ToString(), ref oSrv, ref rsErr);
                // This TEMP folder sits under the application's base directory, not under the
                // service install path used by GetSchedulerTempFilePath.
                sBaseDir = AppDomain.CurrentDomain.BaseDirectory;


                if (oSrv.GetTempFilePath(vsToken, 2, Path.GetFileName(vsTargetPath), ref sServerPath, ref rsErr) == 1)
                {
                    sPostPath = Path.Combine(oSrv.Url.Substring(0, oSrv.Url.Length - Path.GetFileName(oSrv.Url).Length), "TEMP/" + Path.GetFileName(sServerPath));
                    oUri = new Uri(sPostPath);
                    sBoundary = "----------" + DateTime.Now.Ticks.ToString("x");
                    fsLoad = File.OpenRead(vsLocalPath);
                    lFileLength = fsLoad.Length;
                    if (!Directory.Exists(sBaseDir + @"\TEMP"))
                        Directory.CreateDirectory(sBaseDir + @"\TEMP");

                    string sTargetFolder = string.Empty;
                    string sUploadPath = string.Empty;

                    sTargetFolder = oSrv.Url.Substring(0, oSrv.Url.Length - Path.GetFileName(oSrv.Url).Length);
                    sTargetFolder += "Upload.aspx";

                    sUploadPath = sBaseDir + "\\TEMP\\" + Path.GetFileName(sServerPath);
                    // File.Copy throws if a file with this name is already in the local TEMP
                    // folder. The copy is deleted once it has been posted.
                    File.Copy(vsLocalPath, sUploadPath);

                    UploadFile oUpload = new UploadFile();

                    oUpload.UploadFile(sTargetFolder, sUploadPath);
                    oUpload = null;
                    File.Delete(sUploadPath);
                    // From here the steps match the PUT upload: compare the server temp file's
                    // size with the local length, clone it to vsTargetPath, then delete the temp
                    // copy.
                    if (oSrv.GetFileInfo(sServerPath, ref sFileName, ref sFilePath, ref lLen, ref rsErr) == 1)
                    {
                        if (lLen == lFileLength)
                        {
                            if (oSrv.CloneFile(vsToken, sServerPath, vsTargetPath, ref rsErr) == 1)
                            {
                                iRetVal = 1;
                                oSrv.KillFile(vsToken, sServerPath, ref rsErr);
                                
                            }
                            else
                            {
                                rsErr = "Failed to move file from TEMP folder to vault. Please try again. \r\nERROR : " + rsErr;
                            }
                        }
                        else
                        {
                            rsErr = "Data lost during file transport. Please try again later.";
                        }
                    }
                    else
                    {
                        rsErr = "Error while retrieving file length from server. Please try again. \r\nERROR : " + rsErr;
                    }
                }
                else
                {
                    rsErr = "Failed to make temporary file export location on server. Please try later. ERROR : " + rsErr;
                }
            }
            catch (Exception exp)
            {
                // Two known exception messages are mapped to explanatory text; any other exception
                // is reported with its full details.
                if (exp.Message.Contains("Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host."))
                {
                    rsErr = "Upload of file failed.\nFailed to copy files to the Wrench Server. This may be  because of the time out happened in the server due to large file size.\nEven though the maximum file upload size is based on the network speed, we don't recommend uploading files more than 1 GB size.";
                }
                else if (exp.Message.Contains("You must write ContentLength bytes to the request stream before calling [Begin]GetResponse"))
                {
                    rsErr = "Upload of the file failed. \nFile transport mode: (Web Request) is not supported on your server.\nPlease change the transport mode to any other from the available list.";
                }
                else
                {
                    rsErr = "Unexpected error during file upload. ERROR : " + exp.ToString();
                }
            }
            finally
            {
                try
                {
                    if (fsLoad != null) fsLoad.Close();
                    if (oOutStream != null) oOutStream.Close();
                }
                catch (Exception) { }

                fsLoad = null;
                oOutStream = null;
                oUri = null;
            }
            return iRetVal;
        }
        /// <summary>
        /// Downloads a vault file from a remote server into a new local temp file. GetFileNew is
        /// called repeatedly with the same arguments and the chunk size, and every returned buffer
        /// is appended to the local file. -1 aborts, and 1 ends the loop after its buffer is
        /// written. The local length is then compared with the size the server reports, and only a
        /// match returns 1. rsLocalPath is set before downloading, so the caller can remove a
        /// partial file on failure.
        /// </summary>
        private int GetFile_InChunks(string vsToken, string sVaultPath, string vsServerURL, ref string rsLocalPath, ref string rsErr)
        {
            int iRetVal = -1;
            int iFileSize = 0;
            int iStatus = -1;
            string sServerPath = string.Empty;
            string sFileName = string.Empty;
            long lLen = 0;
            SatelliteServer.WrenchServer oSatelliteServer = null;
            byte[] abFileContent = new byte[1];
            FileInfo oInfo = null;

            try
            {
                if (InitialiseSatelliteServer(vsServerURL, ref oSatelliteServer, ref rsErr) == 1)
                {
                    if (GetSchedulerTempFilePath(ref rsLocalPath, ref rsErr) == 1)
                    {
                        while (iStatus != 1)
                        {
                            iStatus = oSatelliteServer.GetFileNew(vsToken, sVaultPath, ref abFileContent, ref iFileSize, miFileChunkSize, ref rsErr);
                            if (iStatus == -1) throw new Exception(rsErr);
                            // FileMode.Append creates the file for the first piece and adds to it
                            // after that.
                            using (FileStream oFile = new FileStream(rsLocalPath, FileMode.Append))
                            {
                                oFile.Write(abFileContent, 0, abFileContent.Length);
                                oFile.Close();
                            }
                        }

                        if (oSatelliteServer.GetFileInfo(sVaultPath, ref sFileName, ref sServerPath, ref lLen, ref rsErr) == 1)
                        {
                            oInfo = new FileInfo(rsLocalPath);
                            // A size mismatch is reported as damage, and the partial file is left
                            // for the caller to delete.
                            if (oInfo.Length == lLen)
                                iRetVal = 1;
                            else
                                rsErr = "File [" + sVaultPath + "] seems to have damaged during transport. Operation failed";
                        }
                        else
                        {
                            rsErr = "Failed to compare file sizes between source and target. ERROR : " + rsErr;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                rsErr = "Unexpected error during file download operation on [" + sVaultPath + "] ERROR : " + exp.ToString();
            }
            finally
            {
                oSatelliteServer = null;
                abFileContent = null;
                oInfo = null;
            }
            return iRetVal;
        }
        /// <summary>
        /// Downloads a vault file over HTTP. The remote server clones the file into its TEMP
        /// folder, using a temp path requested with the WebRequest mode value. The file is then
        /// fetched from the matching TEMP URL into a new local temp file, and its length is checked
        /// against the vault file's size. The finally block removes the server temp copy whenever a
        /// temp path was issued and the file still exists.
        /// </summary>
        private int GetFile_WebRequest(string vsToken, string sVaultPath, string vsServerURL, ref string rsLocalPath, ref string rsErr)
        {
            int iRetVal = -1, iLength = 0;
            long lLength = 0;
            string sServerPath = string.Empty, sTempPath = string.Empty;
            string sFileName = string.Empty, sFilePath = string.Empty;
            string sGetPath = string.Empty;

            Stream oInStream = null, oOutStream = null;
            System.Net.WebRequest oRequest = null;
            System.Net.WebResponse oResponse = null;
            SatelliteServer.WrenchServer oSrv = null;
            byte[] abBuffer = null;
            FileInfo oInfo;

            try
            {
                if (InitialiseSatelliteServer(vsServerURL, ref oSrv, ref rsErr) == 1)
                {
                    if (GetSchedulerTempFilePath(ref rsLocalPath, ref rsErr) == 1)
                    {
                        if (oSrv.GetTempFilePath(vsToken, (int)TransportModeFiles.WebRequest, string.Empty, ref sTempPath, ref rsErr) == 1)
                        {
                            // Built the same way as the upload URL: the folder part of the proxy
                            // Url, then TEMP/ and the temp file's name.
                            sGetPath = Path.Combine(oSrv.Url.Substring(0, oSrv.Url.Length - Path.GetFileName(oSrv.Url).Length), "TEMP/" + Path.GetFileName(sTempPath));
                            if (oSrv.CloneFile(vsToken, sVaultPath, sTempPath, ref rsErr) == 1)
                            {
                                oRequest = System.Net.WebRequest.Create(sGetPath);
                                if (oRequest != null)
                                {
                                    oResponse = oRequest.GetResponse();
                                    if (oResponse != null)
                                    {
                                        oInStream = oResponse.GetResponseStream();
                                        oOutStream = File.Create(rsLocalPath);
                                        abBuffer = new byte[miFileChunkSize];
                                        // Copied in buffers of miFileChunkSize bytes; File.Create
                                        // above replaces any file already at the local path.
                                        while ((iLength = oInStream.Read(abBuffer, 0, abBuffer.Length)) > 0)
                                        {
                                            oOutStream.Write(abBuffer, 0, iLength);
                                        }
                                        // Flushed and closed before FileInfo reads the length, so
                                        // the size check sees every written byte.
                                        if (oOutStream != null)
                                        {
                                            oOutStream.Flush();
                                            oOutStream.Close();
                                        }

                                        if (oSrv.GetFileInfo(sVaultPath, ref sFileName, ref sFilePath, ref lLength, ref rsErr) == 1)
                                        {
                                            oInfo = new FileInfo(rsLocalPath);
                                            if (oInfo.Length == lLength)
                                                iRetVal = 1;
                                            else
                                                rsErr = "File seems to have damaged during transport. Operation failed";
                                        }
                                        else
                                        {
                                            rsErr = "Failed to compare file sizes between source and target. ERROR : " + rsErr;
                                        }
                                    }
                                    else
                                    {
                                        rsErr = "Failed to get web response on the file. Please try again. \r\nERROR : " + rsErr;
                                    }
                                }
                                else
                                {
                                    rsErr = "Failed to create web request for the file. Please try again. \r\nERROR : " + rsErr;
                                }
                            }
                            else
                            {
                                rsErr = "Failed to retrieve file from vault. \r\nERROR : " + rsErr;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                rsErr = "Unexpected error while downloading file . ERROR : " + exp.ToString();
            }
            finally
            {
                try
                {
                    if (sTempPath != string.Empty && oSrv.IsFileExists(vsToken, sTempPath))
                    {
                        // The delete's error text goes into sFilePath, which is no longer needed,
                        // so rsErr keeps the download's own message.
                        oSrv.KillFile(vsToken, sTempPath,ref sFilePath);
                    }
                    if (oOutStream != null) oOutStream.Close();
                    if (oResponse != null) oResponse.Close();
                    if (oInStream != null) oInStream.Close();
                }
                catch (Exception) { }
                oInStream = null;
                oOutStream = null;
                oRequest = null;
                oResponse = null;
                abBuffer = null;
            }
            return iRetVal;
        }

        /// <summary>
        /// Chooses, but does not create, a file path in a Temp folder beside the service install
        /// directory. Names look like T_&lt;n&gt;_&lt;timestamp&gt;_&lt;random name&gt;, where the
        /// timestamp uses the 12-hour hh and the random part comes from Path.GetRandomFileName. Up
        /// to 50 names are tried. A name is used if no file has it, or if an existing file with it
        /// can be deleted. rsTempFilePath is set only on success.
        /// </summary>
        private int GetSchedulerTempFilePath(ref string rsTempFilePath, ref string rsErr)
        {
            int iRetVal = -1;
            string sTempPath = string.Empty;
            string sTempFilePath = string.Empty;

            try
            {
                sTempPath = Path.GetDirectoryName(CTools.GetServiceInstalledPath()) + "\\Temp";
                // The folder is created on first use.
                if (!Directory.Exists(sTempPath)) Directory.CreateDirectory(sTempPath);

                //Now that we have the temporary path that we have to check for availability
                for (int iCnt = 0; iCnt < 50; iCnt++)
                {
                    sTempFilePath = Path.Combine(sTempPath, "T_" + iCnt.ToString().Trim() + "_" + DateTime.Now.ToString("yy_MMM_dd_hhmmssfff_") + Path.GetRandomFileName());
                    if (File.Exists(sTempFilePath))
                    {
                        try
                        {
                            File.Delete(sTempFilePath);
                            iRetVal = 1;
                            break;
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        iRetVal = 1;
                        break;
                    }
                }

                if (iRetVal == 1)
                    rsTempFilePath = sTempFilePath;
            }
            catch (Exception exp)
            {
                rsErr = "Unexpected error while creating temporary file transit path. ERROR : " + exp.ToString();
            }

            return iRetVal;
        }
        /// <summary>
        /// Loads the transport mode and chunk size once per instance. The mode is set to ChunkBased
        /// before the queries, so if the read fails, throws or returns no rows, chunked transport
        /// stays in force and the configuration is not read again. Each setting comes from the
        /// first row of its table and replaces the default only when it is not NULL. Exceptions are
        /// swallowed, so whatever was set before the failure is kept.
        /// </summary>
        private void GetFileTransportDetails()
        {
            string[] sTransportDetails = new string[2];
            string sErr = string.Empty;
            DataSet dsResults = null;

            try
            {
                if (miFileTransportMode == -1)//Default to chunking file transport
                  
                {
                    miFileTransportMode = (int)TransportModeFiles.ChunkBased;
                    sTransportDetails[0] = "*,SELECT FILE_CHUNK_SIZE FROM SYS_CONFIG";
                    sTransportDetails[1] = "*,Select FILE_TRANSPORT from CONFIG_TRANSPORT";

                    if (moDB.GetData(sTransportDetails, ref dsResults, ref sErr) == 1)
                    {
                        if (dsResults != null && dsResults.Tables.Count == 2)
                        {
                            // Rows[0] throws when a table is empty; the empty catch below then
                            // leaves the earlier values in place.
                            if (dsResults.Tables[0].Rows[0]["FILE_CHUNK_SIZE"] != DBNull.Value)
                                miFileChunkSize = Convert.ToInt32(dsResults.Tables[0].Rows[0]["FILE_CHUNK_SIZE"].ToString());

                            if (dsResults.Tables[1].Rows[0]["FILE_TRANSPORT"] != DBNull.Value)
                                miFileTransportMode = Convert.ToInt32(dsResults.Tables[1].Rows[0]["FILE_TRANSPORT"].ToString());
                        }
                    }
                }
            }
            catch (Exception) { }

        }
        /// <summary>
        /// Creates a new remote server proxy for vsServerURL on every call. When the config file's
        /// OPTIONS section has a Proxy URL, the proxy is routed through that web proxy, with
        /// credentials added only when a user name is set. The result is 1 once the proxy object is
        /// ready. No request is sent here, so an unreachable URL shows up only at the first remote
        /// call.
        /// </summary>
        private int InitialiseSatelliteServer(string vsServerURL, ref SatelliteServer.WrenchServer oSatelliteServer, ref string rsErr)
        {
            int iRetVal = -1;
            string strProxyAdd;
            string proxyUser;
            string proxyPwd;
            System.Net.NetworkCredential oProxyCredential;
            System.Net.WebProxy oProxy;

            try
            {
                oSatelliteServer = null;
                oSatelliteServer = new SatelliteServer.WrenchServer();
                oSatelliteServer.Url = vsServerURL;


                strProxyAdd = CTools.GetConfigFileValue("OPTIONS", "Proxy URL", true);

                if (!strProxyAdd.Trim().Equals(string.Empty))
                {
                    // The second argument makes local addresses bypass the web proxy.
                    oProxy = new System.Net.WebProxy(strProxyAdd, true);

                    proxyUser = CTools.GetConfigFileValue("OPTIONS", "Proxy User Name", true);
                    proxyPwd = CTools.GetConfigFileValue("OPTIONS", "Proxy Password", true);

                    if (proxyUser != string.Empty)
                    {
                        oProxyCredential = new System.Net.NetworkCredential(proxyUser, proxyPwd);
                        oProxy.Credentials = oProxyCredential;
                    }
                    oSatelliteServer.Proxy = oProxy;
                }
               
                iRetVal = 1;
            }
            catch (Exception exp)
            {
                rsErr = "Failed to initialise server connection. ERROR : " + exp.ToString();
            }

            return iRetVal;
        }
        /// <summary>
        /// Deletes one file for a deletion request. For server ID 1 the path is removed with
        /// File.Delete on this machine, which also succeeds when the file is already gone. For
        /// other IDs the remote server's KillFile is called with the cached token. The result is 1
        /// on success, and exceptions are reported by message only.
        /// </summary>
        private int DeleteFile(int ServerID, string ServerURL, string FilePath, ref string ErrorOnFailure)
        {
            int iRetVal = -1;
            SatelliteServer.WrenchServer oSrv = null;

            try
            {
                if (ServerID == 1)
                {
                    File.Delete(FilePath);
                    iRetVal = 1;
                }
                else
                {
                    if (InitialiseSatelliteServer(ServerURL, ref oSrv, ref ErrorOnFailure) == 1)
                    {
                        // The token is needed only for remote deletes, so it is created here and
                        // not in the local branch.
                        CreateToken();
                        if (oSrv.KillFile(msToken, FilePath,ref ErrorOnFailure) == 1)
                            iRetVal = 1;
                    }
                }
            }
            catch (Exception exp)
            {
                ErrorOnFailure = "Error during file deletion. ERROR : " + exp.Message;
            }

            return iRetVal;
        }
        
        /// <summary>
        /// Reads the STATUS of one FILE_REPLICA row into iStatus. iStatus starts as Raised (1) and
        /// keeps that value when the query fails or finds no row; both cases are logged and return
        /// -1. A NULL status reads as 0. The copy pass ignores the return value and acts on iStatus
        /// alone.
        /// </summary>
        private int getReplicationStatus(int iFileID, int iServerID, ref int iStatus, ref string rsErr)
        {
            string[] saSQL = null;
            int[] iaTrans = null;
            DataSet dsStatus = null;
            int iRetVal = -1;

            try
            {
                iStatus = (int)ReplicationStatus.Raised;
                saSQL = new string[1];
                iaTrans = new int[1];
                dsStatus = new DataSet();
                saSQL[0] = "*, SELECT ISNULL(STATUS,0) AS STATUS FROM FILE_REPLICA WHERE FILE_ID=" + iFileID.ToString() + " AND SERVER_ID=" + iServerID.ToString();
                if (moDB.GetData(saSQL, ref dsStatus, ref rsErr) == 1)
                {
                    if (dsStatus != null && dsStatus.Tables.Count > 0 && dsStatus.Tables[0].Rows.Count > 0)
                    {
                        // TryParse sets iStatus to 0 when the text is not a number.
                        int.TryParse(dsStatus.Tables[0].Rows[0]["STATUS"].ToString(),out iStatus);
                        iRetVal = 1;
                    }
                    else
                    {
                        CTools.WriteLog("Replication status is not known [" + saSQL[0] + "].");
                    }
                }
                else
                {
                    CTools.WriteLog("Failed to get replication status [" + saSQL[0] + "]. ERROR " + rsErr);
                }
            }
            catch (Exception exp)
            {
                rsErr = exp.Message;
            }
            finally
            {
                saSQL = null;
                iaTrans = null;
                dsStatus = null;
            }
            return iRetVal;
        }
        /// <summary>
        /// Sets STATUS and PROCESSED_ON on one FILE_REPLICA row and returns ExecuteSQL's result
        /// directly; the copy pass requires exactly 1 before it transfers anything.
        /// </summary>
        private int UpdateReplicationStatus(int iFileID, int iServerID, int iStatus, ref string rsErr)
        {
            string[] saSQL = null;
            int[] iaTrans = null;

            int iRetVal = - 1;
            try
            {
                saSQL = new string[1];
                iaTrans = new int[1];
                // PROCESSED_ON is written in local time as yyyy/MM/dd HH:mm:ss, the same format
                // UpdateFinalReplicationStatus uses.
                saSQL[0] = "UPDATE FILE_REPLICA SET STATUS=" + iStatus.ToString() + ",PROCESSED_ON='" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "'  WHERE FILE_ID=" + iFileID.ToString() + " AND SERVER_ID=" + iServerID.ToString();
                iRetVal = moDB.ExecuteSQL(saSQL, ref iaTrans, ref rsErr);
            }
            catch (Exception exp)
            {
                rsErr = exp.ToString();
            }
            finally
            {
                saSQL = null;
                iaTrans = null;
            }
            return iRetVal;
       }
        /// <summary>
        /// Deletion pass. Reads every FILE_REPLICA_DEL_REQUEST row whose server is enabled and
        /// allows replication, and deletes the file at its VAULT_PATH. The request row is removed
        /// only after the delete succeeds, so failed rows stay and are retried on the next run.
        /// rsErr receives only the error from reading the list, and per-row failures go to the log.
        /// The result is 1 when no failure was counted.
        /// </summary>
        private int HandleReplicationDeleteRequests(ref string rsErr)
        {
            int iRetVal = -1;
            int iErrors = 0;
            string[] saSql = new string[1];
            int[] iaTran = new int[1];
            DataSet dsRequests = new DataSet();

            int iServerID = -1;
            int iFileID = -1;
            string sVaultPath = string.Empty;
            string sServerURL = string.Empty;
            string sErr = string.Empty;

            try 
	        {
                sErr = string.Empty;
                saSql[0] = "*, SELECT FILE_REPLICA_DEL_REQUEST.FILE_ID, FILE_REPLICA_DEL_REQUEST.SERVER_ID, FILE_REPLICA_DEL_REQUEST.VAULT_PATH, SERVER_MST.SERVER_URL FROM FILE_REPLICA_DEL_REQUEST INNER JOIN SERVER_MST ON FILE_REPLICA_DEL_REQUEST.SERVER_ID = SERVER_MST.SERVER_ID WHERE SERVER_MST.DISABLED = 0 AND SERVER_MST.ALLOW_REPLICATION = 1";
                if (moDB.GetData(saSql, ref dsRequests, ref rsErr) < 1)
                {
                    CTools.WriteLog("Failed to read the list of replication delete requests. ERROR : " + rsErr);
                    // Thrown so the outer catch counts the failure and the finally block returns
                    // -1.
                    throw new Exception(rsErr);
                }
                else
                {

                    if (dsRequests != null && dsRequests.Tables.Count > 0 && dsRequests.Tables[0].Rows.Count > 0)
                    {
                        CTools.WriteLog("There are " + dsRequests.Tables[0].Rows.Count.ToString() + " DELETION requests to process.");
                        foreach (DataRow drowRowData in dsRequests.Tables[0].Rows)
                        {
                            try
                            {
                                sVaultPath = drowRowData["VAULT_PATH"].ToString();
                                iServerID = Convert.ToInt32(drowRowData["SERVER_ID"].ToString());
                                iFileID = Convert.ToInt32(drowRowData["FILE_ID"].ToString());
                                sServerURL = drowRowData["SERVER_URL"].ToString();
                                // DeleteFile's error text lands in sErr, which is reused across
                                // rows and also by the request-row delete.
                                if (DeleteFile(iServerID, sServerURL, sVaultPath, ref sErr) < 1)
                                {
                                    iErrors++;
                                    CTools.WriteLog("Failed to delete file [" + sVaultPath + "] . ERROR : " + sErr);
                                }
                                else
                                {
                                    // saSql[0] is overwritten here; the list query is no longer
                                    // needed once the rows are loaded.
                                    saSql[0] = "DELETE FROM FILE_REPLICA_DEL_REQUEST WHERE FILE_ID = " + iFileID.ToString() + " AND SERVER_ID = " + iServerID.ToString();
                                    // If this fails, the file is already gone but the request
                                    // remains, so the next run deletes again. For server ID 1,
                                    // File.Delete then succeeds on the missing file and the
                                    // request row can be removed.
                                    if (moDB.ExecuteSQL(saSql, ref iaTran, ref sErr) < 1)
                                    {
                                        iErrors++;
                                        CTools.WriteLog("Replication deletion request processed successfully for file [" + sVaultPath + "] but failed to update status . ERROR : " + sErr);
                                    }
                                }
                            }
                            catch (Exception exp)
                            {
                                iErrors++;
                                CTools.WriteLog("Unexpected error while procesing a replication request for file [" + sVaultPath + "] . ERROR : " + exp.ToString());
                            }
                        }
                    }
                    else
                    {
                        CTools.WriteLog("There are no DELETION requests to process.");
                    }
                }
            }
	        catch (Exception exp)
	        {
                iErrors++;
                CTools.WriteLog("Unexpected error while procesing replication requests. ERROR : " + exp.ToString());
	        }
            finally
            {
                // Decided in finally, so a failure counted in either catch gives -1.
                if (iErrors == 0) iRetVal = 1;
                saSql = null;
                iaTran = null;
                dsRequests = null;
            }
            return iRetVal;
        }
    }
}
