// Stand-in for the application server's Nucleus number generator web service, called in process.
// A number is made from the blocks of its NGEN template in POSITION order: a block with a running
// number takes NEXT_NO (padded to LENGTH, then counted on), a DATE block today's date, any other
// block the value given for it or its DEFAULT_VALUE; the SEPERATOR of a block stands between it
// and the next. The number is written back to INPUT_MAIN.GEN_NO.
using System;
using System.Data;
using System.Text;
using System.Web.Services;
using ZenteVik.Nucleus_Common;

namespace ZenteVik.Nucleus_NumberGenerator
{
    [WebServiceBinding(Name = "NumberGeneratorSoap", Namespace = "http://tempuri.org/")]
    public class NumberGenerator : NucleusService
    {
        public int GetSchemaGenerateNumber(ref string sToken, ref DataSet oDsSchema, ref string[] sMsg)
        {
            oDsSchema = Schema("INPUT_MAIN:PROCESS_ID,TEMPLATE_ID,GEN_NO", "INPUT_BLOCK_DETAILS:PROCESS_ID,BLOCK_ID,BLOCK_VALUE");
            return 1;
        }

        public int GenerateNumber(ref string sToken, ref DataSet oDsInput, ref string[] sMsg, int iCounter)
        {
            if (!HasRows(oDsInput, "INPUT_MAIN"))
                return Fail(ref sMsg, "No number template is given.");
            foreach (DataRow oMain in oDsInput.Tables["INPUT_MAIN"].Rows)
            {
                DataTable oBlocks = Database.Query("SELECT TD.TEMPLATE_ID, TD.BLOCK_ID, TD.NEXT_NO, TD.SEPERATOR, BM.BLOCK_TYPE, BM.LENGTH, BM.DEFAULT_VALUE, BM.DATE_FORMAT"
                    + " FROM NGEN_TEMPLATE_DETAILS TD JOIN NGEN_BLOCK_MASTER BM ON BM.BLOCK_ID = TD.BLOCK_ID WHERE TD.TEMPLATE_ID = CAST(@p0 AS int) ORDER BY TD.POSITION",
                    oMain["TEMPLATE_ID"].ToString());
                if (oBlocks.Rows.Count == 0)
                    return Fail(ref sMsg, "Number template " + oMain["TEMPLATE_ID"] + " has no blocks.");
                StringBuilder oNumber = new StringBuilder();
                for (int i = 0; i < oBlocks.Rows.Count; i++)
                {
                    DataRow oBlock = oBlocks.Rows[i];
                    if (i > 0)
                        oNumber.Append(oBlocks.Rows[i - 1]["SEPERATOR"].ToString());
                    DataRow[] aoGiven = oDsInput.Tables.Contains("INPUT_BLOCK_DETAILS")
                        ? oDsInput.Tables["INPUT_BLOCK_DETAILS"].Select("PROCESS_ID = '" + oMain["PROCESS_ID"] + "' AND BLOCK_ID = '" + oBlock["BLOCK_ID"] + "'") : new DataRow[0];
                    string sGiven = aoGiven.Length > 0 ? aoGiven[0]["BLOCK_VALUE"].ToString() : string.Empty;
                    if (oBlock["NEXT_NO"] != DBNull.Value)
                    {
                        int iNext = Convert.ToInt32(Database.Query("UPDATE NGEN_TEMPLATE_DETAILS SET NEXT_NO = NEXT_NO + 1 WHERE TEMPLATE_ID = @p0 AND BLOCK_ID = @p1 RETURNING NEXT_NO - 1",
                            oBlock["TEMPLATE_ID"], oBlock["BLOCK_ID"]).Rows[0][0]);
                        oNumber.Append(iNext.ToString().PadLeft(oBlock["LENGTH"] == DBNull.Value ? 0 : Convert.ToInt32(oBlock["LENGTH"]), '0'));
                    }
                    else if (oBlock["BLOCK_TYPE"].ToString().ToUpper() == "DATE")
                        oNumber.Append(DateTime.Now.ToString(oBlock["DATE_FORMAT"] == DBNull.Value ? "yyyyMMdd" : oBlock["DATE_FORMAT"].ToString()));
                    else
                        oNumber.Append(sGiven.Length > 0 ? sGiven : oBlock["DEFAULT_VALUE"].ToString());
                }
                oMain["GEN_NO"] = oNumber.ToString();
            }
            oDsInput.AcceptChanges();
            return 1;
        }
    }
}
