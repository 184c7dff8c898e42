using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain.Notifications;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using Serilog;

namespace VELVERO.BrameLia.Server.Engine.Notifications
{
    /// <summary>
    /// Keeps the active notifications in memory. A notification published with the same scope as an active one
    /// replaces it (e.g. the running notification of a test execution is replaced by its finished notification),
    /// expired notifications are no longer active and only dismissable notifications can be dismissed.
    /// </summary>
    public class NotificationsEngine : INotificationsEngine, IDisposable
    {
        private readonly ILogger logger;
        private readonly ReaderWriterLockSlim notificationsLock;
        private readonly Dictionary<Guid, Notification> activeNotifications;

        public NotificationsEngine(ILogger logger)
        {
            this.logger = logger;

            notificationsLock = new ReaderWriterLockSlim();
            activeNotifications = new Dictionary<Guid, Notification>();
        }

        public void Dispose()
        {
            notificationsLock.Dispose();
        }

        /// <summary>
        /// Publishes the notification; an active notification of the same scope is replaced by it.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <returns>The published notification.</returns>
        public Task<Notification> PublishNotificationAsync(Notification notification)
        {
            if (notification.NotificationId == Guid.Empty)
                notification.NotificationId = Guid.NewGuid();
            if (notification.CreatedAt == default(DateTime))
                notification.CreatedAt = DateTime.UtcNow;
            notification.Status = NotificationStatus.Active;

            notificationsLock.EnterWriteLock();
            try
            {
                removeExpiredNotifications();

                if (notification.ScopeId != Guid.Empty)
                {
                    var replacedNotifications = activeNotifications.Values
                        .Where(n => n.ScopeId == notification.ScopeId && n.NotificationId != notification.NotificationId)
                        .ToList();
                    foreach (var replacedNotification in replacedNotifications)
                    {
                        replacedNotification.Status = NotificationStatus.Replaced;
                        replacedNotification.ReplacedByNotificationId = notification.NotificationId;
                        activeNotifications.Remove(replacedNotification.NotificationId);
                        logger.Verbose("Notification {NotificationId} replaced by notification {ReplacedByNotificationId}.", replacedNotification.NotificationId, notification.NotificationId);
                    }
                }

                activeNotifications[notification.NotificationId] = notification;
            }
            finally
            {
                notificationsLock.ExitWriteLock();
            }

            logger.Verbose("Published notification {NotificationId} ({NotificationType}) in scope {ScopeId}.", notification.NotificationId, notification.GetType().Name, notification.ScopeId);
            return Task.FromResult(notification);
        }

        /// <summary>
        /// Dismisses the active notification with the given id; a notification that is not dismissable is returned
        /// unchanged.
        /// </summary>
        /// <param name="notificationId">The notification identifier.</param>
        /// <param name="userId">The identifier of the user who dismisses the notification.</param>
        /// <returns>The notification.</returns>
        /// <exception cref="NotExistsException">Thrown when no active notification exists with the given id.</exception>
        public Task<Notification> DismissNotificationAsync(Guid notificationId, string userId)
        {
            Notification notification;

            notificationsLock.EnterWriteLock();
            try
            {
                removeExpiredNotifications();

                if (!activeNotifications.TryGetValue(notificationId, out notification))
                {
                    logger.Warning("The notification {NotificationId} couldn't be found!", notificationId);
                    throw new NotExistsException($"An active notification with the ID {notificationId} doesn't exist!");
                }

                if (!notification.Dismissable)
                {
                    logger.Warning("The notification {NotificationId} cannot be dismissed!", notificationId);
                    return Task.FromResult(notification);
                }

                dismiss(notification, userId);
            }
            finally
            {
                notificationsLock.ExitWriteLock();
            }

            return Task.FromResult(notification);
        }

        /// <summary>
        /// Dismisses the given active notification; a notification that is not dismissable is returned unchanged.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="userId">The identifier of the user who dismisses the notification.</param>
        /// <returns>The notification.</returns>
        /// <exception cref="NotExistsException">Thrown when the notification is not active.</exception>
        public Task<Notification> DismissNotificationAsync(Notification notification, string userId)
        {
            return DismissNotificationAsync(notification.NotificationId, userId);
        }

        /// <summary>
        /// Dismisses all active notifications which are dismissable.
        /// </summary>
        /// <param name="userId">The identifier of the user who dismisses the notifications.</param>
        public Task DismissAllNotificationsAsync(string userId)
        {
            notificationsLock.EnterWriteLock();
            try
            {
                removeExpiredNotifications();

                foreach (var notification in activeNotifications.Values.Where(n => n.Dismissable).ToList())
                {
                    dismiss(notification, userId);
                }
            }
            finally
            {
                notificationsLock.ExitWriteLock();
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Gets the active notifications which have not expired, oldest first.
        /// </summary>
        /// <returns>The active notifications.</returns>
        public Task<List<Notification>> GetActiveNotificationsAsync()
        {
            var now = DateTime.UtcNow;
            List<Notification> notifications;

            notificationsLock.EnterReadLock();
            try
            {
                notifications = activeNotifications.Values
                    .Where(n => n.ExpiresAt == null || n.ExpiresAt > now)
                    .OrderBy(n => n.CreatedAt)
                    .ToList();
            }
            finally
            {
                notificationsLock.ExitReadLock();
            }

            return Task.FromResult(notifications);
        }

        private void dismiss(Notification notification, string userId)
        {
            notification.Status = NotificationStatus.Dismissed;
            notification.DismissedAt = DateTime.UtcNow;
            notification.DismissedByUserId = userId;
            activeNotifications.Remove(notification.NotificationId);
            logger.Verbose("Notification {NotificationId} dismissed by user {UserId}.", notification.NotificationId, userId);
        }

        private void removeExpiredNotifications()
        {
            var now = DateTime.UtcNow;
            foreach (var notification in activeNotifications.Values.Where(n => n.ExpiresAt != null && n.ExpiresAt <= now).ToList())
            {
                activeNotifications.Remove(notification.NotificationId);
            }
        }
    }
}
