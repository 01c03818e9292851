// Stand-in for the application server's Nucleus Mail web service, called in process.
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVik.Nucleus_Mail
{
    [WebServiceBinding(Name = "MailSoap", Namespace = "http://tempuri.org/")]
    public class Mail : SoapHttpClientProtocol
    {
        public int FetchMail(ref string sToken, ref DataSet oDsInput, ref DataSet oDsMailDetails, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int DeleteMailFromMailServer(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetSchemaDeleteMailFromMailServer(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetMailDetails(ref string sToken, int[] iMailIds, ref DataSet oDsMailDetails, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int GetSchema(ref string sToken, ref int iOperation, ref DataSet oDsSchema, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }

        public int MailOperations(ref string sToken, ref int iOperation, ref DataSet oDsInput, ref string[] sMsg)
        {
            throw new NotImplementedException("Nucleus service stand-ins: issue 5");
        }
    }
}
