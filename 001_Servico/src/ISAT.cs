/*
 * Declares the commands that ServicoCFe calls for folder sales and cancellations and for station
 * frames, so any driver serves both paths. Apart from defineServidorSat, each returns the device
 * reply as text, which the service stores or passes back unchanged.
 */
namespace Servico
{
    /// <summary>
    /// The commands of a SAT device. Each local driver reaches its maker's library; SatRemoto
    /// sends the same commands to a station. Replies are the device's pipe-separated text.
    /// </summary>
    public interface ISAT
    {
        /// <summary>
        /// ServicoCFe calls it once, just after creating the driver, with Cfg.ServidorSat, whatever
        /// the driver.
        /// </summary>
        void defineServidorSat(string pServidor);

        string consultarStatusOperacional(int numeroSessao, string codigoDeAtivacao);

        string ativarSAT(int numeroSessao, string codigoDeAtivacao, string CNPJ);

        string comunicarCertificadoICPBRASIL(int numeroSessao, string codigoDeAtivacao, string certificado);

        string enviarDadosVenda(int numeroSessao, string codigoDeAtivacao, string dadosVenda);

        string cancelarUltimaVenda(int numeroSessao, string codigoDeAtivacao, string chave, string dadosCancelamento);

        /// <summary>
        /// The only command that takes no activation code; its station frame carries just the
        /// session.
        /// </summary>
        string consultarSAT(int numeroSessao);

        string testeFimAFim(int numeroSessao, string codigoDeAtivacao, string dadosVenda);

        /// <summary>
        /// Takes a second session number besides its own; the station parses both as integers.
        /// </summary>
        string consultarNumeroSessao(int numeroSessao, string codigoDeAtivacao, int cNumeroDeSessao);

        string configurarInterfaceDeRede(int numeroSessao, string codigoDeAtivacao, string dadosConfiguracao);

        string associarAssinatura(int numeroSessao, string codigoDeAtivacao, string CNPJvalue, string assinaturaCNPJs);

        string atualizarSoftwareSAT(int numeroSessao, string codigoDeAtivacao);

        string extrairLogs(int numeroSessao, string codigoDeAtivacao);

        string bloquearSAT(int numeroSessao, string codigoDeAtivacao);

        string desbloquearSAT(int numeroSessao, string codigoDeAtivacao);

        string trocarCodigoDeAtivacao(int numeroSessao, string codigoDeAtivacao, string opcao, string novoCodigo, string confNovoCodigo);

        string consultarUltimaSessaoFiscal(int numeroSessao, string codigoDeAtivacao);
    }
}
