/*
 * Declares the shared enumerations, license constants and a license record used across the
 * program, plus two static lookups that translate between Objects values and short text codes.
 * Most enums carry explicit numbers, so casts and comparisons see those integers, not the
 * declaration order. Enums without explicit numbers take 0, 1, 2 in declaration order, so
 * inserting a member shifts every later value. GetObjectTypeCode(Objects, Nucleus_Modules) picks a
 * code, which for some types depends on the module, and GetObjectTypeCode(string) maps those codes
 * and a few longer spellings back to Objects numbers. Both throw on anything outside their case
 * lists.
 */
using System;
using System.Threading.Tasks;

namespace ZenteVik
{
    public class Enumerators
    {
        /// <summary>
        /// File name constant for the license file; nothing in this class reads it.
        /// </summary>
        public const string LicenseFile = "WrenchLicenseEPC.LIC";

        /// <summary>
        /// Its single member is 1, while Objects.LicenseExpiry is 122, so the two LicenseExpiry
        /// names are not interchangeable by cast.
        /// </summary>
        public enum Objects_Type
        {
            LicenseExpiry = 1
        }
        /// <summary>
        /// Values are explicit and not contiguous: 38 is skipped between Part_Revise (37) and
        /// Product_Structure_Completion (39), and after CR_Submit (50) the list jumps to 68, 87 and
        /// 88. Casting an int from a gap gives an unnamed value rather than an error.
        /// </summary>
        public enum ExternalMailList
        {
            DCN_Approve = 1,
            DCR_Approve = 2,
            Mail_NewMail = 3,
            MOM_Create = 4,
            MOM_Approve = 5,
            MOM_Release = 6,
            PrintManager_Rejection = 7,
            PrintManager_Closure = 8,
            ScanManager_Approve = 9,
            ScanManager_Reject = 10,
            Transmittal_Creation = 11,
            Transmittal_Release = 12,
            WBS_Approve = 13,
            Workflow_Route = 14,
            Workflow_Bypass = 15,
            WBS_Delay = 16,
            WBS_Days_BeforeStart = 17,
            WBS_Days_BeforeFinish = 18,
            WBS_Days_AfterStart = 19,
            WBS_Days_AfterFinish = 20,
            Workflow_AlertUnguided = 21,
            Workflow_AlertGuided = 22,
            Workflow_EscalUsers = 23,
            MOM_EscalUsers = 24,
            Correspondance_Notification = 25,
            Correspondance_ToBeReplied = 26,
            Document_AddNotification = 27,
            WorkFlow_UnguidedRout = 28,
            Poups_Through_WIND = 29,
            Workflow_Reassign_User = 30,
            Out_Box = 31,
            Part_Create = 32,
            Part_Approve = 33,
            Part_Reject = 34,
            Part_Obsolete = 35,
            Part_Release = 36,
            Part_Revise = 37,
            Product_Structure_Completion = 39,
            Product_Structure_Approval = 40,
            Product_Structure_Release = 41,
            Document_Obsolete = 42,
            Document_Revoke = 43,
            Document_Modification = 44,
            DCN_Create = 45,
            DCR_Create = 46,
            FO_Release = 47,
            Planned_Delay = 48,
            Forecast_Delay = 49,
            CR_Submit = 50,
            Live_Commenting_Expiry_Alert = 68,
            TransmittalAgeingdaysAlert = 87,
            TimesheetApproversAlert = 88
        }
        /// <summary>
        /// Implicit numbering makes Licensed 0 and Trial 1, so default(LicenseMode) and a zeroed
        /// LicenseData read as Licensed.
        /// </summary>
        public enum LicenseMode
        {
            Licensed,Trial
        }
        /// <summary>
        /// Both is 3, which equals Reminder | Escalation (1 | 2); OnDelay 4 and Daily 5 are plain
        /// values.
        /// </summary>
        public enum MailNotificationTriggerType
        {
            Reminder = 1,
            Escalation = 2,
            Both = 3,
            OnDelay = 4,
            Daily = 5
        }
        /// <summary>
        /// None is 0, OnScheduleStartDate 1 and PriorToScheduleStartDate 2; the next two enums take
        /// their only values from here.
        /// </summary>
        public enum AutoScheduleOption
        {
            None,OnScheduleStartDate,PriorToScheduleStartDate
        }
        /// <summary>
        /// Manual copies AutoScheduleOption.None, so it is 0. The two enums stay separate types,
        /// and converting between them needs a cast.
        /// </summary>
        public enum SchedulerOption
        {
            Manual = AutoScheduleOption.None
        }
        /// <summary>
        /// Baseline copies AutoScheduleOption.PriorToScheduleStartDate, so it is 2, and renumbering
        /// AutoScheduleOption changes it too.
        /// </summary>
        public enum AutoSchedulerOption
        {
            Baseline = AutoScheduleOption.PriorToScheduleStartDate
        }
        /// <summary>
        /// Only Yet_To_Start (0) is declared. Inside Enumerators this nested name hides the
        /// TaskStatus from the imported System.Threading.Tasks.
        /// </summary>
        public enum TaskStatus
        {
            Yet_To_Start = 0
        }
        /// <summary>
        /// New 0, Delete 1, Properties 2 by declaration order.
        /// </summary>
        public enum OperationMode
        {
            New, Delete, Properties
        }
        /// <summary>
        /// MainServer 0, SatelliteServer 1, Both 2. NucleusEnumerators declares another ServerType
        /// with the same members and numbers, but they are distinct types and need a cast to
        /// convert.
        /// </summary>
        public enum ServerType
        {
            MainServer,SatelliteServer,Both
        }
        /// <summary>
        /// Explicit values 1 through 21 with no gaps; C# permits the trailing comma after the last
        /// member.
        /// </summary>
        public enum MailNotificationEventType
        {
            ExpectedReceiveBackDate = 1,
            TargetDate = 2,
            UserAccountExpiryDate = 3,
            TenderSubmissionDate = 4,
            TenderBidOpeningDate = 5,
            TaskActualStartDate = 6,
            TaskActualFinishDate = 7,
            TaskForecastedFinishDate = 8,
            TaskRuleForecastedFinishDate = 9,
            TaskRuleActualFinishDate = 10,
            TimeSheetBudgetExpedit = 11,
            ReverseBidStartDate = 12,
            TaskForecastedStartDate = 13,
            MeetingActionPendingReminder = 14,
            MeetingActionstobeClosedReminder = 15,
            MeetingActionsDelayedEscalation = 16,
            DocumentRelease = 17,
            QuantitySubmissionDate = 18,
            BeforePlanFinishAlert = 19,
            AfterPlanFinishAlert = 20,
            LicenseExpiryReminder = 21,
        }
        /// <summary>
        /// Its one member is 4, while MailNotificationEventType.ExpectedReceiveBackDate is 1, so
        /// the same name carries different numbers in the two enums.
        /// </summary>
        public enum EventType
        {
            ExpectedReceiveBackDate = 4
        }
        /// <summary>
        /// Mutable value type holding one license record, so assignment and parameter passing copy
        /// all seven fields. A default(LicenseData) has null strings, zero counts, Licensed,
        /// MainServer and DateTime.MinValue.
        /// </summary>
        public struct LicenseData
        {
            public int NumberOfLicenses;
            public int MaxNumberOfSatelliteServers;
            public string MACID;
            public LicenseMode eLicenseMode;
            public string SatelliteMACID;
            public ServerType eServerType;
            public DateTime CreatedOn;

            /// <summary>
            /// Assigns each of the seven fields straight from its parameter with no validation, so
            /// null MAC strings or negative counts pass through unchanged.
            /// </summary>
            public LicenseData(int iNumberOfLicenses, int iMaxNumberOfSatelliteServers, string sMACID, LicenseMode enumLicenseMode, string sSatelliteMACID, ServerType enumServerType,System.DateTime dtCreatedOn)
            {
                this.NumberOfLicenses = iNumberOfLicenses;
                this.MaxNumberOfSatelliteServers = iMaxNumberOfSatelliteServers;
                this.MACID = sMACID;
                this.eLicenseMode = enumLicenseMode;
                this.SatelliteMACID = sSatelliteMACID;
                this.eServerType = enumServerType;
                this.CreatedOn = dtCreatedOn;
            }

        }
        /// <summary>
        /// One key per LicenseData field, in the same order, numbered 0 to 6. Here LicenseMode and
        /// ServerType name the fields eLicenseMode and eServerType.
        /// </summary>
        public enum LicenseDataKeys
        {
            NumberOfLicenses,
            MaxNumberOfSatelliteServers,
            MACID,
            LicenseMode,
            SatelliteMACID,
            ServerType,
            CreatedOn
        }
        /// <summary>
        /// Two string constants whose values are spelled exactly like their identifiers.
        /// </summary>
        public static class LicenseDataFields
        {
            public const string Key_Field = "Key_Field";
            public const string Value_Field = "Value_Field";
        }

        /// <summary>
        /// Implicit numbering runs from AccessControl 0 to PersonalFolder 28, so order defines each
        /// value. In GetObjectTypeCode only MinutesOfMeeting (13), Mail (14) and OutBox (27) change
        /// the code returned; every other module gives the default code.
        /// </summary>
        public enum Nucleus_Modules
        {
            AccessControl,
            Security,
            Explorer,
            Genealogy,
            NumberGenerator,
            Documents,
            Transmittal,
            WorkBreakdownStructure,
            Part,
            ProductStructure,
            Project,
            Enquiry,
            ChangeManagement,
            MinutesOfMeeting,
            Mail,
            Timesheet,
            Workflow,
            Workspace,
            CustomProperty,
            Dashboard,
            Reports,
            FactoryOrder,
            Ideation,
            CertificationBreakdownStructure,
            Masters,
            SQLBank,
            Utilities,
            OutBox,
            PersonalFolder
        }

        /// <summary>
        /// Explicit values run from None (-1) through Tender (90), then WorkflowTeamStage 128,
        /// AccessControl 121 and LicenseExpiry 122, listed out of numeric order.
        /// GetObjectTypeCode(string) returns these numbers cast to int, so changing one changes
        /// what callers receive.
        /// </summary>
        public enum Objects
        {
            None = -1,
            Document = 0,
            Task = 1,
            Part = 2,
            ChangeRequest = 3,
            ChangeNote = 4,
            Project = 5,
            WorkBreakdownStructure = 6,
            Masters = 7,
            ProductStructure = 8,
            /// <summary>
            /// Meeting (9) and Minutes (43) are separate members. The code lookup in this file
            /// handles only Minutes, so Meeting reaches the throwing default.
            /// </summary>
            Meeting = 9,
            Genealogy = 10,
            LineItem = 11,
            Workflow = 12,
            Transmittal = 13,
            TimeSheet = 14,
            BOMItem = 15,
            Reports = 16,
            CertificationBreakdownStructure = 17,
            Ideation = 18,
            Correspondence = 19,
            Users = 20,
            ActionItem = 21,
            DashBoard = 22,
            TransmittalType = 23,
            Mail = 24,
            OutBox = 25,
            FactoryOrder = 26,
            PersonalFolder = 27,
            Enquiry = 28,
            Specialisation = 29,
            BillOfQuantity = 30,
            PrintRequest = 31,
            ScanRequest = 32,
            ProjectType = 33,
            System = 34,
            BOMUsage = 35,
            ProjectSystem = 36,
            ProjectOrderType = 37,
            UserOrigin = 38,
            Submittal = 39,
            Package = 40,
            SubmittalType = 41,
            AssociatedDocuments = 42,
            Minutes = 43,
            TaskRule = 44,
            Area = 45,
            ProjectArea = 46,
            RuleSet = 47,
            Rule = 48,
            File = 49,
            Link = 50,
            PartPlant = 51,
            UserGroup = 52,
            CommentResponseSheet = 53,
            Cost = 54,
            General = 55,
            Viewer = 56,
            Utility = 57,
            View = 58,
            Checklist = 59,
            Organisation = 60,
            CustomProperty = 61,
            CustomPropertyLOV = 62,
            CostBudgetLineitem = 63,
            CostCommitment = 64,
            FileManager = 65,
            DistributionList = 66,
            RiskRegister = 67,
            Search = 68,
            SnagList = 69,
            IssueList = 70,
            NonConformanceList = 71,
            Risk = 72,
            RiskAction = 73,
            SnagGroup = 74,
            IssueGroup = 75,
            NonConformanceGroup = 76,
            CustomPropertyClass = 77,
            NCRSafety = 78,
            NCRQuality = 79,
            NCRSafetyGroup = 80,
            NCRQualityGroup = 81,
            TaskEventLog = 82,
            VendorRegistration = 83,
            VendorPrequalification = 84,
            Vendor = 85,
            LiveCommenting = 86,
            BillOfQuantityItem = 87,
            CostChangeRequest = 88,
            CostChangeOrder = 89,
            Tender = 90,
            WorkflowTeamStage = 128,
            AccessControl = 121,
            LicenseExpiry = 122
        }
        public static class NucleusEnumerators
        {
            /// <summary>
            /// Shares numbers with Objects for the names both declare, except that MinutesOfMeeting
            /// takes the slot Objects calls Meeting (9). It stops at UserOrigin (38) and has no 29
            /// or 30.
            /// </summary>
            public enum Nucleus_Objects
            {
                None = -1,
                Document = 0,
                Task = 1,
                Part = 2,
                ChangeRequest = 3,
                ChangeNote = 4,
                Project = 5,
                WorkBreakdownStructure = 6,
                Masters = 7,
                ProductStructure = 8,
                MinutesOfMeeting = 9,
                Genealogy = 10,
                LineItem = 11,
                Workflow = 12,
                Transmittal = 13,
                TimeSheet = 14,
                BOMItem = 15,
                Reports = 16,
                CertificationBreakdownStructure = 17,
                Ideation = 18,
                Correspondence = 19,
                Users = 20,
                ActionItem = 21,
                DashBoard = 22,
                TransmittalType = 23,
                Mail = 24,
                OutBox = 25,
                FactoryOrder = 26,
                PersonalFolder = 27,
                Enquiry = 28,
                PrintRequest = 31,
                ScanRequest = 32,
                ProjectType = 33,
                System = 34,
                BOMUsage = 35,
                ProjectSystem = 36,
                ProjectOrderType = 37,
                UserOrigin = 38
            }

            public enum DirectoryAccessType
            {
                Allow = 0,
                Deny = 1,
            }

			public static class Document
			{
				/// <summary>
				/// None is -1 and the rest run 1 to 31 with no 0 member, so default(DocumentType)
				/// is an unnamed 0 rather than None.
				/// </summary>
				public enum DocumentType
				{
					None = -1,
					MainDocument = 1,
					Correspondence = 2,
					SquadCheck = 3,
					CRMS = 4,
					ClientComment = 5,
					Attachment = 6,
					Comment = 7,
					Specter = 8,
					Markup = 9,
					Annotations = 10,
					WFDesign = 11,
					ViewLayout = 12,
					ReportFile = 13,
					DocumentTemplate = 14,
					TransmittalTemplate = 15,
					ReportTemplate = 16,
					TransmittalReport = 17,
					TransmittalAttachment = 18,
					MailAttachments = 19,
					TransAckAttachments = 20,
					IntStatusCodeStampFile = 21,
					AppStatusCodeStampFile = 22,
					UserSignatureFile = 23,
					UserImageFile = 24,
					GenealogyImageFile = 25,
					ActionItemAttachment = 26,
					BlogAttachment = 27,
					PunchListFile = 28,
					ImageFile = 29,
					ScannedDocument = 30,
					CNAttachment = 31
				}

				public enum FileComposition
				{
					File = 0,
					Folder = 1
				}



				/// <summary>
				/// For shared names the numbers differ from DocumentType: Markup is 0 here and 9
				/// there, Comment 1 against 7, Annotations 9 against 10, ClientComment 11 against
				/// 5. Only Attachment is 6 in both, so a cast between the two enums relabels most
				/// values.
				/// </summary>
				public enum AssociationType
				{
					Markup = 0,
					Comment = 1,
					Spector = 4,
					Attachment = 6,
					WorflowFile = 8,
					Annotations = 9,
					SquadCheckComments = 10,
					ClientComment = 11,
					Others = 12
				}


				/// <summary>
				/// Implicit 0 to 6, from General to UsageInformation.
				/// </summary>
				public enum DocumentProperties
				{
					General,
					Attachments,
					References,
					VersionHistory,
					RevisionHistory,
					LCSHistory,
					UsageInformation
				}


				public enum OriginType
				{
					Customer = 0,
					Vendor = 1,
					OtherUnits = 2,
					Discipline = 3
				}

                /// <summary>
                /// None is -1 and Create is pinned at 0. The rest count on implicitly, from Update
                /// 1 to CopyOut 15, so inserting a member renumbers everything after it.
                /// </summary>
                public enum Operations
                {
                    None = -1,
                    Create = 0,										
					Update,
					Remove,
					Checkout,
					CheckIn,
					UndoCheckout,
					Release,
					Revise,
					Obsolete,
					Revoke,
					View,
					Copy,
					Replace,
					RollBackVersion,
					ReferDocument,
					CopyOut
                }

				/// <summary>
				/// Implicit numbering runs from Create 0 to AddClientComments 36. Appending keeps
				/// existing values, while inserting shifts every later one.
				/// </summary>
				public enum Security
				{
					Create,
					Edit,
					Delete,
					View,
					Copy,
					CheckOut,
					Print,
					Obsolete,
					Revoke,
					Release,
					CancelOthersCheckOut,
					ConvertToPDF,
					ByPass,
					Recall,
					ReassignResource,
					RaiseChangeRequest,
					ApproveChagneRequest,
					EditWorkInProgress,
					EditTransmittalReleased,
					EditWorkFlowCompleted,
					HandleOldRevisions,
					HandlePrintRequest,
					HandleScanRequest,
					ApprovePrintRequest,
					ApproveScanRequest,
					SendPrintRequest,
					SendScanRequest,
					UpdateApprovalStatusCode,
					AddAttachment,
					AddComments,
					AddMarkup,
					AddSpecter,
					AddSquadCheckComments,
					ViewAttachment,
					ViewSpecter,
					HandleObsolete,
					AddClientComments
				}

				/// <summary>
				/// WorkInProgress 0, Released 1, Approved 3; 2 has no name.
				/// </summary>
				public enum Status
				{
					WorkInProgress = 0,
					Released = 1,
					Approved = 3
				}
			}

            public static class Correspondence
            {
                #region Enumerators

                /// <summary>
                /// None 0, New 1, Reply 2, Forward 3.
                /// </summary>
                public enum CorrespondenceMode
                {
                    None = 0,
                    New,
                    Reply,
                    Forward
                }

                public enum CorrespondenceStatus
                {
                    WorkInProgress = 0,
                    Released
                }

                /// <summary>
                /// Starts at 1: None is 1, UserGroup 2, DistributionList 3. The value 0 has no
                /// name, so a default value is unnamed.
                /// </summary>
                public enum CorrespondenceRecipientGroupType
                {
                    None = 1,
                    UserGroup,
                    DistributionList
                }

                public enum CorrespondenceRecipientType
                {
                    To = 0,
                    Cc
                }

                public enum CorrespondenceSource
                {
                    Archived = 0,
                    Wrench
                }

                public enum CorrespondenceReadStatus
                {
                    UnRead = 0,
                    Read,
                    ReadAcknowledged
                }

                /// <summary>
                /// Counts up from -6: ReplyPending -6, RelatedCorrespondence -5, SentItems -4,
                /// Drafts -3, Inbox -2, so every member is negative.
                /// </summary>
                public enum CorrespondenceFolders
                {
                    ReplyPending = -6,
                    RelatedCorrespondence,
                    SentItems,
                    Drafts,
                    Inbox
                }

                /// <summary>
                /// Manual 1, Auto 2, Project 3.
                /// </summary>
                public enum CorrespondenceFetchMode
                {
                    Manual = 1,
                    Auto,
                    Project
                }
                #endregion Enumerators
            }
            public class WorkbreakdownStructure
            {
                #region Enumerators

                /// <summary>
                /// Create 0, Update 1, Remove 2. This is a separate type from Document.Operations,
                /// where None is -1 and Remove is 2.
                /// </summary>
                public enum Operations
                {
                    Create,
                    Update,
                    Remove
                }

                public enum Security
                {
                    Create,
                    Edit,
                    Delete,
                    Approve,
                    Recall
                }

                public enum WBSFilter
                {
                    DelayedTasks,
                    OnScheduleTasks,
                    AheadScheduleTask,
                    ConsiderRuleSet,
                    TaskList,
                    AdditionalCondition
                }

                public enum Constraints
                {
                    Create,
                    Remove,
                    Resolve
                }

                /// <summary>
                /// All is -1 and the others run 0 to 19 with explicit values and no gaps.
                /// </summary>
                public enum NotificationEvent
                {
                    All = -1,
                    TaskScheduling = 0,
                    OnActualStartDateTask = 1,
                    OnActualFinishDateTask = 2,
                    OnDelayForecastedFinishDateTask = 3,
                    BeforeForecastedStartDateTask = 4,
                    BeforeForecastedFinishDateTask = 5,
                    AfterActualStartDateTask = 6,
                    AfterActualFinishDateTask = 7,
                    BudgetExpedit = 8,
                    OnForecastedStartDateTask = 9,
                    AfterForecastedStartDateTask = 10,
                    OnDelayForecastedStartDateTask = 11,
                    OnForecastedFinishDateTask = 12,
                    AfterForecastedFinishDateTask = 13,
                    OnForecastedFinishDateRule = 14,
                    BeforeForecastedFinishDateRule = 15,
                    AfterForecastedFinishDateRule = 16,
                    OnDelayForecastedFinishDateRule = 17,
                    OnActualFinishDateRule = 18,
                    AfterActualFinishDateRule = 19
                }

                #endregion Enumerators
            }
			public static class Project
			{
				/// <summary>
				/// All is 1 and the rest follow implicitly, Resource 2 through TimeSheetActivity
				/// 25.
				/// </summary>
				public enum ProjectProperties
				{
					All = 1,
					Resource,
					UserRole,
					UserDiscipline,
					TimeSheetUsers,
					ServerConfiguration,
					System,
					TransType,
					ApprovalStatusCode,
					InternalStatusCode,
					MeetingBoard,
					ProjectTypes,
					ProjectReference,
					Area,
					LifeCycle,
					DocTemplates,
					LineItem,
					RuleSet,
					Rule,
					Document,
					ProjectViewResource,
					CustomProperty,
					Correspondence,
					ProjectDetails,
					TimeSheetActivity
				}
				public enum Security
				{
					Create,
					Edit,
					Delete,
					Approve,
					View,
				}
			}
			/// <summary>
			/// The three non-negative codes (NoAction 0, Success 1, SuccessWithWarnings 2) involve
			/// no failure, and each negative code (-1, -2, -3) includes one, so a sign test
			/// separates them.
			/// </summary>
			public enum ReturnCode_Nucleus
			{
				NoAction = 0,
				Success = 1,
				SuccessWithWarnings = 2,
				Failure = -1,
				SuccessWithWarningsAndFailure = -2,
				SuccessAndFailure = -3
			}
			public enum ServerType
			{
				MainServer,
				SatelliteServer,
				Both
			}
			/// <summary>
			/// The last member is an alias sharing value 1 with the second, so comparisons treat
			/// them as equal and Enum.ToString on 1 may return either name.
			/// </summary>
			public enum VaultType
			{
				WrenchMainVault = 0,
				WrenchDrive,
				WREnt = WrenchDrive
			}
			public enum WindowsSecurity
			{
				Full, View, Edit
			}
			public enum WrenchDriveSecurityOperation
			{
				Add = 1, Remove, Change
			}
			public enum SecurityObjectType
			{
				/// <summary>
				/// Document 1, UserOrder 2, UserGroup 3, UserGENO 4; 0 has no name.
				/// </summary>
				Document = 1, UserOrder, UserGroup, UserGENO
			}
			public enum OperationUserOrder
			{
				Add = 1, NewUser
			}
			public enum OperationUserGroup
			{
				Add = 1, AddUserInGroup, NewUserGroup
			}
			public enum OperationUserGeno
			{
				Add = 1, New
			}
			/// <summary>
			/// No is 0 and Yes is 1, matching the false/true to 0/1 convention.
			/// </summary>
			public enum BooleanTypes
			{
				No, Yes
			}
		}
        public enum MailSend_Receive
        {
            Send,
            Receive
        }
        public enum MailOperationType
        {
            SendInternalMail,
            SendExternalMail,
            DeleteMail,
            ChangeFolder
        }
        /// <summary>
        /// Each member is a distinct power of two from 1 to 128, so members can be OR-ed without
        /// overlap; for example WF_GuidedAlerts | WF_Escalations is 24. No Flags attribute is
        /// declared, so such a combination prints as a number.
        /// </summary>
        public enum MailOperation
        {
            WBS_DelayNotification = 1,
            WBS_DaysBeforeAlert = 2,
            WF_UnguidedAlerts = 4,
            WF_GuidedAlerts = 8,
            WF_Escalations = 16,
            MOM_Escalations = 32,
            CORES_Escalations = 64,
            WBS_BudgetUtilizationAlert = 128
        }
        /// <summary>
        /// Implicit numbering runs from Assign 0 to AutoSend 20.
        /// </summary>
        public enum Workflow_Operations
        {
            Assign,
            Send,
            Bypass,
            Recall,
            Forward,
            CloseRoute,
            Complete,
            Hold,
            Resume,
            Acknowldge,
            Regret,
            Reassign,
            PercentageUpdation,
            WFRobos,
            Flush,
            ClearOutbox,
            UpdateRoutingDetails,
            ActivateStage,
            DeActivateStage,
            ForceClose,
            AutoSend
        }
        /// <summary>
        /// Explicit 1 to 3 with no 0 member, so a default value is unnamed.
        /// </summary>
        public enum ViewerType
        {
            Bluebeam = 1,
            Rasterex = 2,
            WrenchViewer = 3
        }

        public enum NotificationOperations
        {
            Create = 1,
            Update = 2,
            Remove = 3,
            SendMail = 4,
            Get = 5
        }

        /// <summary>
        /// NoExternalMails 0, ImmediateExternalMails 1, AllExternalMails 2.
        /// </summary>
        public enum ExternalMailType
        {
            NoExternalMails,
            ImmediateExternalMails,
            AllExternalMails
        }

		/// <summary>
		/// Maps an object type to its text code. The module matters only for Document, Task, Part,
		/// ChangeRequest, ChangeNote, Project and Transmittal. Any Objects member without a case,
		/// such as Genealogy or Users, throws. Some codes are mixed case: Part under OutBox gives
		/// "Part", and ChangeRequest under OutBox gives "Change Request".
		/// </summary>
		public static string GetObjectTypeCode (Objects eObjectType, Nucleus_Modules eModule)
		{
			// This start value is never returned, because every case assigns a code and the
			// default throws.
			var sCode = string.Empty;
			switch (eObjectType)
			{
				case Objects.Document:
					{
						sCode = eModule == Nucleus_Modules.MinutesOfMeeting || eModule == Nucleus_Modules.OutBox ? "DOCUMENT" : "DOC";
						break;
					}
				case Objects.Task:
					{
						sCode = eModule == Nucleus_Modules.MinutesOfMeeting ? "TASK" : "TSK";
						break;
					}
				case Objects.Part:
					{
						sCode = eModule == Nucleus_Modules.OutBox ? "Part" : "PRT";
						break;
					}
				case Objects.ChangeRequest:
					{
						// Three-way choice: MinutesOfMeeting gives "CR", OutBox gives "Change
						// Request", and any other module, for example Documents, gives "DCR".
						sCode = eModule == Nucleus_Modules.MinutesOfMeeting ? "CR" : eModule == Nucleus_Modules.OutBox ? "Change Request" : "DCR";
						break;
					}
				case Objects.ChangeNote:
					{
						sCode = eModule == Nucleus_Modules.MinutesOfMeeting ? "CN" : "DCN";
						break;
					}
				case Objects.Project:
					{
						sCode = eModule == Nucleus_Modules.MinutesOfMeeting ? "PROJECT" : "PJT";
						break;
					}
				case Objects.WorkBreakdownStructure:
					sCode = "WBS";
					break;
				case Objects.Masters:
					sCode = "MST";
					break;
				case Objects.ProductStructure:
					sCode = "BOM";
					break;
				// Minutes (43), not Meeting (9), is the member that yields "MOM".
				case Objects.Minutes:
					sCode = "MOM";
					break;
				case Objects.Workflow:
					sCode = "WFL";
					break;
				case Objects.Transmittal:
					// Only the Mail module gets the long form "TRANSMITTAL"; every other module
					// gets "TRN".
					sCode = eModule == Nucleus_Modules.Mail ? "TRANSMITTAL" : "TRN";
					break;
				case Objects.TimeSheet:
					sCode = "TST";
					break;
				// None (-1) has a code too, "NON", which the string overload maps back to -1.
				case Objects.None:
					sCode = "NON";
					break;
				case Objects.Reports:
					sCode = "RPT";
					break;
				case Objects.CertificationBreakdownStructure:
					sCode = "CBS";
					break;
				case Objects.Ideation:
					sCode = "WBG";
					break;
				// ActionItem emits the same code as Minutes, so this code alone cannot tell the
				// two apart.
				case Objects.ActionItem:
					sCode = "MOM";
					break;
				case Objects.DashBoard:
					sCode = "DBD";
					break;
				case Objects.FactoryOrder:
					sCode = "FO1";
					break;
				case Objects.PersonalFolder:
					sCode = "PLF";
					break;
				case Objects.Enquiry:
					sCode = "ENQ";
					break;
				case Objects.PrintRequest:
					sCode = "PRINTMANAGER";
					break;
				case Objects.ScanRequest:
					sCode = "SCANMANAGER";
					break;
				case Objects.Mail:
					{
						sCode = "MAIL";
						break;
					}
				// Reached by any member without a case, including Meeting, Genealogy, Users and
				// every value above 32 except Minutes (43).
				default:
					throw new Exception("Object type undefined!");
			}
			return sCode;
		}

		/// <summary>
		/// This is the reverse of the overload above, and it is case-insensitive because of
		/// ToUpper; every code that overload gives maps back. A null argument throws
		/// NullReferenceException, and an unknown code throws. The -1 start value is never returned.
		/// </summary>
		public static int GetObjectTypeCode(string sObjectType)
        {
            int iObjectType = -1;
            // Upper-casing lets the mixed-case codes "Part" and "Change Request", produced under
            // OutBox, match the upper-case labels here.
            switch (sObjectType.ToUpper())
            {
                case "DOC":
                case "DOCUMENT":
                    {
                        iObjectType = (int)Objects.Document;
                        break;
                    }

                case "TSK":
                case "TASK":
                    {
                        iObjectType = (int)Objects.Task;
                        break;
                    }

                case "PART":
                case "PRT":
                    {
                        iObjectType = (int)Objects.Part;
                        break;
                    }

                // CHANGEREQUEST has no counterpart in the first overload, which produces only DCR,
                // CR and Change Request; it is accepted as an extra spelling, like CHANGENOTE
                // below.
                case "DCR":
                case "CR":
                case "CHANGE REQUEST":
                case "CHANGEREQUEST":
                    {
                        iObjectType = (int)Objects.ChangeRequest;
                        break;
                    }

                case "DCN":
                case "CN":
                case "CHANGE NOTE":
                case "CHANGENOTE":
                    {
                        iObjectType = (int)Objects.ChangeNote;
                        break;
                    }

                case "PJT":
                case "PROJECT":
                    {
                        iObjectType = (int)Objects.Project;
                        break;
                    }

                case "WBS":
                case "WORKBREAKDOWNSTRUCTURE":
                    {
                        iObjectType = (int)Objects.WorkBreakdownStructure;
                        break;
                    }

                case "BOM":
                    {
                        iObjectType = (int)Objects.ProductStructure;
                        break;
                    }

                // Both Minutes and ActionItem emit MOM, and this case resolves it to Minutes (43).
                // ActionItem (21) is reached only through the spelling ACTIONITEM below.
                case "MOM":
                case "MINUTESOFMEETING":
                    {
                        iObjectType = (int)Objects.Minutes;
                        break;
                    }

                case "WBG":
                    {
                        iObjectType = (int)Objects.Ideation;
                        break;
                    }

                case "ACTIONITEM":
                    {
                        iObjectType = (int)Objects.ActionItem;
                        break;
                    }

                // TRANS is accepted in addition to the TRN and TRANSMITTAL codes the first
                // overload emits.
                case "TRANS":
                case "TRANSMITTAL":
                case "TRN":
                    {
                        iObjectType = (int)Objects.Transmittal;
                        break;
                    }

                case "ENQ":
                    {
                        iObjectType = (int)Objects.Enquiry;
                        break;
                    }

                case "PRINTMANAGER":
                    {
                        iObjectType = (int)Objects.PrintRequest;
                        break;
                    }

                case "SCANMANAGER":
                    {
                        iObjectType = (int)Objects.ScanRequest;
                        break;
                    }

                case "MAIL":
                    {
                        iObjectType = (int)Objects.Mail;
                        break;
                    }

                case "MST":
                    {
                        iObjectType = (int)Objects.Masters;
                        break;
                    }

                case "WFL":
                    {
                        iObjectType = (int)Objects.Workflow;
                        break;
                    }

                case "TST":
                    {
                        iObjectType = (int)Objects.TimeSheet;
                        break;
                    }

                // Returns -1, the value of Objects.None, so a -1 result means the NON code
                // matched.
                case "NON":
                    {
                        iObjectType = (int)Objects.None;
                        break;
                    }

                case "RPT":
                    {
                        iObjectType = (int)Objects.Reports;
                        break;
                    }

                case "CBS":
                    {
                        iObjectType = (int)Objects.CertificationBreakdownStructure;
                        break;
                    }

                case "DBD":
                    {
                        iObjectType = (int)Objects.DashBoard;
                        break;
                    }

                case "FO1":
                    {
                        iObjectType = (int)Objects.FactoryOrder;
                        break;
                    }

                case "PLF":
                    {
                        iObjectType = (int)Objects.PersonalFolder;
                        break;
                    }


                default:
                    throw new Exception("Object type undefined!");
            }
            return iObjectType;
        }
    }
}
