/*
 * Checks the cross-thread SAT lock and the service's address helpers.
 */
using System;
using System.Threading;
using Servico;
using Xunit;

namespace Tests
{
    public class ServicoTests
    {
        [Fact]
        public void SingleGlobalInstance_expira_enquanto_outro_segura_o_SAT()
        {
            var segurando = new ManualResetEvent(false);
            var soltar = new ManualResetEvent(false);
            var dono = new Thread(() =>
            {
                using (new SingleGlobalInstance(1000))
                {
                    segurando.Set();
                    soltar.WaitOne();
                }
            });
            dono.Start();
            segurando.WaitOne();

            // While another thread holds the lock, a new instance waits out its 200 ms timeout and
            // throws. After the lock is released, the same call succeeds.
            Assert.Throws<TimeoutException>(() => new SingleGlobalInstance(200));

            soltar.Set();
            dono.Join();
            using (new SingleGlobalInstance(1000)) { }
        }

        [Fact]
        public void Util_valida_ip_e_resolve_nome_para_ipv4()
        {
            Assert.True(Servico.Util.verificaIpValido("127.0.0.1"));
            // Only dotted IPv4 literals with octets up to 255 pass, so a host name is rejected.
            // GetIP4Address resolves a host name to an IPv4 string.
            Assert.False(Servico.Util.verificaIpValido("localhost"));
            Assert.False(Servico.Util.verificaIpValido("300.1.1.1"));
            Assert.Equal("127.0.0.1", Servico.Util.GetIP4Address("localhost"));
        }
    }
}
