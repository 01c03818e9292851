// Stand-in for the application server's message catalogue (WMsg): the text of each message code
// that the scheduler reports.
using System.Collections.Generic;

namespace WMsg
{
    public static class MsgCodes
    {
        public const string M_5766 = "M_5766";
        public const string M_6540 = "M_6540";
        public const string M_7326 = "M_7326";
    }

    public static class MsgManager
    {
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "M_5569", "The size of the file on the server does not match the size of the uploaded file." },
            { "M_5766", "Failed to read the compressed data returned by the server." },
            { "M_5787", "Failed to get the file details from the server. " },
            { "M_5868", "Failed to get the server details for the file transfer." },
            { "M_5969", "Failed to get the file transfer settings." },
            { "M_5994", "Failed to get the date from the server." },
            { "M_6210", "Failed to upload the file to the server." },
            { "M_6227", "The file does not exist." },
            { "M_6241", "The connection was closed by the server or the file is too large to upload." },
            { "M_6246", "Failed to upload the file." },
            { "M_6346", "The file transport mode is not supported." },
            { "M_6540", "The data transport mode is not supported." },
            { "M_6742", "The file path or the server URL is empty." },
            { "M_6949", "The file does not exist or its path is empty." },
            { "M_7326", "Failed to get the data from the server. " },
            { "M_7361", "Failed to upload the file. " },
        };

        public static string GetMessage(string sCode)
        {
            string sText;
            return Messages.TryGetValue(sCode, out sText) ? sText : sCode;
        }
    }
}
