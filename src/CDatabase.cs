using System.Data;

namespace ZenteVik
{
    /// <summary>
    /// The file replication's data object: reads and writes the native database through
    /// SchedulerTools.
    /// </summary>
    public class CDatabase
    {
        private SchedulerTools moTools;

        private SchedulerTools Tools
        {
            get { return moTools ?? (moTools = new SchedulerTools()); }
        }

        public int GetData(string[] vsSqls, ref DataSet roDS, ref string rsErr)
        {
            return Tools.GetData(vsSqls, ref roDS, ref rsErr);
        }

        public int ExecuteSQL(string[] vsSqls, ref int[] rsStatus, ref string rsErr)
        {
            return Tools.ExecuteSQL(vsSqls, ref rsStatus, ref rsErr);
        }

        public void CloseDataBase()
        {
            moTools = null;
        }
    }
}
