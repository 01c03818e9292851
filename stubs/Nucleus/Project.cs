// Stand-in for the application server's Nucleus Project web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_Project
{
    [WebServiceBinding(Name = "ProjectSoap", Namespace = "http://tempuri.org/")]
    public class Project : SoapHttpClientProtocol
    {
        public int GetSchemaUpdateProject(ref string sToken, ref DataSet oDsSchema, int[] iOutputIds, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int UpdateProject(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
