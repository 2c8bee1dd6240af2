/*
 * Reads SatCfg, builds the driver that FabricanteSAT names, then polls DiretorioIntegracao every
 * 500 ms forever. A cfe.sat file is read, deleted and parsed by LeVenda into a CFe, which is
 * serialized and sent under a fresh random session; the raw reply goes to cfe.ret, and on the
 * success code the decoded XML is saved and, if configured, printed. cfecanc.sat follows the same
 * path through ExecutaCancelamento into cfecanc.ret. With a local driver, a listener on
 * PortaEstacao takes one frame per connection on its own thread, and ExecutaQuadro runs it on the
 * same driver; both paths put the last sale or cancellation reply in CacheFiscal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Hardware.Globais;
using SATLib;

namespace Servico
{
    /// <summary>
    /// The SAT service: loads SatCfg, picks the ISAT driver, turns the files that WInteg writes in
    /// DiretorioIntegracao (cfe.sat, cfecanc.sat) into CF-e sent to the SAT, handles the replies,
    /// and, with a local driver, answers as a station the frames that SatRemoto sends.
    /// </summary>
    public class ServicoCFe
    {
        public const int PortaEstacao = 31001;

        /// <summary>
        /// Tags that start a record in LeVenda; a line whose first field is not listed here, or
        /// that has no '|', is taken as infCpl text, so a new case in LeVenda's switch also needs
        /// its tag here.
        /// </summary>
        private static readonly string[] Registros = { "infCFe", "ide", "emit", "dest", "DescAcrEntr", "total", "det",
            "ICMS00", "ICMS40", "ICMSSN102", "ICMSSN900", "PISAliq", "PISQtde", "PISNT", "PISSN", "PISOutr",
            "COFINSAliq", "COFINSQtde", "COFINSNT", "COFINSSN", "COFINSOutr", "MP" };

        /// <summary>
        /// Used only by NovaSessao, which in the code here runs on the folder path; station frames
        /// bring their own session numbers.
        /// </summary>
        private readonly Random _Sessoes = new Random();
        /// <summary>
        /// Null until IniciaEstacao runs, so ParaEstacao checks it; stopping the listener makes
        /// AcceptTcpClient throw, which ends the accept thread.
        /// </summary>
        private TcpListener _Estacao;

        public SatCfg Cfg { get; private set; }

        public ISAT Sat { get; private set; }

        public Impressao Impressao { get; private set; }

        /// <summary>
        /// Folder paths are later joined by plain concatenation, as in DiretorioIntegracao +
        /// "cfe.sat", so each directory in SatCfg must end with a separator.
        /// </summary>
        public ServicoCFe(string pArquivoCfg)
        {
            Cfg = SATLib.Util.FromXml<SatCfg>(File.ReadAllText(pArquivoCfg));
            if (Cfg == null)
                throw new InvalidDataException("SatCfg inválido: " + pArquivoCfg);
            // Shares this configuration with SATLib through its static field, so the process uses
            // a single SatCfg.
            SATLib.Util._SatCfg = Cfg;
            Directory.CreateDirectory(Cfg.DiretorioIntegracao);
            Directory.CreateDirectory(Cfg.DiretorioLog);
            Directory.CreateDirectory(Cfg.DiretorioBackupXmlCFe);

            Sat = CriaDriver(Cfg.FabricanteSAT);
            Sat.defineServidorSat(Cfg.ServidorSat);
            // Impressao stays null unless the flag is exactly "S", and the sale and cancellation
            // paths then skip printing; FabricanteImpressora must match an Impressao.Modelo name,
            // case included, or Enum.Parse throws and the service does not start.
            if (Cfg.Impressao == "S")
                Impressao = new Impressao((Impressao.Modelo)Enum.Parse(typeof(Impressao.Modelo), Cfg.FabricanteImpressora), Cfg.PortaImpressora, Cfg.VelocidadeImpressora);
            SATLib.Util.Log("Servico iniciado: SAT " + Cfg.FabricanteSAT + ", impressao " + Cfg.Impressao);
        }

        /// <summary>
        /// Matches the FabricanteSAT text case-sensitively; only "Remoto" yields SatRemoto, which
        /// is how Executa decides whether to open the station.
        /// </summary>
        public static ISAT CriaDriver(string pFabricante)
        {
            switch (pFabricante)
            {
                case "Emulador": return new Emulador();
                case "Elgin": return new Elgin();
                case "Dimep": return new Dimep();
                case "Epson": return new EpsonSat();
                case "Sweda": return new Sweda();
                case "ControlId": return new ControlId();
                case "Remoto": return new SatRemoto();
                default: throw new NotSupportedException("FabricanteSAT desconhecido: " + pFabricante);
            }
        }

        /// <summary>
        /// Runs until the process ends: the station (local drivers only) and the integration folder.
        /// </summary>
        public void Executa()
        {
            // With SatRemoto the listener is never opened and _Estacao stays null.
            if (!(Sat is SatRemoto))
                IniciaEstacao();
            // Never exits; nothing here catches, so an exception that escapes ProcessaPasta ends
            // Executa.
            while (true)
            {
                ProcessaPasta();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Next excludes its upper bound, so the session is 100000 to 999999; two calls can give
        /// the same value.
        /// </summary>
        private int NovaSessao()
        {
            return _Sessoes.Next(100000, 1000000);
        }

        #region Pasta de integracao

        /// <summary>
        /// One pass over the integration folder; a file still open by its writer waits for the next.
        /// </summary>
        public void ProcessaPasta()
        {
            // The sale is handled before the cancellation in the same pass, so when both files are
            // present the sale is sent first.
            string venda = Cfg.DiretorioIntegracao + "cfe.sat";
            string canc = Cfg.DiretorioIntegracao + "cfecanc.sat";
            // A file its writer still holds is skipped and retried on the next pass, about 500 ms
            // later.
            if (File.Exists(venda) && !SATLib.Util.IsFileOpen(venda))
                Processa(venda, Cfg.DiretorioIntegracao + "cfe.ret", ExecutaVenda);
            if (File.Exists(canc) && !SATLib.Util.IsFileOpen(canc))
                Processa(canc, Cfg.DiretorioIntegracao + "cfecanc.ret", ExecutaCancelamento);
        }

        private void Processa(string pArquivo, string pRetorno, Func<string, string> pExecuta)
        {
            string resposta;
            try
            {
                SATLib.Util.Log("Lendo " + pArquivo);
                string conteudo = File.ReadAllText(pArquivo);
                // Deleted before pExecuta runs, so a failing SAT call is not resent from the same
                // file; if the delete itself throws, the file stays and the message becomes the
                // reply.
                File.Delete(pArquivo);
                resposta = pExecuta(conteudo);
            }
            catch (Exception e)
            {
                SATLib.Util.Log("Erro ao processar " + pArquivo + ": " + e.Message);
                resposta = e.Message;
            }
            // Outside the try: a failure writing the .ret file escapes to Executa.
            File.WriteAllText(pRetorno, resposta);
            SATLib.Util.Log("Retorno gravado em " + pRetorno + ": " + resposta);
        }

        /// <summary>
        /// An index past the end is read as an empty field, so "emit|123" gives the same result for
        /// Campo(c, 4) as an empty fifth field.
        /// </summary>
        private static string Campo(string[] pCampos, int pIndice)
        {
            return (pIndice < pCampos.Length ? pCampos[pIndice] : "").VazioToNull();
        }

        /// <summary>
        /// Builds the CFe of a cfe.sat file: one record a line, in the formats of shared/JOBS.md;
        /// lines that start with no known record tag continue infCpl.
        /// </summary>
        public CFe LeVenda(string pConteudo, out string pCodigoAtivacao)
        {
            var cfe = new CFe();
            // Default activation code; an ide record replaces it.
            pCodigoAtivacao = Cfg.codigoDeAtivacao;
            // The det opened last; tax records attach to it, so they must follow their det, and
            // one before any det throws NullReferenceException, which Processa writes as the
            // reply.
            det item = null;
            bool emInfCpl = false;
            // CRLF is turned into LF first, so either line ending works.
            foreach (string linha in pConteudo.Replace("\r\n", "\n").Split('\n'))
            {
                string[] c = linha.Split('|');
                if (c.Length < 2 || Array.IndexOf(Registros, c[0]) < 0)
                {
                    // Blank lines are dropped but do not end the continuation. Example:
                    // "infCFe|0.07|Linha1", then "Obrigado" gives infCpl "Linha1\nObrigado".
                    if (emInfCpl && linha != "")
                        cfe.infCFe.infAdic.infCpl = (cfe.infCFe.infAdic.infCpl == null ? "" : cfe.infCFe.infAdic.infCpl + "\n") + linha;
                    continue;
                }
                // True only right after an infCFe record; any other known record ends the
                // continuation.
                emInfCpl = c[0] == "infCFe";
                switch (c[0])
                {
                    case "infCFe":
                        // A null from Campo keeps the version CFe already holds.
                        cfe.infCFe.versaoDadosEnt = Campo(c, 1) ?? cfe.infCFe.versaoDadosEnt;
                        // Reset here, so a second infCFe record discards the text gathered before
                        // it.
                        cfe.infCFe.infAdic.infCpl = Campo(c, 2);
                        break;
                    case "ide":
                        // The file supplies only the activation code and signAC; CNPJ and
                        // numeroCaixa come from the configuration.
                        pCodigoAtivacao = Campo(c, 1) ?? Cfg.codigoDeAtivacao;
                        cfe.infCFe.ide.CNPJ = Cfg.CNPJSH;
                        cfe.infCFe.ide.signAC = Campo(c, 2);
                        cfe.infCFe.ide.numeroCaixa = Cfg.NumeroCaixa;
                        break;
                    case "emit":
                        // emit and dest are replaced whole, so a repeated record drops the earlier
                        // one.
                        cfe.infCFe.emit = new emit { CNPJ = Campo(c, 1), IE = Campo(c, 2), IM = Campo(c, 3), cRegTribISSQN = Campo(c, 4), indRatISSQN = Campo(c, 5) };
                        break;
                    case "dest":
                        cfe.infCFe.dest = new dest { CNPJ = Campo(c, 1), CPF = Campo(c, 2), xNome = Campo(c, 3) };
                        break;
                    case "DescAcrEntr":
                        cfe.infCFe.total.DescAcrEntr = new DescAcrEntr { vDescSubtot = Campo(c, 1), vAcresSubtot = Campo(c, 2) };
                        break;
                    case "total":
                        cfe.infCFe.total.vCFeLei12741 = Campo(c, 1);
                        break;
                    case "det":
                        // Each det record appends a new item; nItem is taken as written, not
                        // numbered here.
                        item = new det { nItem = Campo(c, 1) };
                        item.prod = new prod { cProd = Campo(c, 2), cEAN = Campo(c, 3), xProd = Campo(c, 4), NCM = Campo(c, 5), CFOP = Campo(c, 6),
                            uCom = Campo(c, 7), qCom = Campo(c, 8), vUnCom = Campo(c, 9), indRegra = Campo(c, 10), vDesc = Campo(c, 11), vOutro = Campo(c, 12) };
                        // Empty ICMS, PIS and COFINS are created here so that the tax records
                        // below can fill one group each.
                        item.imposto = new imposto { ICMS = new ICMS(), PIS = new PIS(), COFINS = new COFINS() };
                        cfe.infCFe.det.Add(item);
                        break;
                    // A repeated record overwrites its group on the current item; two different
                    // ICMS records leave both groups set.
                    case "ICMS00": item.imposto.ICMS.ICMS00 = new ICMS00 { Orig = Campo(c, 1), CST = Campo(c, 2), pICMS = Campo(c, 3) }; break;
                    case "ICMS40": item.imposto.ICMS.ICMS40 = new ICMS40 { Orig = Campo(c, 1), CST = Campo(c, 2) }; break;
                    case "ICMSSN102": item.imposto.ICMS.ICMSSN102 = new ICMSSN102 { Orig = Campo(c, 1), CSOSN = Campo(c, 2) }; break;
                    case "ICMSSN900": item.imposto.ICMS.ICMSSN900 = new ICMSSN900 { Orig = Campo(c, 1), CSOSN = Campo(c, 2), pICMS = Campo(c, 3) }; break;
                    case "PISAliq": item.imposto.PIS.PISAliq = new PISAliq { CST = Campo(c, 1), vBC = Campo(c, 2), pPIS = Campo(c, 3) }; break;
                    case "PISQtde": item.imposto.PIS.PISQtde = new PISQtde { CST = Campo(c, 1), qBCProd = Campo(c, 2), vAliqProd = Campo(c, 3) }; break;
                    case "PISNT": item.imposto.PIS.PISNT = new PISNT { CST = Campo(c, 1) }; break;
                    case "PISSN": item.imposto.PIS.PISSN = new PISSN { CST = Campo(c, 1) }; break;
                    case "PISOutr": item.imposto.PIS.PISOutr = new PISOutr { CST = Campo(c, 1), vBC = Campo(c, 2), pPIS = Campo(c, 3), qBCProd = Campo(c, 4), vAliqProd = Campo(c, 5) }; break;
                    case "COFINSAliq": item.imposto.COFINS.COFINSAliq = new COFINSAliq { CST = Campo(c, 1), vBC = Campo(c, 2), pCOFINS = Campo(c, 3) }; break;
                    case "COFINSQtde": item.imposto.COFINS.COFINSQtde = new COFINSQtde { CST = Campo(c, 1), qBCProd = Campo(c, 2), vAliqProd = Campo(c, 3) }; break;
                    case "COFINSNT": item.imposto.COFINS.COFINSNT = new COFINSNT { CST = Campo(c, 1) }; break;
                    case "COFINSSN": item.imposto.COFINS.COFINSSN = new COFINSSN { CST = Campo(c, 1) }; break;
                    case "COFINSOutr": item.imposto.COFINS.COFINSOutr = new COFINSOutr { CST = Campo(c, 1), vBC = Campo(c, 2), pCOFINS = Campo(c, 3), qBCProd = Campo(c, 4), vAliqProd = Campo(c, 5) }; break;
                    // Not tied to det: each MP record adds one payment wherever it appears.
                    case "MP": cfe.infCFe.pgto.MP.Add(new MP { cMP = Campo(c, 1), vMP = Campo(c, 2), cAdmC = Campo(c, 3) }); break;
                }
            }
            return cfe;
        }

        /// <summary>
        /// The raw reply is returned whatever its code, and Processa writes it to cfe.ret.
        /// </summary>
        private string ExecutaVenda(string pConteudo)
        {
            string codigo;
            string xml = new SAT().SerializaXml(LeVenda(pConteudo, out codigo));
            int sessao = NovaSessao();
            SATLib.Util.Log("EnviarDadosVenda sessao " + sessao + ": " + xml);
            string resposta = Sat.enviarDadosVenda(sessao, codigo, xml);
            CacheFiscal.UltimoComandoFiscalRetornado = resposta;
            SATLib.Util.Log("Resposta da venda: " + resposta);
            // Field 1 is compared with the sale's success code; on a match the decoded XML comes
            // back, else null and nothing is printed.
            string xmlCFe = GuardaXml(resposta, "06000");
            // Printing happens before returning, so a slow printer delays the cfe.ret file.
            if (xmlCFe != null && Impressao != null)
                Imprime(() => Impressao.imprimeExtratoVendaSat(SATLib.Util.FromXml<CFe>(xmlCFe)));
            return resposta;
        }

        /// <summary>
        /// cfecanc.sat holds chave|cpf|cnpj|qrcodeDaVenda; the QR text of the sale keeps its own '|'.
        /// </summary>
        private string ExecutaCancelamento(string pConteudo)
        {
            // The limit of 4 keeps the QR text whole. Example: "K|123||Q1|Q2" gives chave "K", cpf
            // "123", cnpj "" and QR "Q1|Q2"; only CR and LF are trimmed from the ends.
            string[] c = pConteudo.Trim('\r', '\n').Split(new[] { '|' }, 4);
            var canc = new CFeCanc();
            // The key in the file has no prefix; "CFe" is added, and this prefixed key is also
            // passed as its own argument to cancelarUltimaVenda.
            canc.infCFe.chCanc = "CFe" + c[0];
            canc.infCFe.ide.CNPJ = Cfg.CNPJSH;
            // Unlike a sale, signAC and the activation code come only from the configuration.
            canc.infCFe.ide.signAC = Cfg.CodigoVinculacao;
            canc.infCFe.ide.numeroCaixa = Cfg.NumeroCaixa;
            canc.infCFe.dest.CPF = Campo(c, 1);
            canc.infCFe.dest.CNPJ = Campo(c, 2);
            // Without a fourth field the receipt is printed with an empty QR text.
            string qrCodeVenda = c.Length > 3 ? c[3] : "";
            string xml = new SAT().SerializaXmlCanc(canc);
            int sessao = NovaSessao();
            SATLib.Util.Log("CancelarUltimaVenda sessao " + sessao + ": " + xml);
            string resposta = Sat.cancelarUltimaVenda(sessao, Cfg.codigoDeAtivacao, canc.infCFe.chCanc, xml);
            CacheFiscal.UltimoComandoFiscalRetornado = resposta;
            SATLib.Util.Log("Resposta do cancelamento: " + resposta);
            string xmlCanc = GuardaXml(resposta, "07000");
            if (xmlCanc != null && Impressao != null)
                Imprime(() => Impressao.imprimeExtratoCancelamentoSat(SATLib.Util.FromXml<CFeCanc>(xmlCanc), qrCodeVenda));
            return resposta;
        }

        /// <summary>
        /// On the success code, decodes the document of the reply and writes it to
        /// XmlDecodificado.xml and to a copy named after its Id; returns it, else null.
        /// </summary>
        private string GuardaXml(string pResposta, string pSucesso)
        {
            // A null reply is read as empty and fails the length check; at least 9 fields are
            // needed, since field 6 holds the Base64 document and field 8 names the copy.
            string[] r = (pResposta ?? "").Split('|');
            if (r.Length < 9 || r[1] != pSucesso)
                return null;
            string xml = SATLib.Util.decodificaBase64(r[6]);
            // Overwritten on each success, so it holds only the last document, while the copy
            // named by field 8 keeps each one.
            File.WriteAllText(Cfg.DiretorioBackupXmlCFe + "XmlDecodificado.xml", xml);
            File.WriteAllText(Cfg.DiretorioBackupXmlCFe + r[8] + ".xml", xml);
            SATLib.Util.Log("XML gravado: " + Cfg.DiretorioBackupXmlCFe + r[8] + ".xml");
            return xml;
        }

        /// <summary>
        /// The fiscal document already exists, so a printer failure (logged by Impressao) does not
        /// change the reply.
        /// </summary>
        private static void Imprime(Action pImpressao)
        {
            try
            {
                pImpressao();
            }
            catch (Exception e)
            {
                SATLib.Util.Log("Extrato não impresso: " + e.Message);
            }
        }

        #endregion

        #region Estacao

        /// <summary>
        /// Listens on all interfaces; ReuseAddress has to be set before Start binds the socket. The
        /// accept loop and each client run on background threads, so only Executa's loop keeps the
        /// process alive.
        /// </summary>
        public void IniciaEstacao()
        {
            _Estacao = new TcpListener(IPAddress.Any, PortaEstacao);
            _Estacao.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Estacao.Start();
            SATLib.Util.Log("Estacao SAT na porta " + PortaEstacao);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient cliente;
                    try
                    {
                        // Throws once ParaEstacao stops the listener, and the thread ends.
                        cliente = _Estacao.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // Each connection gets its own thread, so several frames can reach the driver
                    // at the same time.
                    new Thread(() => Atende(cliente)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void ParaEstacao()
        {
            if (_Estacao != null)
                _Estacao.Stop();
        }

        /// <summary>
        /// One frame a connection: it is read until the peer stops sending (a large sale comes in
        /// several segments) or closes, answered, and the connection closed.
        /// </summary>
        private void Atende(TcpClient pCliente)
        {
            using (pCliente)
            {
                try
                {
                    var quadro = new List<byte>();
                    var buffer = new byte[65536];
                    NetworkStream rede = pCliente.GetStream();
                    DateTime ultimo = DateTime.Now;
                    // Waits up to 30 s for the first bytes, then ends the frame after 300 ms with
                    // no data. Example: a sale arriving in segments 50 ms apart keeps resetting
                    // ultimo and is read whole, but a pause longer than 300 ms cuts it short.
                    while (pCliente.IsConnected() && (quadro.Count == 0 ? DateTime.Now - ultimo < TimeSpan.FromSeconds(30) : DateTime.Now - ultimo < TimeSpan.FromMilliseconds(300)))
                    {
                        if (pCliente.Available > 0)
                        {
                            // Available > 0 means data is waiting, so Read returns without
                            // waiting; each read takes up to 64 KB.
                            int lidos = rede.Read(buffer, 0, buffer.Length);
                            for (int i = 0; i < lidos; i++) quadro.Add(buffer[i]);
                            ultimo = DateTime.Now;
                        }
                        else
                            Thread.Sleep(20);
                    }
                    // Decoded only once the frame is complete, so a multi-byte character split
                    // across segments stays whole; if no bytes came, the empty frame gets the
                    // unknown-command reply.
                    string resposta = ExecutaQuadro(Encoding.UTF8.GetString(quadro.ToArray())) ?? "";
                    byte[] saida = Encoding.UTF8.GetBytes(resposta);
                    rede.Write(saida, 0, saida.Length);
                }
                catch (Exception e)
                {
                    SATLib.Util.Log("Erro na estacao: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Calls the command that a SatRemoto frame names on the local driver; fields are those of
        /// the ISAT method of the same name, and the last one keeps any '|' of its own.
        /// </summary>
        public string ExecutaQuadro(string pQuadro)
        {
            // The command name is the text before the first '|'.
            string comando = pQuadro.Split('|')[0];
            SATLib.Util.Log("Estacao recebeu " + comando);
            // f(n) gives the name plus at most n fields, the last keeping any '|'. A frame with
            // too few fields throws IndexOutOfRangeException, and a non-numeric session throws
            // FormatException; Atende logs the error and closes the connection without a reply.
            Func<int, string[]> f = n => pQuadro.Split(new[] { '|' }, n + 1);
            string[] c;
            string resposta;
            switch (comando)
            {
                case "ConsultarStatusOperacional": c = f(2); return Sat.consultarStatusOperacional(int.Parse(c[1]), c[2]);
                case "AtivarSAT": c = f(3); return Sat.ativarSAT(int.Parse(c[1]), c[2], c[3]);
                case "ComunicarCertificadoICPBRASIL": c = f(3); return Sat.comunicarCertificadoICPBRASIL(int.Parse(c[1]), c[2], c[3]);
                case "EnviarDadosVenda":
                    c = f(3);
                    resposta = Sat.enviarDadosVenda(int.Parse(c[1]), c[2], c[3]);
                    // Sales and cancellations from the station update CacheFiscal, just as those
                    // from the folder do.
                    CacheFiscal.UltimoComandoFiscalRetornado = resposta;
                    return resposta;
                case "CancelarUltimaVenda":
                    c = f(4);
                    resposta = Sat.cancelarUltimaVenda(int.Parse(c[1]), c[2], c[3], c[4]);
                    CacheFiscal.UltimoComandoFiscalRetornado = resposta;
                    return resposta;
                case "ConsultarSAT": c = f(1); return Sat.consultarSAT(int.Parse(c[1]));
                case "TesteFimAFim": c = f(3); return Sat.testeFimAFim(int.Parse(c[1]), c[2], c[3]);
                // The third field is parsed as an int as well.
                case "ConsultarNumeroSessao": c = f(3); return Sat.consultarNumeroSessao(int.Parse(c[1]), c[2], int.Parse(c[3]));
                case "ConfigurarInterfaceDeRede": c = f(3); return Sat.configurarInterfaceDeRede(int.Parse(c[1]), c[2], c[3]);
                case "AssociarAssinatura": c = f(4); return Sat.associarAssinatura(int.Parse(c[1]), c[2], c[3], c[4]);
                case "AtualizarSoftwareSAT": c = f(2); return Sat.atualizarSoftwareSAT(int.Parse(c[1]), c[2]);
                case "ExtrairLogs": c = f(2); return Sat.extrairLogs(int.Parse(c[1]), c[2]);
                case "BloquearSAT": c = f(2); return Sat.bloquearSAT(int.Parse(c[1]), c[2]);
                case "DesbloquearSAT": c = f(2); return Sat.desbloquearSAT(int.Parse(c[1]), c[2]);
                case "TrocarCodigoDeAtivacao": c = f(5); return Sat.trocarCodigoDeAtivacao(int.Parse(c[1]), c[2], c[3], c[4], c[5]);
                case "ConsultarUltimaSessaoFiscal": c = f(2); return Sat.consultarUltimaSessaoFiscal(int.Parse(c[1]), c[2]);
                default:
                    SATLib.Util.Log("Estacao: comando desconhecido " + comando);
                    // An unknown command still gets a text reply, not an exception.
                    return "Comando desconhecido: " + comando;
            }
        }

        #endregion
    }
}
