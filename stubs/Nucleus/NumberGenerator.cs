// Stand-in for the application server's Nucleus NumberGenerator web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_NumberGenerator
{
    [WebServiceBinding(Name = "NumberGeneratorSoap", Namespace = "http://tempuri.org/")]
    public class NumberGenerator : SoapHttpClientProtocol
    {
        public int GetSchemaGenerateNumber(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GenerateNumber(ref string sToken, ref DataSet oDsInput, ref string[] sMsg, int iCounter)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
