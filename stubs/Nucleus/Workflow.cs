// Stand-in for the application server's Nucleus workflow web service, called in process.
// Process 16 writes the routing columns it is given; every call is recorded in the journal.
using System.Data;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_Workflow
{
    [WebServiceBinding(Name = "WorkflowSoap", Namespace = "http://tempuri.org/")]
    public class Workflow : NucleusService
    {
        private const int UpdateRouting = 16;
        private const int AutoSend = 20;

        public int GetSchema(ref string sToken, int iProcess, ref DataSet oDsSchema, ref string[] sMsg)
        {
            if (iProcess == UpdateRouting)
                oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,RUN_ID", "INPUT_ROUTING_DETAILS:PROCESS_ID,ROUTING_ID,ROUTING_SUB_ID,COLUMN_NAME,VALUE");
            else if (iProcess == AutoSend)
                oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,RUN_ID,ROUTING_ID");
            else
                return Fail(ref sMsg, "Workflow process " + iProcess + " has no input schema.");
            return 1;
        }

        public int WFProcess(ref string sToken, ref int iProcess, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "The workflow input has no INPUT_MAIN rows.");
            Journal("WFProcess", iProcess, oDsInput);
            if (iProcess == UpdateRouting && oDsInput.Tables.Contains("INPUT_ROUTING_DETAILS"))
            {
                foreach (DataRow oRow in oDsInput.Tables["INPUT_ROUTING_DETAILS"].Rows)
                {
                    DataTable oColumn = Database.Query("SELECT data_type FROM information_schema.columns WHERE table_name = 'wf_run_routing_history' AND column_name = lower(@p0)",
                        oRow["COLUMN_NAME"].ToString());
                    if (oColumn.Rows.Count == 0)
                        return Fail(ref sMsg, "Routings have no column " + oRow["COLUMN_NAME"] + ".");
                    DataRow[] aoMain = oDsInput.Tables["INPUT_MAIN"].Select("PROCESS_ID = '" + oRow["PROCESS_ID"] + "'");
                    Database.Execute("UPDATE WF_RUN_ROUTING_HISTORY SET " + oRow["COLUMN_NAME"] + " = CAST(@p0 AS " + oColumn.Rows[0][0] + ")"
                        + " WHERE ROUTING_ID = CAST(@p1 AS int) AND COALESCE(ROUTING_SUB_ID, 0) = CAST(@p2 AS int) AND (NULLIF(@p3, '') IS NULL OR RUN_ID = CAST(NULLIF(@p3, '') AS int))",
                        oRow["VALUE"].ToString(), oRow["ROUTING_ID"].ToString(), oRow["ROUTING_SUB_ID"].ToString(), aoMain.Length > 0 ? aoMain[0]["RUN_ID"].ToString() : "");
                }
            }
            return 1;
        }

        public int WFAlertBeforePlanFinish(ref string sToken, bool bSendMail, ref string[] sMsg)
        {
            return Journal("WFAlertBeforePlanFinish", bSendMail);
        }

        public int WFAlertAfterPlanFinish(ref string sToken, bool bSendMail, ref string[] sMsg)
        {
            return Journal("WFAlertAfterPlanFinish", bSendMail);
        }
    }
}
