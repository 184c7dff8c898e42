using System;

namespace VELVERO.BrameLia.Common.Messaging
{
    /// <summary>
    ///     Carries messages from their senders to everyone who observes their type.
    /// </summary>
    public interface IMessenger
    {
        /// <summary>
        ///     Sends the message to the observers of its type.
        /// </summary>
        void Send<TMessage>(TMessage message) where TMessage : MessageBase;

        /// <summary>
        ///     The messages of the type (and its subtypes); with <paramref name="cache" /> one shared observable per type.
        /// </summary>
        IObservable<TMessage> GetObserver<TMessage>(bool cache = false) where TMessage : MessageBase;
    }
}
