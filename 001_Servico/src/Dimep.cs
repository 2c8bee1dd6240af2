/*
 * Binds the fiscal device operations exported by Dimep.dll to the ISAT methods. Each wired public
 * method opens a SingleGlobalInstance with 10000 in a using block and calls the native export.
 * While still inside the block, it copies the returned ANSI pointer to a managed string and
 * returns it; exceptions go back to the caller. Compared with ControlId, the native AtivarSAT here
 * takes cUF as an int, and associarAssinatura is wired to the library. The remaining unwired
 * methods return an empty string. The DLL name is the only field, so instances carry no state
 * between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Servico
{
    /// <summary>
    /// Exposes the same ISAT surface as ControlId, so swapping the two changes which DLL receives
    /// the calls plus the per-method details noted below.
    /// </summary>
    public class Dimep : ISAT
    {

        /// <summary>
        /// The runtime resolves this name on the first call to any import below. If the DLL or an
        /// export is absent, that call throws DllNotFoundException or EntryPointNotFoundException,
        /// and the public wrappers pass it on.
        /// </summary>
        private const string strSATDLL = @"Dimep.dll";

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ConsultarStatusOperacional(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao);


        /// <summary>
        /// cUF is an int here, so the wrapper passes 35 as a number; in ControlId the same
        /// parameter is a string.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr AtivarSAT(int numeroSessao, int subComando, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String CNPJ, int cUF);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ComunicarCertificadoICPBRASIL(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String certificado);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr EnviarDadosVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String dadosVenda);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr CancelarUltimaVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String chave, [MarshalAs(UnmanagedType.LPStr)] String dadosCancelamento);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ConsultarSAT(int numeroSessao);

        /// <summary>
        /// Declared with a String return, so the interop marshaler copies the returned text itself.
        /// The IntPtr imports rely on Marshal.PtrToStringAnsi in the wrappers instead.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String TesteFimAFim(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String dadosVenda);


        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String ConsultarNumeroSessao(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, int cNumeroDeSessao);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String ConfigurarInterfaceDeRede(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String dadosConfiguracao);


        /// <summary>
        /// Returns IntPtr, unlike ControlId's String-returning declaration of the same export. This
        /// is the import that associarAssinatura below calls.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr AssociarAssinatura(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String CNPJvalue, [MarshalAs(UnmanagedType.LPStr)] String assinaturaCNPJs);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String AtualizarSoftwareSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ExtrairLogs(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr BloquearSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr DesbloquearSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String TrocarCodigoDeAtivacao(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String opcao, [MarshalAs(UnmanagedType.LPStr)] String novoCodigo, [MarshalAs(UnmanagedType.LPStr)] String confNovoCodigo);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ConsultarUltimaSessaoFiscal(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao);

        /// <summary>
        /// Stores nothing, so the server value has no effect on any later call in this class.
        /// </summary>
        public void defineServidorSat(String pServidor)
        {
        }

        /// <summary>
        /// Reads the operational status for the session and returns whatever text the library
        /// wrote, unchanged.
        /// </summary>
        public String consultarStatusOperacional(int numeroSessao, String codigoDeAtivacao)
        {

            try
            {
                // The instance is created before the native call and disposed after the string
                // copy, also when an exception is thrown. That way the library call and the read
                // of its buffer both fall inside the instance's lifetime.
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    // A zero pointer from the library becomes null here, so callers can receive
                    // null as well as text.
                    return Marshal.PtrToStringAnsi(ConsultarStatusOperacional(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                // Any exception from the constructor, the import or the copy is rethrown to the
                // caller with its type unchanged.
                throw e;
            }

        }

        /// <summary>
        /// Returns an empty string, so the certificate argument is never sent to the library.
        /// </summary>
        public String comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado)
        {
            return "";
        }

        /// <summary>
        /// Sends the sale data to the device as ANSI text. The marshaler converts characters to the
        /// system ANSI code page before the call.
        /// </summary>
        public String enviarDadosVenda(int numeroSessao, String codigoDeAtivacao, String dadosVenda)
        {

            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(EnviarDadosVenda(numeroSessao, codigoDeAtivacao, dadosVenda));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The key and the cancellation data go through unmodified, and a null string is passed as
        /// a null pointer by the marshaler.
        /// </summary>
        public String cancelarUltimaVenda(int numeroSessao, String codigoDeAtivacao, String chave, String dadosCancelamento)
        {

            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(CancelarUltimaVenda(numeroSessao, codigoDeAtivacao, chave, dadosCancelamento));
                }
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Only the session number is needed for this query, so no activation code is sent.
        /// </summary>
        public String consultarSAT(int numeroSessao)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(ConsultarSAT(numeroSessao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// testeFimAFim, consultarNumeroSessao and configurarInterfaceDeRede each return an empty
        /// string and pass nothing to the device.
        /// </summary>
        public String testeFimAFim(int numeroSessao, string codigoDeAtivacao, string dadosVenda)
        {
            return "";
        }

        public String consultarNumeroSessao(int numeroSessao, string codigoDeAtivacao, int cNumeroDeSessao)
        {
            return "";
        }

        public string configurarInterfaceDeRede(int numeroSessao, string codigoDeAtivacao, string dadosConfiguracao)
        {
            return "";
        }

        /// <summary>
        /// Activates with subcommand 1 and cUF 35 fixed in the call. The caller supplies only the
        /// session, activation code and CNPJ.
        /// </summary>
        public string ativarSAT(int numeroSessao, string codigoDeAtivacao, string CNPJ)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(AtivarSAT(numeroSessao, 1, codigoDeAtivacao, CNPJ, 35));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Forwards the CNPJ value and its signature text to the device and returns the reply
        /// through the same lock-call-copy steps.
        /// </summary>
        public string associarAssinatura(int numeroSessao, string codigoDeAtivacao, string CNPJvalue, string assinaturaCNPJs)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(AssociarAssinatura(numeroSessao, codigoDeAtivacao, CNPJvalue, assinaturaCNPJs));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns an empty string, so no software update request reaches the device.
        /// </summary>
        public string atualizarSoftwareSAT(int numeroSessao, string codigoDeAtivacao)
        {
            return "";
        }

        /// <summary>
        /// Returns the device log text as one managed string copied from the native buffer.
        /// </summary>
        public string extrairLogs(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(ExtrairLogs(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Calls BloquearSAT with the session and activation code and returns its reply text.
        /// desbloquearSAT below is identical apart from the export it calls.
        /// </summary>
        public string bloquearSAT(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(BloquearSAT(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string desbloquearSAT(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(DesbloquearSAT(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns an empty string; the option and both new-code arguments are not sent.
        /// </summary>
        public string trocarCodigoDeAtivacao(int numeroSessao, string codigoDeAtivacao, string opcao, string novoCodigo, string confNovoCodigo)
        {
            return "";
        }


        /// <summary>
        /// Queries the last fiscal session and returns the reply. As with every wired method here,
        /// a zero pointer from the library yields null.
        /// </summary>
        public string consultarUltimaSessaoFiscal(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(ConsultarUltimaSessaoFiscal(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }

}
