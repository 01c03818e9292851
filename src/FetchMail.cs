/*
 * Connects and authenticates to a POP3 server, then walks the messages by zero-based index. For
 * each message it writes the body to an HTML file named by its UID and saves each attachment
 * beside it, adding rows to the caller's DataSet. The caller must set the five properties first
 * and pass a DataSet whose MailDetails, Recipient and Attachments tables already have the columns
 * filled here. Only SHORT_MESSAGE is added when it is missing. The filled set and the still-open
 * client then go to the SchedulerTools handle, and the connection is closed afterwards on every
 * path.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using MimeKit;

namespace ZenteVik
{
    /// <summary>
    /// Downloads the mails of a POP3 mailbox into the MailDetails, Recipient and Attachments tables
    /// of CreateMailDataSet, the bodies and attachments into SDownloadPath, and stores them as
    /// correspondence through SchedulerTools.SaveMailDetails.
    /// </summary>
    public class FetchMail
    {
        /// <summary>
        /// Only the reference passed to the constructor is kept, so a later reassignment of the
        /// caller's variable is not seen here.
        /// </summary>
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

        /// <summary>
        /// Fetches every mail of the mailbox (POP3 has one folder, so sFolderName only names it in
        /// the log) and saves them; returns SaveMailDetails' result, or -1 with rsErr set.
        /// </summary>
        public int FetchPop3MailNucleus(ref DataSet oDsPop3Mails, int iGenokey, int iLinkReply, int iObjectType, int iProjectID, int iDeleteMails, string sFolderName, ref string sLog, ref string rsErr)
        {
            Rebex.Net.Pop3 oPop3 = new Rebex.Net.Pop3();
            try
            {
                oPop3.Connect(SServerName, IPortNo, MailKit.Security.SecureSocketOptions.None);
                oPop3.Authenticate(SUserName, SPassword);
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(SDownloadPath);
                DataTable oMails = oDsPop3Mails.Tables["MailDetails"];
                // The column is added only when absent, so a second call with the same DataSet
                // does not throw on a duplicate column.
                if (!oMails.Columns.Contains("SHORT_MESSAGE"))
                    oMails.Columns.Add("SHORT_MESSAGE", typeof(string));
                // Numbering continues after rows already in the table and is incremented before
                // use. With 3 existing rows, the first fetched mail gets MailID 4.
                int iMailID = oMails.Rows.Count;
                for (int i = 0; i < oPop3.Count; i++)
                {
                    MimeMessage oMessage = oPop3.GetMessage(i);
                    string sUid = oPop3.GetMessageUid(i);
                    iMailID++;
                    // The file is named after the message UID, so fetching the same mail again
                    // overwrites its earlier file.
                    string sFile = Path.Combine(SDownloadPath, sUid + ".html");
                    // An HTML body is written unchanged. A text-only mail is HTML-encoded inside
                    // pre tags, so its line breaks stay and markup characters show literally.
                    File.WriteAllText(sFile, oMessage.HtmlBody ?? "<pre>" + System.Web.HttpUtility.HtmlEncode(oMessage.TextBody) + "</pre>");
                    DataRow oMail = oMails.NewRow();
                    oMail["MailID"] = iMailID;
                    oMail["UNIQUE_MAIL_ID"] = sUid;
                    oMail["BODY"] = oMessage.HtmlBody ?? oMessage.TextBody;
                    oMail["SHORT_MESSAGE"] = oMessage.TextBody ?? string.Empty;
                    // Addresses are joined by single spaces, and display names are dropped here.
                    // The names are kept in the Recipient rows below.
                    oMail["TO"] = string.Join(" ", oMessage.To.Mailboxes.Select(m => m.Address));
                    oMail["CC"] = string.Join(" ", oMessage.Cc.Mailboxes.Select(m => m.Address));
                    // Both received fields come from the message's Date header converted to local
                    // time. RECEIVEDTIME holds it as text and SentOn as a DateTime.
                    oMail["RECEIVEDTIME"] = oMessage.Date.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    oMail["SentOn"] = oMessage.Date.LocalDateTime;
                    oMail["SenderName"] = oMessage.From.Mailboxes.Select(m => m.Address).FirstOrDefault();
                    oMail["Subject"] = oMessage.Subject ?? string.Empty;
                    oMail["MAILFILEPATH"] = sFile;
                    // This is the same zero-based index used with GetMessage, stored as a string.
                    oMail["INBOX_POSITION"] = i.ToString();
                    oMail["MAIL_ADDED"] = "0";
                    oMails.Rows.Add(oMail);
                    // Only To and Cc mailboxes get Recipient rows, keyed by MailID. The values are
                    // positional, so their order must match the table's column order.
                    foreach (MailboxAddress oTo in oMessage.To.Mailboxes.Concat(oMessage.Cc.Mailboxes))
                        oDsPop3Mails.Tables["Recipient"].Rows.Add(iMailID, oTo.Address, oTo.Name);
                    int iPosition = 0;
                    // OfType keeps only MimePart attachments. Attached messages, which MimeKit
                    // lists as MessagePart, are not saved.
                    foreach (MimePart oPart in oMessage.Attachments.OfType<MimePart>())
                    {
                        // Path.GetFileName strips any folder part of the attachment name, so the
                        // file always lands in SDownloadPath. A missing name becomes "attachment".
                        string sName = Path.GetFileName(oPart.FileName ?? "attachment");
                        string sPath = Path.Combine(SDownloadPath, sUid + "_" + sName);
                        using (FileStream oStream = File.Create(sPath))
                            oPart.Content.DecodeTo(oStream);
                        DataTable oAttachments = oDsPop3Mails.Tables["Attachments"];
                        // The first value is the table's row count plus one, for example 6 after 5
                        // rows. iPosition counts from 1 within each mail. The file name fills two
                        // columns in turn, and the positional order must match the table.
                        oAttachments.Rows.Add(oAttachments.Rows.Count + 1, iMailID, sName, sName, SDownloadPath, ++iPosition, sPath);
                    }
                }
                // All added rows are marked unchanged before the set is handed on.
                oDsPop3Mails.AcceptChanges();
                // The count covers every MailDetails row, including rows present before this call.
                sLog = sLog + oMails.Rows.Count + " mails read from " + SUserName + " (" + sFolderName + "). ";
                // The client is still connected when passed, and SaveMailDetails' result becomes
                // this method's result.
                return moHandle.SaveMailDetails(0, ref oPop3, ref oDsPop3Mails, iGenokey, iObjectType, iProjectID, 0, iDeleteMails, SUserName, 0, ref sLog, ref rsErr);
            }
            catch (Exception ex)
            {
                // Rows added before the exception stay in the DataSet without AcceptChanges. The
                // message goes both to rsErr and to the log.
                rsErr = ex.Message;
                sLog = sLog + ex.Message;
                return -1;
            }
            finally
            {
                // Runs after SaveMailDetails has returned, or after an exception.
                if (oPop3.IsConnected)
                    oPop3.Disconnect(true);
            }
        }
    }
}
