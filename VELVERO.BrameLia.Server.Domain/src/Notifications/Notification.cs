/*
 * Base for notifications tied to a scope, carrying a status, an optional expiry, dismissal details
 * and a link to a replacing notification. Each subclass fixes whether it can be dismissed, and the
 * constructor creates an empty Payload so callers can add keys without a null check.
 */
using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    public abstract class Notification
    {
        public Guid NotificationId { get; set; }
        public abstract bool Dismissable { get; }
        public Guid ScopeId { get; set; }
        public Dictionary<string, object> Payload { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public NotificationStatus Status { get; set; }
        public Guid? ReplacedByNotificationId { get; set; }
        public DateTime? DismissedAt { get; set; }
        public string DismissedByUserId { get; set; }

        public Notification()
        {
            Payload = new Dictionary<string, object>();
        }
    }
}
