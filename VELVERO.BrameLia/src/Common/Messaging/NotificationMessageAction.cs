/*
 * Messages that carry a notification text together with a callback that the receiver runs to
 * answer the sender. NotificationMessageWithCallback stores any delegate, rejects null in each
 * constructor and invokes the delegate late-bound through DynamicInvoke. Sender, target and
 * notification are passed on to NotificationMessage. The two NotificationMessageAction classes
 * narrow the accepted delegate to Action or Action<T> and add a typed Execute that forwards to the
 * base method. Nothing marks a message as answered, so each Execute call runs the callback again.
 */
using System;

namespace VELVERO.BrameLia.Common.Messaging
{
    /// <summary>
    ///     A message type for notification without callback parameter
    /// </summary>
    public class NotificationMessageAction : NotificationMessageWithCallback
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageAction" /> class.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">The callback method that will be invoked when the message has been answered.</param>
        public NotificationMessageAction(string notification, Action callback)
            : base(notification, callback)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageAction" /> class.
        /// </summary>
        /// <param name="sender">The sender of the notification message.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">The callback method that will be invoked when the message has been answered.</param>
        public NotificationMessageAction(object sender, string notification, Action callback)
            : base(sender, notification, callback)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageAction" /> class.
        /// </summary>
        /// <param name="sender">The sender of the notification message.</param>
        /// <param name="target">The target of the notification message.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">The callback method that will be invoked when the message has been answered.</param>
        public NotificationMessageAction(object sender, object target, string notification, Action callback)
            : base(sender, target, notification, callback)
        {
        }

        /// <summary>
        ///     Executes the callback provided by the sender.
        /// </summary>
        public void Execute()
        {
            // This passes an empty argument array to the base, which matches the parameterless
            // Action; DynamicInvoke returns null for it, and that result is dropped. Calling
            // Execute() with no arguments on this type picks this method over the params overload,
            // because C# prefers a method that applies in its normal form.
            base.Execute();
        }
    }

    /// <summary>
    ///     A message type for notification with callback parameter
    /// </summary>
    /// <typeparam name="TCallbackParameter">The type of the callback parameter.</typeparam>
    public class NotificationMessageAction<TCallbackParameter> : NotificationMessageWithCallback
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageAction{TParameter}" />
        ///     class.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">
        ///     The callback method that will be invoked when the message has been answered - with one
        ///     parameter.
        /// </param>
        public NotificationMessageAction(string notification, Action<TCallbackParameter> callback)
            : base(notification, callback)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageAction{TCallbackParameter}" />
        ///     class.
        /// </summary>
        /// <param name="sender">The sender of the notification message.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">
        ///     The callback method that will be invoked when the message has been answered - with one
        ///     parameter.
        /// </param>
        public NotificationMessageAction(object sender, string notification, Action<TCallbackParameter> callback)
            : base(sender, notification, callback)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageAction{TCallbackParameter}" />
        ///     class.
        /// </summary>
        /// <param name="sender">The sender of the notification message.</param>
        /// <param name="target">The target of the notification message.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">
        ///     The callback method that will be invoked when the message has been answered - with one
        ///     parameter.
        /// </param>
        public NotificationMessageAction(object sender, object target, string notification,
            Action<TCallbackParameter> callback)
            : base(sender, target, notification, callback)
        {
        }

        /// <summary>
        ///     Executes the callback provided by the sender. The callback is executed with the provided
        ///     <paramref name="parameter" />.
        /// </summary>
        /// <param name="parameter">The callback method parameter.</param>
        public void Execute(TCallbackParameter parameter)
        {
            // TCallbackParameter does not convert to object[], so the argument is wrapped in a
            // one-element array, and a null reference still reaches the callback as one null
            // argument. Example: on NotificationMessageAction<int>, Execute(5) builds new object[]
            // { 5 } and the Action<int> receives 5.
            base.Execute(parameter);
        }
    }

    /// <summary>
    ///     A message type for notifications with a generic callback. If processing of the message requires a return value, the
    ///     receiver of the message should send a NotificationMessage in return to the original sender.
    ///     This message type supports both callbacks with and without callback parameter!
    /// </summary>
    public class NotificationMessageWithCallback : NotificationMessage
    {
        /// <summary>
        ///     Stores the callback method.
        /// </summary>
        private readonly Delegate _callback;

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageWithCallback" /> class.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">The callback method that will be invoked when the message has been answered.</param>
        public NotificationMessageWithCallback(string notification, Delegate callback)
            : base(notification)
        {
            // The check runs before the assignment, and _callback is readonly and set only in
            // constructors. So every constructed message holds a non-null callback, and Execute
            // never meets null.
            CheckCallback(callback);
            _callback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageWithCallback" /> class.
        /// </summary>
        /// <param name="sender">The sender of the notification message.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">The callback method that will be invoked when the message has been answered.</param>
        public NotificationMessageWithCallback(object sender, string notification, Delegate callback)
            : base(sender, notification)
        {
            CheckCallback(callback);
            _callback = callback;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="NotificationMessageWithCallback" /> class.
        /// </summary>
        /// <param name="sender">The sender of the notification message.</param>
        /// <param name="target">The target of the notification message.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="callback">The callback method that will be invoked when the message has been answered.</param>
        public NotificationMessageWithCallback(object sender, object target, string notification, Delegate callback)
            : base(sender, target, notification)
        {
            // The target, like the sender, is only handed to NotificationMessage; no code in this
            // class reads either of them.
            CheckCallback(callback);
            _callback = callback;
        }

        /// <summary>
        ///     Executes the callback with the given arguments.
        /// </summary>
        /// <param name="arguments">The arguments passed to the callback.</param>
        /// <returns>
        ///     The value returned by the callback.
        /// </returns>
        public virtual object Execute(params object[] arguments)
        {
            // DynamicInvoke checks the arguments only at run time. An argument count that differs
            // from the delegate's parameters throws TargetParameterCountException; an argument of
            // the wrong type throws ArgumentException; an exception thrown inside the callback
            // arrives wrapped in TargetInvocationException. For example, an Action<string> message
            // executed with no arguments through this method fails with
            // TargetParameterCountException. The result is the callback's own return value, or
            // null for an Action.
            return _callback.DynamicInvoke(arguments);
        }

        /// <summary>
        ///     Checks if the passed callback is not null.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <exception cref="System.ArgumentNullException">callback</exception>
        private static void CheckCallback(Delegate callback)
        {
            // Only null is rejected and the delegate's signature is never compared with anything,
            // so a mismatch shows up only when Execute invokes it.
            if (callback == null)
                throw new ArgumentNullException("callback", "Callback may not be null");
        }
    }
}
