using System;
using System.Threading;

namespace Servico
{
    /// <summary>
    /// Machine-wide lock around one call to the SAT device: a named mutex taken in the
    /// constructor and released by Dispose. Not obtained within the given milliseconds, it throws
    /// TimeoutException.
    /// </summary>
    public class SingleGlobalInstance : IDisposable
    {
        private readonly Mutex _Mutex = new Mutex(false, @"Global\CFe-SAT-Dispositivo");
        private bool _Obtido;

        public SingleGlobalInstance(int timeOut)
        {
            try
            {
                _Obtido = _Mutex.WaitOne(timeOut < 0 ? Timeout.Infinite : timeOut, false);
            }
            catch (AbandonedMutexException)
            {
                // The last holder ended without releasing it; the lock is ours now.
                _Obtido = true;
            }

            if (!_Obtido)
            {
                _Mutex.Dispose();
                throw new TimeoutException("SAT ocupado: acesso exclusivo não obtido em " + timeOut + " ms.");
            }
        }

        public void Dispose()
        {
            if (_Obtido)
            {
                _Mutex.ReleaseMutex();
                _Obtido = false;
                _Mutex.Dispose();
            }
        }
    }
}
