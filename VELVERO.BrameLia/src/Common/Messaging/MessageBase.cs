namespace VELVERO.BrameLia.Common.Messaging
{
    /// <summary>
    ///     Base class for all messages sent through the <see cref="IMessenger" />.
    /// </summary>
    public class MessageBase
    {
        public MessageBase()
        {
        }

        public MessageBase(object sender)
        {
            Sender = sender;
        }

        public MessageBase(object sender, object target)
            : this(sender)
        {
            Target = target;
        }

        /// <summary>
        ///     The sender of the message.
        /// </summary>
        public object Sender { get; protected set; }

        /// <summary>
        ///     The target of the message.
        /// </summary>
        public object Target { get; protected set; }
    }
}
