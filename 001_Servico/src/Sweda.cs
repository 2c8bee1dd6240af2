/*
 * Wraps the native SAT functions exported by Sweda.dll behind ISAT for a locally attached device,
 * in the same shape as the Epson wrapper but with the stdcall convention. Each implemented
 * operation calls its export and copies the returned pointer to a .NET string with
 * Marshal.PtrToStringAnsi. That work runs inside a using block over a new SingleGlobalInstance
 * built with 10000. Arguments pass straight through from the caller, and no state is kept between
 * calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Servico
{
public class Sweda :ISAT
{
    /// <summary>
    /// Library name shared by every import below. It is loaded on first use of any of them.
    /// </summary>
    const string strSATDLL = "Sweda.dll";

    /// <summary>
    /// Most of these imports carry no MarshalAs attribute. Under the default DllImport character
    /// set their string parameters still go out as ANSI, which the last import states explicitly.
    /// </summary>
    [DllImport(strSATDLL, EntryPoint = "ConsultarStatusOperacional", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr ConsultarStatusOperacional(int sessao, string cod);
    [DllImport(strSATDLL, EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr EnviarDadosVenda(int sessao, string cod, string dados);
    [DllImport(strSATDLL, EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr CancelarUltimaVenda(int sessao, string cod, string chave, string dadoscancel);
    [DllImport(strSATDLL, EntryPoint = "TesteFimAFim", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr TesteFimAFim(int sessao, string cod, string dados);
    [DllImport(strSATDLL, EntryPoint = "ConsultarSAT", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr ConsultarSAT(int sessao);
    [DllImport(strSATDLL, EntryPoint = "ConsultarNumeroSessao", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr ConsultarNumeroSessao(int sessao, string cod, int sessao_a_ser_consultada);
    [DllImport(strSATDLL, EntryPoint = "AtivarSAT", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr AtivarSAT(int sessao, int tipoCert, string cod_Ativacao, string cnpj, int uf);
    [DllImport(strSATDLL, EntryPoint = "ComunicarCertificadoICPBRASIL", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr ComunicarCertificadoICPBRASIL(int sessao, string cod, string csr);
    [DllImport(strSATDLL, EntryPoint = "ConfigurarInterfaceDeRede", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr ConfigurarInterfaceDeRede(int sessao, string cod, string xmlConfig);
    [DllImport(strSATDLL, EntryPoint = "AssociarAssinatura", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr AssociarAssinatura(int sessao, string cod, string cnpj, string sign_cnpj);
    [DllImport(strSATDLL, EntryPoint = "DesbloquearSAT", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr DesbloquearSAT(int sessao, string cod_ativacao);
    [DllImport(strSATDLL, EntryPoint = "BloquearSAT", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr BloquearSAT(int sessao, string cod_ativacao);
    [DllImport(strSATDLL, EntryPoint = "TrocarCodigoDeAtivacao", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr TrocarCodigoDeAtivacao(int sessao, string cod_ativacao, int opcao, string nova_senha, string conf_senha);
    [DllImport(strSATDLL, EntryPoint = "ExtrairLogs", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr ExtrairLogs(int sessao, string cod_ativacao);
    [DllImport(strSATDLL, EntryPoint = "AtualizarSoftwareSAT", CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr AtualizarSoftwareSAT(int sessao, string cod_ativacao);
    [DllImport(strSATDLL, EntryPoint = "ConsultarUltimaSessaoFiscal", CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr ConsultarUltimaSessaoFiscal(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao);

    /// <summary>
    /// Empty: calls go through the local DLL, so there is no server address to keep.
    /// </summary>
    public void defineServidorSat(string pServidor){}

    /// <summary>
    /// The SingleGlobalInstance is disposed after the reply is copied, or when the native call
    /// throws. A null pointer reply becomes a null string.
    /// </summary>
    public string consultarStatusOperacional(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(ConsultarStatusOperacional(numeroSessao, codigoDeAtivacao));
        }
        catch (Exception ex)
        {
            // DllNotFoundException, EntryPointNotFoundException and any other error go back to the
            // caller with their type unchanged.
            throw ex;
        }
    }
    public string comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado)
    {
        return "";
    }
    /// <summary>
    /// Sale data is sent as ANSI text, and the reply is copied up to its first null character.
    /// </summary>
    public string enviarDadosVenda(int numeroSessao, string codigoDeAtivacao, string dadosVenda)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(EnviarDadosVenda(numeroSessao, codigoDeAtivacao, dadosVenda));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    /// <summary>
    /// chave and dadosCancelamento reach the export in parameter order.
    /// </summary>
    public string cancelarUltimaVenda(int numeroSessao, string codigoDeAtivacao, string chave, string dadosCancelamento)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(CancelarUltimaVenda(numeroSessao, codigoDeAtivacao, chave, dadosCancelamento));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    /// <summary>
    /// Needs only the session number; no activation code is sent.
    /// </summary>
    public string consultarSAT(int numeroSessao)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(ConsultarSAT(numeroSessao));
        }
        catch (Exception ex)
        {
            throw ex;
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
    /// tipoCert is always 1 and uf always 35; the ISAT signature gives callers no way to set
    /// either.
    /// </summary>
    public string ativarSAT(int numeroSessao, string codigoDeAtivacao, string CNPJ)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(AtivarSAT(numeroSessao, 1, codigoDeAtivacao, CNPJ, 35));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    /// <summary>
    /// Associates assinaturaCNPJs with CNPJvalue and returns the reply text as received.
    /// </summary>
    public string associarAssinatura(int numeroSessao, string codigoDeAtivacao, string CNPJvalue, string assinaturaCNPJs)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(AssociarAssinatura(numeroSessao, codigoDeAtivacao, CNPJvalue, assinaturaCNPJs));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string atualizarSoftwareSAT(int numeroSessao, string codigoDeAtivacao)
    {
        return "";
    }
    /// <summary>
    /// Log text is copied in one piece, up to the first null character of the native buffer.
    /// </summary>
    public string extrairLogs(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(ExtrairLogs(numeroSessao, codigoDeAtivacao));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    /// <summary>
    /// Blocking and unblocking take only the session and activation code, with the same locking and
    /// copy as the other calls.
    /// </summary>
    public string bloquearSAT(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(BloquearSAT(numeroSessao, codigoDeAtivacao));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string desbloquearSAT(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(DesbloquearSAT(numeroSessao, codigoDeAtivacao));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string trocarCodigoDeAtivacao(int numeroSessao, string codigoDeAtivacao, string opcao, string novoCodigo, string confNovoCodigo)
    {
        return "";
    }
    /// <summary>
    /// Uses the private import declared with an explicit LPStr, stdcall like the rest.
    /// </summary>
    public string consultarUltimaSessaoFiscal(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            using (new SingleGlobalInstance(10000))
                return Marshal.PtrToStringAnsi(ConsultarUltimaSessaoFiscal(numeroSessao, codigoDeAtivacao));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
}
}
