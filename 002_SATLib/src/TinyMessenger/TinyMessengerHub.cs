/*
 * Routes typed messages from publishers to handlers inside one process. Each Subscribe call wraps
 * the handler and an optional filter in a Subscription and pairs it with its message type and a
 * delivery proxy. It adds that entry to a list guarded by one lock, and the returned token is the
 * handle for removing the entry. Publish picks, under the lock, the entries whose type accepts the
 * message and whose filter passes, then hands each one to its proxy outside the lock. The default
 * proxy calls the handler on the publishing thread, and PublishAsync runs the same Publish on a
 * pool thread through the delegate's BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TinyMessenger
{
    /// <summary>
    /// Identifies one subscription; the hub compares tokens by reference.
    /// </summary>
    public sealed class TinyMessageSubscriptionToken
    {
    }

    public abstract class TinyMessageBase : ITinyMessage
    {
        protected TinyMessageBase(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; private set; }
    }

    /// <summary>
    /// Delivers straight to the subscription on the publishing thread.
    /// </summary>
    internal sealed class DefaultTinyMessageProxy : ITinyMessageProxy
    {
        /// <summary>
        /// Keeps no state, so one shared instance serves every subscription made without a proxy.
        /// </summary>
        public static readonly DefaultTinyMessageProxy Instance = new DefaultTinyMessageProxy();

        public void Deliver(ITinyMessage message, ITinyMessageSubscription subscription)
        {
            subscription.Deliver(message);
        }
    }

    public class TinyMessengerHub : ITinyMessengerHub
    {
        /// <summary>
        /// Holds the handler strongly or through a weak reference; the filter is always held. A
        /// weak subscription whose handler was collected is skipped.
        /// </summary>
        private class Subscription<TMessage> : ITinyMessageSubscription where TMessage : class, ITinyMessage
        {
            private readonly Action<TMessage> _Action;
            private readonly Func<TMessage, bool> _Filtro;
            /// <summary>
            /// The constructor sets exactly one of _Action and _AcaoFraca, chosen by
            /// useStrongReferences, and Acao reads whichever one is set.
            /// </summary>
            private readonly WeakReference _AcaoFraca;

            public Subscription(TinyMessageSubscriptionToken token, Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, bool useStrongReferences)
            {
                SubscriptionToken = token;
                _Filtro = messageFilter;
                if (useStrongReferences)
                    _Action = deliveryAction;
                else
                    _AcaoFraca = new WeakReference(deliveryAction);
            }

            public TinyMessageSubscriptionToken SubscriptionToken { get; private set; }

            /// <summary>
            /// Gives null once a weakly held handler has been collected.
            /// </summary>
            private Action<TMessage> Acao { get { return _AcaoFraca == null ? _Action : _AcaoFraca.Target as Action<TMessage>; } }

            public bool ShouldAttemptDelivery(ITinyMessage message)
            {
                var mensagem = message as TMessage;
                // The type test runs first, so the filter only ever sees a TMessage; an entry
                // whose handler was collected is skipped without running its filter.
                return mensagem != null && Acao != null && _Filtro(mensagem);
            }

            public void Deliver(ITinyMessage message)
            {
                // Read once into a local and checked again, because a weak handler can be
                // collected between the selection in Publish and this call.
                var acao = Acao;
                if (acao != null)
                    acao((TMessage)message);
            }
        }

        /// <summary>
        /// One list entry: the type the subscription was made for, used to match published
        /// messages, plus the subscription and its delivery proxy.
        /// </summary>
        private class Assinatura
        {
            public Type Tipo;
            public ITinyMessageSubscription Subscription;
            public ITinyMessageProxy Proxy;
        }

        private readonly object _Trava = new object();
        private readonly List<Assinatura> _Assinaturas = new List<Assinatura>();

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage
        {
            // Every overload without useStrongReferences passes false and so holds the handler
            // weakly; a caller whose lambda has no other reference should use an overload that
            // passes true.
            return Subscribe(deliveryAction, m => true, false, DefaultTinyMessageProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            return Subscribe(deliveryAction, m => true, false, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences) where TMessage : class, ITinyMessage
        {
            return Subscribe(deliveryAction, m => true, useStrongReferences, DefaultTinyMessageProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            return Subscribe(deliveryAction, m => true, useStrongReferences, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter) where TMessage : class, ITinyMessage
        {
            return Subscribe(deliveryAction, messageFilter, false, DefaultTinyMessageProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            return Subscribe(deliveryAction, messageFilter, false, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, bool useStrongReferences) where TMessage : class, ITinyMessage
        {
            return Subscribe(deliveryAction, messageFilter, useStrongReferences, DefaultTinyMessageProxy.Instance);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter, bool useStrongReferences, ITinyMessageProxy proxy) where TMessage : class, ITinyMessage
        {
            // Each call makes a new token, so subscribing the same handler twice gives two entries
            // and two tokens.
            var token = new TinyMessageSubscriptionToken();
            var assinatura = new Assinatura
            {
                Tipo = typeof(TMessage),
                Subscription = new Subscription<TMessage>(token, deliveryAction, messageFilter, useStrongReferences),
                Proxy = proxy
            };
            lock (_Trava)
                _Assinaturas.Add(assinatura);
            return token;
        }

        public void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) where TMessage : class, ITinyMessage
        {
            lock (_Trava)
                _Assinaturas.RemoveAll(a => a.Tipo == typeof(TMessage) && a.Subscription.SubscriptionToken == subscriptionToken);
        }

        public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            List<Assinatura> destinos;
            // Delivery runs outside the lock, so a handler may subscribe or unsubscribe.
            lock (_Trava)
                destinos = _Assinaturas.Where(a => a.Tipo.IsInstanceOfType(message) && a.Subscription.ShouldAttemptDelivery(message)).ToList();
            // An entry removed after this snapshot still gets the current message, and an entry
            // added during delivery does not.
            foreach (var destino in destinos)
                destino.Proxy.Deliver(message, destino.Subscription);
        }

        public void PublishAsync<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            PublishAsync(message, null);
        }

        public void PublishAsync<TMessage>(TMessage message, AsyncCallback callback) where TMessage : class, ITinyMessage
        {
            // The callback, if one is given, runs after Publish has finished on the worker thread;
            // the one-argument overload passes null.
            Action publicacao = () => Publish(message);
            publicacao.BeginInvoke(callback, null);
        }
    }
}
