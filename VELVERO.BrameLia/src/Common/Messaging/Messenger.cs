/*
 * Implements IMessenger over a single Subject<MessageBase>. Send pushes every message into it, and
 * observers filter by type with OfType, so a subscriber to a base type also receives messages of
 * its subtypes. With cache, one stream per requested type is kept in a concurrent dictionary and
 * reused.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace VELVERO.BrameLia.Common.Messaging
{
    /// <summary>
    ///     An <see cref="IMessenger" /> over one Rx subject: each message sent reaches the observers of its type.
    /// </summary>
    public class Messenger : IMessenger, IDisposable
    {
        private readonly Subject<MessageBase> subject = new Subject<MessageBase>();
        private readonly ConcurrentDictionary<Type, object> observers = new ConcurrentDictionary<Type, object>();

        public void Send<TMessage>(TMessage message) where TMessage : MessageBase
        {
            subject.OnNext(message);
        }

        public IObservable<TMessage> GetObserver<TMessage>(bool cache = false) where TMessage : MessageBase
        {
            if (!cache)
            {
                return subject.OfType<TMessage>();
            }

            // Publish().RefCount() shares one OfType subscription among all subscribers and drops
            // it when the last one leaves.
            return (IObservable<TMessage>)observers.GetOrAdd(typeof(TMessage), _ => subject.OfType<TMessage>().Publish().RefCount());
        }

        public void Dispose()
        {
            subject.Dispose();
        }
    }
}
