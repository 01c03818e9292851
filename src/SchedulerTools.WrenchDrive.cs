/*
 * Grants Windows folder rights and publishes checkout information for the wrench drive of the
 * native server. It reads through GetData and writes through ExecuteSQL, and both wrap oTools on
 * its Native connection. UpdateWrenchDriveSecurity takes the pending affectivity rows (STATUS 0)
 * and turns each into rows of user, folder and right. It passes these to the Nucleus_GateWay
 * Windows security calls and then marks the affectivity rows done. ManageWrenchDriveCheckOutXml
 * runs only when the DOC_DIRTY flag is set: it writes the checked-out WREnt documents to
 * TEMP\Checkout.xml under the native share and clears the flag. The two methods map paths in
 * opposite directions: drive letter to share for security, share to drive letter for the XML.
 */
using Nucleus_GateWay;
using Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ZenteVik
{
    public partial class SchedulerTools
    {
        /// <summary>
        /// Handles every pending affectivity row of the native server and applies the resulting
        /// folder rights in one batch. It returns 1 whenever the first query succeeds and the
        /// native server ID is above zero, even if later lookups, gateway calls or updates fail,
        /// and -1 otherwise. There is no catch, so an exception reaches the caller after the
        /// finally block runs. sErr ends up holding the text from the last GetData or ExecuteSQL
        /// call, because both clear it on entry.
        /// </summary>
        public int UpdateWrenchDriveSecurity(ref string sErr)
        {
            string[] vasSqls = new string[1];
            string sDriveLetter = string.Empty;
            string sSharedFolderPath = string.Empty;
            string sFolderPath = string.Empty;
            string sUser = string.Empty;
            string sDomain = string.Empty;
            string sGridPath = string.Empty;
            string[] Result = null;
            int[] iStatus = new int[1];
            // WS_IDs of every work item seen for this server, used by the closing status update.
            List<int> lstServer = new List<int>();
            // roDS holds the work items, roDS1 the drive settings, roDS2 the Windows account
            // lookup, roDS3 the paths of the current work item and roDS4 the document file data.
            // roApplySecurity is the gateway schema that gets filled and applied, and roUserPaths
            // gathers the roDS3 rows across work items.
            DataSet roDS = null, roDS1 = null, roDS2 = null, roDS3 = null, roDS4 = null;
            DataSet roApplySecurity = null, roUserPaths = null;
            DataRow[] roRows = null;
            DataRow rwDoc;
            // Overwritten for each work item. TryParse sets them to 0 when a column value does not
            // parse.
            int iObjID = -1, iObjType = -1, iOpID = -1, iUserID = -1, iFileID = -1, iVaultType = -1, iWSID = -1;
            int iRetVal = -1;
            try
            {
                roDS = new DataSet();
                vasSqls = new string[1];
                // Work items are STATUS 0 rows of the status table joined to their affectivity
                // row. The join on SYS_CONFIG limits them to servers that appear there as a native
                // server.
                vasSqls[0] = string.Format(@"*,SELECT WDS.WS_ID,WDS.OBJECT_ID,WDS.OBJECT_TYPE,WDSS.SERVER_ID,WDS.OPERATION_ID,
                                        WDS.ORDER_ID,WDS.LOGIN_ID 
                                        FROM WRENCH_DRIVE_AFFECTIVITY WDS
                                        INNER JOIN WRENCH_DRIVE_AFFECTIVITY_STATUS WDSS ON WDS.WS_ID = WDSS.WS_ID 
                                        INNER JOIN SYS_CONFIG SC ON SC.NATIVE_SERVER_ID = WDSS.SERVER_ID 
                                        WHERE WDSS.STATUS= 0");
                iRetVal = GetData(vasSqls, ref roDS, ref sErr);
                Nucleus_GateWay oGateWay = new Nucleus_GateWay();
                int iNativeServerID = GetNativeServerID();
                // Both the query and a positive native server ID are required; otherwise the
                // method returns -1 without changing anything.
                if (iRetVal == 1 && iNativeServerID > 0)
                {
                    if (roDS != null && roDS.Tables.Count > 0 && roDS.Tables[0].Rows.Count > 0)
                    {

                        roDS1 = new DataSet();
                        vasSqls = new string[1];
                        // A disabled server, or one whose share path or drive letter is null or
                        // empty, yields no row here. Then no work item is processed and the method
                        // still returns 1.
                        vasSqls[0] = string.Format(@"*,SELECT SERVER_ID,WRENCH_DRIVE_SHARED_PATH,WRENCH_DRIVE_LETTER FROM SERVER_MST WHERE DISABLED = 0
                                                AND SERVER_ID = {0} AND ISNULL(WRENCH_DRIVE_SHARED_PATH, '') <> '' AND 
                                                ISNULL(WRENCH_DRIVE_LETTER, '') <> ''", iNativeServerID);
                        if (GetData(vasSqls, ref roDS1, ref sErr) == 1)
                        {
                            if (roDS1 != null && roDS1.Tables.Count > 0 && roDS1.Tables[0].Rows.Count > 0)
                            {
                                sDriveLetter = roDS1.Tables[0].Rows[0]["WRENCH_DRIVE_LETTER"].ToString();
                                // Puts the letter in drive form: "W" becomes "W:", while "W:"
                                // stays as it is.
                                if (!sDriveLetter.Contains(":") && sDriveLetter.Length > 0)
                                {
                                    sDriveLetter = sDriveLetter + ":";
                                }
                                sSharedFolderPath = roDS1.Tables[0].Rows[0]["WRENCH_DRIVE_SHARED_PATH"].ToString();

                                // Keeps only the work items addressed to this server, filtered in
                                // memory on SERVER_ID.
                                roRows = roDS.Tables[0].Select("SERVER_ID = " + iNativeServerID.ToString());
                                if (roRows.Length > 0)
                                {
                                    for (int i = 0; i < roRows.Length; i++)
                                    {
                                        int.TryParse(roRows[i]["OBJECT_ID"].ToString(), out iObjID);
                                        int.TryParse(roRows[i]["OBJECT_TYPE"].ToString(), out iObjType);
                                        int.TryParse(roRows[i]["OPERATION_ID"].ToString(), out iOpID);
                                        int.TryParse(roRows[i]["LOGIN_ID"].ToString(), out iUserID);
                                        int.TryParse(roRows[i]["WS_ID"].ToString(), out iWSID);
                                        // The WS_ID is recorded before any of the skips below. So
                                        // each work item of this server, including Document items
                                        // and items that produced no paths, is a candidate for the
                                        // closing status update.
                                        lstServer.Add(iWSID);
                                        
                                        // The domain of the process account filters DOMAIN_MACID.
                                        // Single quotes are doubled because the value is spliced
                                        // into SQL literals, e.g. AB'C becomes AB''C.
                                        sDomain = System.Environment.UserDomainName.Replace("'", "''");
                                        // Every object type except Document needs a Windows
                                        // account mapped for this domain. When none is found, the
                                        // work item is skipped and adds no paths.
                                        if (iObjType != (int)Enumerators.NucleusEnumerators.SecurityObjectType.Document)
                                        {
                                            //To get User Windows Name using User ID and Domain name                                    
                                            roDS2 = new DataSet();
                                            vasSqls = new string[1];
                                            vasSqls[0] = string.Format(@"*,SELECT UAD.WINDOWS_USER_NAME FROM USER_MSTR UM 
                                                                    INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME 
                                                                    WHERE UAD.DOMAIN_MACID = '" + sDomain + "' AND UM.LOGIN_ID = " + iUserID.ToString());
                                            iRetVal = GetData(vasSqls, ref roDS2, ref sErr);
                                            if (roDS2 != null && roDS2.Tables.Count > 0 && roDS2.Tables[0].Rows.Count > 0)
                                            {
                                                // Only the first matching account name is taken.
                                                sUser = roDS2.Tables[0].Rows[0]["WINDOWS_USER_NAME"].ToString();
                                            }
                                            else { continue; }
                                        }
                                        // Each branch below fills roDS3 with WINDOWS_USER_NAME,
                                        // FOLDER_PATH, SECURITY, WS_ID and SERVER_ID. SECURITY 0
                                        // or 1 is fixed in the SQL by the operation. WS_ID and
                                        // SERVER_ID are spliced in as constants so every row can
                                        // be traced to its work item later. An empty result skips
                                        // the work item.
                                        if (iObjType == (int)Enumerators.NucleusEnumerators.SecurityObjectType.UserOrder)
                                        {
                                            if (iOpID == (int)Enumerators.NucleusEnumerators.OperationUserOrder.Add)
                                            {
                                                //To get user static and log grid path
                                                roDS3 = new DataSet();
                                                vasSqls = new string[1];
                                                // Adding a user to an order unions the order's
                                                // static paths with its log folder paths for this
                                                // user and domain, all with SECURITY 0. UNION drops
                                                // duplicate rows.
                                                vasSqls[0] = string.Format(@"*,SELECT UAD.WINDOWS_USER_NAME,WDPS.STATIC_PATH AS FOLDER_PATH,0 AS SECURITY,{3} AS WS_ID,{4} AS SERVER_ID 
                                                                                FROM USER_MSTR UM 
                                                                                INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME
                                                                                INNER JOIN ORDER_RESOURCES ORES ON ORES.LOGIN_NAME = UM.LOGIN_NAME
                                                                                INNER JOIN WRENCH_DRIVE_PATH_STATIC WDPS ON ORES.ORDER_ID = WDPS.ORDER_ID
                                                                                WHERE ISNULL(WDPS.ORDER_ID,0) > 0 AND ORES.ORDER_ID = {0} AND UM.LOGIN_ID = {1}
                                                                                AND ISNULL(WDPS.STATIC_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{2}'
                                                                                UNION
                                                                                SELECT UAD.WINDOWS_USER_NAME,WDPL.FOLDER_PATH AS FOLDER_PATH,0 AS SECURITY,{3} AS WS_ID,{4} AS SERVER_ID 
                                                                                FROM USER_MSTR UM 
                                                                                INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME
                                                                                INNER JOIN ORDER_RESOURCES ORES ON ORES.LOGIN_NAME = UM.LOGIN_NAME
                                                                                INNER JOIN WRENCH_DRIVE_PATH_LOG WDPL ON WDPL.ORDER_ID = ORES.ORDER_ID
                                                                                WHERE ISNULL(WDPL.ORDER_ID,0) > 0 AND ORES.ORDER_ID = {0} AND UM.LOGIN_ID = {1}
                                                                                AND ISNULL(WDPL.FOLDER_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{2}'", iObjID, iUserID, sDomain, iWSID, iNativeServerID);
                                                iRetVal = GetData(vasSqls, ref roDS3, ref sErr);
                                                if (!(roDS3 != null && roDS3.Tables.Count >= 1 && roDS3.Tables[0].Rows.Count >= 1))
                                                { continue; }
                                            }
                                            else if (iOpID == (int)Enumerators.NucleusEnumerators.OperationUserOrder.NewUser)
                                            {
                                                //To get user static and log grid path
                                                vasSqls[0] = string.Format(@"*,SELECT UAD.WINDOWS_USER_NAME,WDPS.STATIC_PATH AS FOLDER_PATH,1 AS SECURITY,{3} AS WS_ID,{4} AS SERVER_ID   
                                                                                FROM USER_MSTR UM 
                                                                                INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME
                                                                                CROSS JOIN WRENCH_DRIVE_PATH_STATIC WDPS 
                                                                                WHERE ISNULL(WDPS.ORDER_ID,0) > 0 AND UM.LOGIN_ID = {1}
                                                                                AND ISNULL(WDPS.STATIC_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{2}'", iObjID, iUserID, sDomain, iWSID, iNativeServerID);
                                                iRetVal = GetData(vasSqls, ref roDS3, ref sErr);
                                                if (!(roDS3 != null && roDS3.Tables.Count >= 1 && roDS3.Tables[0].Rows.Count >= 1))
                                                {
                                                    continue;
                                                }
                                            }
                                        }
                                        else if (iObjType == (int)Enumerators.NucleusEnumerators.SecurityObjectType.Document)
                                        {
                                            //To Get the document path using docoument ID                                    
                                            roDS4 = new DataSet();
                                            vasSqls = new string[1];
                                            vasSqls[0] = string.Format(@"*,SELECT FI.FILE_ID,FI.VAULT_PATH,FI.VAULT_TYPE,FI.SOURCE_LOCATION FROM DOC_INFO DI
                                                                        INNER JOIN FILE_INDEX FI ON FI.FILE_ID = DI.FILE_ID	WHERE DI.IDOC_ID ={0}", iObjID);
                                            iRetVal = GetData(vasSqls, ref roDS4, ref sErr);
                                            if (roDS4 != null && roDS4.Tables.Count > 0 && roDS4.Tables[0].Rows.Count > 0)
                                            {
                                                int.TryParse(roDS4.Tables[0].Rows[0]["VAULT_TYPE"].ToString(), out iVaultType);
                                                // Only documents stored in the WREnt vault with a
                                                // positive FILE_ID are handled here; others are
                                                // passed over.
                                                if (iVaultType == (int)Enumerators.NucleusEnumerators.VaultType.WREnt)
                                                {
                                                    int.TryParse(roDS4.Tables[0].Rows[0]["FILE_ID"].ToString(), out iFileID);
                                                    if (iFileID > 0)
                                                    {
                                                        sGridPath = roDS4.Tables[0].Rows[0]["VAULT_PATH"].ToString();
                                                        oGateWay = new Nucleus_GateWay();
                                                        // The gateway reports the file's current wrench
                                                        // drive folder. The document is managed only when
                                                        // that folder and VAULT_PATH are both non-empty and
                                                        // differ, e.g. "W:\A" against "W:\B".
                                                        if (oGateWay.GetWrenchDrivePath(iFileID, ref sFolderPath, ref sErr) == Enumerators.NucleusEnumerators.ReturnCode_Nucleus.Success)
                                                        {
                                                            if (sFolderPath.Length > 0 && sGridPath.Length > 0 && sGridPath != sFolderPath)
                                                            {
                                                                oGateWay = new Nucleus_GateWay();
                                                                if (oGateWay.ManageWrenchDriveDocument(iFileID, ref sErr) == 1)
                                                                {
                                                                    Result = new string[1];
                                                                    // Marks this Document work item done straight away,
                                                                    // apart from the batch. Its WS_ID is still in
                                                                    // lstServer, so the closing update may set it again.
                                                                    Result[0] = "UPDATE WRENCH_DRIVE_AFFECTIVITY_STATUS SET STATUS = 1 WHERE WS_ID = " + iWSID.ToString() + "AND SERVER_ID = " + iNativeServerID.ToString() + "";
                                                                    ExecuteSQL(Result, ref iStatus, ref sErr);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (iObjType == (int)Enumerators.NucleusEnumerators.SecurityObjectType.UserGroup)
                                        {
                                            // Add and AddUserInGroup give SECURITY 0 on static and
                                            // log paths reached through the user's groups where
                                            // CAN_VIEW_WORK_IN_PROGRESS = 1. NewUserGroup uses the
                                            // same joins with CAN_VIEW_WORK_IN_PROGRESS <> 1 and
                                            // SECURITY 1.
                                            if (iOpID == (int)Enumerators.NucleusEnumerators.OperationUserGroup.Add || iOpID == (int)Enumerators.NucleusEnumerators.OperationUserGroup.AddUserInGroup)
                                            {
                                                //To get user static and log grid path
                                                roDS3 = new DataSet();
                                                vasSqls = new string[1];
                                                vasSqls[0] = string.Format(@"*,SELECT UAD.WINDOWS_USER_NAME,WDPS.STATIC_PATH AS FOLDER_PATH,0 AS SECURITY,{2} AS WS_ID,{3} AS SERVER_ID 
                                                                            FROM USER_MSTR UM INNER JOIN USERS_IN_GROUP UIG ON UIG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER_GRP SGU ON SGU.USER_GROUP_ID = UIG.GROUP_CODE
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UAD.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_STATIC WDPS ON SGU.GENO_KEY = WDPS.GENO_KEY
                                                                            WHERE  UM.LOGIN_ID = {0} AND  SGU.CAN_VIEW_WORK_IN_PROGRESS = 1 
                                                                            AND ISNULL(WDPS.STATIC_PATH,'') <> ''  AND UAD.DOMAIN_MACID = '{1}'
                                                                            UNION
                                                                            SELECT UAD.WINDOWS_USER_NAME,WDPL.FOLDER_PATH AS FOLDER_PATH,0 AS SECURITY,{2} AS WS_ID,{3} AS SERVER_ID 
                                                                            FROM USER_MSTR UM INNER JOIN USERS_IN_GROUP UIG ON UIG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER_GRP SGU ON SGU.USER_GROUP_ID = UIG.GROUP_CODE
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UAD.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_LOG WDPL ON SGU.GENO_KEY = WDPL.GENO_KEY
                                                                            WHERE  UM.LOGIN_ID = {0} AND  SGU.CAN_VIEW_WORK_IN_PROGRESS = 1 
                                                                            AND ISNULL(WDPL.FOLDER_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{1}'", iUserID, sDomain, iWSID, iNativeServerID);

                                                iRetVal = GetData(vasSqls, ref roDS3, ref sErr);
                                                if (!(roDS3 != null && roDS3.Tables.Count >= 1 && roDS3.Tables[0].Rows.Count >= 1))
                                                { continue; }
                                            }
                                            else if (iOpID == (int)Enumerators.NucleusEnumerators.OperationUserGroup.NewUserGroup)
                                            {
                                                //To get user static and log grid path
                                                roDS3 = new DataSet();
                                                vasSqls = new string[1];
                                                vasSqls[0] = string.Format(@"*,SELECT UAD.WINDOWS_USER_NAME,WDPS.STATIC_PATH AS FOLDER_PATH,1 AS SECURITY,{2} AS WS_ID,{3} AS SERVER_ID  
                                                                            FROM USER_MSTR UM INNER JOIN USERS_IN_GROUP UIG ON UIG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER_GRP SGU ON SGU.USER_GROUP_ID = UIG.GROUP_CODE
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UAD.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_STATIC WDPS ON SGU.GENO_KEY = WDPS.GENO_KEY
                                                                            WHERE  UM.LOGIN_ID = {0} AND  SGU.CAN_VIEW_WORK_IN_PROGRESS <> 1 
                                                                            AND ISNULL(WDPS.STATIC_PATH,'') <> ''  AND UAD.DOMAIN_MACID = '{1}'
                                                                            UNION
                                                                            SELECT UAD.WINDOWS_USER_NAME,WDPL.FOLDER_PATH AS FOLDER_PATH,1 AS SECURITY,{2} AS WS_ID,{3} AS SERVER_ID  
                                                                            FROM USER_MSTR UM INNER JOIN USERS_IN_GROUP UIG ON UIG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER_GRP SGU ON SGU.USER_GROUP_ID = UIG.GROUP_CODE
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UAD.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_LOG WDPL ON SGU.GENO_KEY = WDPL.GENO_KEY
                                                                            WHERE  UM.LOGIN_ID = {0} AND  SGU.CAN_VIEW_WORK_IN_PROGRESS <> 1 
                                                                            AND ISNULL(WDPL.FOLDER_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{1}'", iUserID, sDomain, iWSID, iNativeServerID);
                                                iRetVal = GetData(vasSqls, ref roDS3, ref sErr);
                                                if (!(roDS3 != null && roDS3.Tables.Count >= 1 && roDS3.Tables[0].Rows.Count >= 1))
                                                { continue; }
                                            }
                                        }
                                        else if (iObjType == (int)Enumerators.NucleusEnumerators.SecurityObjectType.UserGENO)
                                        {
                                            //To get user static and log grid path
                                            if (iOpID == (int)Enumerators.NucleusEnumerators.OperationUserGeno.Add)
                                            {
                                                roDS3 = new DataSet();
                                                vasSqls = new string[1];
                                                vasSqls[0] = string.Format(@"*,SELECT UAD.WINDOWS_USER_NAME,WDPS.STATIC_PATH AS FOLDER_PATH,0 AS SECURITY,{3} AS WS_ID,{4} AS SERVER_ID 
                                                                            FROM USER_MSTR UM 
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER SG ON SG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_STATIC WDPS ON SG.GENO_KEY = WDPS.GENO_KEY
                                                                            WHERE UM.LOGIN_ID = {0} AND ISNULL(WDPS.STATIC_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{1}' 
                                                                            AND SG.GENO_KEY = {2} AND SG.CAN_VIEW_WORK_IN_PROGRESS = 1
                                                                            UNION
                                                                            SELECT UAD.WINDOWS_USER_NAME,WDPL.FOLDER_PATH AS FOLDER_PATH,0 AS SECURITY,{3} AS WS_ID,{4} AS SERVER_ID 
                                                                            FROM USER_MSTR UM 
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER SG ON SG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_LOG WDPL ON SG.GENO_KEY = WDPL.GENO_KEY
                                                                            WHERE UM.LOGIN_ID = {0} AND ISNULL(WDPL.FOLDER_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{1}'
                                                                            AND SG.GENO_KEY = {2} AND SG.CAN_VIEW_WORK_IN_PROGRESS = 1", iUserID, sDomain, iObjID, iWSID, iNativeServerID);
                                                iRetVal = GetData(vasSqls, ref roDS3, ref sErr);
                                                if (!(roDS3 != null && roDS3.Tables.Count >= 1 && roDS3.Tables[0].Rows.Count >= 1))
                                                { continue; }
                                            }
                                            else if (iOpID == (int)Enumerators.NucleusEnumerators.OperationUserGeno.New)
                                            {
                                                roDS3 = new DataSet();
                                                vasSqls = new string[1];
                                                vasSqls[0] = string.Format(@"*,SELECT UAD.WINDOWS_USER_NAME,WDPS.STATIC_PATH AS FOLDER_PATH,1 AS SECURITY,{3} AS WS_ID,{4} AS SERVER_ID
                                                                            FROM USER_MSTR UM 
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER SG ON SG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_STATIC WDPS ON SG.GENO_KEY = WDPS.GENO_KEY
                                                                            WHERE UM.LOGIN_ID = {0} AND ISNULL(WDPS.STATIC_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{1}' 
                                                                            AND SG.GENO_KEY = {2} AND SG.CAN_VIEW_WORK_IN_PROGRESS <> 1 
                                                                            UNION
                                                                            SELECT UAD.WINDOWS_USER_NAME,WDPL.FOLDER_PATH AS FOLDER_PATH,1 AS SECURITY,{3} AS WS_ID,{4} AS SERVER_ID
                                                                            FROM USER_MSTR UM 
                                                                            INNER JOIN USER_AUTHENTICATION_DETAILS UAD ON UM.LOGIN_NAME = UAD.LOGIN_NAME
                                                                            INNER JOIN SEC_GENEALOGY_USER SG ON SG.LOGIN_NAME = UM.LOGIN_NAME
                                                                            INNER JOIN WRENCH_DRIVE_PATH_LOG WDPL ON SG.GENO_KEY = WDPL.GENO_KEY
                                                                            WHERE UM.LOGIN_ID = {0} AND ISNULL(WDPL.FOLDER_PATH,'') <> '' AND UAD.DOMAIN_MACID = '{1}' 
                                                                            AND SG.GENO_KEY = {2} AND SG.CAN_VIEW_WORK_IN_PROGRESS <> 1 ", iUserID, sDomain, iObjID, iWSID, iNativeServerID);
                                                iRetVal = GetData(vasSqls, ref roDS3, ref sErr);
                                                if (!(roDS3 != null && roDS3.Tables.Count >= 1 && roDS3.Tables[0].Rows.Count >= 1))
                                                { continue; }
                                            }
                                        }
                                        // Gathers the rows into roUserPaths. The first non-empty
                                        // result is copied, and later ones are merged in with
                                        // DataSet.Merge.
                                        if (roDS3 != null && roDS3.Tables.Count > 0 && roDS3.Tables[0].Rows.Count > 0)
                                        {
                                            if (!(roUserPaths != null && roUserPaths.Tables.Count >= 1 && roUserPaths.Tables[0].Rows.Count >= 1))
                                            {
                                                roUserPaths = roDS3.Copy();
                                            }
                                            else
                                            {
                                                roUserPaths.Merge(roDS3);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The batch step runs only when at least one work item produced rows.
                        if (roUserPaths != null && roUserPaths.Tables.Count > 0 && roUserPaths.Tables[0].Rows.Count > 0)
                        {
                            oGateWay = new Nucleus_GateWay();
                            // The gateway supplies the schema dataset. The code below needs it to
                            // contain INPUT_DIRECTORY and INPUT_USER_SECURITY tables.
                            oGateWay.GetSchemaApplyWindowsSecurity(ref roApplySecurity, ref sErr);

                            // WS_ID and SERVER_ID are added when the schema lacks them, so each
                            // directory row carries its work item and server to the closing status
                            // update.
                            if (!roApplySecurity.Tables["INPUT_DIRECTORY"].Columns.Contains("WS_ID"))
                            {
                                roApplySecurity.Tables["INPUT_DIRECTORY"].Columns.Add("WS_ID", typeof(int));
                            }
                            if (!roApplySecurity.Tables["INPUT_DIRECTORY"].Columns.Contains("SERVER_ID"))
                            {
                                roApplySecurity.Tables["INPUT_DIRECTORY"].Columns.Add("SERVER_ID", typeof(int));
                            }

                            // Each collected row becomes one INPUT_DIRECTORY row and one
                            // INPUT_USER_SECURITY row that share PROCESS_ID i + 1, pairing a
                            // folder with its user and right. The first row gets 1 and the third
                            // gets 3.
                            for (int i = 0; i < roUserPaths.Tables[0].Rows.Count; i++)
                            {
                                rwDoc = roApplySecurity.Tables["INPUT_DIRECTORY"].NewRow();
                                rwDoc["PROCESS_ID"] = i + 1;
                                sFolderPath = roUserPaths.Tables[0].Rows[i]["FOLDER_PATH"].ToString();
                                // Addresses the folder through the share. With shared path
                                // \\srv\share, W:\Orders\12 becomes \\srv\share\Orders\12. Replace
                                // changes every occurrence of the letter.
                                if (sFolderPath.Contains(sDriveLetter))
                                {
                                    sFolderPath = sFolderPath.Replace(sDriveLetter, sSharedFolderPath);
                                }
                                rwDoc["DIRECTORY_PATH"] = sFolderPath;
                                rwDoc["WS_ID"] = roUserPaths.Tables[0].Rows[i]["WS_ID"];
                                rwDoc["SERVER_ID"] = roUserPaths.Tables[0].Rows[i]["SERVER_ID"];
                                roApplySecurity.Tables["INPUT_DIRECTORY"].Rows.Add(rwDoc);

                                rwDoc = roApplySecurity.Tables["INPUT_USER_SECURITY"].NewRow();
                                rwDoc["PROCESS_ID"] = i + 1;
                                rwDoc["WINDOWS_USER_NAME"] = roUserPaths.Tables[0].Rows[i]["WINDOWS_USER_NAME"].ToString();

                                // SECURITY 0 gives WINDOWS_RIGHT 1 with ACCESS_TYPE 0. Any other
                                // value, including 1, gives WINDOWS_RIGHT 0 with ACCESS_TYPE 1.
                                if (roUserPaths.Tables[0].Rows[i]["SECURITY"].ToString().Trim() == "0")//Read Write
                                {
                                    rwDoc["WINDOWS_RIGHT"] = 1;
                                    rwDoc["ACCESS_TYPE"] = 0;
                                }
                                else//Read Only
                                {
                                    rwDoc["WINDOWS_RIGHT"] = 0;
                                    rwDoc["ACCESS_TYPE"] = 1;
                                }

                                roApplySecurity.Tables["INPUT_USER_SECURITY"].Rows.Add(rwDoc);
                            }
                            // ApplyWindowsSecurity is called only when the first table of the
                            // schema dataset has rows. Which table that is depends on the order in
                            // which the gateway returns them.
                            if (roApplySecurity != null && roApplySecurity.Tables.Count > 0 && roApplySecurity.Tables[0].Rows.Count > 0)
                            {
                                oGateWay.ApplyWindowsSecurity(ref roApplySecurity, ref sErr);
                            }
                            // Builds one UPDATE per recorded WS_ID. The check inside does not
                            // change during the loop, so either every WS_ID gets an UPDATE or none
                            // does.
                            if (lstServer.Count > 0)
                            {
                                Result = new string[lstServer.Count];
                                for (int i = 0; i < lstServer.Count; i++)
                                {
                                    roRows = null;
                                    // _PROCESS_STATUS_ is read from INPUT_DIRECTORY after
                                    // ApplyWindowsSecurity. A value of -1 on any directory blocks
                                    // every update, and SERVER_ID is taken from the first row with
                                    // status 1.
                                    roRows = roApplySecurity.Tables["INPUT_DIRECTORY"].Select("_PROCESS_STATUS_ = -1");
                                    if (roRows.Length < 1)
                                    {
                                        roRows = roApplySecurity.Tables["INPUT_DIRECTORY"].Select("_PROCESS_STATUS_ = 1");
                                        Result[i] = "UPDATE WRENCH_DRIVE_AFFECTIVITY_STATUS SET STATUS = 1 WHERE WS_ID = " + lstServer[i] + " AND SERVER_ID = " + roRows[0]["SERVER_ID"];
                                    }
                                }
                                // All statements go to ExecuteSQL in one array. Its result is
                                // overwritten with 1 below.
                                iRetVal = ExecuteSQL(Result, ref iStatus, ref sErr);
                            }
                        }
                    }
                    iRetVal = 1;
                }
                else
                {
                    iRetVal = -1;
                }
            }
            finally
            {
                // Clearing the locals does not affect the return value, which is already fixed.
                vasSqls = null;
                sDriveLetter = string.Empty;
                sSharedFolderPath = string.Empty;
                sFolderPath = string.Empty;
                sUser = string.Empty;
                sDomain = string.Empty;
                sGridPath = string.Empty;
                Result = null;
                iStatus = null;
                roDS = null;
                roDS1 = null;
                roDS2 = null;
                roDS3 = null;
                roDS4 = null;
                roApplySecurity = null;
                roUserPaths = null;
                roRows = null;
            }
            return iRetVal;
        }
        /// <summary>
        /// <remarks>
        /// Get the Documents Which are CheckedOut
        /// Make an XML File, Save at "Share Path" and Update the Dirty Status of the Server
        /// </remarks>
        /// </summary>
        /// <returns></returns>
        public int ManageWrenchDriveCheckOutXml(ref string sErr)
        {
            // Returns 1 when the flag is not set or no enabled server exists; otherwise it returns
            // the ExecuteSQL result of the flag update. On an exception the message goes to sErr,
            // and whatever iRetVal holds at that moment is returned.
            string[] vasSqls = new string[1];
            string sFolderPath = string.Empty;
            string sDriveLetter = string.Empty;
            string sSharedFolderPath = string.Empty;
            string sXmlPthStandard = string.Empty;
            string sXmlPath = string.Empty;
            DataSet roDocXml = null, roServer = null, roData = null, roDocs = null;
            DataRow[] roRows = null;
            DataRow rwDocs;
            int[] iStatus = new int[1];
            string[] Result = null;
            int iRetVal = -1;
            // iServerID is the native server, and iServerId is the server of the document in the
            // loop. iDocDirty stays -1 when no status row exists, which counts as not dirty.
            int iServerID = -1, iServerId = -1, iDocDirty = -1;
            try
            {
                try
                {
                    Nucleus_GateWay oGateWay = new Nucleus_GateWay();
                    iServerID = GetNativeServerID(); 

                    roData = new DataSet();
                    vasSqls = new string[1];
                    // Reads the native server's dirty flag; only the first row is used.
                    vasSqls[0] = string.Format(@"*,SELECT DOC_DIRTY FROM SERVER_OBJECT_DIRTY_STATUS WHERE SERVER_ID = {0}", iServerID);
                    iRetVal = GetData(vasSqls, ref roData, ref sErr);
                    if (roData != null && roData.Tables.Count > 0 && roData.Tables[0].Rows.Count > 0)
                    {
                        int.TryParse(roData.Tables[0].Rows[0]["DOC_DIRTY"].ToString(), out iDocDirty);
                    }

                    // Any value other than BooleanTypes.Yes ends the method with 1 and writes
                    // nothing.
                    if (iDocDirty == (int)Enumerators.NucleusEnumerators.BooleanTypes.Yes)
                    {
                        roServer = new DataSet();
                        vasSqls = new string[1];
                        vasSqls[0] = string.Format(@"*,SELECT SERVER_ID,WRENCH_DRIVE_SHARED_PATH,WRENCH_DRIVE_LETTER FROM SERVER_MST WHERE DISABLED = 0");
                        iRetVal = GetData(vasSqls, ref roServer, ref sErr);
                        // With no enabled server the method returns 1 and DOC_DIRTY stays set, so
                        // a later run tries again.
                        if (roServer == null || roServer.Tables.Count == 0 || roServer.Tables[0].Rows.Count == 0)
                        {
                            iRetVal = 1;
                            return iRetVal;
                        }

                        roDocs = new DataSet();
                        vasSqls = new string[1];
                        // Every checked-out document in the WREnt vault across all servers, not
                        // only the native one.
                        vasSqls[0] = string.Format(@"*,SELECT DI.IDOC_ID,FI.COUT_BY,FI.COUT_ON,FI.VAULT_PATH,FI.SERVER_ID FROM 
                                                DOC_INFO DI INNER JOIN FILE_INDEX FI ON DI.FILE_ID = FI.FILE_ID 
                                                WHERE FI.VAULT_TYPE = {0} AND FI.IS_CHECKEDOUT = 1", (int)Enumerators.NucleusEnumerators.VaultType.WREnt);
                        iRetVal = GetData(vasSqls, ref roDocs, ref sErr);
                        if (roDocs != null && roDocs.Tables.Count > 0 && roDocs.Tables[0].Rows.Count > 0)
                        {
                            for (int i = 0; i < roDocs.Tables[0].Rows.Count; i++)
                            {
                                sFolderPath = roDocs.Tables[0].Rows[i]["VAULT_PATH"].ToString();
                                int.TryParse(roDocs.Tables[0].Rows[i]["SERVER_ID"].ToString(), out iServerId);
                                // Each path is translated with the drive settings of the server
                                // that stores the document. A document whose server is disabled or
                                // missing keeps its path and is still written to the XML.
                                roRows = roServer.Tables[0].Select("SERVER_ID = " + iServerId.ToString());
                                if (roRows.Length > 0)
                                {
                                    sSharedFolderPath = roRows[0]["WRENCH_DRIVE_SHARED_PATH"].ToString();
                                    sDriveLetter = roRows[0]["WRENCH_DRIVE_LETTER"].ToString();
                                    if (sSharedFolderPath.Length > 0 && sDriveLetter.Length > 0)
                                    {
                                        // Maps the share back to drive form, the reverse of the
                                        // mapping in UpdateWrenchDriveSecurity. With share
                                        // \\srv\share and letter W, \\srv\share\A\b.txt becomes
                                        // W:\A\b.txt. The colon is appended here without checking.
                                        if (sFolderPath.Contains(sSharedFolderPath))
                                        {
                                            sDriveLetter = sDriveLetter + ":";
                                            sFolderPath = sFolderPath.Replace(sSharedFolderPath, sDriveLetter);
                                        }
                                    }
                                    roDocs.Tables[0].Rows[i]["VAULT_PATH"] = sFolderPath;
                                }
                                sFolderPath = string.Empty;
                            }
                            // Marks the edited paths as unchanged; the values themselves stay as
                            // rewritten.
                            roDocs.AcceptChanges();
                        }

                        // With no checked-out documents, an XML with no rows is still written and
                        // the flag cleared. A result with no table at all throws on the next line
                        // and ends in the catch.
                        roDocXml = CreateDataSetForOdsXml();
                        for (int i = 0; i < roDocs.Tables[0].Rows.Count; i++)
                        {
                            // LOCALPATH is left empty. ISCHECKOUT goes into a string column, so it
                            // is stored as the text of BooleanTypes.Yes.
                            rwDocs = roDocXml.Tables[0].NewRow();
                            rwDocs["ISCHECKOUT"] = (int)Enumerators.NucleusEnumerators.BooleanTypes.Yes;
                            rwDocs["CHECKOUTBY"] = roDocs.Tables[0].Rows[i]["COUT_BY"];
                            rwDocs["CHECKOUTON"] = roDocs.Tables[0].Rows[i]["COUT_ON"];
                            rwDocs["PATH"] = roDocs.Tables[0].Rows[i]["VAULT_PATH"];
                            rwDocs["IDOC_ID"] = roDocs.Tables[0].Rows[i]["IDOC_ID"];
                            roDocXml.Tables[0].Rows.Add(rwDocs);
                        }
                        roDocXml.AcceptChanges();

                        //Get the Shared Path of Native Server
                        roRows = roServer.Tables[0].Select("SERVER_ID = " + iServerID.ToString());
                        // The file goes under the native server's share path.
                        if (roRows.Length > 0)
                        {
                            sSharedFolderPath = roRows[0]["WRENCH_DRIVE_SHARED_PATH"].ToString();
                        }

                        // TEMP is created under the share if missing. For \\srv\share the file is
                        // \\srv\share\TEMP\Checkout.xml, and WriteXml replaces any file already
                        // there.
                        sXmlPthStandard = System.IO.Path.Combine(sSharedFolderPath, "TEMP");
                        if (!System.IO.Directory.Exists(sXmlPthStandard))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(new string[] { sXmlPthStandard }));
                        }
                        sXmlPath = System.IO.Path.Combine(sXmlPthStandard, "Checkout.xml");
                        roDocXml.WriteXml(sXmlPath);

                        //Update the Dirty Status
                        iStatus = new int[1];
                        Result = new string[1];
                        // The flag is cleared only after the file has been written. A failure
                        // before this line leaves DOC_DIRTY set for the next run.
                        Result[0] = "UPDATE SERVER_OBJECT_DIRTY_STATUS SET DOC_DIRTY = 0 " + " WHERE SERVER_ID = " + iServerID.ToString();
                        iRetVal = ExecuteSQL(Result, ref iStatus, ref sErr);
                    }
                    else
                    {
                        iRetVal = 1;
                        return iRetVal;
                    }
                }
                catch (Exception Ex)
                {
                    // Returns whatever iRetVal holds at this point, such as the result of the last
                    // GetData call.
                    sErr = Ex.Message;
                    return iRetVal;
                }
            }
            finally
            {
                // Runs on every return path above, including the early returns.
                vasSqls = null;
                Result = null;
                iStatus = null;
                sFolderPath = string.Empty;
                sDriveLetter = string.Empty;
                sSharedFolderPath = string.Empty;
                sXmlPthStandard = string.Empty;
                roDocXml = null;
                roServer = null;
                roData = null;
                roRows = null;
            }
            return iRetVal;
        }

        /// <summary>
        /// <remarks>
        /// Create DataSet for Write .XML file
        /// </remarks>
        /// </summary>
        /// <returns></returns>
        private DataSet CreateDataSetForOdsXml()
        {
            // The table is added without a name, so the collection gives it a default name, which
            // WriteXml uses for each row element.
            DataSet roDS = new DataSet();
            roDS.Tables.Add(new DataTable());

            roDS.Tables[0].Columns.Add("PATH", typeof(string));
            roDS.Tables[0].Columns.Add("LOCALPATH", typeof(string));
            roDS.Tables[0].Columns.Add("CHECKOUTBY", typeof(string));
            roDS.Tables[0].Columns.Add("CHECKOUTON", typeof(string));
            roDS.Tables[0].Columns.Add("ISCHECKOUT", typeof(string));
            // IDOC_ID is the only integer column. The others are strings, so values put into them
            // are stored as text.
            roDS.Tables[0].Columns.Add("IDOC_ID", typeof(int));
            // Leaves an empty schema with no pending changes, ready for the rows added by the
            // caller.
            roDS.AcceptChanges();
            return roDS;
        }

        /// <summary>
        /// Runs the query array through oTools on its Native connection and fills roDS. Any result
        /// other than 1 becomes -1, so callers only see 1 or -1. rsErr is cleared first, so after
        /// success it is empty; an exception leaves -1 and its message in rsErr.
        /// </summary>
        public int GetData(string[] vsSqls, ref DataSet roDS, ref string rsErr)
        {
            int iRetVal = -1;
            rsErr = "";
            try
            {
                iRetVal = oTools.GetData(oTools.Native, vsSqls, ref roDS, ref rsErr);
                if (iRetVal != 1)
                {
                    iRetVal = -1;
                }
            }
            catch (Exception Ex)
            {
                rsErr = Ex.Message;
            }
            return iRetVal;
        }

        /// <summary>
        /// Sends every statement in a single oTools call and returns oTools' positive result
        /// unchanged, not only 1, or -1 on failure. Only rsStatus[0] is written, so the array needs
        /// at least one element: 1 on success, -1 on a non-positive result, and unchanged on an
        /// exception. An empty array is rejected with a message and -1 without calling oTools.
        /// Messages written to vasMsg are not passed back.
        /// </summary>
        public int ExecuteSQL(string[] vsSqls, ref int[] rsStatus, ref string rsErr)
        {
            int iRetVal = -1;
            int n = 0;
            n = vsSqls.Length;
            string[] vasMsg = new string[1];
            rsErr = "";

            if (n == 0)
            {
                rsErr = "No SQL Specified!";
            }
            else
            {
                try
                {
                    iRetVal = oTools.ExecuteSQL(oTools.Native, vsSqls, ref vasMsg, ref rsErr);
                    if (iRetVal > 0)
                    {
                        rsStatus[0] = 1;
                    }
                    else
                    {
                        rsStatus[0] = -1;
                        iRetVal = -1;
                    }
                }
                catch (Exception Ex)
                {
                    rsErr = Ex.Message;
                    iRetVal = -1;
                }
            }
            return iRetVal;
        }
    }
}
