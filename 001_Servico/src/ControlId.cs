/*
 * Wraps the fiscal device library ControlId.dll behind the ISAT methods, with one public method
 * per device operation. Each wired method opens a using block around a SingleGlobalInstance built
 * with 10000. Inside it, the method calls the matching native export, copies the returned ANSI
 * text with Marshal.PtrToStringAnsi and returns it. Any exception goes back to the caller. The
 * remaining public methods return an empty string and never touch the library. The class keeps no
 * state of its own, so the session number and activation code arrive with every call.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Servico
{
    /// <summary>
    /// Implements ISAT against ControlId.dll. Dimep binds the same export names to Dimep.dll, so
    /// the two can be swapped behind the interface with only a few per-method differences.
    /// </summary>
    public class ControlId : ISAT
    {

        /// <summary>
        /// Every DllImport below resolves against this file name. The runtime loads it on the first
        /// call to any of these imports, so renaming it here retargets all exports at once.
        /// </summary>
        private const string strSATDLL = @"ControlId.dll";

        /// <summary>
        /// Imports that return IntPtr hand back the raw pointer. The public wrappers turn it into a
        /// managed string with Marshal.PtrToStringAnsi, which reads up to the first null byte and
        /// yields null for a zero pointer.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ConsultarStatusOperacional(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao);


        /// <summary>
        /// Unlike the other string parameters, cUF has no MarshalAs attribute, so it uses the
        /// default DllImport string marshaling. The three-argument ativarSAT below passes it as
        /// text.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr AtivarSAT(int numeroSessao, int subComando, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String CNPJ, String cUF);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ComunicarCertificadoICPBRASIL(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String certificado);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr EnviarDadosVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String dadosVenda);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr CancelarUltimaVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String chave, [MarshalAs(UnmanagedType.LPStr)] String dadosCancelamento);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static IntPtr ConsultarSAT(int numeroSessao);

        /// <summary>
        /// Declared with a String return, so the interop marshaler converts the returned pointer
        /// itself. The IntPtr imports instead leave that step to Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String TesteFimAFim(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String dadosVenda);


        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String ConsultarNumeroSessao(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, int cNumeroDeSessao);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String ConfigurarInterfaceDeRede(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String dadosConfiguracao);


        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private extern static String AssociarAssinatura(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] String CNPJvalue, [MarshalAs(UnmanagedType.LPStr)] String assinaturaCNPJs);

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
        /// Accepts a server value but stores nothing, so the argument has no effect on any later
        /// call in this class.
        /// </summary>
        public void defineServidorSat(String pServidor)
        {
        }

        /// <summary>
        /// Returns the device's operational status text for the given session and activation code,
        /// exactly as the native export produced it.
        /// </summary>
        public String consultarStatusOperacional(int numeroSessao, String codigoDeAtivacao)
        {

            try
            {
                // The SingleGlobalInstance is created before the native call and disposed when the
                // block exits, whether by return or by exception. Every wired method here uses the
                // same pattern and the same 10000 argument.
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    // The string is copied inside the using block, so the native buffer is read
                    // before the SingleGlobalInstance is disposed. A zero pointer from the library
                    // comes back as null, not as an empty string.
                    return Marshal.PtrToStringAnsi(ConsultarStatusOperacional(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                // This path carries exceptions from the SingleGlobalInstance constructor, from the
                // native call (for example DllNotFoundException or EntryPointNotFoundException)
                // and from the string copy back to the caller.
                throw e;
            }

        }

        /// <summary>
        /// This five-argument overload ignores all its arguments and returns an empty string.
        /// Device activation goes through the three-argument ativarSAT further down.
        /// </summary>
        public String ativarSAT(int numeroSessao, int subComando, string codigoDeAtivacao, string CNPJ, int cUF)
        {
            return "";
        }

        /// <summary>
        /// Returns an empty string without calling ComunicarCertificadoICPBRASIL, so no certificate
        /// reaches the device through this class.
        /// </summary>
        public String comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado)
        {
            return "";
        }

        /// <summary>
        /// Passes the sale data text straight to the library and returns the device's reply
        /// unchanged. No validation or reformatting happens here.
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
        /// Forwards the key and cancellation data of the last sale to the device, both marshaled as
        /// ANSI text exactly as given.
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
        /// The one wired method that needs no activation code: only the session number is passed to
        /// the device query.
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
        /// string without calling their native counterparts.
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
        /// Activates the device with subcommand 1 and the fixed text "35" for cUF. Only the
        /// session, activation code and CNPJ come from the caller.
        /// </summary>
        public string ativarSAT(int numeroSessao, string codigoDeAtivacao, string CNPJ)
        {
            try
            {
                using (SingleGlobalInstance locker = new SingleGlobalInstance(10000))
                {
                    // Both fixed arguments are literals in this call, so any other subcommand or
                    // cUF value means editing this line. Dimep passes the same values but with cUF
                    // as an integer.
                    return Marshal.PtrToStringAnsi(AtivarSAT(numeroSessao, 1, codigoDeAtivacao, CNPJ, "35"));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Returns an empty string here, whereas Dimep forwards the same call to its library.
        /// </summary>
        public string associarAssinatura(int numeroSessao, string codigoDeAtivacao, string CNPJvalue, string assinaturaCNPJs)
        {
            return "";
        }

        public string atualizarSoftwareSAT(int numeroSessao, string codigoDeAtivacao)
        {
            return "";
        }

        /// <summary>
        /// Returns the device log text copied from the native buffer as a single managed string,
        /// through the same lock-call-copy steps.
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
        /// bloquearSAT and desbloquearSAT differ only in the export they call. Both pass the
        /// session and activation code and return the device's text reply.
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
        /// Returns an empty string, so the option and both new-code arguments never reach the
        /// device through this class.
        /// </summary>
        public string trocarCodigoDeAtivacao(int numeroSessao, string codigoDeAtivacao, string opcao, string novoCodigo, string confNovoCodigo)
        {
            return "";
        }

        /// <summary>
        /// Queries the last fiscal session for the given session number and returns its text reply
        /// through the same lock-call-copy steps as the other wired methods.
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
