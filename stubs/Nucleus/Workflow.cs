// Stand-in for the application server's Nucleus Workflow web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_Workflow
{
    [WebServiceBinding(Name = "WorkflowSoap", Namespace = "http://tempuri.org/")]
    public class Workflow : SoapHttpClientProtocol
    {
        public int GetSchema(ref string sToken, int iProcess, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int WFProcess(ref string sToken, ref int iProcess, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int WFAlertBeforePlanFinish(ref string sToken, bool bSendMail, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int WFAlertAfterPlanFinish(ref string sToken, bool bSendMail, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
