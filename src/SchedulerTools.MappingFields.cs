/*
 * Loads, for one geno key, field rows from OBJECT_FIELD_MSTR and OBJECT_GENO_FIELDS and passes
 * them on to DisplayDocumentNumber. GetmappingFieldName builds three SQL SELECT strings with the
 * key embedded and runs them together in one GetData call. If the first result table holds rows,
 * it hands the whole DataSet to DisplayDocumentNumber. That call also receives the caller's
 * project ID and mapping DataSet by ref. Any exception raised along the way is caught inside the
 * method, so the caller gets no error signal and its ref arguments keep whatever they held at that
 * point.
 */
using Shared;
using System;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using WMsg;
using System.Net.Mail;
using System.Web;
using System.Data.SqlTypes;
using Newtonsoft.Json;

namespace ZenteVik
{
    public partial class SchedulerTools
    {

        /// <summary>
        /// Fills oDsMapFields and iProjectID only indirectly, through DisplayDocumentNumber. If
        /// GetData fails or the first table is empty, neither ref argument is touched here.
        /// </summary>
        private void GetmappingFieldName(int iGenokey, ref int iProjectID, ref System.Data.DataSet oDsMapFields)
        {
            // The catch block below is empty, so a failed query, a missing table or an error
            // thrown by DisplayDocumentNumber all end the method quietly instead of reaching the
            // caller.
            try
            {

                // Starts at -1 so that only a result of 1 assigned by GetData counts as success in
                // the check after the call.
                int iRes = -1;
                // Receives GetData's error text through ref and becomes the message of the
                // exception thrown on failure.
                string sErrMsg = string.Empty;
                DataSet oDsGeno = new DataSet();
                DataSet oDsGenoTemp = new DataSet();
                // Holds the three query strings in the order they are passed to GetData. Each one
                // keeps the leading "*," exactly as written, before its SELECT.
                String[] strQuery = new string[3];
                DataTable dt = new DataTable();
                // The first query reads master fields with CUSTOMIZE_OBJECT = 0, CORR_BASIC = 1
                // and CORR_SOURCE null or 0, ordered by ORDER_BY. It supplies constant columns:
                // IS_CUSTOM and IS_LOV 0, VIEW_ID 2, empty defaults, and GENO_KEY set to the key.
                // IS_MANDATORY is forced to 1 only for ORDER_ID, and only when
                // DP_LEVEL_DOC.PROJ_MANDATORY for this key is 1. Otherwise the stored IS_MANDATORY
                // is kept. For key 15 with PROJ_MANDATORY 1, ORDER_ID comes back mandatory and
                // every other field keeps its own flag.
                strQuery[0] = string.Format("*,SELECT 0 as  IS_CUSTOM,0 AS IS_LOV,2 as VIEW_ID,{0} as  GENO_KEY,'' as  DEFAULT_VALUE_INTERNAL ,\r\n" +
                                            "                                            0 as DEFAULT_VALUE_INTERNAL_ID ,'' DEFAULT_VALUE ,FIELD_NAME,FIELD_DESCRIPTION,\r\n" +
                                            "                                            /*OFM.FIELD_DESCRIPTION_SP, OFM.FIELD_DESCRIPTION_CHN,*/OFM.DATA_TYPE,\r\n" +
                                            "                                            case when ISNULL((select PROJ_MANDATORY from DP_LEVEL_DOC where geno_key={0}),'') =  1 \r\n" +
                                            "                                            and FIELD_NAME ='ORDER_ID' then 1 else IS_MANDATORY end AS IS_MANDATORY\r\n" +
                                            "                                            , IS_CORRESPONDENCE,DOC_BASIC,CORR_BASIC, 0  IS_GROUP_EDITED ,OGD.GROUP_ID\r\n" +
                                            "                                            ,OGD.GROUP_DESCRIPTION/*,OGD.GROUP_DESCRIPTION_SP,OGD.GROUP_DESCRIPTION_CHN*/\r\n" +
                                            "                                            , 0 AS VIEW_TYPE   \r\n" +
                                            "                                            FROM OBJECT_FIELD_MSTR OFM \r\n" +
                                            "\t                                        LEFT JOIN OBJECT_GENO_GROUP OGD ON OFM.GROUP_ID=OGD.GROUP_ID \r\n" +
                                            "\t                                        WHERE CUSTOMIZE_OBJECT=0 AND ISNULL(CORR_SOURCE,0) = 0  AND CORR_BASIC=1  \r\n" +
                                            "                                            ORDER BY ORDER_BY", iGenokey);
                // The second query lists the key's saved fields with DISPLAY = 1, excluding
                // VIEW_ID -1, 1 and 2. It keeps only rows whose CUSTOMIZE_OBJECT is null or 0 and
                // whose joined master row has a null or 0 CORR_SOURCE, ordered by SL_NO. Because
                // of the LEFT joins, a field with no master or group row still appears, with null
                // descriptions.
                strQuery[1] = string.Format("*,SELECT OFM.FIELD_DESCRIPTION,\r\n" +
                                             "                                             /*OFM.FIELD_DESCRIPTION_SP,\r\n" +
                                             "                                              OFM.FIELD_DESCRIPTION_CHN,*/\r\n" +
                                             "                                              OFM.DATA_TYPE,OGF.\r\n" +
                                             "                                              FIELD_NAME,\r\n" +
                                             "                                              OGG.GROUP_DESCRIPTION,\r\n" +
                                             "                                              /*OGG.GROUP_DESCRIPTION_SP,\r\n" +
                                             "                                              OGG.GROUP_DESCRIPTION_CHN,*/\r\n" +
                                             "                                              GENO_KEY,OGG.GROUP_ID,\r\n" +
                                             "                                              OGF.IS_MANDATORY, \r\n" +
                                             "                                              DEFAULT_VALUE,\r\n" +
                                             "                                              OGF.IS_CORRESPONDENCE,\r\n" +
                                             "                                              VIEW_ID,\r\n" +
                                             "                                              IS_SELECTED_VIEW,\r\n" +
                                             "                                              IS_MODIFIED,\r\n" +
                                             "                                              DEFAULT_VALUE_INTERNAL,\r\n" +
                                             "                                              DEFAULT_VALUE_INTERNAL_ID,\r\n" +
                                             "                                              IS_CUSTOM,OGF.\r\n" +
                                             "                                              SL_NO,\r\n" +
                                             "                                              0 AS VIEW_TYPE  \r\n" +
                                             "                                              FROM OBJECT_GENO_FIELDS OGF  \r\n" +
                                             "                                              LEFT OUTER JOIN OBJECT_GENO_GROUP OGG ON OGG.GROUP_ID = OGF.GROUP_ID  \r\n" +
                                             "                                              LEFT OUTER JOIN OBJECT_FIELD_MSTR OFM ON OGF.FIELD_NAME = OFM.FIELD_NAME   \r\n" +
                                             "                                              AND OGF.CUSTOMIZE_OBJECT = OFM.CUSTOMIZE_OBJECT  \r\n" +
                                             "                                              WHERE GENO_KEY={0} \r\n" +
                                             "                                              AND DISPLAY = 1 \r\n" +
                                             "                                              AND OGF.VIEW_ID NOT IN (-1 , 1 , 2) \r\n" +
                                             "                                              AND ISNULL(OGF.CUSTOMIZE_OBJECT,0)=0 \r\n" +
                                             "                                              AND ISNULL(OFM.CORR_SOURCE,0)=0  \r\n" +
                                             "                                              ORDER BY OGF.SL_NO", iGenokey);
                // The third query matches the second except in three ways. CORR_SOURCE = 1 sits in
                // the join condition, so a master row that fails it leaves the description columns
                // null instead of dropping the field. Rows also need IS_SELECTED_VIEW = 1.
                // CUSTOMIZE_OBJECT must equal 0, so null values are excluded, unlike the ISNULL
                // test in the second query.
                strQuery[2] = string.Format("*,SELECT  OFM.FIELD_DESCRIPTION, \r\n" +
                                                    "                                                    /*OFM.FIELD_DESCRIPTION_SP, \r\n" +
                                                    "                                                    OFM.FIELD_DESCRIPTION_CHN,*/\r\n" +
                                                    "                                                    OFM.DATA_TYPE,OGF.FIELD_NAME,\r\n" +
                                                    "                                                    OGG.GROUP_DESCRIPTION,\r\n" +
                                                    "                                                    /*OGG.GROUP_DESCRIPTION_SP,\r\n" +
                                                    "                                                    OGG.GROUP_DESCRIPTION_CHN,*/\r\n" +
                                                    "                                                    GENO_KEY,\r\n" +
                                                    "                                                    OGG.GROUP_ID,\r\n" +
                                                    "                                                    OGF.IS_MANDATORY,\r\n" +
                                                    "                                                    DEFAULT_VALUE,\r\n" +
                                                    "                                                    OGF.IS_CORRESPONDENCE,\r\n" +
                                                    "                                                    VIEW_ID,\r\n" +
                                                    "                                                    IS_SELECTED_VIEW,\r\n" +
                                                    "                                                    IS_MODIFIED,\r\n" +
                                                    "                                                    DEFAULT_VALUE_INTERNAL,\r\n" +
                                                    "                                                    DEFAULT_VALUE_INTERNAL_ID,\r\n" +
                                                    "                                                    IS_CUSTOM,\r\n" +
                                                    "                                                    OGF.SL_NO,\r\n" +
                                                    "                                                    0 AS VIEW_TYPE  \r\n" +
                                                    "                                                     FROM OBJECT_GENO_FIELDS OGF  \r\n" +
                                                    "                                                     LEFT OUTER JOIN OBJECT_GENO_GROUP OGG ON OGG.GROUP_ID = OGF.GROUP_ID  \r\n" +
                                                    "                                                     LEFT OUTER JOIN OBJECT_FIELD_MSTR OFM ON OGF.FIELD_NAME = OFM.FIELD_NAME  \r\n" +
                                                    "                                                     and CORR_SOURCE=1  AND OGF.CUSTOMIZE_OBJECT = OFM.CUSTOMIZE_OBJECT   \r\n" +
                                                    "                                                     WHERE GENO_KEY={0} AND DISPLAY = 1 AND OGF.VIEW_ID NOT IN (-1 , 1 , 2) \r\n" +
                                                    "                                                     AND IS_SELECTED_VIEW=1 AND OGF.CUSTOMIZE_OBJECT=0  \r\n" +
                                                    "                                                     ORDER BY OGF.SL_NO", iGenokey);



                // A single call runs all three queries and fills oDsGeno.
                iRes = GetData(strQuery, ref oDsGeno, ref sErrMsg);
                // Any result other than 1 becomes an exception carrying GetData's message. The
                // catch below absorbs it, so DisplayDocumentNumber is skipped.
                if (iRes != 1) throw new Exception(sErrMsg);

                dt = oDsGeno.Tables[0].Clone();
                dt = oDsGeno.Tables[0].DefaultView.ToTable();
                // Assigning a DataSet copies only the reference. oDsGenoTemp and oDsGeno are the
                // same object, so AcceptChanges below affects both.
                oDsGenoTemp = oDsGeno;
                // Commits all row states to Unchanged before the data is handed on, so
                // DisplayDocumentNumber sees no pending added or modified rows from the fill.
                oDsGenoTemp.AcceptChanges();
                // Only the first table's row count decides whether the data is passed on. If it is
                // empty, the method returns even when the other tables hold rows.
                if (oDsGenoTemp != null && oDsGenoTemp.Tables.Count > 0 && oDsGenoTemp.Tables[0].Rows.Count > 0)
                {
                    // Passes the full DataSet, not just the first table. The ref arguments let
                    // DisplayDocumentNumber replace the caller's project ID and mapping DataSet.
                    DisplayDocumentNumber(iGenokey, ref iProjectID, oDsGenoTemp, ref oDsMapFields, 2, 0); // 2-userview
                }
            }
            catch (Exception ex)
            {

            }
        }




    }

}
