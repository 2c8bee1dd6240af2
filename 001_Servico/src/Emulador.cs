/*
 * Implements ISAT on top of a native library loaded from a fixed path, C:\SAT\SAT.dll. Most
 * wrappers follow one pattern. Each builds a SingleGlobalInstance with 10000 in a using block,
 * calls the matching import with ANSI strings and turns the returned pointer into a string with
 * Marshal.PtrToStringAnsi. Exceptions are caught and rethrown. consultarUltimaSessaoFiscal is the
 * exception: it reads CacheFiscal.UltimoComandoFiscalRetornado instead of calling the library.
 * ativarSAT sends its region argument as the number 35 rather than as text.
 */
using System;
using System.Runtime.InteropServices;
using Hardware.Globais;
using System.Windows.Forms;

namespace Servico
{
    /// <summary>
    /// Classe emulador não precisa de inteface com impressora, pode estar em execução sem impressora instalada
    /// </summary>
    class Emulador : ISAT
    {
        /// <summary>
        /// An absolute path, so the loader opens exactly this file with no search. If the file is
        /// not at this path, the first call to any import throws DllNotFoundException.
        /// </summary>
        private const String strSATDLL = @"C:\SAT\SAT.dll";
        /// <summary>
        /// Shared by every DllImport below, so changing it changes the calling convention of all
        /// imports at once.
        /// </summary>
        private const CallingConvention CalConv = CallingConvention.Cdecl;

        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr ConsultarStatusOperacional(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao);
        /// <summary>
        /// cUF is an int in this declaration, so ativarSAT below passes a number where the Elgin
        /// import takes a string.
        /// </summary>
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr AtivarSAT(int numeroSessao, int subComando, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao,
            [MarshalAs(UnmanagedType.LPStr)]String CNPJ, int cUF);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr ComunicarCertificadoICPBRASIL(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]String certificado);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr EnviarDadosVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]String dadosVenda);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr CancelarUltimaVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]String chave, [MarshalAs(UnmanagedType.LPStr)]String dadosCancelamento);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr ConsultarSAT(int numeroSessao);       
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern String TesteFimAFim(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]String dadosVenda);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern String ConsultarNumeroSessao(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, int cNumeroDeSessao);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern String ConfigurarInterfaceDeRede(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]String dadosConfiguracao);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr AssociarAssinatura(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]String CNPJvalue, [MarshalAs(UnmanagedType.LPStr)]String assinaturaCNPJs);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern String AtualizarSoftwareSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr ExtrairLogs(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr BloquearSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr DesbloquearSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern String TrocarCodigoDeAtivacao(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]String opcao
            , [MarshalAs(UnmanagedType.LPStr)]String novoCodigo, [MarshalAs(UnmanagedType.LPStr)]String confNovoCodigo);
        [DllImport(strSATDLL, CallingConvention = CalConv)]
        private static extern IntPtr ConsultarUltimaSessaoFiscal(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]String codigoDeAtivacao);

        public void defineServidorSat(String pServidor)
        {
            
        }

        /// <summary>
        /// Retorna o Status operacional, emulando uma retorno de consulta feita ao SAT fiscal
        /// </summary>
        public string consultarStatusOperacional(int numeroSessao, string codigoDeAtivacao)
        {
            // The import call and the pointer-to-string copy both finish before the using block
            // disposes its instance. A null pointer returns null.
            try
            {
                // The using statement disposes the instance on every path out of the block,
                // whether returning or throwing.
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(ConsultarStatusOperacional(numeroSessao, codigoDeAtivacao));
                }
            }
            catch (Exception e)
            {
                // Reached only after disposal, so the caller receives the exception with no
                // SingleGlobalInstance still held by this method.
                throw e;
            }
        }

        public string comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado)
        {
            return "";           
        }

        /// <summary>
        /// The sale text crosses as one LPStr in the system ANSI code page, so characters that page
        /// cannot represent may not reach the library as written.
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
        /// No checks are made here on chave or dadosCancelamento. The library's reply text is
        /// returned unchanged.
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
        /// Needs only the session number, so no activation code is marshaled for this query.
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
        /// subComando is fixed at 1 and cUF at the integer 35. Example: ativarSAT(7, cod, cnpj)
        /// calls AtivarSAT(7, 1, cod, cnpj, 35), whatever the caller intends.
        /// </summary>
        public string ativarSAT(int numeroSessao, string codigoDeAtivacao, string CNPJ)
        {
            try
            {
                using (var locker = new SingleGlobalInstance(10000))
                {
                    return Marshal.PtrToStringAnsi(AtivarSAT(numeroSessao, 1, codigoDeAtivacao, CNPJ, 35));
                }
            }catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Arguments go through in the same order they arrive. The reply is copied out before the
        /// instance is disposed.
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
        /// PtrToStringAnsi copies up to the first null byte. A log reply is returned whole as one
        /// string.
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
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Follows the same steps as the other wrappers, with the same SingleGlobalInstance(10000)
        /// around the native call.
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
        /// Identical in shape to bloquearSAT, but calls DesbloquearSAT.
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
        /// Retorna o último comando consultarUltimaSessaoFiscal armazenado anteriormente (teste)
        /// não importa o numeroSessao e codigo de ativacao
        /// </summary>
        public string consultarUltimaSessaoFiscal(int numeroSessao, string codigoDeAtivacao)
        {
            // Returns whatever CacheFiscal.UltimoComandoFiscalRetornado holds at call time, with
            // no SingleGlobalInstance and no native call. Two calls with different session numbers
            // therefore get the same text if nothing changed that value in between.
            return CacheFiscal.UltimoComandoFiscalRetornado;
        }
    }
}
