namespace VELVERO.BrameLia.Server.Domain.Notifications
{
    /// <summary>
    /// The state of a notification.
    /// </summary>
    public enum NotificationStatus
    {
        Active,
        Dismissed,
        Replaced
    }
}
