/*
 * Links a notification template to an object, optionally narrowed by sub-type and sub-ID.
 */
namespace ZenteVik.Notification
{
    public class NotificationConfigHeader : IOperation
    {
        public int? OPERATION_ID { get; set; }

        public int? NOTIFICATION_CONFIG_ID { get; set; }

        /// <summary>
        /// This is the one non-nullable field, so an unset value reads 0.
        /// </summary>
        public int NOTIFICATION_TEMPLATE_ID { get; set; }

        public int? OBJECT_TYPE { get; set; }

        public int? OBJECT_ID { get; set; }

        public int? OBJECT_SUB_TYPE { get; set; }

        public int? OBJECT_SUB_ID { get; set; }
    }
}
