// Stand-in for the application server's Nucleus work-breakdown-structure web service, called in
// process. Scheduling a task starts it (STATUS 1), so it is not due again; every call is recorded
// in the journal.
using System.Data;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_WorkBreakdownStructure
{
    [WebServiceBinding(Name = "WorkBreakdownStructureSoap", Namespace = "http://tempuri.org/")]
    public class WorkBreakdownStructure : NucleusService
    {
        public int GetSchemaTaskScheduleAndStartWorkflow(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,TASK_ID");
            return 1;
        }

        public int TaskScheduleAndStartWorkflow(ref string sToken, ref bool bStartWorkflow, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "No task is given.");
            Journal("TaskScheduleAndStartWorkflow", Login(sToken), oDsInput);
            foreach (DataRow oRow in oDsInput.Tables["INPUT_MAIN"].Rows)
                Database.Execute("UPDATE WBS_DETAILS SET STATUS = 1 WHERE TASK_ID = CAST(@p0 AS int) AND STATUS = 0", oRow["TASK_ID"].ToString());
            return 1;
        }

        public int ProcessWBSNotification(ref string sToken, string sLoginName, int iEvent, ref DataSet oDsInput, ref string[] sMsg)
        {
            return Journal("ProcessWBSNotification", sLoginName, iEvent);
        }

        public int CalculateCustomerWeightage(ref string sToken, int iWbsId, ref string[] sMsg)
        {
            return Journal("CalculateCustomerWeightage", iWbsId);
        }

        public int UpdateWBSPercentage(ref string sToken, int iWbsId, ref string[] sMsg)
        {
            return Journal("UpdateWBSPercentage", iWbsId);
        }
    }
}
