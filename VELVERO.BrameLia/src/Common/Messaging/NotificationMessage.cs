/*
 * A MessageBase carrying a notification text that is set once at construction. The overloads also
 * fill Sender, or Sender and Target, through the base constructors.
 */
namespace VELVERO.BrameLia.Common.Messaging
{
    /// <summary>
    ///     A message carrying a notification text.
    /// </summary>
    public class NotificationMessage : MessageBase
    {
        /// <summary>
        /// Leaves Sender and Target null.
        /// </summary>
        public NotificationMessage(string notification)
        {
            Notification = notification;
        }

        public NotificationMessage(object sender, string notification)
            : base(sender)
        {
            Notification = notification;
        }

        public NotificationMessage(object sender, object target, string notification)
            : base(sender, target)
        {
            Notification = notification;
        }

        /// <summary>
        ///     The notification text.
        /// </summary>
        public string Notification { get; }
    }
}
