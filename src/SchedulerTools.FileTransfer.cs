/*
 * Checks a user's right to a document against security tables, reads single database values
 * through GetData, and moves files between the local vault and remote satellite servers reached
 * through a WrenchServer client, where server ID 1 is local. Copy and TransferFile choose the
 * direction from the file or server records, call GetFileTransportDetails to load
 * miFileTransportMode and miFileChunkSize, build a token with CreateToken, then hand off to a
 * chunked or an HTTP upload or download helper. Downloads land in a fresh local file from
 * GetTempFilePath before being moved or copied; uploads go through a temporary name on the server.
 * Most helpers return 1 on success and -1 on failure, with the reason in a ref string; CreateToken
 * throws instead.
 */
using System;
using Shared;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using ZenteVik.SatelliteServer;
namespace ZenteVik
{
    public partial class SchedulerTools
    {
        /// <summary>
        /// Returns 0, 1 or 2 for the right named by sRight, or -1 on bad input or a query failure.
        /// A per-user row in SEC_DOC_UN for the document's category is read first: 0 or 1 is
        /// returned as is, while 2 or a missing row falls through to the group table, where any
        /// matching group gives 1. For example, a user value of 2 and three matching groups returns
        /// 1; a user value of 7 returns 0.
        /// </summary>
        private int getDocAccess(string sLoginName, int iDocId, string sRight, ref string rsErr)
        {
            int iAccess = -1;
            string sPrefix;
            string[] vasDim = new string[1];
            string[] arrDim = new string[1];
            DataSet oDs = new DataSet();

            try
            {
                sPrefix = "DOC_";


                // A right shorter than four characters makes Substring throw, and a null right
                // throws too; the catch below turns either into -1.
                if (sRight.Substring(0, 4) != sPrefix)
                {
                    rsErr = "Specified security level can’t be used for a document";
                    iAccess = -1;
                    return iAccess;
                }
                // sRight goes into both queries unquoted as a column name, so it is held to
                // letters, digits and underscores.
                if (!Regex.IsMatch(sRight, "^[A-Za-z0-9_]+$"))
                {
                    rsErr = "Specified security level can’t be used for a document";
                    iAccess = -1;
                    return iAccess;
                }
                // A null login name throws here and ends as -1 through the catch.
                if (sLoginName.Equals(""))
                {
                    rsErr = "Invalid LoginName";
                    iAccess = -1;
                    return iAccess;
                }
                if (iDocId < 1)
                {
                    rsErr = "Invalid Doc Id";
                    iAccess = -1;
                    return iAccess;
                }
                // Both sides of the login comparison are upper-cased so the match ignores case,
                // and single quotes are doubled so the name stays inside its SQL literal.
                vasDim[0] = "*,SELECT " + sRight + " FROM  SEC_DOC_UN INNER JOIN DOC_INFO ON  SEC_DOC_UN.CATE_CODE = DOC_INFO.DOC_CATE_CODE  WHERE DOC_INFO.IDOC_ID =" + iDocId.ToString() + " AND UPPER(SEC_DOC_UN.LOGIN_NAME) ='" + sLoginName.ToUpper().Replace("'", "''") + "'";

                // iAccess holds GetData's return code at this point, not an access level; only -1
                // is treated as failure.
                iAccess = this.GetData(vasDim, ref oDs, ref rsErr);

                if (iAccess == -1)
                {
                    iAccess = -1;
                    return iAccess;
                }
                // This path returns GetData's code as it stands, with rsErr set.
                if (oDs == null || oDs.Tables.Count.Equals(0))
                {
                    rsErr = "There is no such table";
                    return iAccess;
                }

                if (oDs.Tables[0].Rows.Count > 0)
                {
                    // The first column of the first row is the level for this user and category.
                    iAccess = Convert.ToInt32(oDs.Tables[0].Rows[0][0].ToString());

                }
                // A value outside 0 to 2 is reported as no access.
                if (iAccess < 0 || iAccess > 2)
                {
                    iAccess = 0;
                    return iAccess;
                }

                // A stored 2, or no per-user row at all, sends the check to the user's groups.
                if (iAccess == 2 || oDs.Tables[0].Rows.Count.Equals(0))
                {



                    // Counts the groups the user belongs to whose row for the document's category
                    // has the requested right set to 1.
                    arrDim[0] = "*,SELECT  count(*) AS SEC_SETTING FROM  SEC_DOC_UG INNER JOIN DOC_INFO ON  SEC_DOC_UG.DOC_CATE_CODE = DOC_INFO.DOC_CATE_CODE  INNER JOIN USERS_IN_GROUP ON   SEC_DOC_UG.USER_GROUP_ID = USERS_IN_GROUP.GROUP_CODE  WHERE DOC_INFO.IDOC_ID =" + iDocId.ToString() + " AND  UPPER(USERS_IN_GROUP.LOGIN_NAME) ='" + sLoginName.ToUpper().Replace("'", "''") + "'  AND SEC_DOC_UG." + sRight + " = 1";

                    iAccess = this.GetData(arrDim, ref oDs, ref rsErr);
                    if (iAccess == -1)
                    {
                        iAccess = -1;
                        return iAccess;
                    }
                    if (oDs == null || oDs.Tables.Count.Equals(0))
                    {
                        rsErr = "There is no such table";
                        return iAccess;
                    }
                    // No row, or a null count, means no group grants the right.
                    if (oDs.Tables[0].Rows.Count.Equals(0) || oDs.Tables[0].Rows[0][0] == DBNull.Value)
                    {
                        iAccess = 0;
                        return iAccess;
                    }
                    iAccess = Convert.ToInt32(oDs.Tables[0].Rows[0][0].ToString());
                    // Any positive count becomes 1, so the group path yields only 0 or 1; for
                    // example a count of 3 returns 1.
                    if (iAccess > 0)
                    {
                        iAccess = 1;
                    }
                    if (iAccess < 0 || iAccess > 2)
                    {
                        iAccess = 0;
                        return iAccess;
                    }
                }
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                iAccess = -1;
            }
            return iAccess;

        }
        /// <summary>
        /// Reads the encrypted connection string from the OPTIONS section of EPCSysConfig.xml in
        /// the service folder, decrypts it and opens a SqlConnection. On success roCmd is a command
        /// bound to the open connection and 1 is returned; the connection stays open, so closing it
        /// falls to whoever holds roCmd. Otherwise -1 with rsErr set.
        /// </summary>
        private int OpenDatabase(ref SqlCommand roCmd, ref string rsErr)
        {
            string sConfigPath;
            string sEncConnString = "";
            string sConnString = "";
            int iRetVal = -1;
            int iStatus = -1;
            rsErr = "";

            // Get connection sting from config file
            sConfigPath = GetServiceInstalledPath() + "EPCSysConfig.xml";
            // ReadConfigData counts as successful for any result above zero.
            if (CTools.ReadConfigData("OPTIONS", "Native DB Connect String", ref sEncConnString, sConfigPath, ref rsErr) > 0)
            {

                iRetVal = Cryptography.Decrypt_String(sEncConnString, ref sConnString, ref rsErr);

                // Remove trailing dumy chars
                sConnString = sConnString.Replace("\0", "");

                // Open DB CONNECTION
                var oConn = new SqlConnection();
                oConn.ConnectionString = sConnString;
                try
                {
                    oConn.Open();

                    roCmd = oConn.CreateCommand();
                    roCmd.Connection = oConn;

                    iStatus = 1;
                }
                catch (Exception ex)
                {
                    // When Open fails, roCmd is left as it was passed in.
                    rsErr = "Failed to open system database. ERROR : " + ex.Message;
                }
            }
            else
            {
                rsErr = "Failed to read settings from configuration file. ERROR : " + rsErr;
            }

            return iStatus;
        }

        /// <summary>
        /// Trims, doubles single quotes and removes every pipe character, so " O'Neil|x " becomes
        /// "O''Neilx". A null input makes Trim throw, and the catch hands the null back.
        /// </summary>
        public string CompileSQL(string TextToCompile)
        {
            try
            {
                return TextToCompile.Trim().Replace("'", "''").Replace("|", "");
            }
            catch
            {
                return TextToCompile;
            }
        }

        /// <summary>
        /// Trims and doubles single quotes only, leaving pipes in place; null comes back as null
        /// through the catch.
        /// </summary>
        public string CompileSQuote(string Text)
        {
            try
            {
                return Text.Trim().Replace("'", "''");
            }
            catch
            {
                return Text;
            }
        }

        /// <summary>
        /// Runs SELECT of the given column from the table, with the filter appended after "where"
        /// when it is non-empty, and reads the first cell of the first row. Success needs GetData
        /// to return 1 and that cell to be non-null and non-empty. The text is parsed by
        /// ConvertToInt, so a cell such as "abc" still gives Success with a value of 0.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus GetFieldValue(String sColumName, String sTableName, String sFilterCondition, ref int iFieldValue, ref String srErrFieldValue)
        {

            String[] sArrDim = new String[1];
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus eRetVal = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;
            int retVal = -1;
            DataSet dSet = null;
            // Preset so every failure path leaves -1 in the caller's variable.
            iFieldValue = -1;

            try
            {

                if (sFilterCondition != "")
                {
                    sArrDim[0] = "*,SELECT " + sColumName + " FROM " + sTableName + " where " + sFilterCondition;
                }
                if (sFilterCondition == "")
                {
                    sArrDim[0] = "*,SELECT " + sColumName + " FROM " + sTableName;
                }


                retVal = this.GetData(sArrDim, ref dSet, ref srErrFieldValue);

                if (retVal == 1)
                {
                    if (dSet != null && dSet.Tables.Count > 0 && dSet.Tables[0].Rows.Count > 0)
                    {
                        if (dSet.Tables[0].Rows[0].ItemArray[0] != DBNull.Value)
                        {
                            if (dSet.Tables[0].Rows[0].ItemArray[0].ToString() != string.Empty)
                            {
                                iFieldValue = ConvertToInt(dSet.Tables[0].Rows[0].ItemArray[0].ToString());
                                eRetVal = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                srErrFieldValue = ex.Message;
            }
            finally
            {
                sArrDim = null;
                dSet = null;
            }

            return eRetVal;
        }
        /// <summary>
        /// Returns the parsed value, or 0 for null, empty or non-numeric text; the result alone
        /// cannot tell a stored 0 from text that failed to parse.
        /// </summary>
        public int ConvertToInt(string sVal)
        {
            int retInt = 0;
            try
            {
                if (!Int32.TryParse(sVal, out retInt))
                {
                    return 0;
                }
                return retInt;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Same query as the integer overload but hands back the first cell as text. A null cell
        /// still counts as Success, because DBNull converts to an empty string; only a failed query
        /// or no rows leaves Failure with an empty value.
        /// </summary>
        public Enumerators.NucleusEnumerators.ReturnCode_Nucleus GetFieldValue(String sColumName, String sTableName, String sFilterCondition, ref String srFieldValue, ref String srErrFieldValue)
        {

            String[] sArrDim = new String[1];
            Enumerators.NucleusEnumerators.ReturnCode_Nucleus eRetVal = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Failure;
            int retVal = -1;
            DataSet dSet = null;
            srFieldValue = "";

            try
            {

                if (sFilterCondition != "")
                {
                    sArrDim[0] = "*,SELECT " + sColumName + " FROM " + sTableName + " where " + sFilterCondition;
                }
                if (sFilterCondition == "")
                {
                    sArrDim[0] = "*,SELECT " + sColumName + " FROM " + sTableName;
                }

                retVal = this.GetData(sArrDim, ref dSet, ref srErrFieldValue);

                if (retVal == 1)
                {
                    if (dSet != null && dSet.Tables.Count > 0 && dSet.Tables[0].Rows.Count > 0)
                    {
                        srFieldValue = dSet.Tables[0].Rows[0].ItemArray[0].ToString();
                        eRetVal = Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                srErrFieldValue = ex.Message;
            }
            finally
            {
                sArrDim = null;
                dSet = null;
            }

            return eRetVal;
        }
        /// <summary>
        /// Puts a copy of file FileID at DestinationFileName and returns 1, or -1 with a reason.
        /// When the file has a replica on server 1 its path is copied locally; otherwise the file
        /// is downloaded from its owning server's URL into a local temp file, which is then moved
        /// to the destination.
        /// </summary>
        private int Copy(int FileID, string DestinationFileName, ref string ErrorOnFailure)
        {

            int iRetVal = -1;
            string sOriginalStoragePath;
            string SatelServerURL;
            int SatelServerID = -1;
            string SecurityToken;
            string sLocalPath = string.Empty;

            ZenteVik.SatelliteServer.WrenchServer oSatelliteServer = null;

            // Get original file path for target file
            try
            {
                // A destination with no folder part gives an empty directory name, which fails
                // this check and reports an invalid target folder.
                if (Directory.Exists(Path.GetDirectoryName(DestinationFileName)))
                {
                    string[] sSQLQry = new string[1];
                    DataSet ds = new DataSet();
                    // The left join on file_replica with SERVER_ID 1 yields REP_VAULT_PATH only
                    // when a local replica exists; ORG_* columns describe the owning server.
                    sSQLQry[0] = "SELECT FI.VAULT_PATH as ORG_VAULT_PATH, FI.SERVER_ID as ORG_SERVER_ID, SM.SERVER_URL as ORG_SERVER_URL , FR.VAULT_PATH as REP_VAULT_PATH FROM " +
                        "FILE_INDEX FI INNER JOIN SERVER_MST SM ON FI.SERVER_ID = SM.SERVER_ID " +
                        "left join file_replica FR on FI.FILE_ID = FR.FILE_ID and FR.SERVER_ID=1 " +
                        "WHERE FI.FILE_ID = " + FileID.ToString();

                    if (GetData(sSQLQry, ref ds, ref ErrorOnFailure) == 1)
                    {
                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
                        {
                            if (ds.Tables[0].Rows[0]["REP_VAULT_PATH"] != DBNull.Value && ds.Tables[0].Rows[0]["REP_VAULT_PATH"].ToString() != string.Empty)
                                sOriginalStoragePath = ds.Tables[0].Rows[0]["REP_VAULT_PATH"].ToString();
                            else
                                sOriginalStoragePath = ds.Tables[0].Rows[0]["ORG_VAULT_PATH"].ToString();
                            SatelServerURL = ds.Tables[0].Rows[0]["ORG_SERVER_URL"].ToString();
                            SatelServerID = Convert.ToInt32(ds.Tables[0].Rows[0]["ORG_SERVER_ID"].ToString());

                            // If local then copy from local
                            if (ds.Tables[0].Rows[0]["REP_VAULT_PATH"] != DBNull.Value &&
                                ds.Tables[0].Rows[0]["REP_VAULT_PATH"].ToString() != string.Empty)
                            {
                                // File.Copy without overwrite throws if the destination already
                                // exists; the catch reports it as an unexpected copy error.
                                File.Copy(sOriginalStoragePath, DestinationFileName);
                                iRetVal = 1;
                            }
                            else
                            {
                                // Initialise SatelliteServer instance
                                GetFileTransportDetails();
                                // CreateToken throws when the license file or server code is
                                // missing, which lands in the catch below.
                                SecurityToken = CreateToken();
                                if (InitialiseSatelliteServer(SatelServerURL, ref oSatelliteServer, ref ErrorOnFailure) == 1)
                                {
                                    // miFileTransportMode was loaded by GetFileTransportDetails
                                    // just above. A value of 1 pulls the file in chunks and 2 over
                                    // HTTP; anything else aborts. The download lands in a local
                                    // temp file, which is then moved to the destination.
                                    if (miFileTransportMode == (int)TransportModeFiles.ChunkBased)
                                    {
                                        // File.Move also fails when the destination exists, so a
                                        // second copy to the same name reports an error.
                                        if (GetFile_InChunks(SecurityToken, sOriginalStoragePath,
                                                            SatelServerURL, ref sLocalPath,
                                                            ref ErrorOnFailure) == 1) { File.Move(sLocalPath, DestinationFileName); iRetVal = 1; }
                                    }
                                    else if (miFileTransportMode == (int)TransportModeFiles.WebRequest)
                                    {
                                        if (GetFile_WebRequest(SecurityToken, sOriginalStoragePath,
                                                            SatelServerURL, ref sLocalPath,
                                                            ref ErrorOnFailure) == 1) { File.Move(sLocalPath, DestinationFileName); iRetVal = 1; }
                                    }
                                    else
                                    {
                                        ErrorOnFailure = "File transport not configured. File operation aborted";
                                    }
                                }
                            }
                        }
                        else
                        {
                            ErrorOnFailure = "Invalid file storage information. File operation aborted";
                        }
                    }
                    else
                    {
                        ErrorOnFailure = "Failed to get file storage information.";
                    }
                }
                else
                {
                    ErrorOnFailure = "Invalid target folder. File operation aborted";
                }
            }
            catch (Exception ex)
            {
                ErrorOnFailure = "Unexpected error during file copy. ERROR : " + ex.Message;
            }
            return iRetVal;
        }
        /// <summary>
        /// Reads Key from the ApplicationName section of EPCSysConfig.xml, optionally decrypting it
        /// and stripping NUL characters. Any read or decrypt failure returns an empty string, so a
        /// missing key and an empty value look the same to callers.
        /// </summary>
        private string GetConfigFileValue(string ApplicationName, string Key, bool Decrypt)
        {
            string vsRetVal = string.Empty;
            string vsErr = string.Empty;
            string vsEncValue = string.Empty;
            string vsDecValue = string.Empty;
            if (CTools.ReadConfigData(ApplicationName, Key, ref vsEncValue, this.GetServiceInstalledPath() + "EPCSysConfig.xml", ref vsErr) == 1)
            {
                if (Decrypt)
                {
                    if (Cryptography.Decrypt_String(vsEncValue, ref vsDecValue, ref vsErr) == 1)
                        vsRetVal = vsDecValue.Replace("\0", string.Empty);
                }
                else
                {
                    vsRetVal = vsEncValue;
                }
            }
            return vsRetVal;
        }
        /// <summary>
        /// Builds "Admin|&lt;server code&gt;|&lt;UTC time to hundredths&gt;|&lt;HHmmssff&gt;" from
        /// the license file's MACID and encrypts it for satellite calls. It throws, rather than
        /// returning a code, when the license file is missing, unreadable, has an empty MACID, or
        /// encryption fails, so callers rely on their own catch.
        /// </summary>
        private string CreateToken()
        {
            string LicenseFile = GetServiceInstalledPath() + "WrenchLicense.LIC";
            if (!File.Exists(LicenseFile)) throw new Exception("License file doesnot exists");
            string ErrMsg = string.Empty;
            // Passed by ref to GetLicenseData, which is expected to fill it from the license file.
            Enumerators.LicenseData data = new Enumerators.LicenseData(0, 10, string.Empty, Enumerators.LicenseMode.Licensed, string.Empty, Enumerators.ServerType.Both, DateTime.Now);
            string RetVal = string.Empty;
            if (CLicenseInterpreter.GetLicenseData(ref data, LicenseFile, ref ErrMsg) < 1) throw new Exception(ErrMsg);
            if (data.MACID.Equals(string.Empty)) throw new Exception("Failed to get server code to create server Token");



            string EncToken = string.Empty;
            string SourceTarget = string.Empty;
            string CurTime = DateTime.UtcNow.ToString("HHmmssff");
            SourceTarget = "Admin|" + data.MACID + "|" + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss:ff") + "|" + CurTime;
            if (!(Cryptography.Encrypt_String(SourceTarget, ref EncToken, ref ErrMsg) == 1))
                throw new Exception("Unable to create token " + ErrMsg);

            return EncToken;
        }
        /// <summary>
        /// Moves a file between servers by ID, returning 1 or -1: 1 to another ID uploads, another
        /// ID to 1 downloads into the local vault, and two non-local IDs download to a local temp
        /// file and upload from it. When both IDs are 1 no branch matches, so -1 comes back with
        /// ErrorOnFailure untouched. The target keeps the source's file name, so "D:\v\a.pdf" into
        /// "E:\w" becomes "E:\w\a.pdf".
        /// </summary>
        private int TransferFile(int SourceServerID, int TargetServerID, string SourceServerURL, string TargetServerURL,
                                string SourceFileVaultPath, string TargetServerVaultPath, ref string ErrorOnFailure)
        {
            string SecurityToken = string.Empty;
            string SourceFileLocalPath = string.Empty;
            string TargetFileLocalPath = string.Empty;
            int RetVal = -1;
            try
            {
                // Appends a backslash when missing; an empty target path throws on the index and
                // is reported by the catch.
                if (!(TargetServerVaultPath[TargetServerVaultPath.Length - 1].ToString().Equals("\\")))
                    TargetServerVaultPath += "\\";

                GetFileTransportDetails();
                // Transport settings and token are fetched before choosing a branch, so a missing
                // license fails every direction.
                SecurityToken = CreateToken();

                // Local to Satellite
                if (SourceServerID == 1 && !(TargetServerID == 1))
                {
                    if (TargetServerURL != string.Empty)
                    {
                        TargetFileLocalPath = TargetServerVaultPath + Path.GetFileName(SourceFileVaultPath);
                        if (miFileTransportMode == (int)TransportModeFiles.ChunkBased)
                        {
                            if (PutFile_InChunks(SecurityToken, SourceFileVaultPath, TargetFileLocalPath, TargetServerURL, ref ErrorOnFailure) == 1) RetVal = 1;
                        }
                        else if (miFileTransportMode == (int)TransportModeFiles.WebRequest)
                        {
                            if (PutFile_WebRequest(SecurityToken, SourceFileVaultPath, TargetFileLocalPath, TargetServerURL, ref ErrorOnFailure) == 1) RetVal = 1;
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
                // Satellite to Local
                else if (SourceServerID != 1 && TargetServerID == 1)
                {
                    if (SourceServerURL != string.Empty)
                    {
                        TargetFileLocalPath = TargetServerVaultPath + Path.GetFileName(SourceFileVaultPath);
                        if (miFileTransportMode == (int)TransportModeFiles.ChunkBased)
                        {
                            if (GetFile_InChunks(SecurityToken, SourceFileVaultPath, SourceServerURL, ref SourceFileLocalPath, ref ErrorOnFailure) == 1)
                            {
                                // The downloaded temp file is copied into the vault and then
                                // deleted; File.Copy throws if the vault already has that name.
                                System.IO.File.Copy(SourceFileLocalPath, TargetFileLocalPath);
                                System.IO.File.Delete(SourceFileLocalPath);
                                RetVal = 1;
                            }
                        }
                        else if (miFileTransportMode == (int)TransportModeFiles.WebRequest)
                        {
                            if (GetFile_WebRequest(SecurityToken, SourceFileVaultPath, SourceServerURL, ref SourceFileLocalPath, ref ErrorOnFailure) == 1)
                            {
                                System.IO.File.Copy(SourceFileLocalPath, TargetFileLocalPath);
                                RetVal = 1;
                                System.IO.File.Delete(SourceFileLocalPath);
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
                // Satellite to Satellite
                else if (SourceServerID != 1 && !(TargetServerID == 1))
                {
                    if (SourceServerURL != string.Empty && TargetServerURL != string.Empty)
                    {
                        TargetFileLocalPath = TargetServerVaultPath + Path.GetFileName(SourceFileVaultPath);
                        if (miFileTransportMode == (int)TransportModeFiles.ChunkBased)
                        {
                            if (GetFile_InChunks(SecurityToken, SourceFileVaultPath, SourceServerURL, ref SourceFileLocalPath, ref ErrorOnFailure) == 1)
                            {
                                // The local temp copy is deleted whether or not the upload
                                // succeeded.
                                if (PutFile_InChunks(SecurityToken, SourceFileLocalPath, TargetFileLocalPath, TargetServerURL, ref ErrorOnFailure) == 1) RetVal = 1;
                                System.IO.File.Delete(SourceFileLocalPath);
                            }
                        }
                        else if (miFileTransportMode == (int)TransportModeFiles.WebRequest)
                        {
                            if (GetFile_WebRequest(SecurityToken, SourceFileVaultPath, SourceServerURL, ref SourceFileLocalPath, ref ErrorOnFailure) == 1)
                            {
                                if (PutFile_WebRequest(SecurityToken, SourceFileLocalPath, TargetFileLocalPath, TargetServerURL, ref ErrorOnFailure) == 1) RetVal = 1;
                                System.IO.File.Delete(SourceFileLocalPath);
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
            catch (Exception ex)
            {
                ErrorOnFailure = "File transfer failed. ERROR : " + ex.Message;
            }
            return RetVal;
        }
        /// <summary>
        /// Picks an unused temporary name on the satellite beside the target, trying
        /// T_0_&lt;name&gt; through T_10_&lt;name&gt;; "D:\v\a.pdf" first tries "D:\v\T_0_a.pdf". A
        /// name that exists is taken only if KillFile removes it. If all eleven fail, -1 is
        /// returned and rsTempFileName holds the last candidate.
        /// </summary>
        private int ConstructTempPath(string vsToken, string vsTargetPath, ref string rsTempFileName,
                                    ref WrenchServer oSrv, ref string rsErr)
        {

            int iRetVal = -1;
            String sToken = vsToken;
            String sUserId = vsToken;

            try
            {
                for (int Cnt = 0; Cnt <= 10; Cnt++)
                {
                    rsTempFileName = Path.GetDirectoryName(vsTargetPath) + "\\T_" + Cnt.ToString() + "_" + Path.GetFileName(vsTargetPath);
                    if (oSrv.IsFileExists(sToken, rsTempFileName))
                    {
                        if (oSrv.KillFile(sUserId, rsTempFileName, ref rsErr) == 1)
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
            catch (Exception ex)
            {
                rsErr = "Failed to create Temporary file. Please try later. ERROR : " + ex.Message;
            }
            return iRetVal;
        }
        /// <summary>
        /// Uploads a local file to a satellite in chunks through PutFileNew2, which receives the
        /// target path, the temporary name from ConstructTempPath, the chunk, a last-chunk flag and
        /// the total length. A PutFileNew2 result of -1 is thrown and handled by the catch.
        /// </summary>
        private int PutFile_InChunks(string vsToken, string vsLocalPath, string vsTargetPath, string vsServerURL, ref string rsErr)
        {
            int iRetVal = -1;
            int iThresholdLimit = 20000000;
            int iFileLength = 0;
            int iRead = 1;
            int iCount = 0;
            int iTotalRead = 0;
            bool bIsLastChunk;
            string sTempFilePath = string.Empty;
            string sTempFileName = string.Empty;
            string[] sArrDim = new string[1];
            System.IO.FileStream foFile = null;
            WrenchServer oSatelliteServer = null;
            byte[] abData = null;
            try
            {
                if (InitialiseSatelliteServer(vsServerURL, ref oSatelliteServer, ref rsErr) == 1)
                {
                    if (ConstructTempPath(vsToken, vsTargetPath, ref sTempFileName, ref oSatelliteServer, ref rsErr) == 1)
                    {
                        using (foFile = System.IO.File.OpenRead(vsLocalPath))
                        {
                            iFileLength = (Int32)foFile.Length;
                            while (iRead > 0)
                            {
                                // Chunks are at most iThresholdLimit bytes: a 45,000,000-byte file
                                // goes up as 20,000,000, 20,000,000 and 5,000,000. The pass after
                                // the last chunk asks for 0 bytes, reads 0, sends nothing and ends
                                // the loop.
                                iCount = (((iFileLength - iTotalRead) > iThresholdLimit) ? iThresholdLimit : (iFileLength - iTotalRead));
                                if ((iTotalRead + iThresholdLimit) > iFileLength) iCount = (iFileLength - iTotalRead);
                                else iCount = iThresholdLimit;
                                abData = null;
                                abData = new byte[iCount];
                                // The chunk that reaches the end of the file is flagged as
                                // last, so in that example only the 5,000,000-byte call carries
                                // true; an empty file goes up as one empty last chunk.
                                if (iTotalRead + iCount >= iFileLength) bIsLastChunk = true;
                                else bIsLastChunk = false;
                                iRead = foFile.Read(abData, 0, iCount);
                                if (iRead != 0 || iFileLength == 0)
                                {
                                    if (oSatelliteServer.PutFileNew2(vsToken, vsTargetPath, sTempFileName, abData, bIsLastChunk, iFileLength, ref rsErr) == -1)
                                        throw new Exception(rsErr);
                                }
                                iTotalRead += iRead;
                            }
                            abData = null;
                            foFile.Close();
                            iRetVal = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a failure whose message contains this XML parse text gets one retry with a
                // new client and temporary name; any other failure, or a failed retry, returns -1
                // with the message.
                if (ex.Message.Contains("Response is not well-formed XML."))
                {
                    try
                    {
                        if (InitialiseSatelliteServer(vsServerURL, ref oSatelliteServer, ref rsErr) == 1)
                        {
                            if (ConstructTempPath(vsToken, vsTargetPath, ref sTempFileName, ref oSatelliteServer, ref rsErr) == 1)
                            {
                                using (foFile = System.IO.File.OpenRead(vsLocalPath))
                                {
                                    iFileLength = (Int32)foFile.Length;
                                    // The retry sends the whole file again from its start.
                                    iRead = 1;
                                    iTotalRead = 0;
                                    while (iRead > 0)
                                    {
                                        iCount = (((iFileLength - iTotalRead) > iThresholdLimit) ? iThresholdLimit : (iFileLength - iTotalRead));
                                        if ((iTotalRead + iThresholdLimit) > iFileLength) iCount = (iFileLength - iTotalRead);
                                        else iCount = iThresholdLimit;
                                        abData = null;
                                        abData = new byte[iCount];
                                        if (iTotalRead + iCount >= iFileLength) bIsLastChunk = true;
                                        else bIsLastChunk = false;
                                        iRead = foFile.Read(abData, 0, iCount);
                                        if (iRead != 0 || iFileLength == 0)
                                        {
                                            if (oSatelliteServer.PutFileNew2(vsToken, vsTargetPath, sTempFileName, abData, bIsLastChunk, iFileLength, ref rsErr) == -1)
                                                throw new Exception(rsErr);
                                        }
                                        iTotalRead += iRead;
                                    }
                                    abData = null;
                                    foFile.Close();
                                    iRetVal = 1;
                                }
                            }
                        }
                    }
                    catch (Exception rx)
                    {
                        rsErr = "Unexpected error while uploading file to server. \r\nERROR : " + rx.Message;
                    }
                }
                else
                {
                    rsErr = "Unexpected error while uploading file to server. \r\nERROR : " + ex.Message;
                }
            }
            sArrDim = null;
            foFile = null;
            oSatelliteServer = null;
            abData = null;
            return iRetVal;
        }
        /// <summary>
        /// Uploads by HTTP PUT to the satellite's TEMP folder, then confirms the server-side size
        /// matches the local length before CloneFile copies the temp file to vsTargetPath and the
        /// temp file is deleted. Returns 1 only after the clone succeeds; a size mismatch or any
        /// exception gives -1.
        /// </summary>
        private int PutFile_WebRequest(string vsToken, string vsLocalPath, string vsTargetPath, string vsServerURL, ref string rsErr)
        {
            int iRetVal = -1;
            int bytesRead = 0;
            Int64 iFileLength = 0;
            string sErr = string.Empty;
            string tmpFile = string.Empty;
            string sHost;
            string boundary;
            Int64 iFileSize = 0;
            string sLen = string.Empty;
            string sWorkspace = string.Empty;
            byte[] buffer = null;
            WrenchServer oSatelliteServer = null;
            Uri url = null;
            System.Net.HttpWebRequest req = null;
            System.IO.FileStream fileStream = null;
            System.IO.Stream requestStream = null;
            System.Net.WebResponse response = null;
            System.IO.StreamReader sr = null;
            System.IO.Stream resStream = null;
            try
            {
                if (InitialiseSatelliteServer(vsServerURL, ref oSatelliteServer, ref rsErr) == 1)
                {
                    if (oSatelliteServer.GetTempFilePath(vsToken, 1, Path.GetFileName(vsTargetPath), ref tmpFile, ref rsErr) == 1)
                    {
                        // The request address is the client Url with its last segment replaced by
                        // TEMP/ and the temp file's name.
                        sHost = Path.Combine(oSatelliteServer.Url.Substring(0, oSatelliteServer.Url.Length - Path.GetFileName(oSatelliteServer.Url).Length), "TEMP/" + Path.GetFileName(tmpFile));
                        url = new Uri(sHost);
                        boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                        req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        req.ContentType = "multipart/form-data; boundary=" + boundary;

                        req.Method = "PUT";
                        // With write buffering off, ContentLength must equal the bytes written,
                        // which the loop below streams in full.
                        req.AllowWriteStreamBuffering = false;
                        fileStream = System.IO.File.OpenRead(vsLocalPath);
                        iFileLength = fileStream.Length;
                        req.ContentLength = iFileLength;
                        req.KeepAlive = false;
                        req.Timeout = 14400000; // 4 hr 
                        requestStream = req.GetRequestStream();
                        // Buffer size comes from miFileChunkSize, which the callers shown load
                        // through GetFileTransportDetails.
                        buffer = new byte[miFileChunkSize];
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            requestStream.Write(buffer, 0, bytesRead);
                        }

                        response = req.GetResponse();
                        resStream = response.GetResponseStream();

                        sr = new StreamReader(resStream);
                        // The response body lands in rsErr but is not otherwise checked; success
                        // is judged by the size comparison that follows.
                        rsErr = sr.ReadToEnd();
                        sr.Close();
                        resStream.Close();

                        requestStream.Flush();
                        requestStream.Close();
                        fileStream.Close();
                        req = null;
                        if (oSatelliteServer.GetFileInfo(tmpFile, ref sWorkspace, ref sLen, ref iFileSize, ref rsErr) == 1)
                        {
                            if (iFileSize == iFileLength)
                            {
                                if (oSatelliteServer.CloneFile(vsToken, tmpFile, vsTargetPath, ref rsErr) == 1)
                                {
                                    iRetVal = 1;
                                    // The temp file's deletion result is ignored once the clone
                                    // has succeeded.
                                    oSatelliteServer.KillFile(vsToken, tmpFile, ref rsErr);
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
            catch (Exception ex)
            {
                rsErr = "Unexpected error during file upload. ERROR : " + ex.Message;
            }
            finally
            {
                try
                {
                    if (fileStream != null) fileStream.Close();
                    if (requestStream != null) requestStream.Close();
                }
                catch (Exception ex) { }

                fileStream = null;
                requestStream = null;
                buffer = null;
                url = null;
                req = null;
                response = null;
                sr = null;
                resStream = null;
            }
            return iRetVal;
        }
        /// <summary>
        /// Downloads a vault file into a new local temp file by calling GetFileNew with a
        /// 10,000,000-byte limit until it returns 1, appending each returned buffer. The local
        /// length is then compared with the server's size, and only a match returns 1.
        /// </summary>
        private int GetFile_InChunks(string vsToken, string sVaultPath, string vsServerURL,
                                    ref string rsLocalPath, ref string rsErr)
        {
            int iRetVal = -1;
            int iCount = 0;
            int iLReadStat = -1;
            int iThresholdLimit = 10000000;
            string Workspace = string.Empty;
            string sLen = string.Empty;
            Int64 iFileSize = 0;
            WrenchServer oSatelliteServer = null;
            Byte[] abData = new Byte[1];
            System.IO.FileInfo foFileInfo = null;
            try
            {
                if (InitialiseSatelliteServer(vsServerURL, ref oSatelliteServer, ref rsErr) == 1)
                {
                    if (GetTempFilePath(ref rsLocalPath, ref rsErr) == 1)
                    {
                        // Any result other than 1 or -1 means more data follows.
                        while (iLReadStat != 1)
                        {
                            iLReadStat = oSatelliteServer.GetFileNew(vsToken, sVaultPath, ref abData, ref iCount, iThresholdLimit, ref rsErr);
                            if (iLReadStat == -1) throw new Exception(rsErr);
                            // Each chunk reopens the file in append mode, which is why the path
                            // must start out absent; GetTempFilePath provides an unused name.
                            using (FileStream fs = new FileStream(rsLocalPath, FileMode.Append))
                            {
                                fs.Write(abData, 0, abData.Length);
                                fs.Close();
                            }
                        }

                        if (oSatelliteServer.GetFileInfo(sVaultPath, ref Workspace, ref sLen, ref iFileSize, ref rsErr) == 1)
                        {
                            foFileInfo = new System.IO.FileInfo(rsLocalPath);
                            if (foFileInfo.Length == iFileSize) iRetVal = 1;
                            else rsErr = "File seems to have damaged during transport. Operation failed";
                        }
                        else
                        {
                            rsErr = "Failed to compare file sizes between source and target. ERROR : " + rsErr;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
            }
            oSatelliteServer = null;
            abData = null;
            foFileInfo = null;
            return iRetVal;
        }
        /// <summary>
        /// Downloads by asking the satellite for a temp path, cloning the vault file to it, and
        /// fetching it over HTTP from the TEMP folder into a local temp file. Returns 1 only when
        /// the local length matches the server's size for sVaultPath; the server's temp file is
        /// removed in finally in every case.
        /// </summary>
        private int GetFile_WebRequest(string vsToken, string sVaultPath, string vsServerURL,
                                    ref string rsLocalPath, ref string rsErr)
        {
            int iRetVal = -1;
            int readBlocks = 0;
            Int64 iFileSize = 0;
            string tmpFile = string.Empty;
            string sErrMessage = string.Empty;
            string sLen = string.Empty;
            string sWorkspace = string.Empty;
            string sKey = string.Empty;
            Stream stream = null;
            Stream outputStream = null;
            System.Net.WebRequest request = null;
            System.Net.WebResponse response = null;
            WrenchServer oSatelliteServer = null;
            byte[] buffer = null;
            System.IO.FileInfo foFileInfo = null;
            try
            {
                if (InitialiseSatelliteServer(vsServerURL, ref oSatelliteServer, ref rsErr) == 1)
                {
                    if (GetTempFilePath(ref rsLocalPath, ref rsErr) == 1)
                    {
                        if (oSatelliteServer.GetTempFilePath(vsToken, 2, string.Empty, ref tmpFile, ref rsErr) == 1)
                        {
                            // Built as in PutFile_WebRequest: the client Url's last segment is
                            // replaced by TEMP/ and the temp file's name.
                            sKey = Path.Combine(oSatelliteServer.Url.Substring(0, oSatelliteServer.Url.Length - Path.GetFileName(oSatelliteServer.Url).Length), "TEMP/" + Path.GetFileName(tmpFile));

                            //Copy the file as path                        
                            if (oSatelliteServer.CloneFile(vsToken, sVaultPath, tmpFile, ref rsErr) == 1)
                            {

                                request = System.Net.WebRequest.Create(sKey);
                                if (request != null)
                                {
                                    response = request.GetResponse();
                                    if (response != null)
                                    {
                                        stream = response.GetResponseStream();

                                        outputStream = System.IO.File.Create(rsLocalPath);
                                        buffer = new byte[miFileChunkSize];
                                        while ((readBlocks = stream.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            outputStream.Write(buffer, 0, readBlocks);
                                        }
                                        if (outputStream != null)
                                        {
                                            outputStream.Flush();
                                            outputStream.Close();
                                        }

                                        if (oSatelliteServer.GetFileInfo(sVaultPath, ref sWorkspace, ref sLen, ref iFileSize, ref rsErr) == 1)
                                        {
                                            foFileInfo = new System.IO.FileInfo(rsLocalPath);

                                            if (foFileInfo.Length == iFileSize) iRetVal = 1;
                                            else rsErr = "File seems to have damaged during transport. Operation failed";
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
            catch (Exception ex)
            {
                rsErr = "Unexpected error while downloading file . ERROR : " + ex.Message;
            }
            finally
            {
                try
                {
                    // tmpFile is set only once the server issued a temp path, so deletion runs
                    // only then; its error goes into sErrMessage to keep the real cause in rsErr.
                    if (tmpFile != string.Empty)
                    {
                        oSatelliteServer.KillFile(vsToken, tmpFile, ref sErrMessage);
                    }
                    // These repeat the closes for paths where an exception skipped them; errors
                    // while closing are swallowed.
                    if (outputStream != null) outputStream.Close();
                    if (response != null) response.Close();
                    if (stream != null) stream.Close();
                }
                catch (Exception ex) { }

                stream = null;
                outputStream = null;
                request = null;
                response = null;
                buffer = null;
            }
            return iRetVal;
        }
        /// <summary>
        /// Makes the SchedulerTEMP folder under the install path if needed and picks a name
        /// "T_&lt;n&gt;_&lt;local time&gt;_&lt;random&gt;" for n from 0 to 49. The file itself is
        /// not created. rsTempFilePath changes only on success; if all 50 names exist and none can
        /// be deleted, -1 comes back with rsErr unchanged.
        /// </summary>
        private int GetTempFilePath(ref string rsTempFilePath, ref string rsErr)
        {
            // Returns a local file path that can be used as a temporary location

            int iRetVal = -1;
            string sTempDir = string.Empty;
            string sTempFileName = string.Empty;
            try
            {
                sTempDir = GetServiceInstalledPath();
                sTempDir = Path.Combine(sTempDir, "SchedulerTEMP");
                if (!Directory.Exists(sTempDir)) Directory.CreateDirectory(sTempDir);

                for (Int32 cnt = 0; cnt < 50; cnt++)
                {
                    sTempFileName = Path.Combine(sTempDir, "T_" + cnt.ToString().Trim() + "_" +
                                                            DateTime.Now.ToString("yy_MMM_dd_hhmmssfff_") + Path.GetRandomFileName());

                    // Check if such a file exists.
                    if (File.Exists(sTempFileName))
                    {
                        try
                        {
                            // If file exists, then it means its is a temporary file of that day/month/year/seconds
                            // Try killing the file and if successful then break
                            File.Delete(sTempFileName);
                            iRetVal = 1;
                            break;
                        }
                        catch (Exception ex) { }
                    }
                    else
                    {
                        iRetVal = 1;
                        break;
                    }
                }

                if (iRetVal == 1) rsTempFilePath = sTempFileName;

            }
            catch (Exception ex)
            {
                rsErr = "Unexpected error while creating temporary file transit path. ERROR : " + ex.Message;
            }
            return iRetVal;
        }
        /// <summary>
        /// Loads miFileChunkSize from SYS_CONFIG and miFileTransportMode from CONFIG_TRANSPORT, in
        /// one GetData call that returns two tables. The mode is set to chunk-based first, so a
        /// failed query, missing row or null value leaves chunk mode, and a null chunk size keeps
        /// the field's earlier value. Every exception is swallowed.
        /// </summary>
        private void GetFileTransportDetails()
        {
            // Get the mode in which files should be transferred to satellite servers (Chunks/WebRequest)
            string[] arDims = new string[2];
            string sErr = string.Empty;
            DataSet ds = null;
            try
            {
                miFileTransportMode = (int)TransportModeFiles.ChunkBased;
                arDims[0] = "*,SELECT FILE_CHUNK_SIZE FROM SYS_CONFIG";
                arDims[1] = "*,Select FILE_TRANSPORT from CONFIG_TRANSPORT";
                if (this.GetData(arDims, ref ds, ref sErr) == 1)
                {
                    if (ds != null || ds.Tables.Count == 2)
                    {
                        if (!(ds.Tables[0].Rows[0]["FILE_CHUNK_SIZE"] == DBNull.Value))
                            miFileChunkSize = Convert.ToInt32(ds.Tables[0].Rows[0]["FILE_CHUNK_SIZE"].ToString());
                        if (!(ds.Tables[1].Rows[0]["FILE_TRANSPORT"] == DBNull.Value))
                            miFileTransportMode = Convert.ToInt32(ds.Tables[1].Rows[0]["FILE_TRANSPORT"].ToString());
                    }
                }
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Creates a new WrenchServer client for vsServerURL on each call. When the encrypted Proxy
        /// URL key under msApplication is non-empty, the proxy is set with the stored user name and
        /// password and told to bypass local addresses. Returns 1, or -1 with rsErr if construction
        /// throws.
        /// </summary>
        public int InitialiseSatelliteServer(string vsServerURL, ref WrenchServer oSatelliteServer, ref string rsErr)
        {
            int iRetVal = -1;
            try
            {
                oSatelliteServer = null;
                oSatelliteServer = new WrenchServer();
                oSatelliteServer.Url = vsServerURL;
                string sProxyURL = GetConfigFileValue(msApplication, "Proxy URL", true);
                if (!sProxyURL.Trim().Equals(string.Empty))
                {
                    string sUName = GetConfigFileValue(msApplication, "Proxy User Name", true);
                    string sPwd = GetConfigFileValue(msApplication, "Proxy Password", true);
                    System.Net.NetworkCredential oproxyCredential = new System.Net.NetworkCredential(sUName, sPwd);
                    System.Net.WebProxy oproxy = new System.Net.WebProxy(sProxyURL, true);
                    oproxy.Credentials = oproxyCredential;
                    oSatelliteServer.Proxy = oproxy;
                }
                iRetVal = 1;
            }
            catch (Exception ex)
            {
                rsErr = "Failed to initialise server connection. ERROR : " + ex.Message;
            }
            return iRetVal;
        }
        /// <summary>
        /// A server type of 0 deletes from the local file system and counts a missing file as
        /// success; any other type asks the satellite at ServerURL to delete it with a fresh token,
        /// and a failure there, including CreateToken throwing, gives -1.
        /// </summary>
        private int DeleteFile(int ServerID, int iServerType, string ServerURL, string FilePath, ref string ErrorOnFailure)
        {
            int iRetVal = -1;
            WrenchServer oSatelliteServer = null;

            try
            {
                if (iServerType == 0)
                {
                    if (File.Exists(FilePath))
                    {
                        File.Delete(FilePath);
                    }
                    iRetVal = 1;
                }
                else
                {
                    if (InitialiseSatelliteServer(ServerURL, ref oSatelliteServer, ref ErrorOnFailure) == 1)
                    {
                        if (oSatelliteServer.KillFile(CreateToken(), FilePath, ref ErrorOnFailure) == 1) iRetVal = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOnFailure = "Error during file deletion. ERROR : " + ex.Message;
                return iRetVal;
            }
            return iRetVal;
        }
    }
}
