/*
 * Runs the scheduler's replication work: it copies files for pending replica rows, deletes
 * replicas that have delete requests, and fetches query results from a remote data service either
 * as a plain DataSet or as compressed bytes. HandleReplicationFileRequests reads the file
 * transport mode once into miFileTransportMode and loads the pending FILE_REPLICA rows. For each
 * row it checks getReplicationStatus, marks the row Processing through UpdateReplicationStatus,
 * calls TransferFile and then records the new vault path. GetDataFromServer keeps the data
 * transport mode in miDataTransportMode through GetTransportMode; in zipped mode it hands the
 * bytes to UnzipToDataSet, which inflates them with ReadFullStream and deserializes only the types
 * that DataSetBinder accepts. A failure on one row is appended to sLogData and the loop goes on.
 */
using Nucleus_GateWay;
using Rebex.Net;
using System;
using System.Data;
using Shared;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using WMsg;



namespace ZenteVik
{
    public partial class SchedulerTools
    {
        /// <summary>
        /// Constant text names of configuration settings, kept with their exact spacing and
        /// capitalisation.
        /// </summary>
        private static class ConfigFileFields
        {
            public const String FileTransportMode = "File Transport Mode";
            public const String NativeDBConnectString = "Native DB Connect String";
            public const String FrequencyOfScheduler = "Frequency of Scheduler";
            public const String TimeOutNormalUser = "Time out Normal User";
            public const String TimeOutVIPUser = "Time out VIP User";
            public const String AuxiliaryServerURL = "Auxiliary Server URL";
            public const String ProxyURL = "Proxy URL";
            public const String ProxyUserName = "Proxy User Name";
            public const String ProxyPassword = "Proxy Password";
        }

        public enum DatabaseType
        {
            SQLServer,
            Oracle
        }

        /// <summary>
        /// Numbered from 1, so 0 and -1 never match a real mode; GetDataFromServer relies on this
        /// and treats any value &lt;= 0 as a mode that has not been read yet.
        /// </summary>
        enum TransportModeData
        {
            NotZipped = 1,
            Zipped
        }
        enum TransportModeFiles
        {
            ChunkBased = 1,
            WebRequest
        }
        /// <summary>
        /// Chooses which CONFIG_TRANSPORT column GetTransportMode reads: Data reads DATA_ZIP and
        /// File reads FILE_TRANSPORT.
        /// </summary>
        enum TransportModes
        {
            Data,
            File
        }
        /// <summary>
        /// These are stored as integers 0 to 3 in FILE_REPLICA.STATUS. Failed is 0, so a NULL
        /// status read through ISNULL(STATUS,0) counts as Failed. Rows with Failed or Raised are
        /// processed again; rows with Processing or Processed are skipped.
        /// </summary>
        enum ReplicationStatus
        {
            Failed,
            Raised,
            Processed,
            Processing
        }

        /// <summary>
        /// Returns 1 once the pending list has been read and walked, even if single rows failed;
        /// those failures are written to sLogData. Returns -1 with rsErr set when the transport
        /// mode or the pending list cannot be read.
        /// </summary>
        private int HandleReplicationFileRequests(ref string sLogData, ref string rsErr)
        {
            int iRetVal = -1;
            string[] arrUSQLs = null;
            int[] arrRetVal = null;
            DataSet lodsData = null;

            try
            {
                arrUSQLs = new string[2];
                arrRetVal = new int[1];
                lodsData = new DataSet();

                // -1 means the mode is not known yet. Once read, it is kept in the field, so later
                // calls skip this query.
                if (this.miFileTransportMode == -1)
                {
                    arrUSQLs[0] = "*,Select FILE_TRANSPORT from CONFIG_TRANSPORT";
                    if (GetData(arrUSQLs, ref lodsData, ref rsErr) > 0)
                    {
                        // Only the first CONFIG_TRANSPORT row is used.
                        this.miFileTransportMode = Convert.ToInt32(lodsData.Tables[0].Rows[0]["FILE_TRANSPORT"]);
                    }
                }

                // The value is still -1 here when GetData failed or returned no rows.
                if (this.miFileTransportMode == -1)
                {
                    rsErr = "Invalid file transport mode. Please check configuration";
                    return iRetVal = -1;
                }

                // A row is pending while FILE_REPLICA.VAULT_PATH is NULL and both servers are
                // enabled and allow replication. SERVER_MST is joined twice under two aliases: one
                // gives the source server's URL and the other gives the target server's URL and
                // vault root.
                arrUSQLs[0] = "*, SELECT FILE_INDEX.FILE_ID, FILE_INDEX.SERVER_ID AS ORIGINAL_SERVER_ID, FILE_REPLICA.SERVER_ID AS TARGET_SERVER_ID, " +
                               "SERVER_MST_ORIGINAL.SERVER_URL AS ORIGINAL_SERVER_URL, SERVER_MST_TARGET.SERVER_URL AS TARGET_SERVER_URL, " +
                               "FILE_INDEX.VAULT_PATH AS ORIGINAL_VAULT_PATH, SERVER_MST_TARGET.SERVER_VAULT_PATH AS TARGET_VAULT_PATH " +
                               "FROM FILE_REPLICA INNER JOIN FILE_INDEX ON FILE_REPLICA.FILE_ID = FILE_INDEX.FILE_ID INNER JOIN " +
                               "SERVER_MST SERVER_MST_ORIGINAL ON FILE_INDEX.SERVER_ID = SERVER_MST_ORIGINAL.SERVER_ID INNER JOIN " +
                               "SERVER_MST SERVER_MST_TARGET ON FILE_REPLICA.SERVER_ID = SERVER_MST_TARGET.SERVER_ID WHERE FILE_REPLICA.VAULT_PATH IS NULL " +
                               "AND SERVER_MST_ORIGINAL.DISABLED = 0 AND SERVER_MST_TARGET.DISABLED = 0 " +
                               "AND SERVER_MST_TARGET.ALLOW_REPLICATION = 1 AND SERVER_MST_ORIGINAL.ALLOW_REPLICATION = 1";

                if (GetData(arrUSQLs, ref lodsData, ref rsErr) < 1)
                {
                    rsErr = "Failed to read replication requests. ERROR : " + rsErr;
                    return iRetVal = -1;
                }

                // An empty result means there is nothing to replicate, which counts as success.
                if (lodsData == null || lodsData.Tables.Count == 0 || lodsData.Tables[0].Rows.Count == 0)
                {
                    return iRetVal = 1;
                }

                // BugID:49061 : START.
                int iReplicationStatus = -1;
                // iReplicationStatus and sRetVal are shared by all rows. getReplicationStatus
                // resets the status to Raised first, so one row's status does not carry into the
                // next row.
                string sRetVal = string.Empty;

                foreach (DataRow dr in lodsData.Tables[0].Rows)
                {
                    // The try is per row, so a bad value, such as a non-numeric ID, is logged and
                    // the loop moves on to the next row.
                    try
                    {
                        int iFileID = Convert.ToInt32(dr["FILE_ID"].ToString());
                        int iOriginServerID = Convert.ToInt32(dr["ORIGINAL_SERVER_ID"].ToString());
                        int iTargetServerID = Convert.ToInt32(dr["TARGET_SERVER_ID"].ToString());

                        // If the status query fails, iReplicationStatus stays Raised and the row
                        // is processed.
                        getReplicationStatus(iFileID, iTargetServerID, ref iReplicationStatus, ref sRetVal);

                        // Processing marks a row that a pass has already claimed, and Processed
                        // marks a finished row. Both are left alone. Failed and Raised rows go on,
                        // so a failed copy is tried again on each run.
                        if (iReplicationStatus == (int)ReplicationStatus.Processing || iReplicationStatus == (int)ReplicationStatus.Processed)
                        {
                            continue;
                        }

                        // The row is claimed before the copy starts, so a pass that overlaps this
                        // one sees Processing and skips it.
                        UpdateReplicationStatus(iFileID, iTargetServerID, (int)ReplicationStatus.Processing, ref sRetVal);


                        string sOriginalURL = dr["ORIGINAL_SERVER_URL"].ToString().Trim();
                        string sOriginalVaultPath = dr["ORIGINAL_VAULT_PATH"].ToString().Trim();
                        string sTargetVaultPath = dr["TARGET_VAULT_PATH"].ToString().Trim();
                        string sTargetURL = dr["TARGET_SERVER_URL"].ToString().Trim();
                        string sTempVaultPath = string.Empty;
                        Int32 iStatus = (int)ReplicationStatus.Processed;
                        string sRemark = "Replicated automatically";

                        // On failure, TransferFile's error text comes back in sTempVaultPath and
                        // is logged. The status becomes Failed while VAULT_PATH stays NULL, so the
                        // query selects this row again next time.
                        if (TransferFile(iOriginServerID, iTargetServerID, sOriginalURL, sTargetURL, sOriginalVaultPath, sTargetVaultPath, ref sTempVaultPath) < 1)
                        {
                            iStatus = (int)ReplicationStatus.Failed;
                            sRemark = "Replication Failed";
                            sLogData += sTempVaultPath + System.Environment.NewLine;
                            UpdateReplicationStatus(iFileID, iTargetServerID, iStatus, ref sRetVal);

                            continue;
                        }

                        // This adds a trailing backslash to the target root. For example, root
                        // "D:\Vault" and source "C:\Old\report.pdf" give "D:\Vault\report.pdf". An
                        // empty root gives index -1, which throws and is caught by the row's
                        // catch.
                        if (!sTargetVaultPath[sTargetVaultPath.Length - 1].ToString().Equals("\\"))
                            sTargetVaultPath = sTargetVaultPath + "\\";

                        string sNewVaultPath = sTargetVaultPath + System.IO.Path.GetFileName(sOriginalVaultPath);

                        // Both statements run in one ExecuteSQL call. Setting VAULT_PATH is what
                        // takes the row off the pending list. The log update matches on FILE_ID
                        // only, so it touches log rows for every target of that file. PROCESSED_ON
                        // uses local time.
                        arrUSQLs[0] = "UPDATE FILE_REPLICA SET VAULT_PATH = '" + CompileSQL(sNewVaultPath) + "',  STATUS=" + iStatus.ToString() + ", REMARKS= '" + sRemark + "', PROCESSED_ON='" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") +
                                      "'WHERE FILE_ID = " + iFileID.ToString() + " AND SERVER_ID = " + iTargetServerID.ToString();

                        arrUSQLs[1] = "UPDATE FILE_REPLICATION_LOG SET  STATUS=" + iStatus.ToString() + ", PROCESSED_ON='" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") +
                                      "' WHERE FILE_ID = " + iFileID.ToString();

                        // sTempVaultPath is reused here to carry the error text from ExecuteSQL.
                        if (ExecuteSQL(arrUSQLs, ref arrRetVal, ref sTempVaultPath) < 1)
                        {
                            sLogData += sTempVaultPath + System.Environment.NewLine;
                            UpdateReplicationStatus(iFileID, iTargetServerID, (int)ReplicationStatus.Failed, ref sRetVal);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged; the row's status keeps whatever value it
                        // had reached.
                        sLogData += ex.Message + System.Environment.NewLine;
                    }
                }//foreach (DataRow dr in lodsData.Tables[0].Rows)
                // BugID:49061 : END.                    

                iRetVal = 1;
            }
            catch (Exception ex)
            {
                // This is reached only by exceptions outside the per-row try, such as a failure
                // while reading the pending list.
                rsErr = ex.Message;
                iRetVal = -1;
            }
            return iRetVal;
        }

        /// <summary>
        /// Returns the stored status of one file/server replica through iStatus. It returns Raised
        /// when there is no row or the query fails, and it puts the error text in rsErr instead of
        /// throwing. If the text does not parse, TryParse sets iStatus to 0, which is Failed.
        /// </summary>
        private void getReplicationStatus(int iFileID, int iServerID, ref int iStatus, ref string rsErr)
        {
            string[] arrUSQLs = null;
            int[] arrRetVal = null;
            DataSet lodsData = null;

            try
            {
                iStatus = (int)ReplicationStatus.Raised;

                arrUSQLs = new string[1];
                arrRetVal = new int[1];
                lodsData = new DataSet();

                arrUSQLs[0] = "*, SELECT ISNULL(STATUS,0) AS STATUS FROM FILE_REPLICA WHERE FILE_ID=" + iFileID.ToString() + " AND SERVER_ID=" + iServerID.ToString();

                if (GetData(arrUSQLs, ref lodsData, ref rsErr) < 1)
                    throw new Exception(rsErr);

                if (lodsData != null && lodsData.Tables.Count > 0 && lodsData.Tables[0].Rows.Count > 0)
                    Int32.TryParse(lodsData.Tables[0].Rows[0]["STATUS"].ToString(), out iStatus);
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
            } //try-catch
            finally
            {
                // Clearing the locals does not change the result.
                arrUSQLs = null;
                arrRetVal = null;
                lodsData = null;
            } //finally
        }

        /// <summary>
        /// Writes only the STATUS column of one replica row. The return value of ExecuteSQL is not
        /// checked, so a failed update shows only as text in rsErr, and the callers shown pass
        /// sRetVal without reading it.
        /// </summary>
        private void UpdateReplicationStatus(int iFileID, int iServerID, Int32 iStatus, ref string rsErr)
        {
            string[] arrUSQLs = null;
            int[] arrRetVal = null;

            try
            {
                arrUSQLs = new string[1];
                arrRetVal = new int[1];

                arrUSQLs[0] = "UPDATE FILE_REPLICA SET STATUS=" + iStatus.ToString() + " WHERE FILE_ID=" + iFileID.ToString() + " AND SERVER_ID=" + iServerID.ToString();

                ExecuteSQL(arrUSQLs, ref arrRetVal, ref rsErr);
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
            } //try-catch
            finally
            {
                arrUSQLs = null;
                arrRetVal = null;
            } //finally
        }

        /// <summary>
        /// Handles delete requests for this server and for its child servers of SERVER_TYPE 2. When
        /// a request has a vault path, the file is deleted first. The request row is removed only
        /// after that succeeds, so a failed delete leaves the request to be tried again. Returns 1
        /// unless reading the request list fails.
        /// </summary>
        public Int32 HandleReplicationDeleteRequests(ref string sLogData, ref string rsErr)
        {
            // BugID:49061 :START.
            Nucleus_GateWay nucleus_GateWay = new Nucleus_GateWay();
            Int32 iThisNativeServerID = GetNativeServerID();

            string[] sSQLArr = new string[1];
            int[] iTempArr = new int[1];
            DataSet oResultData = new DataSet();
            int iFileID = -1, iServerID = -1, iServerType = -1;
            string sVaultPath = string.Empty, sServerUrl = string.Empty, sError = string.Empty;

            try
            {
                // {0} appears twice, and String.Format fills both places. With native ID 5, the
                // query matches requests for server 5 and for any enabled, replication-allowed
                // server whose parent is 5 and whose type is 2.
                sSQLArr[0] = String.Format(@"*,SELECT FRDR.FILE_ID,FRDR.SERVER_ID,SM.SERVER_TYPE,FRDR.VAULT_PATH,SM.SERVER_URL FROM FILE_REPLICA_DEL_REQUEST FRDR
                             INNER JOIN SERVER_MST SM ON SM.SERVER_ID = FRDR.SERVER_ID 
                             WHERE (FRDR.SERVER_ID = {0} OR (SM.PARENT_SERVER_ID = {0} AND SM.SERVER_TYPE = 2)) AND SM.DISABLED = 0 AND SM.ALLOW_REPLICATION = 1", iThisNativeServerID);

                // Throwing sends control to the outer catch, which returns -1.
                if (GetData(sSQLArr, ref oResultData, ref rsErr) < 1)
                    throw new Exception(rsErr);

                if (oResultData == null || oResultData.Tables.Count == 0 || oResultData.Tables[0].Rows.Count == 0)
                    return 1;

                for (int i = 0; i < oResultData.Tables[0].Rows.Count; i++)
                {
                    try
                    {
                        // The values are reset for each row, so an error text from the row before
                        // is never logged again for this row.
                        iServerID = -1; iFileID = -1;
                        sVaultPath = string.Empty; sError = string.Empty;
                        sServerUrl = string.Empty; sError = string.Empty;

                        sServerUrl = oResultData.Tables[0].Rows[i]["SERVER_URL"].ToString();

                        // TryParse sets the value to 0 when the text is not a number, for example
                        // a DBNull that becomes "". A bad ID then becomes 0 and does not throw.
                        Int32.TryParse(oResultData.Tables[0].Rows[i]["SERVER_ID"].ToString(), out iServerID);
                        Int32.TryParse(oResultData.Tables[0].Rows[i]["FILE_ID"].ToString(), out iFileID);
                        Int32.TryParse(oResultData.Tables[0].Rows[i]["SERVER_TYPE"].ToString(), out iServerType);
                        sVaultPath = oResultData.Tables[0].Rows[i]["VAULT_PATH"].ToString();

                        // An empty VAULT_PATH means there is no file to delete, but the request
                        // row is still removed below.
                        if (sVaultPath.Length > 0)
                        {
                            if (DeleteFile(iServerID, iServerType, sServerUrl, sVaultPath, ref sError) < 1)
                            {
                                sLogData += sError + System.Environment.NewLine;
                                continue;
                            }
                        }

                        // This line is reached only when the delete succeeded or was not needed.
                        sSQLArr[0] = "DELETE FROM FILE_REPLICA_DEL_REQUEST WHERE FILE_ID = " + iFileID.ToString() + " AND SERVER_ID = " + iServerID.ToString();
                        if (ExecuteSQL(sSQLArr, ref iTempArr, ref sError) < 1)
                        {
                            sLogData += sError + System.Environment.NewLine;
                            continue;
                        }
                    }
                    catch (Exception Ex)
                    {
                        sLogData += Ex.Message + System.Environment.NewLine;
                    }
                }

                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
            finally
            {
                // The finally block runs after both returns and resets only local variables.
                nucleus_GateWay = null;
                sSQLArr = null;
                oResultData = null;
                sVaultPath = string.Empty; sError = string.Empty;
                sServerUrl = string.Empty; sError = string.Empty;
            }// BugID:49061 :END.
        }

        /// <summary>
        /// Reads one numeric setting from CONFIG_TRANSPORT through oWrenchServer using the given
        /// token. Returns -1 when the call fails, there is no row, the value is NULL, or the value
        /// is not a number. An exception whose message contains "Response is not well-formed XML."
        /// gets exactly one retry of the same query. Any other exception, and any exception during
        /// the retry, yields -1 without an error message.
        /// </summary>
        private Int32 GetTransportMode(string vsToken, TransportModes iMode)
        {
            Int32 iMethod = -1;
            string[] sSQLArr = new string[1];
            DataSet oDataSet = new DataSet();
            string sDataSetName = String.Empty;
            int RetValue = 0;
            String sColumName = String.Empty;
            int iRecordsAffected = -1;

            try
            {
                if (iMode == TransportModes.Data)
                    sColumName = "DATA_ZIP";
                else if (iMode == TransportModes.File)
                    sColumName = "FILE_TRANSPORT";

                // The column name stays empty only for an iMode outside the two defined values,
                // and then no query is sent.
                if (sColumName != String.Empty)
                {
                    sSQLArr[0] = "*,Select " + sColumName + " from CONFIG_TRANSPORT";

                    if (oWrenchServer.GetData(vsToken, sSQLArr, 0, ref oDataSet, ref sDataSetName, ref iRecordsAffected) == 1)
                    {
                        // The DBNull check comes first, so a NULL setting leaves iMethod at -1 and
                        // is never parsed.
                        if (oDataSet != null && oDataSet.Tables.Count > 0 && oDataSet.Tables[0].Rows.Count > 0 && !(oDataSet.Tables[0].Rows[0][sColumName] is DBNull))
                        {
                            if (Int32.TryParse(oDataSet.Tables[0].Rows[0][sColumName].ToString(), out RetValue))
                                iMethod = RetValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex.Message.Contains("Response is not well-formed XML."))
                        if (sColumName != String.Empty)
                        {
                            sSQLArr[0] = "*,Select " + sColumName + " from CONFIG_TRANSPORT";

                            if (oWrenchServer.GetData(vsToken, sSQLArr, 0, ref oDataSet, ref sDataSetName, ref iRecordsAffected) == 1)
                            {
                                if (oDataSet != null && oDataSet.Tables.Count > 0 && oDataSet.Tables[0].Rows.Count > 0 && !(oDataSet.Tables[0].Rows[0][sColumName] is DBNull))
                                {
                                    if (Int32.TryParse(oDataSet.Tables[0].Rows[0][sColumName].ToString(), out RetValue))
                                        iMethod = RetValue;
                                }
                            }
                        }
                }
                catch (Exception)
                {
                }
            }
            return iMethod;
        }

        #region Unzip

        /// <summary>
        /// Inflates raw deflate bytes and deserializes a binary DataSet from them. Returns null on
        /// failure, with the message in rsErr. A null bData makes the MemoryStream constructor
        /// throw, and that exception is caught here as well.
        /// </summary>
        public System.Data.DataSet UnzipToDataSet(byte[] bData, ref string rsErr)
        {
            DataSet loDataSet = null;
            MemoryStream loMsZipped = null;
            MemoryStream loMSUnzipped = null;
            DeflateStream loStream = null;

            BinaryFormatter deserializer = null;

            try
            {
                loMsZipped = new MemoryStream(bData);

                loMsZipped.Seek(0, SeekOrigin.Begin);

                // The true argument keeps loMsZipped open when the DeflateStream is closed.
                loStream = new DeflateStream(loMsZipped, CompressionMode.Decompress, true);

                // ReadFullStream returns -1 on any read error, such as corrupt compressed data,
                // and then the M_5766 message is returned.
                if (ReadFullStream(loStream, ref loMSUnzipped) == 1)
                {
                    loStream.Flush();
                    loStream.Close();

                    // Writing left the position at the end of the stream, so it is rewound before
                    // the formatter reads it.
                    loMSUnzipped.Seek(0, SeekOrigin.Begin);

                    loDataSet = new DataSet();

                    loDataSet.RemotingFormat = System.Data.SerializationFormat.Binary;

                    deserializer = new BinaryFormatter();
                    // The binder limits which types the formatter may create; a type it rejects
                    // makes Deserialize throw, and the catch below handles that.
                    deserializer.Binder = new DataSetBinder();
                    loDataSet = (System.Data.DataSet)deserializer.Deserialize(loMSUnzipped);
                }
                else
                {
                    rsErr = MsgManager.GetMessage(MsgCodes.M_5766);
                }
            }
            catch (Exception ex)
            {
                rsErr = MsgManager.GetMessage(MsgCodes.M_7326) + ex.Message;
            }
            finally
            {
                loMsZipped = null;
                loMSUnzipped = null;
                loStream = null;

                deserializer = null;
            }
            return loDataSet;
        }

        /// <summary>
        /// Lets the formatter build only the types that a DataSet's binary form is made of: the
        /// System.Data classes, the collections they keep, and plain values and arrays of them.
        /// </summary>
        private sealed class DataSetBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Resolves the type from its name. For an array, the element type is checked. For
            /// example, "System.Int32[]" is allowed because its element type Int32 is primitive.
            /// The namespace test is a plain prefix match, so any namespace beginning with
            /// "System.Data" is allowed. A name that does not resolve gives null and is rejected.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type oType = Type.GetType(typeName + ", " + assemblyName);
                Type oValue = (oType != null && oType.IsArray) ? oType.GetElementType() : oType;
                if (oValue == null || !((oValue.Namespace ?? string.Empty).StartsWith("System.Data") || oValue.IsPrimitive
                    || Array.IndexOf(new[] { typeof(string), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(DateTimeOffset), typeof(Guid), typeof(Version),
                        typeof(System.Collections.ArrayList), typeof(System.Collections.BitArray), typeof(System.Collections.Hashtable) }, oValue) >= 0))
                    throw new System.Runtime.Serialization.SerializationException("Unexpected type in the data: " + typeName);
                return oType;
            }
        }

        /// <summary>
        /// Copies the stream into a new MemoryStream in blocks of 32 KB until Read returns 0. Any
        /// exception is swallowed and -1 is returned. roMSUnzipped is assigned before reading
        /// starts, so after a failure it can hold part of the data.
        /// </summary>
        private Int32 ReadFullStream(Stream voStream, ref MemoryStream roMSUnzipped)
        {
            Int32 iStatus = -1;
            byte[] lBytes = null;

            try
            {
                int lRead;

                lBytes = new byte[32768]; // 32k
                roMSUnzipped = new MemoryStream();

                while ((lRead = voStream.Read(lBytes, 0, lBytes.Length)) > 0)
                {
                    roMSUnzipped.Write(lBytes, 0, lRead);
                }
                iStatus = 1;
            }
            catch (Exception)
            {
            }
            return iStatus;
        }
        #endregion
        /// <summary>
        /// Joins the user ID, the MAC ID, the server date-time and the current UTC time with '|'
        /// and encrypts the result. The time uses HHmmssff, so 13:05:09.47 becomes "13050947".
        /// Fails with -1 if any of the three server fields is empty, or if encryption does not
        /// return 1.
        /// </summary>
        private int CreateToken(ref string rsToken, ref string rsErr)
        {
            string sEncTemp = string.Empty;
            string sSourceAfterEnc = string.Empty;
            string DateTimeNow = DateTime.UtcNow.ToString("HHmmssff");

            try
            {
                // A null field makes Equals throw, which the catch turns into -1 as well.
                if (sServerToken_MACID.Equals(""))
                    throw new Exception("Token is not yet received from server");

                if (sServerToken_UserID.Equals(""))
                    throw new Exception("Token is not yet received from server");

                if (sServerToken_DateTime.Equals(""))
                    throw new Exception("Token is not yet received from server");

                rsToken = string.Empty;
                sSourceAfterEnc = sServerToken_UserID
                              + "|" + sServerToken_MACID
                              + "|" + sServerToken_DateTime
                              + "|" + DateTimeNow;

                if (Cryptography.Encrypt_String(sSourceAfterEnc, ref sEncTemp, ref rsErr) != 1)
                    throw new Exception("Unable to create token \r\n" + rsErr);

                rsToken = sEncTemp;

                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
            finally
            {
                sEncTemp = null;
                sSourceAfterEnc = null;
                DateTimeNow = null;
            }
        }

        /// <summary>
        /// Returns 1 only when the fetch for the current mode succeeds. In zipped mode, success
        /// also needs a non-null DataSet from UnzipToDataSet. An unknown mode sets rsErr to the
        /// M_6540 message and returns -1.
        /// </summary>
        private int GetDataFromServer(string sToken, string[] vsSQL, ref System.Data.DataSet roDs, ref string rsErr)
        {
            int retVal = -1;
            int iSuccessStatus;
            byte[] bData = null;
            int iRecordsAffected = -1;
            try
            {
                // A mode that could not be read (-1) is read again on the next call.
                if (miDataTransportMode <= 0)
                {
                    miDataTransportMode = GetTransportMode(sToken, TransportModes.Data);
                }

                iSuccessStatus = -1;
                if (miDataTransportMode == (Int32)TransportModeData.NotZipped)
                {
                    // miTransaction is passed through unchanged on both paths.
                    iSuccessStatus = oWrenchServer.GetData(sToken, vsSQL, miTransaction, ref roDs, ref rsErr, ref iRecordsAffected);
                }

                else if (miDataTransportMode == (Int32)TransportModeData.Zipped)
                {
                    if (oWrenchServer.GetDataZipped(sToken, vsSQL, miTransaction, ref bData, ref rsErr) == 1)
                    {
                        // UnzipToDataSet returns null on failure and sets rsErr itself.
                        roDs = UnzipToDataSet(bData, ref rsErr);
                        if (roDs != null)
                            iSuccessStatus = 1;
                    }
                }
                else
                {
                    rsErr = MsgManager.GetMessage(MsgCodes.M_6540);
                }

                if (iSuccessStatus == 1)
                    retVal = 1;
            }
            catch (Exception ex)
            {
                try
                {
                    // The same "not well-formed XML" message that GetTransportMode checks gets one
                    // repeat of the whole fetch. An exception during the repeat is caught by the
                    // inner catch.
                    if (ex.Message.Contains("Response is not well-formed XML.")) //Call again
                    {
                        if (miDataTransportMode <= 0)
                        {
                            miDataTransportMode = GetTransportMode(sToken, TransportModes.Data);
                        }

                        iSuccessStatus = -1;
                        if (miDataTransportMode == (Int32)TransportModeData.NotZipped)
                        {
                            iSuccessStatus = oWrenchServer.GetData(sToken, vsSQL, miTransaction, ref roDs, ref rsErr, ref iRecordsAffected);
                        }

                        else if (miDataTransportMode == (Int32)TransportModeData.Zipped)
                        {
                            if (oWrenchServer.GetDataZipped(sToken, vsSQL, miTransaction, ref bData, ref rsErr) == 1)
                            {
                                roDs = UnzipToDataSet(bData, ref rsErr);
                                if (roDs != null)
                                    iSuccessStatus = 1;
                            }
                        }
                        else
                        {
                            rsErr = MsgManager.GetMessage(MsgCodes.M_6540);
                        }

                        if (iSuccessStatus == 1)
                            retVal = 1;
                    }
                    else
                    {
                        // Any other exception only records its message, and retVal stays -1.
                        rsErr = ex.Message;
                    }
                }
                catch (Exception e)
                {
                    rsErr = e.Message;
                }
            }

            return retVal;
        }
    }
}
