using System;
using System.Data;

namespace ZenteVik
{
    /// <summary>
    /// Downloads the mails of a POP3 mailbox folder and stores them as correspondence through
    /// SchedulerTools.SaveMailDetails.
    /// </summary>
    public class FetchMail
    {
        private SchedulerTools moHandle;

        public string SUserName { get; set; }
        public string SPassword { get; set; }
        public string SServerName { get; set; }
        public string SDownloadPath { get; set; }
        public int IPortNo { get; set; }

        public FetchMail(ref SchedulerTools sHandle)
        {
            moHandle = sHandle;
        }

        public int FetchPop3MailNucleus(ref DataSet oDsPop3Mails, int iGenokey, int iLinkReply, int iObjectType, int iProjectID, int iDeleteMails, string sFolderName, ref string sLog, ref string rsErr)
        {
            throw new NotImplementedException("Mail fetch: issue 6");
        }
    }
}
