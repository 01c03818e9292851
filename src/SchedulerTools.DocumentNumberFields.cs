/*
 * Builds a field map for one document as a one-table DataSet in which each FIELD_NAME key holds
 * one VALUE, for a given view id and view type. Values come first from the DEFAULT_VALUE and
 * DEFAULT_VALUE_INTERNAL columns of the matching property rows. Others come from GetData lookups:
 * the project number, the user's discipline and initial, the level data, the custom-flow count and
 * the DOC_ORIGIN fallback. Each field is written the same way: Rows.Find on the key, then the
 * found row is updated or a new row is added, followed by AcceptChanges. A non-empty DOC_NO
 * property ends the work before the map table exists, and any exception is caught and discarded,
 * so the map keeps only what was written before it; the caller's project id may also be changed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using System.Net.Mail;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
namespace ZenteVik
    {
    public partial class SchedulerTools
        {
        /// <summary>
        /// Fills oDsMapFields with FIELD_NAME/VALUE rows for one document and view. A genealogy key
        /// of -1 skips the level query, LEAF_LEVEL and the template read, but the DOC_ORIGIN
        /// fallback queries still use the key as given. iPropertyViewValue and iViewType select
        /// which rows of table 0 of oDsDOCpropCommon apply. iProjectID is both read and written: a
        /// value of 0 or less is replaced, and its final value feeds the ORDER_MASTER lookup and
        /// decides whether the custom-flow count runs.
        /// </summary>
        private void DisplayDocumentNumber( int iDOC_GENO_Key, ref int iProjectID, DataSet oDsDOCpropCommon, ref DataSet oDsMapFields, int iPropertyViewValue,int iViewType )
            {
            // Holds the result of the most recent GetData call that assigns it. Only the
            // DOC_ORIGIN fallback queries test it, throwing when it is not 1; the other calls that
            // set it leave it unchecked.
            int iRetStatus = -1;
            int nTKey = 0;
            // The incoming value is dropped here, so the caller always receives a DataSet built
            // during this call. Even the early return for an existing DOC_NO hands back this new
            // DataSet, which has no table at that point.
            oDsMapFields = new DataSet();

            // Set to 1, this selects the create-form field set and the template lookup below.
            // The non-create field set writes its fields only when this is 0.
            int iIsCreateForm = 1;

            // Receives the discipline query result and, when a genealogy key is given, the level
            // query result. Later steps reach these tables by the names assigned right after the
            // query runs.
            DataSet oDsDefault = new DataSet();

            DataSet oDsLevelCodeInfo = new DataSet();
            DataSet oDsDISPLNCodeInfo = new DataSet();

            // Slot 0 always holds the discipline query. Slot 1 is filled only when a genealogy key
            // is given, and the table names given below assume this same order.
            string[] arrSql = new string[2];
            // Shared by the GetData calls that pass it. The DOC_ORIGIN fallback throws it as the
            // exception message when a query does not return 1.
            string strErrorMessage = string.Empty;

            string strDoc_No = string.Empty;
            string strSubject = string.Empty;
            // Both stay -1 unless a LEVEL_CODE_INFO row is read. int.TryParse writes 0 when the
            // text is not a number, so an empty CAN_CHANGE_NUM_LOGIC or DOC_NUM_TMPL_ID turns -1
            // into 0, not back into -1.
            int iCodeMode = -1;
            int iCodeTmplID = -1;
            int nNoOfRev = 0;
            bool bIsPropertyCustomFlow = false;

            string strDocNO = string.Empty;
            string strProjNO = string.Empty;
            string strTransNO = string.Empty;
            string strMailDirection = string.Empty;
            string strSheetNo = string.Empty;
            string strOriginatorCode = string.Empty;
            // Stays -1 throughout this method, so the template condition further down depends only
            // on the genealogy key and the custom-flow flag.
            int nDocTKey = -1;
            string strSysCode = string.Empty;
            string strRevNoValue = string.Empty;
            string strRevNo = string.Empty;
            string strTransNoValue = string.Empty;
            // Starts as default(DateTime), the first day of year one. A missing or unparseable
            // EXT_AGENCY_TRN_RCPT_DATE leaves that same value, since DateTime.TryParse also writes
            // the default on failure.
            DateTime dtTransRcvDate;
            dtTransRcvDate = new DateTime();
            string strReplyDate = string.Empty;
            string strLetterDate = string.Empty;
            string strIssueDate = string.Empty;
            string strCorrRcvDate = string.Empty;
            string strExpReplyRcvDate = string.Empty;
            string strReplyRequired = string.Empty;
            string strReplyRcvedBy = string.Empty;
            string strToBeRepliedBy = string.Empty;
            string strCorrRefNo = string.Empty;
            DataSet oDSProjNo = new DataSet();
            // This fixed login is used in both USER_MSTR queries, for the discipline and for the
            // initial, and is also written to the map as LOGIN_NAME.
            string strLoginName = "ADMIN";
            // Any exception from here on is caught and discarded at the end, including the ones
            // thrown on purpose in the DOC_ORIGIN fallback. The method then returns normally, with
            // the map holding only the fields written before the failure.
            try
                {
            
                // Turns any id of 0 or less into -2. Because -2 is still not positive, the
                // ORDER_ID property steps below may still replace it. For example, an entry value
                // of 0 becomes -2, and then becomes 57 when the property's internal value is "57".
                if ( iProjectID <= 0 ) { iProjectID = -2; }

                // Slot 0 asks USER_MSTR for the discipline code of the fixed login. The first row
                // of its result later becomes the DISPLN_CODE field.
                arrSql[0] = "*,SELECT DISPLN_CODE FROM USER_MSTR WHERE LOGIN_NAME='" + strLoginName + "'";
                // This query is sent only with a real genealogy key. Its first row supplies
                // LEVEL_CODE for LEAF_LEVEL, DOC_ORIGIN_CODE, and the template id and code mode.
                // With a key of -1, slot 1 stays null.
                if ( iDOC_GENO_Key != -1 ) { arrSql[1] = "*,SELECT GN.LEVEL_CODE, DOM.CODE AS DOC_ORIGIN_CODE,DL.DOC_NUM_TMPL_ID,DL.CAN_CHANGE_NUM_LOGIC FROM GENEALOGY GN INNER JOIN DP_LEVEL_DOC DL on DL.GENO_KEY=GN.GENO_KEY INNER JOIN DOC_ORG_MSTR DOM ON DOM.ID=DL.DOC_ORIGIN_CODE WHERE GN.GENO_KEY = " + iDOC_GENO_Key.ToString(); }

                // The tables are renamed only when GetData returns 1. The DISPLN_CODE, LEAF_LEVEL,
                // template and DOC_ORIGIN_CODE steps find the tables by these names, so the names
                // here and there must agree.
                if ( GetData( arrSql, ref oDsDefault, ref strErrorMessage )==1 )
                    {
                    if ( oDsDefault != null && oDsDefault.Tables.Count > 0 )
                        {
                        oDsDefault.Tables[0].TableName = "DISPLN_CODE_INFO";
                        // A second table exists only when slot 1 held the level query. Without it,
                        // each later step that needs level data skips its work.
                        if ( oDsDefault.Tables.Count > 1 )
                            oDsDefault.Tables[1].TableName = "LEVEL_CODE_INFO";
                        }
                    }
                DataRow[] dRow = null;

                // All property defaults are read only when table 0 has rows. Otherwise every local
                // keeps its empty start value, and the method goes on with the database lookups
                // alone, writing mostly empty fields.
                if ( oDsDOCpropCommon != null && oDsDOCpropCommon.Tables.Count > 0 && oDsDOCpropCommon.Tables[0].Rows.Count > 0 )
                    {
                    // Each property lookup keeps only the first matching row. If several rows
                    // share the same field, view id and view type, the rest are ignored.
                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='DOC_NO'AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strDoc_No = dRow[0]["DEFAULT_VALUE"].ToString();

                    // A document that already has a number needs nothing more. The method returns
                    // here, before the map table is created, so oDsMapFields comes back as a
                    // DataSet with no tables; the finally block still runs.
                    if ( strDoc_No.Length > 0 ) { return; }


                    // ORDER_ID supplies both the display text, used as the project number, and
                    // possibly the numeric project id in DEFAULT_VALUE_INTERNAL.
                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='ORDER_ID'AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        {
                        // This value is provisional. A row found in ORDER_MASTER below overrides
                        // it.
                        strProjNO = dRow[0]["DEFAULT_VALUE"].ToString();
                        // The internal id is used only when no positive project id is known yet.
                        // If the text is not a number, TryParse sets iProjectID to 0, and the
                        // custom-flow check then skips it because it only runs for positive ids.
                        if ( dRow[0]["DEFAULT_VALUE_INTERNAL"].ToString().Length > 0 && iProjectID <= 0 )
                            {
                            int.TryParse( dRow[0]["DEFAULT_VALUE_INTERNAL"].ToString(), out iProjectID );
                            }
                        else if ( iProjectID <= 0 && oDsDOCpropCommon.Tables.Count == 3 )
                            {
                            dRow = oDsDOCpropCommon.Tables[2].Select( "FIELD_NAME='ORDER_ID'AND DEFAULT_VALUE_INTERNAL<>''" );
                            if ( dRow != null && dRow.Length > 0 && dRow[0]["DEFAULT_VALUE_INTERNAL"].ToString().Length > 0 )
                                {
                                int.TryParse( dRow[0]["DEFAULT_VALUE_INTERNAL"].ToString(), out iProjectID );
                                }

                            }
                        }
                    // DOC_ORIGIN is read from the internal value, not from the display text. An
                    // empty result here makes the DOC_ORIGIN write further down query the database
                    // instead.
                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='DOC_ORIGIN'AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strOriginatorCode = dRow[0]["DEFAULT_VALUE_INTERNAL"].ToString();

                    // SHEET_NO and the revision, transmittal and correspondence fields below are
                    // read as display text and kept as strings. They are later copied into the map
                    // either as read or trimmed.
                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='SHEET_NO'AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strSheetNo = dRow[0]["DEFAULT_VALUE"].ToString();

                    // REV_NO_VALUE and REVISION_NO are separate properties. The first feeds
                    // USER_REV_NO and the second feeds REVISION_NO.
                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='REV_NO_VALUE' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strRevNoValue = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='REVISION_NO' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strRevNo = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='EXT_AGENCY_TRN_NO' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strTransNoValue = dRow[0]["DEFAULT_VALUE"].ToString();

                    // Only this field is parsed into a DateTime. The other date fields stay as the
                    // text held in the property row.
                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='EXT_AGENCY_TRN_RCPT_DATE' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        DateTime.TryParse( dRow[0]["DEFAULT_VALUE"].ToString(), out dtTransRcvDate );

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='EXPECTED_REPLY_DATE' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strReplyDate = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='LETTER_DATE' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strLetterDate = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='CORR_ISSUE_DATE' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strIssueDate = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='CORR_RECEIPT_DATE' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strCorrRcvDate = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='EXPECTED_REPLY_RECEIPT_DATE' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strExpReplyRcvDate = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='REPLY_REQUIRED' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strReplyRequired = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='REPLY_RECEIVED_BY' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strReplyRcvedBy = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='TO_BE_REPLIED_BY' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strToBeRepliedBy = dRow[0]["DEFAULT_VALUE"].ToString();

                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='CORRESPONDENCE_REF_NO' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );
                    if ( dRow != null && dRow.Length > 0 )
                        strCorrRefNo = dRow[0]["DEFAULT_VALUE"].ToString();

                    #region  PM_177113 - Client SystemCode feature
                    // The SYSTEM_CODE field is written to the map later whether or not a row
                    // matches here; without a match it holds an empty string.
                    dRow = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='SYSTEM_CODE' AND VIEW_ID=" + iPropertyViewValue + " AND VIEW_TYPE=" + iViewType );
                    if ( dRow != null && dRow.Length > 0 ) { strSysCode = dRow[0]["DEFAULT_VALUE"].ToString(); }
                    #endregion
                    }

                // oDsMapFields was recreated at entry, so this block always runs and builds the
                // single map table. FIELD_NAME is the primary key, which lets Rows.Find look up a
                // field by name and keeps each name to one row. Adding a second row with the same
                // name would throw a ConstraintException, so every write below finds the row first
                // and then either updates it or inserts a new one.
                if ( oDsMapFields == null || oDsMapFields.Tables.Count == 0 )
                    {
                    oDsMapFields.Tables.Add();
                    oDsMapFields.Tables[0].Columns.Add( "FIELD_NAME", typeof( string ) );
                    oDsMapFields.Tables[0].Columns.Add( "VALUE", typeof( string ) );
                    // Committing after each change leaves every map row in the Unchanged state.
                    // The primary key is set between the two commits.
                    oDsMapFields.AcceptChanges();
                    oDsMapFields.Tables[0].PrimaryKey = new DataColumn[] { oDsMapFields.Tables[0].Columns["FIELD_NAME"] };
                    oDsMapFields.AcceptChanges();
                    }

                // The project id is -2 when none was found, and the ORDER_MASTER lookup then
                // returns no row, so the ORDER_ID property value read above is kept.
                arrSql[0] = string.Format("*,SELECT ORDER_NO FROM ORDER_MASTER WHERE ORDER_ID={0}", iProjectID);

                // When ORDER_MASTER returns a row, its first column replaces the ORDER_ID display
                // text read above. A failed or empty lookup keeps that text, or keeps an empty
                // string if there was none.
                if ( GetData( arrSql, ref oDSProjNo, ref strErrorMessage )==1 )
                    {
                    if ( oDSProjNo != null && oDSProjNo.Tables.Count > 0 && oDSProjNo.Tables[0].Rows.Count > 0 )
                        {
                        strProjNO = oDSProjNo.Tables[0].Rows[0][0].ToString();
                        
                        }
                    }
                // These locals serve the initial lookup, and the group-code lookup reuses the same
                // array and message variables.
                string[] strInitSql = new string[1];
                string strInitErrMsg = string.Empty;
                string strInitial = string.Empty;
                int iResult = -1;
                DataSet oDSInit = new DataSet();

                // Reads the initial of the same fixed login. Only the first returned row is used.
                strInitSql[0] = "*, SELECT INITIAL FROM USER_MSTR WHERE LOGIN_NAME = '" + strLoginName + "'";

                // The result code is not checked. An empty or failed lookup leaves the initial
                // empty, and INITIAL is then skipped below.
                iResult = GetData( strInitSql, ref oDSInit, ref strInitErrMsg );

                if ( oDSInit != null && oDSInit.Tables.Count > 0 )
                    {
                    if ( oDSInit.Tables[0].Rows.Count > 0 )
                        {
                        strInitial = oDSInit.Tables[0].Rows[0]["INITIAL"].ToString();
                        }
                    }

                // ENTPR_WBSAssignment : MyProject group code. It will be system code
                string strGroupCode = string.Empty;
                // These row variables are shared by every find-then-write step. Each step assigns
                // drFound from Rows.Find before reading it, and oFieldRow from NewRow before
                // filling it.
                DataRow oFieldRow, dRowFound, dDefValue, drFound;
                bool bExists;

                // GROUP_CODE is looked up only for a positive task key. Otherwise it stays empty
                // and is not written below.
                if ( nTKey > 0 )
                    {
                    strInitSql = new string[1];
                    strInitErrMsg = string.Empty;
                    DataSet oResult = new DataSet();

                    strInitSql[0] = "*,SELECT PGM.GROUP_CODE FROM WBS_DETAILS WD  INNER JOIN  ORDER_SYSTEM OS ON WD.SYSTEM_ID = OS.ORD_SYS_ID  INNER JOIN  PART_GROUP_MSTR PGM ON OS.SYSTEM_CODE = PGM.GROUP_CODE WHERE WD.TASK_ID = " + nTKey.ToString();

                    iRetStatus = GetData( strInitSql, ref oResult, ref strInitErrMsg );

                    if ( oResult != null && oResult.Tables.Count > 0 )
                        {
                        if ( oResult.Tables[0].Rows.Count > 0 )
                            {
                            strGroupCode = oResult.Tables[0].Rows[0]["GROUP_CODE"].ToString();
                            }
                        }
                    }


                oFieldRow = null;
                dRowFound = null;

                if ( oDsLevelCodeInfo != null &&
                    oDsLevelCodeInfo.Tables.Count > 0 &&
                    oDsLevelCodeInfo.Tables[0].Rows.Count > 0 )
                    {

                    foreach ( DataRow dr in oDsLevelCodeInfo.Tables[0].Rows )
                        {
                        DataRow[] drMatched = oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='" + dr["FIELD_NAME"].ToString() + "' AND ISNULL(IS_CUSTOM,0)=1 AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() );

                        if ( drMatched != null && drMatched.Length > 0 )
                            {
                            foreach ( DataRow drm in drMatched )
                                {
                                drFound = oDsMapFields.Tables[0].Rows.Find( drm["FIELD_NAME"] );
                                if ( drFound != null )
                                    {
                                    drFound["VALUE"] = drm["DEFAULT_VALUE"];
                                    oDsMapFields.AcceptChanges();
                                    }
                                else
                                    {
                                    oFieldRow = oDsMapFields.Tables[0].NewRow();
                                    oFieldRow["FIELD_NAME"] = drm["FIELD_NAME"];
                                    oFieldRow["VALUE"] = drm["DEFAULT_VALUE"];
                                    oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                                    oDsMapFields.AcceptChanges();
                                    }
                                drFound = null;
                                }
                            }


                        }
                    }


                if ( iIsCreateForm == 0 )
                    {
                    /***************/
                    // REVISION_NO
                    /***************/
                    drFound = oDsMapFields.Tables[0].Rows.Find( "REVISION_NO" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strRevNo;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "REVISION_NO";
                        oFieldRow["VALUE"] = strRevNo.Trim();
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;


                    /***************/
                    // USER_REV_NO
                    /***************/
                    drFound = oDsMapFields.Tables[0].Rows.Find( "USER_REV_NO" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strRevNoValue;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "USER_REV_NO";
                        oFieldRow["VALUE"] = strRevNoValue.Trim();
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;

                    //EXT_AGENCY_TRN_NO
                    drFound = oDsMapFields.Tables[0].Rows.Find( "EXT_AGENCY_TRN_NO" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strTransNoValue;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "EXT_AGENCY_TRN_NO";
                        oFieldRow["VALUE"] = strTransNoValue.Trim();
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    // EXT_AGENCY_TRN_RCPT_DATE
                    drFound = oDsMapFields.Tables[0].Rows.Find( "EXT_AGENCY_TRN_RCPT_DATE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = dtTransRcvDate;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "EXT_AGENCY_TRN_RCPT_DATE";
                        oFieldRow["VALUE"] = dtTransRcvDate;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    if ( strGroupCode.Length > 0 )
                        {
                        drFound = null;
                        drFound = oDsMapFields.Tables[0].Rows.Find( "GROUP_CODE" );
                        if ( drFound != null )
                            {
                            drFound["VALUE"] = strGroupCode;
                            oDsMapFields.AcceptChanges();
                            }
                        else
                            {
                            oFieldRow = oDsMapFields.Tables[0].NewRow();
                            oFieldRow["FIELD_NAME"] = "GROUP_CODE";
                            oFieldRow["VALUE"] = strGroupCode;
                            oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                            oDsMapFields.AcceptChanges();
                            }
                        drFound = null;
                        }

                    }

                // The create-form set writes the correspondence fields. The map table was created
                // in this call, so Rows.Find returns a row only if an earlier step of this call
                // added that field; otherwise a new row is inserted. For several fields the insert
                // path trims the value while the update path stores it as read.
                if ( iIsCreateForm == 1 )
                    {
                    //EXPECTED_REPLY_DATE
                    drFound = null;
                    // Date fields such as EXPECTED_REPLY_DATE are stored as the property's text,
                    // not as parsed dates. An empty string is written when no property row
                    // matched.
                    drFound = oDsMapFields.Tables[0].Rows.Find( "EXPECTED_REPLY_DATE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strReplyDate;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "EXPECTED_REPLY_DATE";
                        oFieldRow["VALUE"] = strReplyDate;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;

                    /***************/
                    // REVISION_NO
                    /***************/
                    drFound = oDsMapFields.Tables[0].Rows.Find( "REVISION_NO" );
                    // REVISION_NO takes the REVISION_NO property text, not REV_NO_VALUE.
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strRevNo;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "REVISION_NO";
                        oFieldRow["VALUE"] = strRevNo.Trim();
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    /*****************/
                    // TO_BE_REPLIED_BY
                    /*****************/
                    drFound = oDsMapFields.Tables[0].Rows.Find( "TO_BE_REPLIED_BY" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strToBeRepliedBy;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "TO_BE_REPLIED_BY";
                        oFieldRow["VALUE"] = strToBeRepliedBy.Trim();
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    /*****************/
                    // REPLY_RECEIVED_BY
                    /*****************/
                    drFound = oDsMapFields.Tables[0].Rows.Find( "REPLY_RECEIVED_BY" );
                    // REPLY_RECEIVED_BY, REPLY_REQUIRED and TO_BE_REPLIED_BY follow the same
                    // pattern: they are written even when empty, and trimmed only on insert.
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strReplyRcvedBy;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "REPLY_RECEIVED_BY";
                        oFieldRow["VALUE"] = strReplyRcvedBy.Trim();
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    /*****************/
                    // REPLY_REQUIRED
                    /*****************/
                    drFound = oDsMapFields.Tables[0].Rows.Find( "REPLY_REQUIRED" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strReplyRequired;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "REPLY_REQUIRED";
                        oFieldRow["VALUE"] = strReplyRequired.Trim();
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    //EXPECTED_REPLY_RECEIPT_DATE
                    drFound = oDsMapFields.Tables[0].Rows.Find( "EXPECTED_REPLY_RECEIPT_DATE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strExpReplyRcvDate;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "EXPECTED_REPLY_RECEIPT_DATE";
                        oFieldRow["VALUE"] = strExpReplyRcvDate;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    // CORR_RECEIPT_DATE
                    drFound = oDsMapFields.Tables[0].Rows.Find( "CORR_RECEIPT_DATE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strCorrRcvDate;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "CORR_RECEIPT_DATE";
                        oFieldRow["VALUE"] = strCorrRcvDate;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    //LETTER_DATE
                    drFound = oDsMapFields.Tables[0].Rows.Find( "LETTER_DATE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strLetterDate;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "LETTER_DATE";
                        oFieldRow["VALUE"] = strLetterDate;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    // CORR_ISSUE_DATE
                    drFound = oDsMapFields.Tables[0].Rows.Find( "CORR_ISSUE_DATE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strIssueDate;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "CORR_ISSUE_DATE";
                        oFieldRow["VALUE"] = strIssueDate;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    drFound = null;
                    // CORRESPONDENCE_REF_NO
                    drFound = oDsMapFields.Tables[0].Rows.Find( "CORRESPONDENCE_REF_NO" );
                    // CORRESPONDENCE_REF_NO is the last field this set writes unconditionally.
                    // INITIAL follows only when the user lookup gave a value.
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strCorrRefNo;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "CORRESPONDENCE_REF_NO";
                        oFieldRow["VALUE"] = strCorrRefNo;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }

                    //INITIAL
                    if ( strInitial.Length > 0 )
                        {
                        // INITIAL is written only when the USER_MSTR lookup returned a non-empty
                        // initial, so the map may lack this field altogether.
                        drFound = null;
                        drFound = oDsMapFields.Tables[0].Rows.Find( "INITIAL" );
                        if ( drFound != null )
                            {
                            drFound["VALUE"] = strInitial;
                            oDsMapFields.AcceptChanges();
                            }
                        else
                            {
                            oFieldRow = oDsMapFields.Tables[0].NewRow();
                            oFieldRow["FIELD_NAME"] = "INITIAL";
                            oFieldRow["VALUE"] = strInitial;
                            oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                            oDsMapFields.AcceptChanges();
                            }
                        }
                    }

                //ORDER_ID
                drFound = oDsMapFields.Tables[0].Rows.Find( "PROJ_NO" );
                // PROJ_NO is written in both field sets. It holds the ORDER_MASTER number, the
                // ORDER_ID display text, or an empty string, and the insert path trims it.
                if ( drFound != null )
                    {
                    drFound["VALUE"] = strProjNO;
                    oDsMapFields.AcceptChanges();
                    }
                else
                    {
                    oFieldRow = oDsMapFields.Tables[0].NewRow();
                    oFieldRow["FIELD_NAME"] = "PROJ_NO";
                    oFieldRow["VALUE"] = strProjNO.Trim();
                    oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                    oDsMapFields.AcceptChanges();
                    }
                drFound = null;

                #region  PM_177113 - Client SystemCode feature

                // SYSTEM_CODE is always present in the map, empty when no SYSTEM_CODE property row
                // matched. The insert path trims it.
                drFound = oDsMapFields.Tables[0].Rows.Find ( "SYSTEM_CODE" );
                if ( drFound != null ) {
                    drFound["VALUE"] = strSysCode;
                    oDsMapFields.AcceptChanges ();
                    }
                else {
                    oFieldRow = oDsMapFields.Tables[0].NewRow ();
                    oFieldRow["FIELD_NAME"] = "SYSTEM_CODE";
                    oFieldRow["VALUE"] = strSysCode.ToString ().Trim ();
                    oDsMapFields.Tables[0].Rows.Add ( oFieldRow );
                    oDsMapFields.AcceptChanges ();
                    }
                drFound = null;

                #endregion

                // DOC_ORIGIN
                drFound = null;
                // DOC_ORIGIN is always written, whether it is updated or inserted. Both branches
                // below use the same database fallback when the property gave no internal value.
                drFound = oDsMapFields.Tables[0].Rows.Find( "DOC_ORIGIN" );

                if ( drFound != null )
                    {
                    // Fallback: first pick a view id from the OBJECT_GENO_FIELDS rows for the
                    // genealogy key that are selected, displayed and not customized. Then read the
                    // DOC_ORIGIN internal default for that key and view. If a query fails, the
                    // method throws, and the outer catch swallows it, so the DOC_ORIGIN row is
                    // left as it was and every field after it is missing.
                    if ( strOriginatorCode == "" )
                        {
                        string[] arrViewSql = new string[1];
                        DataSet oDSView = new DataSet();
                        DataSet oResult = new DataSet();
                        // Vid stays -2 when the view query returns no row, and becomes 0 when the
                        // VIEW_ID text does not parse. The second query runs with that value
                        // either way.
                        int Vid = -2;
                        // DISTINCT may still return several view ids. Only the first row is used,
                        // so the choice follows the order in which the database returns them.
                        arrViewSql[0] = "*,SELECT DISTINCT VIEW_ID FROM OBJECT_GENO_FIELDS WHERE CUSTOMIZE_OBJECT=0 AND IS_SELECTED_VIEW=1 AND DISPLAY=1 AND GENO_KEY = " + iDOC_GENO_Key.ToString();
                        iRetStatus = GetData( arrViewSql, ref oDSView, ref strErrorMessage );
                        if ( iRetStatus!=1 )
                              throw new Exception(strErrorMessage);
                        if ( oDSView != null && oDSView.Tables.Count > 0 && oDSView.Tables[0].Rows.Count > 0 )
                            int.TryParse(oDSView.Tables[0].Rows[0]["VIEW_ID"].ToString(),out Vid);

                        arrViewSql[0] = "*,SELECT DEFAULT_VALUE_INTERNAL FROM OBJECT_GENO_FIELDS WHERE FIELD_NAME = 'DOC_ORIGIN' AND CUSTOMIZE_OBJECT=0 AND GENO_KEY=" + iDOC_GENO_Key.ToString() + " AND VIEW_ID= " + Vid.ToString();
                        iRetStatus = GetData( arrViewSql, ref oResult, ref strErrorMessage );
                        if ( iRetStatus!=1 )
                              throw new Exception(strErrorMessage);
                        // A DBNull value leaves strOriginatorCode empty, and that empty string is
                        // what gets written to DOC_ORIGIN.
                        if ( oResult != null && oResult.Tables.Count > 0 && oResult.Tables[0].Rows.Count > 0 )
                            if ( oResult.Tables[0].Rows[0]["DEFAULT_VALUE_INTERNAL"] != DBNull.Value && oResult.Tables[0].Rows[0]["DEFAULT_VALUE_INTERNAL"] != (object)String.Empty )
                                strOriginatorCode = oResult.Tables[0].Rows[0]["DEFAULT_VALUE_INTERNAL"].ToString();
                        }
                    drFound["VALUE"] = strOriginatorCode;
                    oDsMapFields.AcceptChanges();
                    }
                else
                    {
                    // This is the same fallback as in the branch above, used when DOC_ORIGIN is
                    // not yet in the map.
                    if ( strOriginatorCode == "" )
                        {
                        string[] arrViewSql = new string[1];
                        DataSet oDSView = new DataSet();
                        DataSet oResult = new DataSet();
                        int Vid = -2;
                        arrViewSql[0] = "*,SELECT DISTINCT VIEW_ID FROM OBJECT_GENO_FIELDS WHERE CUSTOMIZE_OBJECT=0 AND IS_SELECTED_VIEW=1 AND DISPLAY=1 AND GENO_KEY = " + iDOC_GENO_Key.ToString();
                        iRetStatus = GetData( arrViewSql, ref oDSView, ref strErrorMessage );
                        if (iRetStatus!=1)
                            throw new Exception(strErrorMessage);
                        if ( oDSView != null && oDSView.Tables.Count > 0 && oDSView.Tables[0].Rows.Count > 0 )
                            int.TryParse(oDSView.Tables[0].Rows[0]["VIEW_ID"].ToString(),out Vid);
                        arrViewSql[0] = "*,SELECT DEFAULT_VALUE_INTERNAL FROM OBJECT_GENO_FIELDS WHERE FIELD_NAME = 'DOC_ORIGIN' AND CUSTOMIZE_OBJECT=0 AND GENO_KEY=" + iDOC_GENO_Key.ToString() + " AND VIEW_ID= " + Vid.ToString();

                        iRetStatus = GetData( arrViewSql, ref oResult, ref strErrorMessage );
                        if (iRetStatus!=1)
                            throw new Exception(strErrorMessage);
                        if ( oResult != null && oResult.Tables.Count > 0 && oResult.Tables[0].Rows.Count > 0 )
                            if ( oResult.Tables[0].Rows[0]["DEFAULT_VALUE_INTERNAL"] != DBNull.Value && oResult.Tables[0].Rows[0]["DEFAULT_VALUE_INTERNAL"] != (object)String.Empty )
                                strOriginatorCode = oResult.Tables[0].Rows[0]["DEFAULT_VALUE_INTERNAL"].ToString();
                        }
                    oFieldRow = oDsMapFields.Tables[0].NewRow();
                    oFieldRow["FIELD_NAME"] = "DOC_ORIGIN";
                    oFieldRow["VALUE"] = strOriginatorCode;
                    oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                    oDsMapFields.AcceptChanges();
                    }
                drFound = null;

                // SHEET_NO
                drFound = oDsMapFields.Tables[0].Rows.Find( "SHEET_NO" );
                // SHEET_NO is written untrimmed, and as an empty string when no property row
                // matched.
                if ( drFound != null )
                    {
                    drFound["VALUE"] = strSheetNo;
                    oDsMapFields.AcceptChanges();
                    }
                else
                    {
                    oFieldRow = oDsMapFields.Tables[0].NewRow();
                    oFieldRow["FIELD_NAME"] = "SHEET_NO";
                    oFieldRow["VALUE"] = strSheetNo;
                    oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                    oDsMapFields.AcceptChanges();
                    }

                dDefValue = null;
                drFound = null;

                // LOGIN_NAME
                drFound = oDsMapFields.Tables[0].Rows.Find( "LOGIN_NAME" );
                // LOGIN_NAME always holds the fixed login. Here dDefValue does the job that
                // oFieldRow does in the other inserts.
                if ( drFound != null )
                    {
                    drFound["VALUE"] = strLoginName;
                    oDsMapFields.AcceptChanges();
                    }
                else
                    {
                    dDefValue = oDsMapFields.Tables[0].NewRow();
                    dDefValue["FIELD_NAME"] = "LOGIN_NAME";
                    dDefValue["VALUE"] = strLoginName;
                    oDsMapFields.Tables[0].Rows.Add( dDefValue );
                    oDsMapFields.AcceptChanges();
                    }

                // if CustomFlow defined in Property even though there is no Templete for numbering logic, Document Number is not generated
                bIsPropertyCustomFlow = false;
                // The ORDER_TYPE count runs only for a positive project id. Any exception inside
                // it is swallowed by the inner catch and leaves the flag false, so the remaining
                // fields are still written. For example, a count of 3 sets the flag and blocks the
                // template read for that project, while a count of 0 leaves it false.
                try
                    {
                    if ( iProjectID > 0 )
                        {
                        string[] arrPropCustomFlow = new string[1];
                        DataSet oDSPropCustomFlow = new DataSet();
                        int Count = 0;
                        arrPropCustomFlow[0] = "*, SELECT Count(*) as ICOUNT FROM ORDER_TYPE WHERE ORDER_ID = " + iProjectID.ToString();

                        // The GetData result is not tested. An empty result leaves Count at 0 and
                        // the flag false.
                        iRetStatus = GetData( arrPropCustomFlow, ref oDSPropCustomFlow, ref strErrorMessage );
                        if ( oDSPropCustomFlow != null && oDSPropCustomFlow.Tables.Count > 0 && oDSPropCustomFlow.Tables[0].Rows.Count > 0 )
                            {
                            int.TryParse(oDSPropCustomFlow.Tables[0].Rows[0]["ICOUNT"].ToString(),out Count);
                            if ( Count > 0 )
                                bIsPropertyCustomFlow = true;
                            }
                        arrPropCustomFlow = null;
                        oDSPropCustomFlow = null;
                        }
                    }
                catch { }
                // LEAF_LEVEL is written whenever a genealogy key is given. It holds the first
                // level row's LEVEL_CODE, or an empty string when the level query returned no row.
                if ( iDOC_GENO_Key != -1 )
                    {
                    string strLeafLevel = string.Empty;

                    // The table count is checked first, so the lookup by name is tried only when
                    // the level table was returned.
                    if ( oDsDefault != null && oDsDefault.Tables.Count > 1 && oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows.Count > 0)
                        {
                        strLeafLevel = oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows[ 0 ][ "LEVEL_CODE" ].ToString();
                        }
                    //LEAF_LEVEL
                    drFound = null;
                    drFound = oDsMapFields.Tables[0].Rows.Find( "LEAF_LEVEL" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strLeafLevel;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "LEAF_LEVEL";
                        oFieldRow["VALUE"] = strLeafLevel;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    }
                // The code mode and template id are read here only for a genealogy key whose
                // project has no custom flow. Otherwise both keep -1 until the create-form step at
                // the end.
                if ( iDOC_GENO_Key != -1 && nDocTKey == -1  && !bIsPropertyCustomFlow)
                    {
                    if ( oDsDefault != null && oDsDefault.Tables.Count > 1 && oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows.Count > 0 )
                        {
                        int.TryParse( oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows[ 0 ][ "CAN_CHANGE_NUM_LOGIC" ].ToString(), out iCodeMode );
                        int.TryParse( oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows[ 0 ][ "DOC_NUM_TMPL_ID" ].ToString(), out iCodeTmplID );
                        }

                    }

                if ( iIsCreateForm == 1 )
                    {
                    // This lookup has its own null and table check, because the method reaches
                    // this point even when the property set had no tables.
                    dRow = ( oDsDOCpropCommon != null && oDsDOCpropCommon.Tables.Count > 0 ) ? oDsDOCpropCommon.Tables[0].Select( "FIELD_NAME='MAIL_DIRECTION' AND VIEW_ID=" + iPropertyViewValue.ToString() + " AND VIEW_TYPE=" + iViewType.ToString() ) : null;
                    if ( dRow != null && dRow.Length > 0 )
                        strMailDirection = dRow[0]["DEFAULT_VALUE"].ToString();

                    // Only the first character is kept. For example, a direction of "Incoming"
                    // becomes "I"; an empty direction stays empty and is written as such.
                    if ( strMailDirection.Length > 0 )
                        strMailDirection = strMailDirection.Substring( 0, 1 );


                    drFound = oDsMapFields.Tables[0].Rows.Find( "CORRESPONDENCE_TYPE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strMailDirection;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "CORRESPONDENCE_TYPE";
                        oFieldRow["VALUE"] = strMailDirection;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }

                    }

                // DISPLN_CODE is written only when the discipline query returned a row; otherwise
                // the map has no such field. The lookup by name depends on the table having been
                // renamed after the first query.
                if ( oDsDefault != null && oDsDefault.Tables.Count > 0 && oDsDefault.Tables[ "DISPLN_CODE_INFO" ].Rows.Count > 0 )
                    {
                    string strDisciplineCode = string.Empty;

                    strDisciplineCode = oDsDefault.Tables[ "DISPLN_CODE_INFO" ].Rows[ 0 ][ "DISPLN_CODE" ].ToString();

                    //DISPLN_CODE
                    drFound = null;
                    drFound = oDsMapFields.Tables[0].Rows.Find( "DISPLN_CODE" );
                    if ( drFound != null )
                        {
                        drFound["VALUE"] = strDisciplineCode;
                        oDsMapFields.AcceptChanges();
                        }
                    else
                        {
                        oFieldRow = oDsMapFields.Tables[0].NewRow();
                        oFieldRow["FIELD_NAME"] = "DISPLN_CODE";
                        oFieldRow["VALUE"] = strDisciplineCode;
                        oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                        oDsMapFields.AcceptChanges();
                        }
                    }

                string strOriginCode = string.Empty;

                // DOC_ORIGIN_CODE comes from the origin code joined into the level query. It is
                // written only when a level row exists and the column is present.
                if(oDsDefault != null && oDsDefault.Tables.Count > 1 && oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows.Count > 0)
                    {
                    
                    if(oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Columns.Contains("DOC_ORIGIN_CODE") == true)
                        {
                        strOriginCode = oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows[ 0 ][ "DOC_ORIGIN_CODE" ].ToString();

                        //DOC_ORIGIN_CODE
                        drFound = null;
                        drFound = oDsMapFields.Tables[0].Rows.Find( "DOC_ORIGIN_CODE" );
                        if ( drFound != null )
                            {
                            drFound["VALUE"] = strOriginCode;
                            oDsMapFields.AcceptChanges();
                            }
                        else
                            {
                            oFieldRow = oDsMapFields.Tables[0].NewRow();
                            oFieldRow["FIELD_NAME"] = "DOC_ORIGIN_CODE";
                            oFieldRow["VALUE"] = strOriginCode;
                            oDsMapFields.Tables[0].Rows.Add( oFieldRow );
                            oDsMapFields.AcceptChanges();
                            }
                        }
                    }

                // The outer condition is skipped only when there is a project number, no template,
                // and a non-create form. With the create flag at 1 it always passes, and the
                // create-form branch rereads the mode and template, even for a custom-flow
                // project.
                if ( !( ( strProjNO.Length > 0 ) && ( iCodeTmplID <= 0 && iIsCreateForm != 1 ) ) )
                    {
                    // Both values come from the same first level row as the earlier read. Without
                    // a level row, they keep whatever value they already held.
                    if ( iIsCreateForm == 1 )
                        {
                        if ( oDsDefault != null && oDsDefault.Tables.Count > 1 && oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows.Count > 0 )
                            {
                            int.TryParse( oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows[ 0 ][ "CAN_CHANGE_NUM_LOGIC" ].ToString(), out iCodeMode );
                            int.TryParse( oDsDefault.Tables[ "LEVEL_CODE_INFO" ].Rows[ 0 ][ "DOC_NUM_TMPL_ID" ].ToString(), out iCodeTmplID );
                            }
                        }
                    }
                }
            catch ( Exception )
                {
                }
            finally
                {
                        // The finally block runs on every exit, including the early return for an
                        // existing DOC_NO and the path through the swallowed exception.
                        strMailDirection = string.Empty;
                }

            }
        }
}
