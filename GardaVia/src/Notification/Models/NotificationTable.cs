/*
 * Row shape for the notification log table, mapped by Dapper.Contrib. The Key attribute marks Id
 * as generated by the database, so inserts leave it out. Recipients holds a semicolon-joined list,
 * and Data holds the serialized NotificationData.
 */
namespace GardaVia.Notification.Models
{
    using System;
    using Dapper.Contrib.Extensions;

    [Table("Zenlerel_Notification")]
    public class NotificationTable
    {
        [Key]
        public long Id { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string Recipients { get; set; }
        public string ClientSystem { get; set; }
        public NotifySystemType SystemType { get; set; }
        public NotificationStatus Status { get; set; }
        public string Subject { get; set; }
        public string TemplateName { get; set; }
        public string Data { get; set; }
        public DateTime? SentUtc { get; set; }
        public string SendError { get; set; }
    }
}
