// Stand-in for the application server's Nucleus Utility web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_Utility
{
    [WebServiceBinding(Name = "UtilitySoap", Namespace = "http://tempuri.org/")]
    public class Utility : SoapHttpClientProtocol
    {
        public int MessageInterpreter(ref string sToken, ref string[] sTexts, int iObjectType, int iObjectId, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetSchemaApplyWindowsSecurityToDirectory(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int ApplyWindowsSecurityToDirectory(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
