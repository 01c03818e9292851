/*
 * Describes one notification rule: its event and triggering types, a duration, a mail template and
 * a recurrence setting. It also holds child lists of resources, actionee types and extra-info
 * types. Each child row carries its own NOTIFICATION_ID and OPERATION_ID, so rows can be handled
 * through IOperation.
 */
using System.Collections.Generic;

namespace ZenteVik.Notification
{
    public class NotificationSettings : IOperation
    {
        public int? OPERATION_ID { get; set; }

        public int? NOTIFICATION_ID { get; set; }

        public int? NOTIFICATION_EVENT_TYPE { get; set; }

        public int? NOTIFICATION_TRIGGERING_TYPE { get; set; }

        /// <summary>
        /// A nullable decimal with no unit stated here.
        /// </summary>
        public decimal? DURATION { get; set; }

        public int? MAIL_TEMPLATE_ID { get; set; }

        public string DESCRIPTION { get; set; }

        public int? IS_RECURRING { get; set; }

        /// <summary>
        /// These lists are not initialized, so each is null until assigned.
        /// </summary>
        public List<NotificationResource> notificationResources { get; set; }

        public List<NotificationActioneeType> notificationActioneeTypes { get; set; }

        public List<NotificationMoreInfo> notificationMoreInfo { get; set; }
    }

    public class NotificationResource : IOperation
    {
        public int? OPERATION_ID { get; set; }

        public int? NOTIFICATION_ID { get; set; }

        public int? RESOURCE_TYPE { get; set; }

        public int? RESOURCE_MODE { get; set; }

        public int? RESOURCE_ID { get; set; }
    }

    public class NotificationActioneeType : IOperation
    {
        public int? OPERATION_ID { get; set; }

        public int? NOTIFICATION_ID { get; set; }

        public int? ACTIONEE_TYPE { get; set; }
    }

    public class NotificationMoreInfo : IOperation
    {
        public int? OPERATION_ID { get; set; }

        public int? NOTIFICATION_ID { get; set; }

        public int? MORE_INFO_TYPE { get; set; }
    }
}
