/*
 * Main passes each job name to RunJob, printing its result, log and error. It then repeats the
 * whole cycle after sleeping for a frequency read again from EPCSysConfig.xml each time. RunJob
 * splits off an optional ":argument" and sends "GetMail_Nucleus." names to
 * Nucleus_GateWay.GetMail_Nucleus, with the suffix parsed as a MailOperation. A few names go to
 * other Nucleus_GateWay methods or to CFileReplication, and all the rest go to RunSchedulerJob on
 * a new SchedulerTools. An exception in one job becomes result -1 with its text as the error, so
 * the following jobs still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenteVik
{
    /// <summary>
    /// Runs the scheduler's jobs, those named on the command line or else every scheduled job,
    /// then again every "Frequency of Scheduler" minutes; a frequency of 0 runs one cycle.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// These run in this order when no argument is given. A "GetMail_Nucleus." entry works only
        /// if its suffix is a MailOperation member name.
        /// </summary>
        public static readonly string[] ScheduledJobs =
        {
            "CorrespondenceNotification", "WBS_DelayNotification", "WBS_Days_BeforeStart_Notification",
            "WBS_Days_BeforeFinish_Notification", "WBS_Days_AfterStart_Notification", "WBS_Days_AfterFinish_Notification",
            "WF_Alerts_UnGuided", "WF_Alerts_Guided", "WF_Escal_Users", "MOM_Escal_Users",
            "GetMail_Nucleus.CORES_Escalations", "GetMail_Nucleus.MOM_Escalations", "GetMail_Nucleus.WF_Escalations",
            "GetMail_Nucleus.WF_GuidedAlerts", "GetMail_Nucleus.WF_UnguidedAlerts", "GetMail_Nucleus.WBS_DaysBeforeAlert",
            "GetMail_Nucleus.WBS_DelayNotification", "SendLiveCommentingExpiryAlert", "SendExternalMails_Nucleus",
            "WorkflowAutoSend", "WFAlertBeforePlanFinish", "WFAlertAfterPlanFinish",
            "MoveMailsToDeleteFolder", "Mail_SendExternalMails", "ArchiveOutboxItems", "ObsoleteDocument",
            "AutoFetchMails", "AutoScheduleTasks", "HandleReplication", "CFileReplication.HandleReplication",
            "ProcessingReplicationRequests", "HandlePDFQueue", "GenerateThumbNails", "ClearCache",
            "ManageWrenchDriveCheckOutXml", "UpdateWrenchDriveSecurity"
        };

        /// <summary>
        /// The main thread, on which every job runs, is placed in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Any command-line argument replaces the whole list. For example,
            // "Mail_SendExternalMails:1,2 ClearCache" runs only those two jobs each cycle.
            string[] asJobs = args.Length > 0 ? args : ScheduledJobs;
            while (true)
            {
                foreach (string sJob in asJobs)
                {
                    string sLog = string.Empty;
                    string sErr = string.Empty;
                    // Each job starts with empty log and error strings, so no text carries over
                    // from the previous job.
                    int iResult = RunJob(sJob, ref sLog, ref sErr);
                    Console.WriteLine("JOB " + sJob + " RESULT " + iResult);
                    // A log or error that is only whitespace is not printed.
                    if (sLog.Trim().Length > 0) Console.WriteLine("LOG " + sLog.Trim());
                    if (sErr.Trim().Length > 0) Console.WriteLine("ERROR " + sErr.Trim());
                }
                int iMinutes;
                // If the setting is missing or not a number, TryParse leaves iMinutes at 0, so one
                // cycle runs and Main returns 0. Negative values do the same. The exit code is 0
                // whatever the jobs returned.
                int.TryParse(CTools.GetConfigFileValue("OPTIONS", ConfigFileFields.FrequencyOfScheduler, false), out iMinutes);
                if (iMinutes <= 0)
                    return 0;
                // The wait starts after the last job finishes. With 15, each cycle starts 15
                // minutes plus the previous cycle's run time after the one before.
                Thread.Sleep(TimeSpan.FromMinutes(iMinutes));
            }
        }

        /// <summary>
        /// Runs one job by name ("Mail_SendExternalMails:1,2" passes an operation list); returns
        /// its result, with its log text and error.
        /// </summary>
        public static int RunJob(string sJob, ref string sLog, ref string sErr)
        {
            // This one-element array is passed by ref to the two Nucleus_GateWay mail senders.
            // They may replace it, and a null result is handled when it is joined.
            string[] asErr = new string[1];
            // The split is at the first colon. "Mail_SendExternalMails:1,2" gives name
            // "Mail_SendExternalMails" and argument "1,2", while "A:b:c" gives argument "b:c". A
            // name without a colon gets an empty argument.
            string sArgument = sJob.Contains(":") ? sJob.Substring(sJob.IndexOf(':') + 1) : string.Empty;
            string sName = sJob.Contains(":") ? sJob.Substring(0, sJob.IndexOf(':')) : sJob;
            int iResult;
            try
            {
                if (sName.StartsWith("GetMail_Nucleus."))
                {
                    List<string> oErrors = new List<string>();
                    // Enum.Parse is case-sensitive. An unknown suffix throws ArgumentException,
                    // which the catch turns into -1. For example, "GetMail_Nucleus.WF_Escalations"
                    // parses "WF_Escalations".
                    Enumerators.MailOperation eOperation = (Enumerators.MailOperation)Enum.Parse(typeof(Enumerators.MailOperation), sName.Substring("GetMail_Nucleus.".Length));
                    // The boolean result maps to 1 or -1, and the collected errors are joined one
                    // per line into sErr.
                    iResult = new Nucleus_GateWay().GetMail_Nucleus(eOperation, sArgument, oErrors) ? 1 : -1;
                    sErr = string.Join(Environment.NewLine, oErrors);
                    return iResult;
                }
                switch (sName)
                {
                    // These two report errors only through asErr, so they break out to the join
                    // below. The cases that return directly leave sErr as the callee set it.
                    case "SendExternalMails_Nucleus": iResult = new Nucleus_GateWay().SendExternalMails_Nucleus(ref asErr); break;
                    case "WorkflowAutoSend": iResult = new Nucleus_GateWay().WorkflowAutoSend(ref asErr); break;
                    case "WFAlertBeforePlanFinish": return new Nucleus_GateWay().WFAlertBeforePlanFinish(ref sErr);
                    case "WFAlertAfterPlanFinish": return new Nucleus_GateWay().WFAlertAfterPlanFinish(ref sErr);
                    case "ProcessingReplicationRequests": return new Nucleus_GateWay().ProcessingReplicationRequests(ref sErr);
                    // Only the log is passed here, so this job never fills sErr itself.
                    case "CFileReplication.HandleReplication": return new CFileReplication().HandleReplication(ref sLog);
                    // Each call builds a new SchedulerTools, so no instance state is carried from
                    // one job to the next.
                    default: return RunSchedulerJob(new SchedulerTools(), sName, sArgument, ref sLog, ref sErr);
                }
                sErr = string.Join(Environment.NewLine, asErr ?? new string[0]);
                return iResult;
            }
            catch (Exception ex)
            {
                // ToString includes the exception type, message and stack trace, not just the
                // message.
                sErr = ex.ToString();
                return -1;
            }
        }

        /// <summary>
        /// Each name maps to one SchedulerTools method. Only Mail_SendExternalMails receives the
        /// argument split off in RunJob.
        /// </summary>
        private static int RunSchedulerJob(SchedulerTools oTools, string sName, string sArgument, ref string sLog, ref string sErr)
        {
            switch (sName)
            {
                case "CorrespondenceNotification": return oTools.CorrespondenceNotification(ref sLog, ref sErr);
                case "WBS_DelayNotification": return oTools.WBS_DelayNotification(ref sLog, ref sErr);
                case "WBS_Days_BeforeStart_Notification": return oTools.WBS_Days_BeforeStart_Notification(ref sLog, ref sErr);
                case "WBS_Days_BeforeFinish_Notification": return oTools.WBS_Days_BeforeFinish_Notification(ref sLog, ref sErr);
                case "WBS_Days_AfterStart_Notification": return oTools.WBS_Days_AfterStart_Notification(ref sLog, ref sErr);
                case "WBS_Days_AfterFinish_Notification": return oTools.WBS_Days_AfterFinish_Notification(ref sLog, ref sErr);
                case "WF_Alerts_UnGuided": return oTools.WF_Alerts_UnGuided(ref sLog, ref sErr);
                case "WF_Alerts_Guided": return oTools.WF_Alerts_Guided(ref sLog, ref sErr);
                case "WF_Escal_Users": return oTools.WF_Escal_Users(ref sLog, ref sErr);
                case "MOM_Escal_Users": return oTools.MOM_Escal_Users(ref sLog, ref sErr);
                // This method's result is not used, so the job always reports 1.
                case "SendLiveCommentingExpiryAlert": oTools.SendLiveCommentingExpiryAlert(ref sLog); return 1;
                case "MoveMailsToDeleteFolder": return oTools.MoveMailsToDeleteFolder(ref sLog, ref sErr);
                case "Mail_SendExternalMails": return oTools.Mail_SendExternalMails(ref sLog, sArgument, ref sErr);
                case "ArchiveOutboxItems": return oTools.ArchiveOutboxItems(ref sLog, ref sErr);
                case "ObsoleteDocument": return oTools.ObsoleteDocument(ref sLog, ref sErr);
                case "AutoFetchMails": return oTools.AutoFetchMails(ref sLog, ref sErr);
                case "AutoScheduleTasks": return oTools.AutoScheduleTasks(ref sErr);
                case "HandleReplication": return oTools.HandleReplication(ref sLog, ref sErr);
                case "HandlePDFQueue": return oTools.HandlePDFQueue(ref sLog, ref sErr);
                // Also reported as 1 in every case where it does not throw.
                case "GenerateThumbNails": oTools.GenerateThumbNails(); return 1;
                case "ClearCache": return oTools.ClearCache(ref sErr);
                case "ManageWrenchDriveCheckOutXml": return oTools.ManageWrenchDriveCheckOutXml(ref sErr);
                case "UpdateWrenchDriveSecurity": return oTools.UpdateWrenchDriveSecurity(ref sErr);
                // A name found in neither switch throws here and reaches RunJob's catch, which
                // gives -1 with this message.
                default: throw new ArgumentException("Unknown job " + sName);
            }
        }
    }
}
