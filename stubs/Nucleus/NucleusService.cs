// Part of the Nucleus web-service stand-ins: what the services share. A service reaches the
// server's native database through Shared.Tools (EPCSysConfig.xml beside the program), records
// each call that it does not carry out itself in the journal NucleusJournal.txt beside the
// program, and builds the empty input DataSets (schemas) that its callers fill.
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;
using Shared;

namespace ZenteVik.Nucleus_Common
{
    public abstract class NucleusService : SoapHttpClientProtocol
    {
        private Tools moDatabase;

        public static string JournalPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NucleusJournal.txt"); }
        }

        protected Tools Database
        {
            get
            {
                if (moDatabase == null)
                {
                    moDatabase = new Tools { ApplicationPath = AppDomain.CurrentDomain.BaseDirectory };
                    moDatabase.Initilise();
                }
                return moDatabase;
            }
        }

        /// <summary>
        /// Appends "=== time Service.Method args" and each DataSet argument as XML to the journal;
        /// returns 1.
        /// </summary>
        protected int Journal(string sMethod, params object[] aoArgs)
        {
            StringBuilder oText = new StringBuilder("=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + GetType().Name + "." + sMethod);
            foreach (object oArg in aoArgs)
                if (!(oArg is DataSet))
                    oText.Append(" " + oArg);
            oText.AppendLine();
            foreach (object oArg in aoArgs)
                if (oArg is DataSet)
                    oText.AppendLine(((DataSet)oArg).GetXml());
            lock (typeof(NucleusService))
                File.AppendAllText(JournalPath, oText.ToString());
            return 1;
        }

        /// <summary>
        /// Returns -1 with the message as the service's error list.
        /// </summary>
        protected static int Fail(ref string[] asMsg, string sMessage)
        {
            asMsg = new[] { sMessage };
            return -1;
        }

        /// <summary>
        /// A DataSet of empty tables, each given as "TABLE:COLUMN,COLUMN,..."; a column named with a
        /// trailing "#" holds numbers, and the first column of a table named with a leading "!" is
        /// its primary key.
        /// </summary>
        protected static DataSet Schema(params string[] asTables)
        {
            DataSet oDs = new DataSet("INPUT");
            foreach (string sTable in asTables)
            {
                string[] asParts = sTable.Split(':');
                DataTable oTable = oDs.Tables.Add(asParts[0].TrimStart('!'));
                foreach (string sColumn in asParts[1].Split(','))
                    oTable.Columns.Add(sColumn.TrimEnd('#'), sColumn.EndsWith("#") ? typeof(int) : typeof(string));
                if (asParts[0].StartsWith("!"))
                    oTable.PrimaryKey = new[] { oTable.Columns[0] };
            }
            return oDs;
        }

        /// <summary>
        /// The login the token was made for ("server|user|login|machine|time", encrypted).
        /// </summary>
        protected static string Login(string sToken)
        {
            string sPlain = string.Empty, sErr = string.Empty;
            if (string.IsNullOrEmpty(sToken) || Cryptography.Decrypt_String(sToken, ref sPlain, ref sErr) != 1)
                return string.Empty;
            string[] asParts = sPlain.Replace("\0", "").Split('|');
            return asParts.Length > 2 ? asParts[2] : string.Empty;
        }

        protected static bool HasRows(DataSet oDs, string sTable)
        {
            return oDs != null && oDs.Tables.Contains(sTable) && oDs.Tables[sTable].Rows.Count > 0;
        }
    }
}
