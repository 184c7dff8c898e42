/*
 * Declares publishing notifications, dismissing them for a user either by id or by object,
 * dismissing all of a user's notifications, and listing active ones; each single-notification call
 * returns a Notification.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain.Notifications;

namespace VELVERO.BrameLia.Server.Engine.Notifications
{
    public interface INotificationsEngine
    {
        Task<Notification> PublishNotificationAsync(Notification notification);
        Task<Notification> DismissNotificationAsync(Guid notificationId, string userId);
        Task<Notification> DismissNotificationAsync(Notification notification, string userId);
        Task DismissAllNotificationsAsync(string userId);
        Task<List<Notification>> GetActiveNotificationsAsync();
    }
}
