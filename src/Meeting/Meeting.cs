/*
 * Defines the data shapes for meeting requests and responses. A MeetingRequest carries a list of
 * Meeting objects, and each one bundles a header with child lists of deliverables, attachments,
 * internal and external users, agendas, minutes and mails. Minutes nest further into actionees,
 * non-invitees, attachments and escalations. Most row types implement IOperation, so generic code
 * can read each row's OPERATION_ID. Responses return the created meeting IDs, the created minute
 * IDs grouped by meeting, and mail details keyed by string. The types hold data only and contain
 * no logic.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using Nucleus_GateWay.Utilities;

namespace ZenteVik.Meeting
{
    /// <summary>
    /// None of the lists are initialized here, so each stays null until it is assigned, and
    /// consumers must check for null before iterating.
    /// </summary>
    public class Meeting : ProcessRequest
    {
        public MeetingHeader meetingHeader { get; set; }
        public List<MeetingDeliverable> meetingDeliverables { get; set; }
        public List<MeetingAttachment> meetingAttachments { get; set; }
        public List<MeetingUser> meetingUsers { get; set; }
        public List<MeetingExternalUser> meetingExternalUsers { get; set; }
        public List<MeetingAgenda> meetingAgendas { get; set; }
        public List<Minute> minutes { get; set; }
        public List<MeetingMail> meetingMails { get; set; }
    }

    /// <summary>
    /// Every value property is nullable, so a value that was never sent stays distinguishable from
    /// 0 or from a default DateTime.
    /// </summary>
    public class MeetingHeader : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public int? MEETING_ID { get; set; }
        public string MEETING_REF_NO { get; set; }
        public int? ORDER_ID { get; set; }
        public string SUBJECT { get; set; }
        public string ADDL_DETAILS { get; set; }
        public string VENUE { get; set; }
        /// <summary>
        /// Nothing here checks that START_TIME comes before END_TIME, and either one may be null on
        /// its own.
        /// </summary>
        public DateTime? START_TIME { get; set; }
        public DateTime? END_TIME { get; set; }
        /// <summary>
        /// These are nullable ints rather than bools, and this class enforces no range on them.
        /// </summary>
        public int? CLOSE_ON_ALL_ITEM_CLOSE { get; set; }

        public int? IS_CONFIDENTIAL { get; set; }

    }

    /// <summary>
    /// The object reference is spread over three nullable ints that are not tied together here, so
    /// any of them may be null independently.
    /// </summary>
    public class MeetingDeliverable :IOperation
    {
        public int? OPERATION_ID { get; set; }
        public int? OBJECT_ID { get; set; }
        public int? OBJECT_TYPE { get; set; }

        public int? OBJECT_REV_NO { get; set; }

        public string REMARKS { get; set; }
    }

    public class MeetingAttachment : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public string FILE_NAME { get; set; }
        public string FILE_URL { get; set; }
        public int? FILE_ID { get; set; }

        public string REMARKS { get; set; }

    }

    /// <summary>
    /// An internal attendee is identified by LOGIN_NAME, while MeetingExternalUser uses
    /// EXTERNAL_EMAIL_ID instead.
    /// </summary>
    public class MeetingUser : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public string LOGIN_NAME { get; set; }
        public int? USER_TYPE { get; set; }
        public string COMMENTS { get; set; }
        public int? BOARD_ID { get; set; }
        public int? STATUS { get; set; }

        public int? ATTENDED { get; set; }

        public string OUTLOOK_CALENDAR_ID { get; set; }

    }

    /// <summary>
    /// Carries its own MEETING_EXT_USER_ID alongside the email, and both may be null.
    /// </summary>
    public class MeetingExternalUser : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public int? MEETING_EXT_USER_ID { get; set; }
        public string EXTERNAL_EMAIL_ID { get; set; }
        public int? USER_TYPE { get; set; }
        public int? ATTENDED { get; set; }

        public string OUTLOOK_CALENDAR_ID { get; set; }
    }

    /// <summary>
    /// MEETING_ID repeats the parent's ID, and the SL_NO order is neither enforced nor checked for
    /// uniqueness here.
    /// </summary>
    public class MeetingAgenda : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public int? AGENDA_ID { get; set; }
        public int? MEETING_ID { get; set; }
        public string DESCRIPTION { get; set; }
        public int? SL_NO { get; set; }
    }

    public class MeetingRequest : BaseRequest
    {
        public List<Meeting> meeting { get; set; }
    }

    /// <summary>
    /// Each value in meetingMailDetails is a nested list of BaseDataType, giving the rows of values
    /// stored under that key.
    /// </summary>
    public class MeetingReponse : ProcessResponse
    {
        public List<OutputCreateMeeting> OutputCreateMeetings { get; set; }
        public List<OutputMinutes> OutputCreateMinutes { get; set; }

        public Dictionary<string, List<List<BaseDataType>>> meetingMailDetails { get; set; }
    }

    /// <summary>
    /// MEETING_ID is not nullable, so it reads 0 until it is set.
    /// </summary>
    public class OutputCreateMeeting : ProcessRequest
    {
        public int MEETING_ID { get; set; }
    }

    /// <summary>
    /// MEETING_ID is a plain int, so an omitted ID arrives as 0 rather than null.
    /// </summary>
    public class GetMeeting : BaseRequest
    {
        public int MEETING_ID { get; set; }
        public List<int> meetingProperty { get; set; }
    }


    public class GetMeetingMails : BaseRequest
    {
        public List<MeetingMail> meetingMails { get; set; }
    }

    /// <summary>
    /// Reuses MeetingUser and MeetingExternalUser for mail recipients, so they follow the same
    /// identification rules as meeting attendees.
    /// </summary>
    public class MeetingMail : ProcessRequest
    {
        public MeetingMailHeader meetingMailHeader { get; set; }
        public List<MeetingUser> meetingMailUsers { get; set; }
        public List<MeetingExternalUser> meetingMailExternalUsers { get; set; }
    }

    /// <summary>
    /// Has an OPERATION_ID but does not implement IOperation, so code that works through that
    /// interface cannot reach it.
    /// </summary>
    public class MeetingMailHeader
    {
        public int? OPERATION_ID { get; set; }
        public int? MEETING_ID { get; set; }
        /// <summary>
        /// Named MINUTE_ID, while MinuteHeader uses MINUTES_ID; matching by property name treats
        /// the two as different fields.
        /// </summary>
        public int? MINUTE_ID { get; set; }
    }
    /// <summary>
    /// Does not implement IOperation, and its child lists start as null, just like those on
    /// Meeting.
    /// </summary>
    public class Minute
    {
        public MinuteHeader MinuteHeader { get; set; }
        public List<MinuteActionee> MinuteActionee { get; set; }
        public List<MinuteNonInvitee> MinuteNonInvitee { get; set; }
        public List<MinuteAttachment> MinuteAttachment { get; set; }
        public List<MinuteEscalation> MinuteEscalations { get; set; }
    }

    public class MinuteHeader : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public int? MEETING_ID { get; set; }
        public int? MINUTES_ID { get; set; }
        public string TITLE { get; set; }
        public string DESCRIPTION { get; set; }
        public string REMARKS { get; set; }
        public DateTime? DUE_DATE { get; set; }
        public int? PRIORITY { get; set; }

        /// <summary>
        /// Both links are nullable ints, and nothing here checks that they point to an existing
        /// minute or agenda.
        /// </summary>
        public int? REF_MINUTES_ID { get; set; }
        public int? AGENDA_ID { get; set; }
    }

    public class MinuteActionee : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public string ACTIONEE { get; set; }
        public string ACTION_TAKEN { get; set; }
    }

    public class MinuteNonInvitee : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public string LOGIN_NAME { get; set; }
    }

    public class MinuteAttachment : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public string FILE_NAME { get; set; }
        public string FILE_URL { get; set; }
        public int? FILE_ID { get; set; }
    }

    public class MinuteEscalation : IOperation
    {
        public int? OPERATION_ID { get; set; }
        public int? MINUTES_ESCALATION_ID { get; set; }
        /// <summary>
        /// No unit is defined for this value, and it is a double here while
        /// NotificationSettings.DURATION is a decimal.
        /// </summary>
        public double? DURATION { get; set; }
        public int? USER_ID { get; set; }
    }

    /// <summary>
    /// Groups the IDs of created minutes under their meeting, and MEETING_ID reads 0 when unset.
    /// </summary>
    public class OutputMinutes : ProcessRequest
    {
        public int MEETING_ID { get; set; }

        public List<OutputMinute> outputMinutes { get; set; }
    }

    public class OutputMinute
    {
        public int MINUTE_ID { get; set; }
    }

    public class GetMinute : BaseRequest
    {
        public int MINUTES_ID { get; set; }
    }

    public class MeetingEscalation : BaseRequest
    {
        public int? USER_ID { get; set; }
    }

    /// <summary>
    /// Adds no members, so it carries only what ProcessResponse provides.
    /// </summary>
    public class MeetingEscalationReponse : ProcessResponse
    {

    }
}
