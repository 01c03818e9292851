/*
 * Finds overdue auto-route workflow routings, groups them by the user who sent them, and submits
 * each group as one AutoSend batch to the workflow service. It then flags the fetched routings so
 * the query skips them on later runs. Two companion methods pass plan-finish alert calls to the
 * same service. All three use the instance fields sToken and oNucleusWorkflow, return the service
 * result code (1 means success), and report the last error text through rsError.
 */
using System;
using System.Data;
using System.Linq;

namespace ZenteVik
{
    public partial class Nucleus_GateWay
	{
		/// <summary>
		/// rsError is resized to one slot per sender, indexed by the counter i. iRes holds the last
		/// service result, or stays -1 if no service call ran.
		/// </summary>
		public int WorkflowAutoSend(ref string[] rsError)
		{
			SchedulerTools oSchTools = new SchedulerTools();

			DataSet oInput = null;
			DataRow oRow = null;
			string[] sQuery = new string[1];
			string[] sUpdQuery = new string[1];
			int[] iEffRows = new int[1];
			DataSet oDsTasks = null;
			string sError = string.Empty;
			string[] sErrText = new string[1];
			int iRes = -1;
			int iWFProcess = -1;
			int i = 0;

			try
			{
				// Picks pending (STATUS 0) auto-route rows whose plan date is before today and
				// that have no auto-close attempt yet. Conditional stages and stage types 2 and 4
				// are excluded, and DISTINCT drops duplicates produced by the joins.
				sQuery[0] = @"*, SELECT DISTINCT WRRH.RUN_ID, WRRH.ROUTING_ID ,  WRRH.SENT_BY
            FROM WF_RUN_ROUTING_HISTORY WRRH 
            INNER JOIN WF_RUN WR ON WR.RUN_ID = WRRH.RUN_ID
            INNER JOIN WF_TEAM_STAGE_DET WTSD ON WTSD.WF_TEAM_ID = WR.WF_TEAM_ID AND WTSD.STAGE_ID = WRRH.SENT_TO_STAGE_ID
            WHERE WRRH.STATUS = 0 AND WRRH.ROUTE_SUB_TYPE = 2 
            AND WTSD.IS_COND <> 1 AND WTSD.STAGE_TYPE <> 2 AND WTSD.STAGE_TYPE <> 4
            AND ISNULL(AUTO_ROUTE,0) = 1  AND WRRH.PLAN_DATE IS NOT NULL AND WRRH.AUTO_CLOSE_ATTEMPT = 0
            AND ISNULL(WRRH.PLAN_DATE, GETDATE()) < CONVERT(DATE, GETDATE())";

				oDsTasks = new DataSet();
				// A failed fetch stores its error but does not stop the method, so an empty result
				// returns -1.
				if (oSchTools.GetData(sQuery, ref oDsTasks, ref sError) != 1) rsError = new[] { sError };
				if (oDsTasks != null && oDsTasks.Tables.Count > 0 && oDsTasks.Tables[0].Rows.Count > 0)
				{
					// tasks list group by initator user
					var initiatorsSentGroup = oDsTasks.Tables[0].AsEnumerable().Select(r => r["SENT_BY"]).Distinct().ToArray();
					rsError = new string[initiatorsSentGroup.Length];
					foreach (var initiator in initiatorsSentGroup)
					{
						// Narrows the default view to this sender, so ToTable below returns only
						// that sender's rows.
						oDsTasks.Tables[0].DefaultView.RowFilter = "SENT_BY = '" + initiator + "'";
						oInput = new DataSet();
						// A fresh schema is fetched for each sender, so each batch starts with an
						// empty INPUT_MAIN table.
						iRes = oNucleusWorkflow.GetSchema(ref sToken, (int)Enumerators.Workflow_Operations.AutoSend, ref oInput, ref sErrText);

						if (iRes != 1 && sErrText != null && sErrText.Length > 0)
						{
							rsError[i] = sErrText[(sErrText.Length - 1)];
							// A schema failure ends the whole run before the update, so no routing
							// gets flagged.
							return iRes;
						}
						for (int k = 0; k < oDsTasks.Tables[0].DefaultView.ToTable().Rows.Count; k++)
						{
							oRow = oInput.Tables["INPUT_MAIN"].NewRow();
							// Numbers rows from 1 within a batch; for example, three rows from one
							// sender get 1, 2 and 3.
							oRow["PROCESS_ID"] = k + 1;
							oRow["RUN_ID"] = oDsTasks.Tables[0].DefaultView.ToTable().Rows[k]["RUN_ID"];
							oRow["ROUTING_ID"] = oDsTasks.Tables[0].DefaultView.ToTable().Rows[k]["ROUTING_ID"];
							oInput.Tables["INPUT_MAIN"].Rows.Add(oRow);
						}

						oInput.AcceptChanges();

						iWFProcess = (int)Enumerators.Workflow_Operations.AutoSend;
						sErrText = new string[1];
						iRes = oNucleusWorkflow.WFProcess(ref sToken, ref iWFProcess, ref oInput, ref sErrText);
						// A failed batch records its error in slot i, and the loop moves on to the
						// next sender.
						if (iRes != 1 && sErrText != null && sErrText.Length > 0) { rsError[i] = (sErrText[(sErrText.Length - 1)]); }
						i++;

					}
					// Every task that was sent is marked as attempted, so it is not sent again.
					sUpdQuery[0] = "UPDATE WF_RUN_ROUTING_HISTORY SET AUTO_CLOSE_ATTEMPT = 1 WHERE ROUTING_ID IN (" + string.Join(",", oDsTasks.Tables[0].AsEnumerable().Select(r => Convert.ToInt32(r["ROUTING_ID"]))) + ")";
					// The ID list reads the table rather than the filtered view, so it includes
					// all fetched rows from every sender.
					oSchTools.ExecuteSQL(sUpdQuery, ref iEffRows, ref sError);
				}

			}
			catch (Exception ex)
			{
				// The exception message fills the current sender's slot if one exists; otherwise
				// it is appended to the array.
				if (rsError != null && i < rsError.Length) rsError[i] = ex.Message;
				else rsError = (rsError ?? new string[0]).Concat(new[] { ex.Message }).ToArray();
			}
			finally
			{
				oDsTasks = null;
				oSchTools = null;
				sError = null;
			}

			return iRes;
		}

		public int WFAlertBeforePlanFinish(ref string rsError)
		{
			string[] sErrText = new string[1];
			int iRes = -1;

			try
			{
				// On failure only the last entry of sErrText is kept; an exception message
				// replaces it.
				iRes = oNucleusWorkflow.WFAlertBeforePlanFinish(ref sToken, true, ref sErrText);
				if (iRes != 1 && sErrText != null && sErrText.Length > 0) { rsError = sErrText[(sErrText.Length - 1)]; }
			}
			catch (Exception ex)
			{
				rsError = ex.Message;
			}
			finally
			{

			}

			return iRes;
		}

		public int WFAlertAfterPlanFinish(ref string rsError)
		{
			string[] sErrText = new string[1];
			int iRes = -1;

			try
			{
				// Follows the same pattern as the before-finish alert, but calls the after-finish
				// service method.
				iRes = oNucleusWorkflow.WFAlertAfterPlanFinish(ref sToken, true, ref sErrText);
				if (iRes != 1 && sErrText != null && sErrText.Length > 0) { rsError = sErrText[(sErrText.Length - 1)]; }
			}
			catch (Exception ex)
			{
				rsError = ex.Message;
			}
			finally
			{

			}

			return iRes;
		}
    }
}
