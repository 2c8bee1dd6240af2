/*
 * Wraps the native SAT functions exported by Epson.dll behind ISAT, so the rest of the service can
 * reach a locally attached device through one interface. Each implemented operation calls the
 * matching export with the cdecl convention. It then turns the returned pointer into a .NET string
 * with Marshal.PtrToStringAnsi and hands that text back unchanged. Every device call runs inside a
 * using block over a new SingleGlobalInstance built with 10000, so that object stays alive across
 * both the native call and the copy of its reply. No state is kept between calls: the session
 * number and activation code come from the caller each time.
 */
using System;
using System.Runtime.InteropServices;

namespace Servico
{
public class EpsonSat : ISAT
{
    /// <summary>
    /// Library name shared by every DllImport in this class. The loader resolves it when the first
    /// import is called, so renaming the library only needs this constant.
    /// </summary>
    const string strSATDLL = "Epson.dll";
    /// <summary>
    /// The imports use cdecl and LPStr, so strings go out as null-terminated ANSI text. Most return
    /// a pointer to a text reply, which the wrappers copy with PtrToStringAnsi.
    /// </summary>
    [DllImport(strSATDLL, EntryPoint = "ConsultarStatusOperacional", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr ConsultarStatusOperacional(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao);
    [DllImport(strSATDLL, EntryPoint = "AtivarSAT", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr AtivarSAT(int numeroSessao, int subComando, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string CNPJ, int cUF);
    [DllImport(strSATDLL, EntryPoint = "ComunicarCertificadoICPBRASIL", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr ComunicarCertificadoICPBRASIL(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string certificado);
    [DllImport(strSATDLL, EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr EnviarDadosVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string dadosVenda);
    [DllImport(strSATDLL, EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr CancelarUltimaVenda(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string chave, [MarshalAs(UnmanagedType.LPStr)]string dadosCancelamento);
    [DllImport(strSATDLL, EntryPoint = "ConsultarSAT", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr ConsultarSAT(int numeroSessao);
    [DllImport(strSATDLL, EntryPoint = "TesteFimAFim", CallingConvention = CallingConvention.Cdecl)]
    static extern string TesteFimAFim(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string dadosVenda);
    [DllImport(strSATDLL, EntryPoint = "ConsultarNumeroSessao", CallingConvention = CallingConvention.Cdecl)]
    static extern string ConsultarNumeroSessao(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, int cNumeroDeSessao);
    [DllImport(strSATDLL, EntryPoint = "ConfigurarInterfaceDeRede", CallingConvention = CallingConvention.Cdecl)]
    static extern string ConfigurarInterfaceDeRede(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string dadosConfiguracao);
    [DllImport(strSATDLL, EntryPoint = "AssociarAssinatura", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr AssociarAssinatura(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string CNPJvalue, [MarshalAs(UnmanagedType.LPStr)]string assinaturaCNPJs);
    [DllImport(strSATDLL, EntryPoint = "AtualizarSoftwareSAT", CallingConvention = CallingConvention.Cdecl)]
    static extern string AtualizarSoftwareSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao);
    [DllImport(strSATDLL, EntryPoint = "ExtrairLogs", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr ExtrairLogs(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao);
    [DllImport(strSATDLL, EntryPoint = "BloquearSAT", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr BloquearSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao);
    [DllImport(strSATDLL, EntryPoint = "DesbloquearSAT", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr DesbloquearSAT(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao);
    [DllImport(strSATDLL, EntryPoint = "TrocarCodigoDeAtivacao", CallingConvention = CallingConvention.Cdecl)]
    static extern string TrocarCodigoDeAtivacao(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)]string opcao, [MarshalAs(UnmanagedType.LPStr)]string novoCodigo, [MarshalAs(UnmanagedType.LPStr)]string confNovoCodigo);
    [DllImport(strSATDLL, EntryPoint = "ConsultarUltimaSessaoFiscal", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr ConsultarUltimaSessaoFiscal(int numeroSessao, [MarshalAs(UnmanagedType.LPStr)]string codigoDeAtivacao);

    /// <summary>
    /// Empty here: this class keeps no server address, because calls go through the local DLL.
    /// SatRemoto is the ISAT implementation that stores one.
    /// </summary>
    public void defineServidorSat(string pServidor){}

    /// <summary>
    /// Queries the device's operating status. The using statement disposes the SingleGlobalInstance
    /// after PtrToStringAnsi has copied the reply, and also when the native call throws. A null
    /// pointer from the DLL becomes a null string.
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
            // Any exception is rethrown to the caller, including DllNotFoundException or
            // EntryPointNotFoundException when Epson.dll or the export cannot be found. Nothing is
            // logged or swallowed.
            throw ex;
        }
    }
    public string comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado)
    {
            return "";
        }
    /// <summary>
    /// Sends the sale data to the device and returns its text reply. dadosVenda is marshalled as
    /// ANSI text in the system code page.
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
    /// Cancels the sale identified by chave with the given cancellation data. The four arguments
    /// reach the native CancelarUltimaVenda in the same order as this method's parameters.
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
    /// The only device call here that sends no activation code; it passes just the session number.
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
    /// Activates the device for CNPJ. subComando is always 1 and cUF always 35 here; the ISAT
    /// signature has no parameter for either, so callers cannot choose them.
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
    /// Associates the signature in assinaturaCNPJs with CNPJvalue and returns the device's reply
    /// text.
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
    /// Returns the device logs as one string, copied from the native buffer up to its first null
    /// character.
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
    /// Blocking and unblocking follow the same locking and copy pattern as the other wrappers. Each
    /// sends only the session number and activation code.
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
    /// Queries the last fiscal session with the caller's session number and activation code, using
    /// the same locking and copy as the other calls.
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
