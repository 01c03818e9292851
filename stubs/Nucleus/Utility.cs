// Stand-in for the application server's Nucleus utility web service, called in process. The
// message interpreter fills the task macros of a mail from the database; applying Windows rights
// to directories is recorded in the journal.
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_Utility
{
    [WebServiceBinding(Name = "UtilitySoap", Namespace = "http://tempuri.org/")]
    public class Utility : NucleusService
    {
        private const int TaskObject = 1;

        /// <summary>
        /// Replaces the &lt;&lt;...&gt;&gt; macros of a task's mail texts with the task's values; returns 1,
        /// or 0 when the object is not a task that exists.
        /// </summary>
        public int MessageInterpreter(ref string sToken, ref string[] sTexts, int iObjectType, int iObjectId, ref string[] sMsg)
        {
            if (iObjectType != TaskObject)
                return 0;
            DataTable oValues = Database.Query("SELECT WD.TASK_NAME AS \"Task Name\", OM.ORDER_NO AS \"Project ID\", OM.ORDER_DESCRIPTION AS \"Project Description\","
                + " WTSD.STAGE_NAME AS \"Current Stage\", RH.SENT_TO AS \"Current Stage User\", RH.SENT_DATE AS \"Received On\","
                + " WD.FORECAST_START_DATE AS \"Forecasted  Start\", WD.FORECAST_FINISH_DATE AS \"Forecasted  Finish\", WD.ACT_START_DATE AS \"Actual start\","
                + " WD.ACT_FINISH_DATE AS \"Actual Finish\", LR.SENT_BY AS \"Completed By\", WD.ACT_FINISH_DATE AS \"Completed On\", WD.AUTO_SCHEDULED_BY AS \"Scheduled by\""
                + " FROM WBS_DETAILS WD LEFT JOIN WBS_HEADER WH ON WH.WBS_ID = WD.WBS_ID LEFT JOIN ORDER_MASTER OM ON OM.ORDER_ID = WH.ORDER_ID"
                + " LEFT JOIN WF_RUN WR ON WR.OBJECT_ID = WD.TASK_ID AND WR.OBJECT_TYPE = 'TSK'"
                + " LEFT JOIN WF_RUN_ROUTING_HISTORY RH ON RH.RUN_ID = WR.RUN_ID AND RH.STATUS = 0"
                + " LEFT JOIN WF_TEAM_STAGE_DET WTSD ON WTSD.WF_TEAM_ID = WR.WF_TEAM_ID AND WTSD.STAGE_ID = RH.SENT_TO_STAGE_ID"
                + " LEFT JOIN LATERAL (SELECT SENT_BY FROM WF_RUN_ROUTING_HISTORY WHERE RUN_ID = WR.RUN_ID ORDER BY SENT_DATE DESC LIMIT 1) LR ON TRUE"
                + " WHERE WD.TASK_ID = @p0 LIMIT 1", iObjectId);
            if (oValues.Rows.Count == 0)
                return 0;
            for (int i = 0; i < sTexts.Length; i++)
                foreach (DataColumn oMacro in oValues.Columns)
                {
                    object oValue = oValues.Rows[0][oMacro];
                    string sValue = oValue is DateTime ? ((DateTime)oValue).ToString("dd-MMM-yyyy") : oValue.ToString();
                    sTexts[i] = Regex.Replace(sTexts[i], Regex.Escape("<<" + oMacro.ColumnName + ">>"), sValue.Replace("$", "$$"), RegexOptions.IgnoreCase);
                }
            return 1;
        }

        public int GetSchemaApplyWindowsSecurityToDirectory(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            oDsSchema = Schema("!INPUT_DIRECTORY:PROCESS_ID#,DIRECTORY_PATH", "INPUT_USER_SECURITY:PROCESS_ID#,WINDOWS_USER_NAME,WINDOWS_RIGHT,ACCESS_TYPE");
            return 1;
        }

        public int ApplyWindowsSecurityToDirectory(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_DIRECTORY"))
                return Fail(ref sMsg, "No directory is given.");
            return Journal("ApplyWindowsSecurityToDirectory", oDsInput);
        }
    }
}
