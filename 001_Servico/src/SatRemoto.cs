/*
 * Implements ISAT by forwarding each operation as a text command over TCP to a station that owns
 * the SAT device, and returning the station's reply as text. defineServidorSat must run first to
 * store the station's address, which every later call reads. Each public operation builds one
 * pipe-separated line: the operation name followed by its arguments in parameter order. It passes
 * that line to executaComandoRemoto, which opens a fresh connection per command, sends it and
 * reads until the station closes the connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Servico 
{
public class SatRemoto : ISAT
{
    /// <summary>
    /// Address used by every command. It stays empty until defineServidorSat is called, so a
    /// command sent before that fails when the address is parsed.
    /// </summary>
    private string _IpServidorSAT = "";
    /// <summary>
    /// Sends one command and returns the whole reply. A new socket is made per call and none is
    /// reused, so concurrent calls open separate connections. The only shared state this method
    /// reads is _IpServidorSAT.
    /// </summary>
    private string executaComandoRemoto(string pComando)
    {
        // Number of bytes already in buffer. It is both the write offset for the next Receive and
        // the length decoded at the end.
        int bytesReceived = 0;
        string result = "";
        try
        {
            using (Socket _clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // The port is fixed: the station listens on PortaEstacao.
                _clientSocket.Connect(new IPEndPoint(IPAddress.Parse(_IpServidorSAT), ServicoCFe.PortaEstacao));
                // UTF-8 keeps the accented letters of sale and cancellation data; the reply is decoded
                // the same way.
                _clientSocket.Send(Encoding.UTF8.GetBytes(pComando));
                Byte[] buffer = new byte[2*1024*1024]; // Buffer de 2 Megabytes
                // The station closes the connection after its reply, so reading goes on until Receive
                // returns 0; a reply split across TCP segments is joined. Anything over 2 MB is cut off.
                int lidos;
                while (bytesReceived < buffer.Length && (lidos = _clientSocket.Receive(buffer, bytesReceived, buffer.Length - bytesReceived, SocketFlags.None)) > 0)
                    bytesReceived += lidos;
                // Only the first bytesReceived bytes are decoded, and a station that closes
                // without sending yields an empty string. Example: reads of 300 and then 200 bytes
                // give bytesReceived 500 and one string built from those 500 bytes.
                result = Encoding.UTF8.GetString(buffer, 0, bytesReceived);
                // The socket is closed when the block ends, also when Connect, Send or Receive throws.
                return result;
            }
        }
        catch (Exception ex)
        {
            // Socket and parse errors reach the caller of the public method. Examples are a
            // SocketException when the station refuses the connection, or a FormatException when
            // the stored address does not parse.
            throw ex;
        }
    }  
    
    /// <summary>
    /// Accepts an IP address or a host name. A valid IP is stored as given; any other text is
    /// replaced by whatever Util.GetIP4Address returns for it.
    /// </summary>
    public void defineServidorSat(string pServidor)
    {
        if (Servico.Util.verificaIpValido(pServidor))
            _IpServidorSAT = pServidor;
        else
           _IpServidorSAT = Servico.Util.GetIP4Address(pServidor);
    }

    public string consultarStatusOperacional(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            // Example: session 12 with code X sends ConsultarStatusOperacional|12|X. Arguments are
            // joined as given with no escaping, so a field that itself contains a pipe adds a
            // field to the line.
            return executaComandoRemoto("ConsultarStatusOperacional|" + numeroSessao.ToString() + "|" + codigoDeAtivacao);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string ativarSAT(int numeroSessao, string codigoDeAtivacao, string CNPJ)
    {
        try
        {
            // Only the session, code and CNPJ are sent; unlike the DLL wrappers, the line carries
            // no subcommand or state code.
            return executaComandoRemoto("AtivarSAT|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + CNPJ);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado)
    {
        try
        {
            return executaComandoRemoto("ComunicarCertificadoICPBRASIL|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + certificado);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string enviarDadosVenda(int numeroSessao, string codigoDeAtivacao, string dadosVenda)
    {
        try
        {
            return executaComandoRemoto("EnviarDadosVenda|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + dadosVenda);
        }
        catch (Exception ex)
        {
            throw ex;
        }
        
    }
    public string cancelarUltimaVenda(int numeroSessao, string codigoDeAtivacao, string chave, string dadosCancelamento)
    {

        try
        {
            // chave goes before dadosCancelamento, matching the parameter order.
            return executaComandoRemoto("CancelarUltimaVenda|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + chave + "|" + dadosCancelamento);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string consultarSAT(int numeroSessao)
    {
        try
        {
            // The only command with a single argument, for example ConsultarSAT|12 for session 12.
            return executaComandoRemoto("ConsultarSAT|" + numeroSessao.ToString());
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string testeFimAFim(int numeroSessao, string codigoDeAtivacao, string dadosVenda)
    {
        try
        {
            return executaComandoRemoto("TesteFimAFim|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + dadosVenda);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string consultarNumeroSessao(int numeroSessao, string codigoDeAtivacao, int cNumeroDeSessao)
    {
        try
        {
            // cNumeroDeSessao, the session being asked about, goes last, after the caller's own
            // session and code.
            return executaComandoRemoto("ConsultarNumeroSessao|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + cNumeroDeSessao.ToString());
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string configurarInterfaceDeRede(int numeroSessao, string codigoDeAtivacao, string dadosConfiguracao)
    {
        try
        {
            return executaComandoRemoto("ConfigurarInterfaceDeRede|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + dadosConfiguracao);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string associarAssinatura(int numeroSessao, string codigoDeAtivacao, string CNPJvalue, string assinaturaCNPJs)
    {
        try
        {
            return executaComandoRemoto("AssociarAssinatura|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + CNPJvalue + "|" + assinaturaCNPJs);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string atualizarSoftwareSAT(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            return executaComandoRemoto("AtualizarSoftwareSAT|" + numeroSessao.ToString() + "|" + codigoDeAtivacao);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string extrairLogs(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            return executaComandoRemoto("ExtrairLogs|" + numeroSessao.ToString() + "|" + codigoDeAtivacao);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string bloquearSAT(int numeroSessao, string codigoDeAtivacao)
    {
        try
        {
            return executaComandoRemoto("BloquearSAT|" + numeroSessao.ToString() + "|" + codigoDeAtivacao);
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
            return executaComandoRemoto("DesbloquearSAT|" + numeroSessao.ToString() + "|" + codigoDeAtivacao);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string trocarCodigoDeAtivacao(int numeroSessao, string codigoDeAtivacao, string opcao, string novoCodigo, string confNovoCodigo)
    {
        try
        {
            // Both the new code and its confirmation are sent as separate fields; this method does
            // not compare them.
            return executaComandoRemoto("TrocarCodigoDeAtivacao|" + numeroSessao.ToString() + "|" + codigoDeAtivacao + "|" + opcao + "|" + novoCodigo + "|" + confNovoCodigo);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    public string consultarUltimaSessaoFiscal(int numeroSessao, string codigoDeAtivacao) 
    {
        return "";
    }
}
}
