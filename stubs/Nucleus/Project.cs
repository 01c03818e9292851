// Stand-in for the application server's Nucleus project web service, called in process. Linking
// a correspondence to a project records it in DOC_CORRESPONDENCE_DET as the link of a
// correspondence to an object; the call is also recorded in the journal.
using System.Data;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_Project
{
    [WebServiceBinding(Name = "ProjectSoap", Namespace = "http://tempuri.org/")]
    public class Project : NucleusService
    {
        private const int ProjectObject = 5;

        public int GetSchemaUpdateProject(ref string sToken, ref DataSet oDsSchema, int[] iOutputIds, ref string[] sMsg)
        {
            oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,ORDER_ID", "ATTACH_CORRESPONDENCE:PROCESS_ID,CORR_ID,GROUP_CAPTION");
            return 1;
        }

        public int UpdateProject(ref string sToken, ref DataSet oDsInput, ref string[] sMsg)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "No project is given.");
            Journal("UpdateProject", oDsInput);
            foreach (DataRow oMain in oDsInput.Tables["INPUT_MAIN"].Rows)
                if (oDsInput.Tables.Contains("ATTACH_CORRESPONDENCE"))
                    foreach (DataRow oLink in oDsInput.Tables["ATTACH_CORRESPONDENCE"].Select("PROCESS_ID = '" + oMain["PROCESS_ID"] + "'"))
                        Database.Execute("INSERT INTO DOC_CORRESPONDENCE_DET (CORR_ID, GROUP_CAPTION, OBJECT_TYPE, OBJECT_ID) VALUES (CAST(@p0 AS int), @p1, @p2, CAST(@p3 AS int))",
                            oLink["CORR_ID"].ToString(), oLink["GROUP_CAPTION"].ToString(), ProjectObject, oMain["ORDER_ID"].ToString());
            return 1;
        }
    }
}
