/*
 * Tests the hub's delivery rules: selection by type and filter, removal by token, delivery through
 * a given proxy, and asynchronous publishing on another thread.
 */
using System.Collections.Generic;
using System.Threading;
using SATLib;
using TinyMessenger;
using Xunit;

namespace Tests
{
    public class MensageriaTests
    {
        /// <summary>
        /// Counts each delivery it forwards, which shows that the hub routes through the proxy
        /// given at subscribe time.
        /// </summary>
        private class ProxyContador : ITinyMessageProxy
        {
            public int Entregas;

            public void Deliver(ITinyMessage message, ITinyMessageSubscription subscription)
            {
                Entregas++;
                subscription.Deliver(message);
            }
        }

        [Fact]
        public void Mensagem_chega_ao_assinante_e_filtro_e_cancelamento_a_barram()
        {
            var hub = new TinyMessengerHub();
            var recebidas = new List<object>();
            var filtradas = new List<object>();
            var proxy = new ProxyContador();
            TinyMessageSubscriptionToken token = hub.Subscribe<Mensagem>(m => recebidas.Add(m.Sender), true, proxy);
            hub.Subscribe<Mensagem>(m => filtradas.Add(m.Sender), m => (string)m.Sender == "aceito", true);

            // "recusado" reaches only the unfiltered subscriber, through the proxy. Once that
            // subscriber is removed, "aceito" reaches only the filtered one, so the proxy counts
            // one delivery.
            hub.Publish(new Mensagem("recusado"));
            hub.Unsubscribe<Mensagem>(token);
            hub.Publish(new Mensagem("aceito"));

            Assert.Equal(new object[] { "recusado" }, recebidas);
            Assert.Equal(new object[] { "aceito" }, filtradas);
            Assert.Equal(1, proxy.Entregas);
        }

        [Fact]
        public void PublishAsync_entrega_em_outra_thread_e_chama_o_callback()
        {
            var hub = new TinyMessengerHub();
            int threadEntrega = 0;
            var fim = new ManualResetEvent(false);
            // A strong reference is used because the lambda is held nowhere else.
            hub.Subscribe<Mensagem>(m => threadEntrega = Thread.CurrentThread.ManagedThreadId, true);

            hub.PublishAsync(new Mensagem(this), r => fim.Set());

            // The callback sets the event after delivery has finished; the five-second timeout
            // keeps the test from hanging.
            Assert.True(fim.WaitOne(5000));
            Assert.NotEqual(0, threadEntrega);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, threadEntrega);
        }
    }
}
