/*
 * Implements ISAT by forwarding SAT commands to functions exported from Elgin.dll through
 * P/Invoke. Each wrapper that calls the library follows the same steps. It passes its arguments as
 * ANSI strings and runs the native call inside a using block over a SingleGlobalInstance built
 * with 10000. It then copies the returned pointer into a managed string with
 * Marshal.PtrToStringAnsi and returns that text unparsed. The class keeps no instance state, so
 * the session number and activation code come from the caller on every call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SATLib;

namespace Servico
{
    /// <summary>
    /// Has no fields, only static extern imports. Every Elgin instance therefore calls into the
    /// same module, which is loaded once per process.
    /// </summary>
    public class Elgin : ISAT
    {
        /// <summary>
        /// A bare file name, so Windows finds the DLL through its normal search order on the first
        /// call to any import. If the file is missing, a DllNotFoundException is thrown at that
        /// call, not when Elgin is constructed.
        /// </summary>
        private const String strSATDLL = "Elgin.dll";

        /// <summary>
        /// P/Invoke does not check these declarations against the export. A wrong parameter type or
        /// count only shows up at run time. Here cUF is declared as an ANSI string.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AtivarSAT(int numSessao, int subCommand,
            [MarshalAs(UnmanagedType.LPStr)]String codAtivacao,
            [MarshalAs(UnmanagedType.LPStr)]String CNPJCont,
            [MarshalAs(UnmanagedType.LPStr)]String cUF);

        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConsultarSAT(int numSessao);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConsultarStatusOperacional(int numSessao,
            [MarshalAs(UnmanagedType.LPStr)]String codAtivacao);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr EnviarDadosVenda(int numSessao,
            [MarshalAs(UnmanagedType.LPStr)]String codAtivacao,
            [MarshalAs(UnmanagedType.LPStr)]String dadosVenda);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CancelarUltimaVenda(int numSessao,
            [MarshalAs(UnmanagedType.LPStr)]String codAtivacao,
            [MarshalAs(UnmanagedType.LPStr)]String chave,
            [MarshalAs(UnmanagedType.LPStr)]String dadosCancelamento);
        /// <summary>
        /// Returns a plain int rather than a pointer, so no string conversion applies to it.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GeraNumeroSessao();
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TesteFimAFim(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao, [MarshalAs(UnmanagedType.LPStr)]String dados);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TrocarCodigoDeAtivacao(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao,
            int opcao, [MarshalAs(UnmanagedType.LPStr)]String cod, [MarshalAs(UnmanagedType.LPStr)]String codConf);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConsultarNumeroSessao(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao, int numero);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AssociarAssinatura(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao, [MarshalAs(UnmanagedType.LPStr)]String CNPJVal, [MarshalAs(UnmanagedType.LPStr)]String assCNPJ);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AtualizarSoftwareSAT(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr BloquearSAT(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DesbloquearSAT(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Base64ToAscii();
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ExtrairLogs(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao);
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConfigurarInterfaceDeRede(int numSessao, [MarshalAs(UnmanagedType.LPStr)]String codAtivacao,
            [MarshalAs(UnmanagedType.LPStr)]String configuracao);
        /// <summary>
        /// Private, unlike the other imports. Outside code reaches it only through
        /// consultarUltimaSessaoFiscal below.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ConsultarUltimaSessaoFiscal(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao);

        public void defineServidorSat(String pServidor)
        {

        }

        /// <summary>
        /// The native call and the string copy both happen inside the using block, so the text is
        /// copied before the instance is disposed. A null pointer from the library comes back as
        /// null, not an empty string.
        /// </summary>
        public string consultarStatusOperacional(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                // The using statement disposes this instance on every exit from the block: after
                // the return value is computed, and also when the native call or the conversion
                // throws.
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(ConsultarStatusOperacional(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                // Runs only after the using block has disposed its instance. A
                // DllNotFoundException or EntryPointNotFoundException from the import reaches the
                // caller as well as any other failure.
                throw e;
            }
        }

        public string comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado)
        {
            return "";           
        }

        /// <summary>
        /// dadosVenda is passed whole as one LPStr. Marshaling converts it to the system ANSI code
        /// page, so characters outside that page may not reach the library unchanged.
        /// </summary>
        public string enviarDadosVenda(int numeroSessao, string codigoDeAtivacao, string dadosVenda)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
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
        /// No checks are made here on chave or dadosCancelamento. Whatever the library answers is
        /// returned as is.
        /// </summary>
        public string cancelarUltimaVenda(int numeroSessao, string codigoDeAtivacao, string chave, string dadosCancelamento)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(CancelarUltimaVenda(numeroSessao, codigoDeAtivacao, chave, dadosCancelamento));
                }
            }catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The only wrapper that takes no activation code. Just the session number goes to the
        /// import.
        /// </summary>
        public string consultarSAT(int numeroSessao)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(ConsultarSAT(numeroSessao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string testeFimAFim(int numeroSessao, string codigoDeAtivacao, string dadosVenda)
        {
            return "";
        }

        public string consultarNumeroSessao(int numeroSessao, string codigoDeAtivacao, int cNumeroDeSessao)
        {
            return "";
        }

        public string configurarInterfaceDeRede(int numeroSessao, string codigoDeAtivacao, string dadosConfiguracao)
        {
            return "";
        }

        /// <summary>
        /// The interface supplies only session, code and CNPJ, so the other two native arguments
        /// are fixed. Example: ativarSAT(5, cod, cnpj) calls AtivarSAT(5, 1, cod, cnpj, "35").
        /// Every activation through this class sends those same two values.
        /// </summary>
        public string ativarSAT(int numeroSessao, string codigoDeAtivacao, string CNPJ)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(AtivarSAT(numeroSessao, 1, codigoDeAtivacao, CNPJ, "35"));
                }
            }catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The four arguments go to the import in the same order: CNPJvalue becomes CNPJVal and
        /// assinaturaCNPJs becomes assCNPJ.
        /// </summary>
        public string associarAssinatura(int numeroSessao, string codigoDeAtivacao, string CNPJvalue, string assinaturaCNPJs)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(AssociarAssinatura(numeroSessao, codigoDeAtivacao, CNPJvalue, assinaturaCNPJs));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string atualizarSoftwareSAT(int numeroSessao, string codigoDeAtivacao)
        {
            return "";
        }

        /// <summary>
        /// PtrToStringAnsi reads up to the first null byte. The whole reply, however long, is
        /// copied into one managed string before the instance is disposed.
        /// </summary>
        public string extrairLogs(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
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
        /// Built like the other wrappers, with the same SingleGlobalInstance(10000) around the
        /// native call.
        /// </summary>
        public string bloquearSAT(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(BloquearSAT(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same steps as bloquearSAT, calling the DesbloquearSAT import instead.
        /// </summary>
        public string desbloquearSAT(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(DesbloquearSAT(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string trocarCodigoDeAtivacao(int numeroSessao, string codigoDeAtivacao, string opcao, string novoCodigo, string confNovoCodigo)
        {
            return "";
        }

        /// <summary>
        /// Calls the private import, so the reply comes from the library and not from a value
        /// stored in this process.
        /// </summary>
        public string consultarUltimaSessaoFiscal(int numeroSessao, string codigoDeAtivacao)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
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
