// Stand-in for the application server's Nucleus WorkBreakdownStructure web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_WorkBreakdownStructure
{
    [WebServiceBinding(Name = "WorkBreakdownStructureSoap", Namespace = "http://tempuri.org/")]
    public class WorkBreakdownStructure : SoapHttpClientProtocol
    {
        public int TaskScheduleAndStartWorkflow(ref string sToken, ref bool bStartWorkflow, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetSchemaTaskScheduleAndStartWorkflow(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int ProcessWBSNotification(ref string sToken, string sLoginName, int iEvent, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int CalculateCustomerWeightage(ref string sToken, int iOrderId, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int UpdateWBSPercentage(ref string sToken, int iOrderId, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
