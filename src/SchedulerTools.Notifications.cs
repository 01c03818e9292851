/*
 * Finds due notifications in the database and mails them. The WBS, workflow and meeting-item
 * methods share one pattern: read pending rows with GetData, build a plain-text body per row, hand
 * it to SendMail, and record what was sent so later runs skip it. How sends are recorded differs:
 * WBS rows pass a flag-setting UPDATE to SendMail, workflow alerts set ALERT_STATUS in one update
 * after the loop, escalations insert into WF_MAIL_ESCAL_USERS, and meeting items raise
 * ALERT_COUNT. These methods append progress to the caller's log string and return
 * FUNCTION_SUCCESS once the loop ends, even if single mails failed. Mail_SendExternalMails only
 * clears pending flags, and HandleReplication wraps the replication delete step.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace ZenteVik
{
	public partial class SchedulerTools
	{
        #region "WBS Notification"
		/// <summary>
		/// Mails each subscriber in WBS_NOTIFICATION whose task's actual start date has been
		/// passed by DAYS_AFTER_START days. Each row is mailed once, because its
		/// DAYS_AFTER_START_STATUS is set to 1 and the query only reads rows still at 0. The return
		/// is -1 when the read fails; the result of each send is only logged and counted.
		/// </summary>
		public int WBS_Days_AfterStart_Notification(ref string sLogMessage, ref string rsErr)
		{
	        // Starts at -1 because the catch returns iReturn as it stands. An exception before
	        // GetData returns -1; a later one returns the last code from GetData or SendMail.
	        int iReturn= -1;
            int iCount = 0;
            
            string sSendError = "";
            string sEmailId = "";
            string sMessage = "";
            string sSubject = "";

            string[] sQuery = new string[1];
            int[] iRows = new int[1];
            DataSet ods_WBS = new DataSet(); 	
			try
			{
				// A row qualifies once now >= ACT_START_DATE + DAYS_AFTER_START. For example, with
				// a start date of the 10th and 2 days, it becomes due on the 12th and stays due
				// until its status flag is set.
				sQuery[0]="*, SELECT WBS_NOTIFICATION.LOGIN_NAME, WBS_DETAILS.TASK_NAME, WBS_NOTIFICATION.TASK_ID " +
					" ,WBS_HEADER.WBS_REF_NO,  WBS_HEADER.WBS_NAME,   ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, "+
					" ORDER_MASTER.ORDER_NO,  WBS_DETAILS.ACT_START_DATE  FROM WBS_NOTIFICATION "+
					" LEFT OUTER JOIN WBS_DETAILS  ON WBS_NOTIFICATION.TASK_ID = WBS_DETAILS.TASK_ID "+
					" INNER JOIN WBS_HEADER  ON WBS_DETAILS.WBS_ID = WBS_HEADER.WBS_ID "+
					" INNER JOIN ORDER_MASTER ON "+
					" ORDER_MASTER.ORDER_ID=WBS_HEADER.ORDER_ID "+
					" AND getdate() >= (WBS_DETAILS.ACT_START_DATE + WBS_NOTIFICATION.DAYS_AFTER_START) "+
					" AND  WBS_NOTIFICATION.DAYS_AFTER_START_STATUS = 0" ;
					// The date and status tests sit in the ON clause of the last INNER JOIN, so
					// they drop rows just as a WHERE would. The INNER JOIN on WBS_DETAILS.WBS_ID
					// also drops a notification whose task has no WBS_DETAILS row, despite the
					// LEFT OUTER JOIN before it.
					iReturn = GetData(sQuery,ref ods_WBS,ref rsErr);
					
					// rsErr already holds GetData's message here, so it is copied into the log and
					// the -1 is passed back unchanged.
					if (iReturn==-1)
					{
						sLogMessage  = sLogMessage  + "Failed: " +rsErr  +"\n";
						return iReturn;
					}
					// No due rows counts as success, not failure; only the log line tells the
					// caller that nothing was sent.
					if ( ods_WBS==null || 
						ods_WBS.Tables.Count == 0 ||
						ods_WBS.Tables[0].Rows.Count==0)
					{
                        iReturn = GlobalValues.FUNCTION_SUCCESS;
						sLogMessage  = sLogMessage  + "Status : No active notification pending.\n";
						return iReturn;
					}
					sSubject= "Task started";
                    foreach(DataRow dr in ods_WBS.Tables[0].Rows)
                    {
                        sEmailId = dr["LOGIN_NAME"].ToString(); 
                        // A NULL column becomes an empty string, because DBNull.ToString() returns
                        // "". The start date is printed in the current culture's date format.
                        sMessage = " The following task is started on "+dr["ACT_START_DATE"].ToString()+
                            "\r\n TASK NAME : "+dr["TASK_NAME"].ToString()+
                            "\r\n WBS CODE : "+dr["WBS_REF_NO"].ToString()+
                            "\r\n WBS NAME : "+dr["WBS_NAME"].ToString()+
                            "\r\n Project Id : "+dr["ORDER_NO"].ToString()+
                            "\r\n Project Name : "+dr["ORDER_NAME"].ToString();

                        // Keyed on both TASK_ID and LOGIN_NAME, so only this subscriber's row for
                        // this task changes. For task 42 and login user1 it reads "... WHERE
                        // TASK_ID= 42 AND LOGIN_NAME='user1'", with the login first passed through
                        // CompileSQL.
                        string sExtraSQL="UPDATE WBS_NOTIFICATION SET DAYS_AFTER_START_STATUS=1 WHERE TASK_ID= "+dr["TASK_ID"].ToString()+" AND LOGIN_NAME='"+CompileSQL(dr["LOGIN_NAME"].ToString())+"'";

                        // The UPDATE text goes to SendMail with the mail and is not run here, so
                        // whether the flag changes depends on SendMail.
                        iReturn = SendMail(sEmailId,sSubject,sMessage,sExtraSQL,Enumerators.ExternalMailList.WBS_Days_AfterStart,ref sSendError);
					    // Only FUNCTION_FAILURE is logged and only FUNCTION_SUCCESS is counted;
					    // any other code does neither.
					    if (iReturn==GlobalValues.FUNCTION_FAILURE)
					    {
						    sLogMessage  = sLogMessage  + "Failed: " +sSendError  +"\n";
					    }
					    else if (iReturn ==  GlobalValues.FUNCTION_SUCCESS)
					    {
						    iCount++;
					    }
                    }
                    // Counts successful sends only. Three due rows with one failed send give one
                    // "Failed:" line and then "Mails Send : 2".
                    sLogMessage  = sLogMessage  + "Mails Send : " + iCount.ToString() + "\n";
			}
			catch (Exception e)
			{
				// The log gets no line for an exception; only rsErr carries the message.
				rsErr=e.Message;
				return iReturn;
		   }
		   // Reached after every row is tried, so failed single sends do not change the overall
		   // result.
		   iReturn = GlobalValues.FUNCTION_SUCCESS;

			return iReturn;
		}
		
		/// <summary>
		/// Same flow as the start notification, but driven by ACT_FINISH_DATE plus
		/// DAYS_AFTER_FINISH and the DAYS_AFTER_FINISH_STATUS flag. A task finished on the 20th
		/// with 3 days configured becomes due on the 23rd and stays due until its flag is set.
		/// </summary>
		public int WBS_Days_AfterFinish_Notification(ref string sLogMessage, ref string rsErr)
		{
	        int iReturn= -1;
            int iCount = 0;
            
            string sSendError = "";
            string sEmailId = "";
            string sMessage = "";
            string sSubject = "";

            string[] sQuery = new string[1];
            int[] iRows = new int[1];
            DataSet ods_WBS = new DataSet(); 	
			try
			{
				sQuery[0]="*, SELECT WBS_NOTIFICATION.LOGIN_NAME, WBS_DETAILS.TASK_NAME, WBS_NOTIFICATION.TASK_ID " +
					" ,WBS_HEADER.WBS_REF_NO,  WBS_HEADER.WBS_NAME,   ORDER_MASTER.ORDER_DESCRIPTION AS ORDER_NAME, "+
					" ORDER_MASTER.ORDER_NO,  WBS_DETAILS.ACT_FINISH_DATE  FROM WBS_NOTIFICATION "+
					" LEFT OUTER JOIN WBS_DETAILS  ON WBS_NOTIFICATION.TASK_ID = WBS_DETAILS.TASK_ID "+
					" INNER JOIN WBS_HEADER  ON WBS_DETAILS.WBS_ID = WBS_HEADER.WBS_ID "+
					" INNER JOIN ORDER_MASTER ON "+
					" ORDER_MASTER.ORDER_ID=WBS_HEADER.ORDER_ID "+
					" AND getdate() >= (WBS_DETAILS.ACT_FINISH_DATE + WBS_NOTIFICATION.DAYS_AFTER_FINISH) "+
					" AND  WBS_NOTIFICATION.DAYS_AFTER_FINISH_STATUS = 0" ;
					iReturn = GetData(sQuery,ref ods_WBS,ref rsErr);
					
					// Same handling as the start version: the log gets GetData's message and -1 is
					// returned.
					if (iReturn==-1)
					{
						sLogMessage  = sLogMessage  + "Failed: " +rsErr  +"\n";
						return iReturn;
					}
					if ( ods_WBS==null || 
						ods_WBS.Tables.Count == 0 ||
						ods_WBS.Tables[0].Rows.Count==0)
					{
                        iReturn = GlobalValues.FUNCTION_SUCCESS;
						sLogMessage  = sLogMessage  + "Status : No active notification pending.\n";
						return iReturn;
					}
					sSubject= "Task completed";
                    foreach(DataRow dr in ods_WBS.Tables[0].Rows)
                    {
                        sEmailId = dr["LOGIN_NAME"].ToString(); 
                        // Body matches the start notice except for the finish date and wording; a
                        // NULL finish date prints as an empty string.
                        sMessage = " The following task is completed on "+dr["ACT_FINISH_DATE"].ToString()+
                            "\r\n TASK NAME : "+dr["TASK_NAME"].ToString()+
                            "\r\n WBS CODE : "+dr["WBS_REF_NO"].ToString()+
                            "\r\n WBS NAME : "+dr["WBS_NAME"].ToString()+
                            "\r\n Project Id : "+dr["ORDER_NO"].ToString()+
                            "\r\n Project Name : "+dr["ORDER_NAME"].ToString();
                        
                        // Sets the finish flag only, so the same row can still qualify for the
                        // start notice while its start flag is 0.
                        string sExtraSQL="UPDATE WBS_NOTIFICATION SET DAYS_AFTER_FINISH_STATUS = 1 WHERE TASK_ID= "+dr["TASK_ID"].ToString()+" AND LOGIN_NAME='"+CompileSQL(dr["LOGIN_NAME"].ToString())+"'";

                        // The mail kind passed here is WBS_Days_AfterFinish, which tells this send
                        // apart from the start notice.
                        iReturn = SendMail(sEmailId,sSubject,sMessage,sExtraSQL,Enumerators.ExternalMailList.WBS_Days_AfterFinish,ref sSendError);
					    if (iReturn==GlobalValues.FUNCTION_FAILURE)
					    {
						    sLogMessage  = sLogMessage  + "Failed: " +sSendError  +"\n";
					    }
					    else if (iReturn ==  GlobalValues.FUNCTION_SUCCESS)
					    {
						    iCount++;
					    }
                    }
                    sLogMessage  = sLogMessage  + "Mails Send : " + iCount.ToString() + "\n";
			}
			catch (Exception e)
			{
				rsErr=e.Message;
				return iReturn;
		   }
		   iReturn = GlobalValues.FUNCTION_SUCCESS;

			return iReturn;
		}
        #endregion

        #region "Workflow Mail Alerts"
        /// <summary>
        /// Mails the sender and the recipient of each due routing entry with GUIDED_UNGUIDED = 0,
        /// then sets ALERT_STATUS to 1 for the rows read. The first try reads and builds the id
        /// filter, so a failure there returns -1. The second try mails and updates, and its errors
        /// are swallowed.
        /// </summary>
        public int WF_Alerts_UnGuided(ref string sLogMessage, ref string rsErr)
		{
	        int iReturn= -1;
            int iCount = 0;
            
            int[] iRows = new int[1];
            
            string sSendError = "";
            string sEmailId = "";
            string sMessage = "";
            string sSubject = "";
            string sQuotedRoutIds = "";
            string sObjectName = "";
            
            string[] sQuery = null;
            string[] sData_Query = new string[1];
            int iObjectId = 0;
            DataTable ods_1,ods_2;
            DataTable ods_out = new DataTable(); 	
            DataSet ods_Workflow = new DataSet(); 	
			try
			{
				// A row is due when ALERT_STATUS is 0 or NULL, ALERT_DATE is set, and that date is
				// now or past.
				sData_Query[0] = "*, SELECT WF_RUN.OBJECT_ID, WF_RUN.OBJECT_TYPE, WF_RUN_ROUTING_HISTORY.SENT_BY, WF_RUN_ROUTING_HISTORY.SENT_TO, " +
					" WF_RUN_ROUTING_HISTORY.FROM_ROUT_SUB_ID ,WF_RUN_ROUTING_HISTORY.ROUTING_ID "+
					" FROM WF_RUN INNER JOIN WF_RUN_ROUTING_HISTORY ON " +
					" WF_RUN.RUN_ID = WF_RUN_ROUTING_HISTORY.RUN_ID " +
					" WHERE (WF_RUN_ROUTING_HISTORY.ALERT_STATUS = 0 OR " +
					" WF_RUN_ROUTING_HISTORY.ALERT_STATUS IS NULL) AND " +
					" WF_RUN_ROUTING_HISTORY.ALERT_DATE IS NOT NULL AND " +
					" (GETDATE()>= WF_RUN_ROUTING_HISTORY.ALERT_DATE) AND " +
					" WF_RUN_ROUTING_HISTORY.GUIDED_UNGUIDED = 0 " ;

					iReturn  = GetData(sData_Query,ref ods_Workflow ,ref rsErr);
					// A failed read is logged and returns -1, as in WF_Alerts_Guided.
					if (iReturn  == -1)
					{
						sLogMessage  = sLogMessage  + "Failed: " + rsErr + "\n";
						return iReturn;
					}
					if ( ods_Workflow == null ||
						ods_Workflow.Tables.Count == 0 ||
						ods_Workflow.Tables[0].Rows.Count==0)
					{
						iReturn = GlobalValues.FUNCTION_SUCCESS;
						sLogMessage  = sLogMessage  + "Status : No active notification pending.\n";
						return iReturn;
					}
                    // The list opens with a FROM_ROUT_SUB_ID = -999 term so every row can append "
                    // OR ..." without treating the first one differently. Sub ids 5 and 7 yield "
                    // and ( FROM_ROUT_SUB_ID = -999 OR FROM_ROUT_SUB_ID=5 OR FROM_ROUT_SUB_ID=7)".
                    sQuotedRoutIds = " and ( FROM_ROUT_SUB_ID = -999 ";
                    foreach (DataRow dr in ods_Workflow.Tables[0].Rows)
                    {
                       sQuotedRoutIds = sQuotedRoutIds + " OR FROM_ROUT_SUB_ID=" + dr["FROM_ROUT_SUB_ID"].ToString();
                    }
    
                    sQuotedRoutIds = sQuotedRoutIds + ")";
                    
			}
			catch (Exception e)
			{
				rsErr=e.Message;
				return iReturn;
		   }
		   // The empty catch below swallows any error from here on. rsErr stays unset, no status
		   // update runs if the loop throws, and the method still returns FUNCTION_SUCCESS.
		   try
		   {
                // The two column sets differ only in the user column: one keeps the sender and one
                // the recipient, each with the sub id and the object.
                sQuery = new string[4];
                sQuery[0] = "FROM_ROUT_SUB_ID";
                sQuery[1] = "SENT_BY";
                sQuery[2] = "OBJECT_TYPE";
                sQuery[3] = "OBJECT_ID";
                ods_1 = SelectDistinct(ods_Workflow.Tables[0].Copy(),sQuery);
                sQuery[0] = "FROM_ROUT_SUB_ID";
                sQuery[1] = "SENT_TO";
                sQuery[2] = "OBJECT_TYPE";
                sQuery[3] = "OBJECT_ID";
                ods_2 = SelectDistinct(ods_Workflow.Tables[0].Copy(),sQuery);
                
                // Both user columns get the same name so the merged table has one USERS column.
                // Without the rename, ods_out would hold separate SENT_BY and SENT_TO columns, and
                // dr["USERS"] would throw.
                ods_1.Columns["SENT_BY"].ColumnName="USERS";
                ods_2.Columns["SENT_TO"].ColumnName="USERS";
    
                 // ods_out starts with no columns. The first Merge brings the schema and rows, and
                 // the second adds the recipient rows, so one loop covers senders and recipients.
                 ods_out.Merge(ods_1);
                 ods_out.Merge(ods_2);
    
                 foreach(DataRow dr in ods_out.Rows)
                 {
                     sObjectName = Get_ObjectName(dr["OBJECT_TYPE"].ToString());
                    // A non-numeric OBJECT_ID throws here, which leaves the loop through the empty
                    // catch and skips the status update for the whole batch.
                    iObjectId  = Convert.ToInt32(dr["OBJECT_ID"].ToString());
                    sMessage = " This is an automated mail set for the "+sObjectName+". \r\n";
                    // The intro line is passed by ref and the result becomes the mail body. A -1
                    // skips this user silently, with no log line.
                    iReturn = Get_ObjectDetails(iObjectId,dr["OBJECT_TYPE"].ToString(),ref  sMessage,ref rsErr);
                    if (iReturn == -1)
                    {
                        continue;
                    }
                    sSubject= "Workflow Alert";     
                    sEmailId = dr["USERS"].ToString();
                    // This SendMail overload takes no extra SQL, because status is written once
                    // for the whole batch after the loop.
                    iReturn  = SendMail(sEmailId,sSubject,sMessage,Enumerators.ExternalMailList.Workflow_AlertUnguided,ref sSendError);
					if (iReturn==GlobalValues.FUNCTION_FAILURE)
					{
						sLogMessage  = sLogMessage  + "Failed: " +sSendError  +"\n";
					}
					else if (iReturn ==  GlobalValues.FUNCTION_SUCCESS)
					{
						iCount++;
					}
                 }
                // Status is updated only if at least one mail went out. The update is also
                // limited to the ids read above, so rows that became due after the read are left
                // for the next run.
                if (iCount > 0)
                {
                    // Repeats the read's filters plus the id list. It marks every matching row,
                    // including rows whose mail failed or was skipped: with three rows read and
                    // one mail sent, all three get ALERT_STATUS = 1.
                    sData_Query[0] = "UPDATE WF_RUN_ROUTING_HISTORY SET ALERT_STATUS = 1 " +
                        " WHERE (WF_RUN_ROUTING_HISTORY.ALERT_STATUS = 0 OR " +
                        " WF_RUN_ROUTING_HISTORY.ALERT_STATUS IS NULL) AND " +
                        " WF_RUN_ROUTING_HISTORY.ALERT_DATE IS NOT NULL AND " +
                        " (GETDATE()>= WF_RUN_ROUTING_HISTORY.ALERT_DATE) AND " +
                        " WF_RUN_ROUTING_HISTORY.GUIDED_UNGUIDED = 0 " + sQuotedRoutIds;

                    // A failed update is logged, but the send count is still logged and success is
                    // returned.
                    iReturn = ExecuteSQL(sData_Query, ref iRows, ref rsErr);
                    if (iReturn != GlobalValues.FUNCTION_SUCCESS)
                    {
                        sLogMessage = sLogMessage + "Error occured: Couldn’t update status\n";
                    }
                    sLogMessage = sLogMessage + "Mails Send : " + iCount.ToString() + "\n";
                }
          }
          catch
          {

          }
		   iReturn = GlobalValues.FUNCTION_SUCCESS;
  
			return iReturn;
		}
        /// <summary>
        /// Same two-phase flow as WF_Alerts_UnGuided, but for GUIDED_UNGUIDED = 1. Rows are
        /// identified by ROUTING_ID instead of FROM_ROUT_SUB_ID, both in the sender and recipient
        /// tables and in the status update filter.
        /// </summary>
        public int WF_Alerts_Guided(ref string sLogMessage, ref string rsErr)
		{
	        int iReturn= -1;
            int iCount = 0;
            
            int[] iRows = new int[1];
            
            string sSendError = "";
            string sEmailId = "";
            string sMessage = "";
            string sSubject = "";
            string sQuotedRoutIds = "";
            string sObjectName = "";
            
            string[] sQuery = null;
            string[] sData_Query = new string[1];
            int iObjectId = 0;
            DataTable ods_1,ods_2;
            DataTable ods_out = new DataTable(); 	
            DataSet ods_Workflow = new DataSet(); 	
			try
			{
				sData_Query[0] = "*, SELECT WF_RUN.OBJECT_ID, WF_RUN.OBJECT_TYPE, WF_RUN_ROUTING_HISTORY.SENT_BY, WF_RUN_ROUTING_HISTORY.SENT_TO, " +
					" WF_RUN_ROUTING_HISTORY.FROM_ROUT_SUB_ID ,WF_RUN_ROUTING_HISTORY.ROUTING_ID "+
					" FROM WF_RUN INNER JOIN WF_RUN_ROUTING_HISTORY ON " +
					" WF_RUN.RUN_ID = WF_RUN_ROUTING_HISTORY.RUN_ID " +
					" WHERE (WF_RUN_ROUTING_HISTORY.ALERT_STATUS = 0 OR " +
					" WF_RUN_ROUTING_HISTORY.ALERT_STATUS IS NULL) AND " +
					" WF_RUN_ROUTING_HISTORY.ALERT_DATE IS NOT NULL AND " +
					" (GETDATE()>= WF_RUN_ROUTING_HISTORY.ALERT_DATE) AND " +
					" WF_RUN_ROUTING_HISTORY.GUIDED_UNGUIDED = 1 " ;

					iReturn  = GetData(sData_Query,ref ods_Workflow ,ref rsErr);
					if (iReturn  == -1)
					{
						sLogMessage  = sLogMessage  + "Failed: " +rsErr  +"\n";
						return iReturn;
					}
					if ( ods_Workflow == null ||
						ods_Workflow.Tables.Count == 0 ||
						ods_Workflow.Tables[0].Rows.Count==0)
					{
						iReturn = GlobalValues.FUNCTION_SUCCESS;
						sLogMessage  = sLogMessage  + "Status : No active notification pending.\n";
						return iReturn;
					}
                    // Same leading -999 term pattern: ids 12 and 15 give " and ( ROUTING_ID = -999
                    // OR ROUTING_ID=12 OR ROUTING_ID=15)". A repeated id just adds a redundant OR
                    // term.
                    sQuotedRoutIds = " and ( ROUTING_ID = -999 ";
                    foreach (DataRow dr in ods_Workflow.Tables[0].Rows)
                    {
                       sQuotedRoutIds = sQuotedRoutIds + " OR ROUTING_ID=" + dr["ROUTING_ID"].ToString();
                    }
    
                    sQuotedRoutIds = sQuotedRoutIds + ")";
                    
			}
			catch (Exception e)
			{
				rsErr=e.Message;
				return iReturn;
		   }
		   try
		   {
                sQuery = new string[4];
                sQuery[0] = "ROUTING_ID";
                sQuery[1] = "SENT_BY";
                sQuery[2] = "OBJECT_TYPE";
                sQuery[3] = "OBJECT_ID";
                ods_1 = SelectDistinct(ods_Workflow.Tables[0].Copy(),sQuery);
                sQuery[0] = "ROUTING_ID";
                sQuery[1] = "SENT_TO";
                sQuery[2] = "OBJECT_TYPE";
                sQuery[3] = "OBJECT_ID";
                ods_2 = SelectDistinct(ods_Workflow.Tables[0].Copy(),sQuery);
                
                // The rename lets both tables merge under the single USERS column that the loop
                // reads.
                ods_1.Columns["SENT_BY"].ColumnName="USERS";
                ods_2.Columns["SENT_TO"].ColumnName="USERS";
    
                 ods_out.Merge(ods_1);
                 ods_out.Merge(ods_2);
    
                 foreach(DataRow dr in ods_out.Rows)
                 {
                    sObjectName = Get_ObjectName(dr["OBJECT_TYPE"].ToString());
                    iObjectId  = Convert.ToInt32(dr["OBJECT_ID"].ToString());
                    sMessage = " This is an automated mail set for the "+sObjectName+". \r\n";
                    iReturn = Get_ObjectDetails(iObjectId,dr["OBJECT_TYPE"].ToString(),ref  sMessage,ref rsErr);
                    if (iReturn == -1)
                    {
                        continue;
                    }
                    sSubject= "Workflow Alert";     
                    sEmailId = dr["USERS"].ToString();
                    iReturn  = SendMail(sEmailId,sSubject,sMessage,Enumerators.ExternalMailList.Workflow_AlertGuided,ref sSendError);
					if (iReturn==GlobalValues.FUNCTION_FAILURE)
					{
						sLogMessage  = sLogMessage  + "Failed: " +sSendError  +"\n";
					}
					else if (iReturn ==  GlobalValues.FUNCTION_SUCCESS)
					{
						iCount++;
					}
                 }
                // As in the unguided method, the whole read set is marked once any single mail
                // succeeds.
                if (iCount > 0)
                {
                    sData_Query[0] = "UPDATE WF_RUN_ROUTING_HISTORY SET ALERT_STATUS = 1 " +
                        " WHERE (WF_RUN_ROUTING_HISTORY.ALERT_STATUS = 0 OR " +
                        " WF_RUN_ROUTING_HISTORY.ALERT_STATUS IS NULL) AND " +
                        " WF_RUN_ROUTING_HISTORY.ALERT_DATE IS NOT NULL AND " +
                        " (GETDATE()>= WF_RUN_ROUTING_HISTORY.ALERT_DATE) AND " +
                        " WF_RUN_ROUTING_HISTORY.GUIDED_UNGUIDED = 1 " + sQuotedRoutIds;

                    iReturn = ExecuteSQL(sData_Query, ref iRows, ref rsErr);
                    if (iReturn != GlobalValues.FUNCTION_SUCCESS)
                    {
                        sLogMessage = sLogMessage + "Error occured: Couldn’t update status\n";
                    }
                    sLogMessage = sLogMessage + "Mails Send : " + iCount.ToString() + "\n";
                }
          }
          catch
          {

          }
		   iReturn = GlobalValues.FUNCTION_SUCCESS;

			return iReturn;
		}
        /// <summary>
        /// Mails escalation users when a workflow stage is still open past its allotted time plus a
        /// notification delay. These users are linked through WF_MAIL_CONFIG operation 23 and
        /// resource type 1. Each user is mailed once per pending routing row, because
        /// WF_MAIL_ESCAL_USERS records who has already been mailed.
        /// </summary>
        public int WF_Escal_Users(ref string sLogMessage, ref string rsErr)
		{
	        int iReturn= -1;
            int iCntEscalUsers = 0;
            int iRoutingId = 0;
            
            int[] iRows = new int[1];
            
            string sSendError = "";
            string sEmailId = "";
            string sMessage = "";
            string sSubject = "";
            string sObjectName = "";
            
            string[] sQuery = new string[2];
            string[] sData_Query = new string[1];

            int iObjectId = 0;

            DataSet ods_Resource = new DataSet();
            DataSet ods_Workflow = new DataSet(); 
            DataSet ods_Check = new DataSet();	
			try
			{
                string sQualifierHours = (oDatabaseType == DatabaseType.SQLServer) ? "hour" : "'h'";
                string sQualifierDay = (oDatabaseType == DatabaseType.SQLServer) ? "day" : "'dd'";
				// MAIL_DATE is SENT_DATE plus TIME_ALLOT plus NOTIFICATION_DUE_HOURS. Each value's
				// text is split at the dot: the part before it counts as hours and the digits
				// after it count as minutes. With TIME_ALLOT 2.30, due hours 1.15 and SENT_DATE
				// 09:00, MAIL_DATE is 09:00 + 150 + 75 minutes = 12:45. The query relies on a dot
				// in each value's text. Object types DOC, TSK and DCR map to config types 0, 1 and
				// 3.
				sData_Query[0] = "*, SELECT DISTINCT WRSS.RUN_ID, UM.LOGIN_NAME, WR.OBJECT_TYPE, " +
					" WR.OBJECT_ID, WRRH.ROUTING_ID, WRRH.ROUTING_SUB_ID,WMC.NOTIFICATION_DUE_HOURS, "+
                    " DATEADD(minute,CONVERT (INT,SUBSTRING(CONVERT(VARCHAR,WMC.NOTIFICATION_DUE_HOURS),1,CHARINDEX('.', WMC.NOTIFICATION_DUE_HOURS)-1))* 60 + CONVERT(INT,SUBSTRING(CONVERT(VARCHAR,WMC.NOTIFICATION_DUE_HOURS),CHARINDEX('.', WMC.NOTIFICATION_DUE_HOURS)+1, LEN(CONVERT(VARCHAR,WMC.NOTIFICATION_DUE_HOURS)) - CHARINDEX('.', WMC.NOTIFICATION_DUE_HOURS))), DATEADD(minute,  CONVERT (INT,SUBSTRING(CONVERT(VARCHAR,WTSD.TIME_ALLOT),1, CHARINDEX('.', WTSD.TIME_ALLOT)-1)) * 60 +CONVERT(INT,SUBSTRING(CONVERT(VARCHAR,WTSD.TIME_ALLOT),CHARINDEX('.', WTSD.TIME_ALLOT)+1, LEN(CONVERT(VARCHAR,WTSD.TIME_ALLOT)) - CHARINDEX('.', WTSD.TIME_ALLOT))), WRRH.SENT_DATE)) AS MAIL_DATE " +
					" FROM WF_RUN_STAGE_STATUS WRSS INNER JOIN " +
					" WF_RUN WR ON WRSS.RUN_ID = WR.RUN_ID " +
					" INNER JOIN " +
					" WF_TEAM_STAGE_DET WTSD ON WR.WF_TEAM_ID = WTSD.WF_TEAM_ID AND " +
					" WRSS.STAGE_ID = WTSD.STAGE_ID " +
					" INNER JOIN WF_MAIL_CONFIG WMC ON WMC.WF_TEAM_ID=WTSD.WF_TEAM_ID AND WMC.DESTINATION_STAGE_ID=WTSD.STAGE_ID "+
					" AND WMC.MAIL_OPERATION_ID=23 AND WMC.OBJECT_TYPE=CASE WHEN WR.OBJECT_TYPE='DOC' THEN 0 WHEN " +
					" WR.OBJECT_TYPE='TSK' THEN 1 WHEN WR.OBJECT_TYPE='DCR' THEN 3 END " +
					" INNER JOIN WF_MAIL_NOTIFICATION_RESOURCE WMT ON WMC.WF_MAIL_CONFIG_ID=WMT.WF_MAIL_CONFIG_ID AND WMT.RESOURCE_TYPE=1 "+
					" INNER JOIN USER_MSTR UM ON WMT.NOTIFICATION_RESOURCE_ID=UM.USER_ID "+
					" INNER JOIN " +
					" WF_RUN_ROUTING_HISTORY WRRH ON WRSS.ROUTING_ID = WRRH.ROUTING_ID " +
					" WHERE (WRSS.STATUS = 0) AND (WRSS.STAGE_ID IS NOT NULL) AND " +
                    " (GETDATE() >= DATEADD(minute,CONVERT (INT,SUBSTRING(CONVERT(VARCHAR,WMC.NOTIFICATION_DUE_HOURS),1,CHARINDEX('.', WMC.NOTIFICATION_DUE_HOURS)-1))* 60 + CONVERT(INT,SUBSTRING(CONVERT(VARCHAR,WMC.NOTIFICATION_DUE_HOURS),CHARINDEX('.', WMC.NOTIFICATION_DUE_HOURS)+1, LEN(CONVERT(VARCHAR,WMC.NOTIFICATION_DUE_HOURS)) - CHARINDEX('.', WMC.NOTIFICATION_DUE_HOURS))), DATEADD(minute, CONVERT (INT,SUBSTRING(CONVERT(VARCHAR,WTSD.TIME_ALLOT),1,CHARINDEX('.', WTSD.TIME_ALLOT)-1)) * 60 +  CONVERT(INT,SUBSTRING(CONVERT(VARCHAR,WTSD.TIME_ALLOT),CHARINDEX('.', WTSD.TIME_ALLOT)+1, LEN(CONVERT(VARCHAR,WTSD.TIME_ALLOT)) - CHARINDEX('.', WTSD.TIME_ALLOT))), WRRH.SENT_DATE))) " ;

					// Same read handling as the other methods: a -1 is logged and returned.
					iReturn  = GetData(sData_Query,ref ods_Resource ,ref rsErr);
					if (iReturn  == -1)
					{
						sLogMessage  = sLogMessage  + "Failed: " +rsErr  +"\n";
						return iReturn;
					}
					if ( ods_Resource == null ||
						ods_Resource.Tables.Count == 0 ||
						ods_Resource.Tables[0].Rows.Count==0)
					{
						iReturn = GlobalValues.FUNCTION_SUCCESS;
						sLogMessage  = sLogMessage  + "Status : No active notification pending.\n";
						return iReturn;
					}
			}
			catch (Exception e)
			{
				rsErr=e.Message;
				return iReturn;
		   }
		   try
		   {
                foreach (DataRow dr in ods_Resource.Tables[0].Rows)
                {
                    sObjectName = Get_ObjectName(dr["OBJECT_TYPE"].ToString());
                    iObjectId = Convert.ToInt32(dr["OBJECT_ID"].ToString());
                    // Counts earlier escalation mails for this login, routing id and sub id; the
                    // count arrives as table 0 of ods_Check.
                    sQuery[0] = "*, SELECT count(*) from WF_MAIL_ESCAL_USERS WHERE LOGIN_NAME='" + CompileSQL(dr["LOGIN_NAME"].ToString()) + "'" +
                        " AND ROUTING_ID = " + dr["ROUTING_ID"]?.ToString() + " AND ROUTING_SUB_ID = " + dr["ROUTING_SUB_ID"]?.ToString();
                    // The second statement runs WF_SET_MAIL for the object with operation 23. Its
                    // first result set, table 1 of ods_Check, may hold a Message and Subject.
                    sQuery[1] = "*,EXEC WF_SET_MAIL '" + CompileSQL(dr["OBJECT_TYPE"].ToString()) + "'," + iObjectId.ToString() + ", '' , 23";

                    iReturn = GetData(sQuery, ref ods_Check, ref rsErr);
                    // The -1 test comes first, so the count is read only after a good fetch. If
                    // table 0 has no rows, the index throws, and the outer catch ends the whole
                    // run with FUNCTION_FAILURE.
                    if ((iReturn == -1) || (Convert.ToInt32(ods_Check.Tables[0].Rows[0][0].ToString()) > 0))
                    {
                        continue;
                    }
                    
                    sMessage = string.Empty;
                    sSubject = string.Empty;
                    // Errors reading table 1 are swallowed. If Message reads but the Subject
                    // column is missing, sMessage keeps its text and the default subject is used
                    // below.
                    try
                    {
                        if ((ods_Check != null)
                            && (ods_Check.Tables.Count >= 2)
                            && (ods_Check.Tables[1].Rows.Count > 0)
                            && (ods_Check.Tables[1].Rows[0]["Message"] != DBNull.Value))
                        {
                            sMessage = ods_Check.Tables[1].Rows[0]["Message"].ToString().Trim();
                            sSubject = ods_Check.Tables[1].Rows[0]["Subject"].ToString().Trim();
                        }
                    }
                    catch
                    { }

                    // Used only when WF_SET_MAIL gave no message. The delay is whole days,
                    // truncated by TimeSpan.Days, so a MAIL_DATE 3 days and 5 hours ago prints 3.
                    if (sMessage == string.Empty)
                    {
                        sMessage = " This is an automated mail set for the " + sObjectName + ". \r\n" +
                            " The " + sObjectName + " was scheduled to get advanced"
                            + "  to the next stage of the workflow on " + dr["MAIL_DATE"].ToString() + ". \r\n" +
                            " DELAY IN DAYS : " + (DateTime.Now - Convert.ToDateTime(dr["MAIL_DATE"])).Days
                            + ". \r\n";

                        // Object details are added only to the default body. A message from
                        // WF_SET_MAIL is sent as it is.
                        iReturn = Get_ObjectDetails(iObjectId, dr["OBJECT_TYPE"].ToString(), ref sMessage, ref rsErr);
                        
                        if (iReturn == GlobalValues.FUNCTION_FAILURE)
                        {
                            continue;
                        }
                    }
                    
                    // A subject from WF_SET_MAIL takes precedence; an empty one falls back to the
                    // fixed text.
                    if (sSubject == string.Empty) sSubject = "Workflow Escalation Alert";
                    sEmailId = dr["LOGIN_NAME"].ToString();
                    iReturn = SendMail(sEmailId, sSubject, sMessage, Enumerators.ExternalMailList.Workflow_EscalUsers, ref sSendError);
                    if (iReturn == GlobalValues.FUNCTION_FAILURE)
                    {
                        sLogMessage = sLogMessage + "Failed: " + sSendError + "\n";
                    }
                    else if (iReturn == GlobalValues.FUNCTION_SUCCESS)
                    {
                        iCntEscalUsers++;
                        iRoutingId = Convert.ToInt32(dr["ROUTING_ID"].ToString());
                        // Inserts one row for every routing entry of this run that still has
                        // STATUS 0, not only this row's sub id. Later checks for any of those
                        // entries then find a count above 0 for this login and skip it.
                        sData_Query[0] = "INSERT INTO WF_MAIL_ESCAL_USERS(LOGIN_NAME,ROUTING_ID,ROUTING_SUB_ID) " +
                            "SELECT '" + CompileSQL(sEmailId) + "',ROUTING_ID,ROUTING_SUB_ID FROM WF_RUN_ROUTING_HISTORY " +
                            " WHERE RUN_ID=" + Convert.ToInt32(dr["RUN_ID"].ToString()).ToString() + " AND STATUS=0";
                        iReturn = ExecuteSQL(sData_Query, ref iRows, ref rsErr);
                    }
                 }
                // Unlike the alert methods, nothing is logged when every row was skipped or
                // failed.
                if (iCntEscalUsers > 0)
                {
                    sLogMessage = sLogMessage + "Mails Send : " + iCntEscalUsers.ToString() + "\n";
                }
		   }
           catch (Exception e)
           {
               // An exception in the loop returns FUNCTION_FAILURE, while the alert methods
               // swallow such errors and report success.
               rsErr = e.Message;
               return GlobalValues.FUNCTION_FAILURE;
           }
		   iReturn = GlobalValues.FUNCTION_SUCCESS;

			return iReturn;
		}
        /// <summary>
        /// Mails escalation logins about meeting action items whose completion date is near or
        /// past, up to NO_OF_ALERTS times per MOM_ESCAL row. Each successful send raises that row's
        /// ALERT_COUNT by one.
        /// </summary>
        public int MOM_Escal_Users(ref string sLogMessage, ref string rsErr)
		{
	        int iReturn= -1;
            int iCount = 0;
            
            int[] iRows = new int[1];
            
            string sSendError = "";
            string sEmailId = "";
            string sMessage = "";
            string sSubject = "";
            
            string[] sQuery = new string[1];
            DataSet ods_Escal = new DataSet(); 	
			try
			{
                // The DATEADD unit is written as hour for SQL Server and as the quoted 'h'
                // otherwise.
                string sQualifier = (oDatabaseType == DatabaseType.SQLServer) ? "hour" : "'h'";

				sQuery[0] = "*, SELECT MOM_AI_ACTIONEE.ACTIONEE, MOM_ESCAL.LOGIN_NAME, MOM_ESCAL.ALERT_INTERVAL, " +
					" MOM_ESCAL.NO_OF_ALERTS, MOM_ESCAL.MOM_ID, MOM_ESCAL.ITEM_ID, MOM_DETAILS.ITEM_DESCRIPTION, "+
					" MOM_DETAILS.COMP_DATE  FROM MOM_DETAILS INNER JOIN MOM_ESCAL ON " +
					" MOM_DETAILS.MOM_ID = MOM_ESCAL.MOM_ID AND " +
					" MOM_DETAILS.ITEM_ID = MOM_ESCAL.ITEM_ID AND " +
					" DATEADD(" + sQualifier + ", MOM_ESCAL.ALERT_INTERVAL, GETDATE()) >= MOM_DETAILS.COMP_DATE " +
					" INNER JOIN MOM_AI_ACTIONEE ON " +
					" MOM_DETAILS.MOM_ID = MOM_AI_ACTIONEE.MOM_ID AND " +
					" MOM_DETAILS.ITEM_ID = MOM_AI_ACTIONEE.ITEM_ID " +
					" WHERE " +
					" MOM_ESCAL.STATUS = 1 AND " +
					" MOM_ESCAL.ALERT_COUNT < MOM_ESCAL.NO_OF_ALERTS" ;
					// An item is due once now plus ALERT_INTERVAL hours reaches COMP_DATE. With a
					// 24-hour interval and COMP_DATE at noon tomorrow, it becomes due from noon
					// today. Only rows with STATUS 1 and ALERT_COUNT below NO_OF_ALERTS are read.
					iReturn = GetData(sQuery,ref ods_Escal,ref rsErr);
					
					if (iReturn==-1)
					{
						sLogMessage  = sLogMessage  + "Failed: " +rsErr  +"\n";
						return iReturn;
					}
					if ( ods_Escal==null || 
						ods_Escal.Tables.Count == 0 ||
						ods_Escal.Tables[0].Rows.Count==0)
					{
                        iReturn = GlobalValues.FUNCTION_SUCCESS;
						sLogMessage  = sLogMessage  + "Status : No active notification pending.\n";
						return iReturn;
					}
					sSubject= "Mom Delayed";          
                    // The actionee join gives one row per actionee. An item with two actionees
                    // yields two mails to the same login and two increments in one run.
                    foreach(DataRow dr in ods_Escal.Tables[0].Rows)
                    {
                        sEmailId = dr["LOGIN_NAME"].ToString(); 
                        sMessage = " The following mom is delayed "+
                            "\r\n ITEM DESCRIPTION : "+dr["ITEM_DESCRIPTION"].ToString()+
                            "\r\n ACTIONEE : "+dr["ACTIONEE"].ToString()+
                            "\r\n SCHEDULED DATE : "+dr["COMP_DATE"].ToString();
                        iReturn  = SendMail(sEmailId,sSubject,sMessage,Enumerators.ExternalMailList.MOM_EscalUsers,ref sSendError);
					    if (iReturn==GlobalValues.FUNCTION_FAILURE)
					    {
						    sLogMessage  = sLogMessage  + "Failed: " +sSendError  +"\n";
					    }
					    else if (iReturn ==  GlobalValues.FUNCTION_SUCCESS)
					    {
						    iCount++;
                            // With NO_OF_ALERTS 3, each run that finds the item due sends one more
                            // mail until ALERT_COUNT reaches 3, after which the query no longer
                            // returns it.
                            sQuery[0] = "UPDATE MOM_ESCAL SET ALERT_COUNT = ALERT_COUNT + 1 " +
                                " WHERE MOM_ID=" + dr["MOM_ID"].ToString() + " AND ITEM_ID=" + dr["ITEM_ID"].ToString() + " AND LOGIN_NAME='" + CompileSQL(dr["LOGIN_NAME"].ToString()) + "'";

                            // The count rises only after a successful send, so a failed mail is
                            // retried on the next run.
                            iReturn = ExecuteSQL(sQuery, ref iRows, ref rsErr);
                            if (iReturn != GlobalValues.FUNCTION_SUCCESS)
                            {
                                sLogMessage = sLogMessage + "Error occured: Couldn’t update status\n";
                            }
					    }
                    }
                    sLogMessage  = sLogMessage  + "Mails Send : " + iCount.ToString() + "\n";
			}
			catch (Exception e)
			{
				// Returns the last code held, which may come from GetData, SendMail or ExecuteSQL,
				// depending on where the exception arose.
				rsErr=e.Message;
				return iReturn;
		   }
		   iReturn = GlobalValues.FUNCTION_SUCCESS;

			return iReturn;
		}

        /// <summary>
        /// Only clears pending external-mail flags; it writes nothing to sLogData. An empty
        /// operation list returns FUNCTION_SUCCESS without touching the database.
        /// </summary>
        public int Mail_SendExternalMails(ref string sLogData, string sOperations, ref string rsErr)
        {
            int iReturn = -1;
            int iReturnTemp = -1;
            int iExtMailCount = 0;
            int iCntRecords = 0;
            int iMailIDFailed = 0;
            int iMailProcessedUpdate = 0;
            int[] iRows = new int[1];
            string sSendError = "";
            string sMailIDHidden = "";
            string sRecordId = "";
            string sFromTo = "";
            string sCc = "";
            string sBcc = "";
            string sSubject = "";
            string sMessage = "";
            string sParameter1Name = "";
            string sParameter1Value = "";
            string sParameter2Name = "";
            string sParameter2Value = "";
            string[] sQuery = null;
            DataRow[] drRecords, drExternalMails;
            DataTable odt_ExternalMails,odt_Images,odt_ExternalMailCall;
            DataSet ods_SendMessageResult = new DataSet();
            DataSet ods_ExtMails = new DataSet();
            NetworkCredential oNetworkCredentail;
            MailMessage oMailMessage;
            SmtpClient oSmtpClient;
            int iConfigType = 0;
            string sConfigValue=string.Empty;
            try
            {
                // A null sOperations throws here and is returned as FUNCTION_FAILURE by the catch.
                if (sOperations.Length > 0)
                {
                    // The list goes straight into an IN (...) clause, so only digits, commas,
                    // whitespace and hyphens are let through. "3, 7" passes and "3;7" is rejected.
                    if (!Regex.IsMatch(sOperations, @"^[0-9,\s\-]+$"))
                        throw new Exception("Invalid operation list.");
                    if (sQuery == null)
                        sQuery = new string[1];
                    // Clears the flag for pending recipients whose mail has no MAIL_BOX row with
                    // an operation in the list. With "3,7", a recipient of an operation 5 mail is
                    // cleared, while one of an operation 3 mail stays pending.
                    sQuery[0] = "UPDATE MAIL_RECIPIENTS SET EXT_MAIL_PENDING=0 " +
                                " WHERE EXT_MAIL_PENDING <>0 AND " +
                                " NOT EXISTS(SELECT MAIL_ID FROM MAIL_BOX " +
                                " WHERE MAIL_RECIPIENTS.MAIL_ID= MAIL_BOX.MAIL_ID AND " +
                                " MAIL_BOX.OPERATION_ID IN (" + sOperations + "))";
                    iReturn = ExecuteSQL(sQuery, ref iRows, ref rsErr);
                    // The thrown message is rsErr itself, which the catch then copies back, so the
                    // caller sees ExecuteSQL's text.
                    if (iReturn == GlobalValues.FUNCTION_FAILURE)
                        throw new Exception(rsErr);
                }
                return GlobalValues.FUNCTION_SUCCESS;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return GlobalValues.FUNCTION_FAILURE;
            }
        }
        #endregion
        /// <summary>
        /// Runs HandleReplicationDeleteRequests and folds its result into two outcomes: anything
        /// but FUNCTION_SUCCESS becomes FUNCTION_FAILURE. rsErr is always overwritten, with an
        /// empty string unless the callee set an error.
        /// </summary>
        public int HandleReplication(ref string sLogData, ref string rsErr)
        {
            string sError = string.Empty;
            int iDeleteResult = HandleReplicationDeleteRequests(ref sLogData, ref sError);
            rsErr = sError;
            return (iDeleteResult == GlobalValues.FUNCTION_SUCCESS) ? GlobalValues.FUNCTION_SUCCESS : GlobalValues.FUNCTION_FAILURE;
        }
    }
}
