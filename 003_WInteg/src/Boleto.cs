/*
 * Builds the pipe-delimited text that a SAT integration reads for one sale or one cancellation,
 * taking the data for a single boleto key from a Firebird database. The constructor reads a
 * per-store INI file and builds the connection string from it. Each public generate method first
 * clears the shared _Conteudo buffer. It then calls private readers in a fixed order, and each
 * reader appends its records to that buffer. Finally it appends the whole buffer to a file under
 * Config.DiretorioIntegracao. Each reader opens its own pooled connection and runs one SQL text
 * from the Querys region, with the key bound to @chave. Config must be assigned before either
 * generate method is called.
 */
using System;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using SATLib;


namespace WInteg
{
    /// <summary>
    /// An instance keeps a single _Conteudo buffer, so two generate calls on the same instance must
    /// not overlap. Each call resets the buffer and then relies on it holding only its own records
    /// until the file is written.
    /// </summary>
    public class Boleto
    {
        /// <summary>
        /// Supplies codigoDeAtivacao and CodigoVinculacao for the ide record, and
        /// DiretorioIntegracao as the prefix of every output path. Nothing in this class assigns
        /// it. If it is still null, a generate call throws a NullReferenceException at the latest
        /// when the file name is built, and nothing is appended.
        /// </summary>
        public SATLib.SatCfg Config { get; set; }

        /// <summary>
        /// These literals are only placeholders until the constructor runs. It always overwrites
        /// _Server and _PathBanco with the INI values before it composes _StrCon from them.
        /// </summary>
        private String _Server = "localhost";
        private String _PathBanco = @"C:\ATMALOJA\001\BD\";
        /// <summary>
        /// Built once in the constructor and reused unchanged by every reader. Changing the server
        /// or path after construction therefore has no effect on the connections that are opened.
        /// </summary>
        private String _StrCon = "";
        /// <summary>
        /// The output buffer shared by all readers. Readers only append to it, and only the two
        /// generate methods reset it. As a result, the order in which the readers are called is
        /// exactly the order of the records in the file.
        /// </summary>
        private String _Conteudo = String.Empty;

        /// <summary>
        /// Locates the store's configuration from its number. The number is padded to three digits
        /// and used as a folder name, so store 7 reads C:\ATMALOJA\007\ATWCFG.INI.
        /// </summary>
        public Boleto(int pNumloja)
        {
            // PadLeft adds zeros only up to three characters: 7 becomes "007" and 12 becomes
            // "012". A number with four or more digits, such as 1234, is left as "1234" and simply
            // names a longer folder.
            String cNumloja = pNumloja.ToString();
            cNumloja = cNumloja.PadLeft(3, '0');

            IniFile MyIni = new IniFile(@"C:\ATMALOJA\" + cNumloja + @"\ATWCFG.INI");
            // The NOME key of the SERVIDOR section gives the host placed in DataSource. The same
            // section's PATH key gives the database folder.
            _Server = MyIni.IniReadValue("SERVIDOR", "NOME");
            // PATH is joined directly to "ATMALOJA.FDB" with no separator added, so the INI value
            // must end with a backslash. For example, C:\ATMALOJA\001\BD\ yields
            // C:\ATMALOJA\001\BD\ATMALOJA.FDB.
            _PathBanco = MyIni.IniReadValue("SERVIDOR", "PATH");

            // The Firebird provider gets a fixed port (3050), dialect 3 and pooling of up to 50
            // connections. Pooling matters here because every reader opens and closes its own
            // connection. During a sale, getMsgTributosAproximados also opens a second connection
            // while the header reader is still open.
            _StrCon = "User=SYSDBA;" +
                     "Password=<DB_PASSWORD>;" +
                     "Database=" + _PathBanco + "ATMALOJA.FDB;" +
                     "DataSource=" + _Server + ";" +
                     "Port=3050;Dialect=3;" +
                     "Charset=NONE;" +
                     "Role=;" +
                     "Connection lifetime=15;" +
                     "Pooling=true;" +
                     "MinPoolSize=0;" +
                     "MaxPoolSize=50;" +
                     "Packet Size=8192;" +
                     "ServerType=0;";
        }

        /// <summary>
        /// Produces the sale file for one boleto key. The call order fixes the record order:
        /// infCFe, ide, emit, dest, an optional DescAcrEntr and total come first, then each item's
        /// det line with its tax lines, then the MP payment lines. Any exception from a reader
        /// propagates out before Ret runs, so nothing is appended for a key that fails midway.
        /// </summary>
        public Boolean geraArquivoVendaSat(String pChave)
        {
            // Clearing the buffer here keeps records left over from an earlier sale or
            // cancellation on this instance out of the new file.
            _Conteudo = "";
            getBoleto(pChave);
            getItensBoleto(pChave);
            getMeiosDePagamentoBoleto(pChave);
            // Ret appends rather than overwrites, so repeated calls add one block after another to
            // the same cfe.sat.
            Ret();

            // The result is true whenever the method returns normally. Failures reach the caller
            // only as exceptions, not as false.
            return true;
        }

        /// <summary>
        /// Produces the cancellation record for one boleto key. The record is one line built by
        /// getBoletoCanc and then appended to cfecanc.sat by RetCanc. As with the sale, an
        /// exception stops the call before anything is written.
        /// </summary>
        public Boolean geraArquivoCancelamentoSat(String pChave)
        {
            // The reset keeps a previous sale's records out of the cancellation output.
            _Conteudo = "";
            getBoletoCanc(pChave);
            // If getBoletoCanc found no row, the buffer is still empty at this point and the
            // append adds nothing to the file.
            RetCanc();

            return true;
        }

        public Boolean atualizaChaveBoleto(String pChave)
        {
            return false;
        }

        /// <summary>
        /// Returns the approximate-tax note that getBoleto places inside the infCFe record. It is
        /// two lines: the federal, state and municipal totals, then a source line with the store's
        /// UF and the IBPT table version. The query is an aggregate without GROUP BY, so it always
        /// yields a row. For a key with no matching items the sums are null and print as empty
        /// text, giving "Trib aprox R$:  Fed,  Est e  Mun".
        /// </summary>
        private String getMsgTributosAproximados(String pChave)
        {
            String msg = "";
            try
            {
                using (FbConnection con = new FbConnection(_StrCon))
                {
                    con.Open();
                    FbCommand cmd = new FbCommand(queryTributosAproximados(), con);
                    cmd.Parameters.AddWithValue("@chave", pChave ?? "");
                    FbDataReader dr = cmd.ExecuteReader();
                    // At most one row is expected. The aggregate query returns exactly one even
                    // when nothing matches, so msg is normally non-empty.
                    if (dr.Read())
                    {
                        // The decimals come from numeric(9,2) columns. ToString writes them in the
                        // current culture's format, so the separator inside the note depends on
                        // the machine's regional settings.
                        msg = "Trib aprox R$: " + dr["TributosFederais"].ToString();
                        msg += " Fed, " + dr["TributosEstaduais"] + " Est e " + dr["TributosMunicipais"] + " Mun";
                        // When no row of TBLNEWTRIB_CONTROL has a validity window containing the
                        // current time, the version column is a database null. Its text is empty,
                        // so the line ends with the UF followed by a space.
                        msg += "\r\nFonte IBPT/FECOMERCIO " + dr["UF"] + " " + (dr["VersaoTabelaIBPT"] != null ? dr["VersaoTabelaIBPT"] : "");
                    }
                    dr.Close();
                    con.Close();
                }
                return msg;
            }
            catch (Exception ex)
            {
                // Rethrowing lets a failure here abort getBoleto, and with it the whole sale,
                // before Ret writes anything.
                throw ex;
            }
        }

        /// <summary>
        /// Appends the header records for a sale: infCFe, ide, emit, dest, the optional
        /// DescAcrEntr, and an empty total. queryBoleto selects from the item table, so it returns
        /// one row per item and only the first is read. A boleto with no items therefore gets no
        /// header records at all, while getItensBoleto and the payment reader still append theirs.
        /// </summary>
        private void getBoleto(String pChave)
        {
            try
            {
                using (FbConnection con = new FbConnection(_StrCon))
                {
                    con.Open();
                    FbCommand cmd = new FbCommand(queryBoleto(), con);
                    cmd.Parameters.AddWithValue("@chave", pChave ?? "");
                    FbDataReader dr = cmd.ExecuteReader();
                    // This is an if rather than a loop because every row carries the same
                    // boleto-level values. Reading one row is enough.
                    if (dr.Read())
                    {
                        // The observation text is followed by a line break only when it is
                        // non-blank, so the tax note starts on its own line. For example, an
                        // observation "ABC" gives "infCFe|0.06|ABC", then a line break, then the
                        // two-line tax note. A blank observation gives "infCFe|0.06|" with the
                        // note directly after it.
                        _Conteudo += "infCFe|0.06|" + dr["infCpl"].ToString() + (dr["infCpl"].ToString().Trim() != "" ? "\r\n" : "") + getMsgTributosAproximados(pChave) + "\r\n";
                        // The activation and linkage codes come from Config, not from the
                        // database. This is why Config must already be set when the header row
                        // exists.
                        _Conteudo += "ide|" + Config.codigoDeAtivacao + "|" + Config.CodigoVinculacao + "\r\n";
                        // The issuer's CNPJ is left-padded to 14 digits, so 12345 becomes
                        // 00000000012345. It is followed by the state registration, two empty
                        // fields, and the indRatISSQN value, which the query always returns as
                        // 'N'.
                        _Conteudo += "emit|" + dr["CNPJ_EMIT"].ToString().PadLeft(14, '0') + "|" + dr["IE_EMIT"].ToString() + "|||" + dr["indRatISSQN"].ToString() + "\r\n";
                        // Only one of the two fields is normally filled, because the query assigns
                        // the customer document by its length. A CNPJ goes into the first field
                        // padded to 14 digits, and a CPF goes into the second padded to 11. With
                        // neither present the record is "dest|||".
                        _Conteudo += "dest|" + (dr["CNPJ_DEST"].ToString().Trim() != "" ? dr["CNPJ_DEST"].ToString().Trim().PadLeft(14, '0') : "") + "|" + (dr["CPF_DEST"].ToString().Trim() != "" ? dr["CPF_DEST"].ToString().Trim().PadLeft(11, '0') : "") + "|\r\n";

                        // The query turns a negative desccomercial into vDescSubTot and a positive
                        // one into vAcresSubTot, leaving the other null. Zero leaves both null.
                        // The record is written only when Metodos.toNumeric returns a non-empty
                        // string for at least one of them.
                        if (!String.IsNullOrEmpty(Metodos.toNumeric(dr["vDescSubTot"], 2)) || !String.IsNullOrEmpty(Metodos.toNumeric(dr["vAcresSubTot"], 2)))
                        {
                            // The first field carries the subtotal discount and the second the
                            // surcharge. For example, desccomercial -5.5 fills the first field
                            // from vDescSubTot 5.50 and passes the null surcharge through
                            // toNumeric as the second.
                            _Conteudo += "DescAcrEntr|" + Metodos.toNumeric(dr["vDescSubTot"], 2) + "|" + Metodos.toNumeric(dr["vAcresSubTot"], 2) + "\r\n";
                        }

                        // The total record has no fields of its own and closes the header block
                        // before the det lines that follow.
                        _Conteudo += "total|\r\n";
                    }
                    dr.Close();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                // Propagating the error keeps Ret from writing a sale that has no header.
                throw ex;
            }
        }

        /// <summary>
        /// Builds the single cancellation line "cfe|cpf|cnpj|qrcode" from the boleto joined to its
        /// SAT record. A customer document of exactly 11 characters fills cpf and one of exactly 14
        /// fills cnpj. Any other length leaves both empty, for example "key||000123|qr" for a
        /// 6-character document. No line break is added at the end.
        /// </summary>
        private void getBoletoCanc(String pChave)
        {
            try
            {
                using (FbConnection con = new FbConnection(_StrCon))
                {
                    con.Open();
                    FbCommand cmd = new FbCommand(queryBoletoCanc(), con);
                    cmd.Parameters.AddWithValue("@chave", pChave ?? "");
                    FbDataReader dr = cmd.ExecuteReader();
                    // The inner join with tblboletosat means a boleto with no stored SAT key
                    // returns no row. In that case the buffer stays empty.
                    if (dr.Read())
                    {
                        _Conteudo += dr["cfe"].ToString() + "|";
                        _Conteudo += dr["cpf"].ToString() + "|";
                        _Conteudo += dr["cnpj"].ToString() + "|";
                        _Conteudo += dr["qrcode"].ToString() + "";
                    }
                    dr.Close();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Appends one det line per item in seq order. Each det line is followed by at most one
        /// ICMS line, one PIS line and one COFINS line, chosen by the group names that
        /// queryItensBoleto computes. A group name that matches no case adds no line for that tax,
        /// and the item still gets its det line.
        /// </summary>
        private void getItensBoleto(String pChave)
        {
            try
            {
                using (FbConnection con = new FbConnection(_StrCon))
                {
                    con.Open();
                    FbCommand cmd = new FbCommand(queryItensBoleto(), con);
                    cmd.Parameters.AddWithValue("@chave", pChave ?? "");
                    FbDataReader dr = cmd.ExecuteReader();
                    // Each row is one item of the boleto. Rows arrive in the order of
                    // tblitensboleto.seq because the query ends with ORDER BY seq.
                    while (dr.Read())
                    {
                        // The det fields are, in order: item number, product code, EAN,
                        // description (passed through RemoveDiacritics), NCM, the CFOP fixed by
                        // the query, unit, quantity (toNumeric with 4), unit price (with 2),
                        // indRegra (always 'A'), and the item discount. vDesc is filled only when
                        // descascitem is negative, so other items have an empty discount field.
                        // The record ends with an empty last field.
                        _Conteudo += "det|" + dr["Item"].ToString() + "|" + dr["cProd"].ToString() + "|" + dr["cEAN"].ToString() + "|" + SATLib.Util.RemoveDiacritics(dr["xProd"].ToString()) + "|" + dr["NCM"].ToString() + "|" + dr["CFOP"].ToString() + "|" + dr["uCom"].ToString() + "|" + Metodos.toNumeric(dr["qCom"], 4) + "|" + Metodos.toNumeric(dr["vUnCom"], 2) + "|" + dr["indRegra"].ToString() + "|" + Metodos.toNumeric(dr["vDesc"], 2) + "|" + "" + "\r\n";

                        // The query emits only ICMS00, ICMS40, ICMSSN102 or ICMSSN900, depending
                        // on the store's regime code and the item's profile. ICMS00 also carries
                        // the ICMS rate. ICMS40 and ICMSSN102 carry only origin and CST.
                        switch (dr["GrupoICMS"].ToString().Trim())
                        {
                            case "ICMS00":
                                _Conteudo += "ICMS00|" + dr["ORIG"].ToString() + "|" + dr["CSTICMS"].ToString() + "|" + Metodos.toNumeric(dr["PICMS"], 2) + "\r\n";
                                break;
                            case "ICMS40":
                                _Conteudo += "ICMS40|" + dr["ORIG"].ToString() + "|" + dr["CSTICMS"].ToString() + "\r\n";
                                break;
                            case "ICMSSN102":
                                _Conteudo += "ICMSSN102|" + dr["ORIG"].ToString() + "|" + dr["CSTICMS"].ToString() + "\r\n";
                                break;
                            case "ICMSSN900":
                                // ICMSSN900 is the only Simples group that also sends a rate. Here
                                // the rate comes from the SN ICMS table rather than the RN one.
                                _Conteudo += "ICMSSN900|" + dr["ORIG"].ToString() + "|" + dr["CSTICMS"].ToString() + "|" + Metodos.toNumeric(dr["PICMS"].ToString(), 2) + "\r\n";
                                break;
                        }

                        // Each PIS group sends a different set of fields. PISAliq sends base and
                        // rate, PISQtde sends quantity and per-unit value, PISNT and PISSN send
                        // only the CST, and PISOutr sends all four. For stores with regime code 3
                        // or lower the query always returns PISSN with CST 49.
                        switch (dr["GrupoPIS"].ToString().Trim())
                        {
                            case "PISAliq":
                                _Conteudo += "PISAliq|" + dr["CSTPIS"].ToString() + "|" + Metodos.toNumeric(dr["vBC_PIS"], 2) + "|" + Metodos.toNumeric(dr["PPIS"], 4) + "\r\n";
                                break;
                            case "PISQtde":
                                _Conteudo += "PISQtde|" + dr["CSTPIS"].ToString() + "|" + Metodos.toNumeric(dr["qBCPROD_PIS"], 4) + "|" + Metodos.toNumeric(dr["VALIQPROD_PIS"], 4) + "\r\n";
                                break;
                            case "PISNT":
                                _Conteudo += "PISNT|" + dr["CSTPIS"].ToString() + "\r\n";
                                break;
                            case "PISSN":
                                _Conteudo += "PISSN|" + dr["CSTPIS"].ToString() + "\r\n";
                                break;
                            case "PISOutr":
                                _Conteudo += "PISOutr|" + dr["CSTPIS"].ToString() + "|" + Metodos.toNumeric(dr["vBC_PIS"], 2) + "|" + Metodos.toNumeric(dr["PPIS"], 4) + "|" + Metodos.toNumeric(dr["qBCPROD_PIS"], 4) + "|" + Metodos.toNumeric(dr["VALIQPROD_PIS"], 4) + "\r\n";
                                break;
                        }

                        // This switch mirrors the PIS switch field for field, using the COFINS
                        // columns. For stores with regime code 3 or lower it likewise always
                        // resolves to COFINSSN with CST 49.
                        switch (dr["GrupoCOFINS"].ToString().Trim())
                        {
                            case "COFINSAliq":
                                _Conteudo += "COFINSAliq|" + dr["CSTCOFINS"].ToString() + "|" + Metodos.toNumeric(dr["vBC_COFINS"], 2) + "|" + Metodos.toNumeric(dr["PCOFINS"], 4) + "\r\n";
                                break;
                            case "COFINSQtde":
                                _Conteudo += "COFINSQtde|" + dr["CSTCOFINS"].ToString() + "|" + Metodos.toNumeric(dr["qBCPROD_COFINS"], 4) + "|" + Metodos.toNumeric(dr["VALIQPROD_COFINS"], 4) + "\r\n";
                                break;
                            case "COFINSNT":
                                _Conteudo += "COFINSNT|" + dr["CSTCOFINS"].ToString() + "\r\n";
                                break;
                            case "COFINSSN":
                                _Conteudo += "COFINSSN|" + dr["CSTCOFINS"].ToString() + "\r\n";
                                break;
                            case "COFINSOutr":
                                _Conteudo += "COFINSOutr|" + dr["CSTCOFINS"].ToString() + "|" + Metodos.toNumeric(dr["vBC_COFINS"], 2) + "|" + Metodos.toNumeric(dr["PCOFINS"], 4) + "|" + Metodos.toNumeric(dr["qBCPROD_COFINS"], 4) + "|" + Metodos.toNumeric(dr["VALIQPROD_COFINS"], 4) + "\r\n";
                                break;
                        }
                    }
                    dr.Close();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                // Rethrowing stops the sale before the payment lines and the file write.
                throw ex;
            }
        }

        /// <summary>
        /// Appends one MP record per payment slot that the query returns. Each record holds the
        /// payment code, the amount formatted with toNumeric(…, 2), and an empty card-administrator
        /// field, because the query selects cAdmC as null. For example, a debit payment of 25
        /// becomes "MP|01|" followed by the formatted amount and "|".
        /// </summary>
        private void getMeiosDePagamentoBoleto(String pChave)
        {
            try
            {
                using (FbConnection con = new FbConnection(_StrCon))
                {
                    con.Open();
                    FbCommand cmd = new FbCommand(queryMeiosDePagamentoBoleto(), con);
                    cmd.Parameters.AddWithValue("@chave", pChave ?? "");
                    FbDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        _Conteudo += "MP|" + dr["CMP"].ToString() + "|" + Metodos.toNumeric(dr["vMP"], 2) + "|" + dr["CADMC"].ToString() + "\r\n";
                    }
                    dr.Close();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region "Querys"

        /// <summary>
        /// The SQL for the cancellation record. The CPF and CNPJ columns are split by exact length
        /// (11 or 14), and the SAT key and QR code are read from tblboletosat.
        /// </summary>
        private String queryBoletoCanc()
        {
            return "select\r\n" +
            "                        tblboletosat.chaveboleto,\r\n" +
            "                        case    \r\n" +
            "                            when  strlen(tblboleto.cpf_cnpj) = 11 then tblboleto.cpf_cnpj\r\n" +
            "                            else null\r\n" +
            "                        end as cpf,\r\n" +
            "                        case    \r\n" +
            "                            when  strlen(tblboleto.cpf_cnpj) = 14 then tblboleto.cpf_cnpj\r\n" +
            "                            else null\r\n" +
            "                        end as cnpj,\r\n" +
            "                        tblboletosat.chavecfesat as cfe,\r\n" +
            "                        tblboletosat.qrcode\r\n" +
            "                    from\r\n" +
            "                        tblboleto\r\n" +
            "                    inner join tblboletosat on\r\n" +
            "                        tblboletosat.chaveboleto = tblboleto.chave\r\n" +
            "                    where\r\n" +
            "                        tblboleto.chave = @chave";
        }

        /// <summary>
        /// The SQL for the header. It selects from tblitensboleto joined to the boleto and its
        /// store, so it repeats the same boleto values on every item row. It splits desccomercial
        /// by sign into vDescSubTot (negative, as its absolute value) and vAcresSubTot (positive).
        /// A customer document of up to 11 characters that is not 0 becomes cpf_dest, padded
        /// through sright to 11 digits, so 1234567890 becomes 01234567890. A longer document
        /// becomes cnpj_dest, padded to 14 digits.
        /// </summary>
        private String queryBoleto()
        {
            return "select\r\n" +
                    "                    tblloja.cnpj as cnpj_emit,\r\n" +
                    "                    tblloja.inscricaoestadual as ie_emit,\r\n" +
                    "                    'N' as indRatISSQN,\r\n" +

                    "                    case    \r\n" +
                    "                        when  strlen(tblboleto.cpf_cnpj) <= 11 and tblboleto.cpf_cnpj <> 0 then sright('00000000000' || tblboleto.cpf_cnpj, 11)\r\n" +
                    "                        else null\r\n" +
                    "                    end as cpf_dest,\r\n" +
                    "                    case    \r\n" +
                    "                        when  strlen(tblboleto.cpf_cnpj) > 11  then sright('00000000000000' || tblboleto.cpf_cnpj, 14)\r\n" +
                    "                        else null\r\n" +
                    "                    end as cnpj_dest,\r\n" +

                    "                    tblloja.codigo_regime_tributario, -- se for <=3, CSOSN, senão CST\r\n" +
                    "                    case\r\n" +
                    "                        when tblboleto.desccomercial < 0 then\r\n" +
                    "                            cast(abs(tblboleto.desccomercial) as numeric(15,2))\r\n" +
                    "                        else\r\n" +
                    "                            null\r\n" +
                    "                    end as vDescSubTot,\r\n" +
                    "                    case\r\n" +
                    "                        when tblboleto.desccomercial > 0 then\r\n" +
                    "                            cast(abs(tblboleto.desccomercial) as numeric(15,2))\r\n" +
                    "                        else\r\n" +
                    "                            null\r\n" +
                    "                    end as vAcresSubTot,\r\n" +
                    "                    0 as vCFeLei12741, -- Atualizar o programa com a nova versão do Rogerio e implementar esse campo\r\n" +
                    "                    tblboleto.observacao as infCpl\r\n" +
                    "                from tblitensboleto\r\n" +
                    "                inner join tblboleto on\r\n" +
                    "                    tblboleto.chave = tblitensboleto.chave\r\n" +
                    "                inner join tblloja on\r\n" +
                    "                    tblloja.codloja = tblboleto.loja\r\n" +
                    "                where\r\n" +
                    "                    tblitensboleto.chave = @chave";
        }

        /// <summary>
        /// The SQL for the tax note. For each non-cancelled item of a sale boleto (modulo_sistema
        /// 'V'), the base is precototal + descascitem + descacspedido, multiplied by the NCM rate
        /// divided by 100. Origins 0, 3, 4 and 5 use the national federal rate, origins 1, 2, 6, 7
        /// and 8 use the imported federal rate, and any other origin adds nothing to the federal
        /// sum. For example, precototal 100, descascitem -10, descacspedido 0 and a 10 percent rate
        /// contribute 90 × 0.10 = 9.00.
        /// </summary>
        private String queryTributosAproximados()
        {
            // The UF used to pick the rate row comes from the store with codloja 1, whatever store
            // the boleto belongs to. An item whose NCM, ex_tipi and UF have no matching rate row
            // is dropped by the inner join and contributes to none of the three sums.
            return "select  \r\n" +
                "                           cast(sum(case tblprodutos.origem  \r\n" +
                "                                when 0 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_nacional_federal/100)  \r\n" +
                "                                when 3 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_nacional_federal/100)  \r\n" +
                "                                when 4 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_nacional_federal/100)  \r\n" +
                "                                when 5 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_nacional_federal/100)  \r\n" +
                "                                when 1 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_importado_federal/100)  \r\n" +
                "                                when 2 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_importado_federal/100)  \r\n" +
                "                                when 6 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_importado_federal/100)  \r\n" +
                "                                when 7 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_importado_federal/100)  \r\n" +
                "                                when 8 then (it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_importado_federal/100)  \r\n" +
                "                            end) as numeric(9,2)) as TributosFederais,  \r\n" +
                "                            cast(sum((it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_estadual/100)) as numeric(9,2)) as TributosEstaduais,  \r\n" +
                "                            cast(sum((it.precototal + it.descascitem + it.descacspedido) * (tblnewibpt_ncm_tributos.aliquota_municipal/100)) as numeric(9,2)) as TributosMunicipais,  \r\n" +
                "                            max(tblloja.uf) as UF,\r\n" +
                "                            (select COALESCE(IBPT_CHAVE, '') AS VERSAO FROM TBLNEWTRIB_CONTROL WHERE CURRENT_TIMESTAMP BETWEEN IBPT_VIGENCIA_INICIO AND IBPT_VIGENCIA_FIM) as VersaoTabelaIBPT\r\n" +
                "                    from tblitensboleto as it  \r\n" +
                "                    inner join tblboleto as bol on  \r\n" +
                "                         bol.modulo_sistema = it.modulo_sistema  \r\n" +
                "                         and bol.loja = it.loja  \r\n" +
                "                         and bol.chave = it.chave  \r\n" +
                "                    inner join tblprodutos on  \r\n" +
                "                        tblprodutos.codigo = it.PRODUTO  \r\n" +
                "                    inner join tblloja on  \r\n" +
                "                        tblloja.codloja = 1  \r\n" +
                "                    inner join tblnewibpt_ncm_tributos on  \r\n" +
                "                        tblnewibpt_ncm_tributos.ncm = tblprodutos.ncm  \r\n" +
                "                        and tblnewibpt_ncm_tributos.ex_tipi = tblprodutos.ex_tipi  \r\n" +
                "                        and tblnewibpt_ncm_tributos.uf = tblloja.uf  \r\n" +
                "                    Where  \r\n" +
                "                         bol.modulo_sistema = 'V'\r\n" +
                "                         and COALESCE(IT.STATUSITEM,'') <> 'C'\r\n" +
                "                         and bol.chave =   @chave";
        }

        /// <summary>
        /// The SQL for the item lines. Every tax column branches on the store's regime code, with
        /// null treated as 0. A code of 3 or lower takes the Simples branch (SN), and anything
        /// above takes the RN branch. The tax profiles are joined with left outer joins, so an item
        /// with no profile still appears. It falls to ICMSSN102 or ICMS00 for ICMS and, under RN,
        /// to PISOutr and COFINSOutr with null bases and rates.
        /// </summary>
        private String queryItensBoleto()
        {
            // Under RN, PIS and COFINS CST 1, 2 and 99 take as base quantity × unit price −
            // |descascitem|. For example, 2 × 10.000 with descascitem -1 gives 19. CST 5 takes a
            // base of 0 with a fixed rate in the query. CST 3 and 99 fill the per-quantity fields
            // with the item quantity and the profile rate. Under SN, all of these columns are
            // null.
            return "select\r\n" +
            "                    tblloja.codloja,\r\n" +
            "                    tblitensboleto.seq as Item,\r\n" +
            "                    tblloja.codigo_regime_tributario, /*se for <=3, CSOSN, senão CST*/\r\n" +
            "                    tblprodutos.codigo as cProd,\r\n" +
            "                    tblprodutos.codigo_ean as cEAN,\r\n" +
            "                    tblitensboleto.descr_completa as xProd,\r\n" +
            "                    tblprodutos.ncm as NCM,\r\n" +
            "                    '5102' as CFOP,\r\n" +
            "                    tblitensboleto.unidademedida as uCom,\r\n" +
            "                    cast(tblitensboleto.qtde_pecas as numeric(15,4)) as qCom,\r\n" +
            "                    cast(tblitensboleto.precounit as numeric(15,3)) as vUnCom,\r\n" +
            "                    'A' as indRegra,\r\n" +
            "                    case\r\n" +
            "                        when tblitensboleto.descascitem < 0 then cast(abs(tblitensboleto.descascitem) as numeric(15,3))\r\n" +
            "                        else null\r\n" +
            "                    end as vDesc,\r\n" +
            "                    /*ICMS:*/\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            case\r\n" +
            "                                when PERFILCMSSN.SITUACAO_TRIBUTARIA_ICMS = 102 then 'ICMSSN102'\r\n" +
            "                                when PERFILCMSSN.SITUACAO_TRIBUTARIA_ICMS = 300 then 'ICMSSN102'\r\n" +
            "                                when PERFILCMSSN.SITUACAO_TRIBUTARIA_ICMS = 500 then 'ICMSSN102'\r\n" +
            "                                when PERFILCMSSN.SITUACAO_TRIBUTARIA_ICMS = 900 then 'ICMSSN900'\r\n" +
            "                                else 'ICMSSN102'\r\n" +
            "                            end\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS = 0 then 'ICMS00'\r\n" +
            "                                when PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS = 20 then 'ICMS00'\r\n" +
            "                                when PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS = 90 then 'ICMS00'\r\n" +
            "                                when PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS = 40 then 'ICMS40'\r\n" +
            "                                when PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS = 41 then 'ICMS40'\r\n" +
            "                                when PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS = 50 then 'ICMS40'\r\n" +
            "                                when PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS = 60 then 'ICMS40'\r\n" +
            "                                else 'ICMS00'\r\n" +
            "                            end\r\n" +
            "                    end as GrupoICMS,\r\n" +
            "                    tblprodutos.origem as Orig,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            PERFILCMSSN.SITUACAO_TRIBUTARIA_ICMS\r\n" +
            "                        else /*RN*/\r\n" +
            "                            PERFILCMSRN.SITUACAO_TRIBUTARIA_ICMS\r\n" +
            "                    end as CSTICMS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            cast(ICMSSN.ALIQUOTA_ICMS as numeric(5,2))\r\n" +
            "                        else /*RN*/\r\n" +
            "                            cast(ICMSRN.ALIQUOTA_ICMS as numeric(5,2))\r\n" +
            "                    end as pICMS,\r\n" +
            "                    /*PIS:*/\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            'PISSN'\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 1 then 'PISAliq'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 2 then 'PISAliq'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 5 then 'PISAliq'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 4 then 'PISNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 6 then 'PISNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 7 then 'PISNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 8 then 'PISNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 9 then 'PISNT'\r\n" +
            "                                else 'PISOutr'\r\n" +
            "                            end\r\n" +
            "                    end as GrupoPIS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            49\r\n" +
            "                        else /*RN*/\r\n" +
            "                            tblnewperfil_pis_cofins.situacao_tributaria_pis\r\n" +
            "                    end as CSTPIS,\r\n" +
            "\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 1 then\r\n" +
            "                                    (cast(tblitensboleto.qtde_pecas as numeric(15,4)) * cast(tblitensboleto.precounit as numeric(15,3))) - cast(abs(tblitensboleto.descascitem) as numeric(15,3))\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 2 then\r\n" +
            "                                    (cast(tblitensboleto.qtde_pecas as numeric(15,4)) * cast(tblitensboleto.precounit as numeric(15,3))) - cast(abs(tblitensboleto.descascitem) as numeric(15,3))\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 5 then 0\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 99 then\r\n" +
            "                                    (cast(tblitensboleto.qtde_pecas as numeric(15,4)) * cast(tblitensboleto.precounit as numeric(15,3))) - cast(abs(tblitensboleto.descascitem) as numeric(15,3))\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as vBC_PIS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 1 then tblnewperfil_pis_cofins.aliquota_pis\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 2 then tblnewperfil_pis_cofins.aliquota_pis\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 5 then 0.0065\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 99 then tblnewperfil_pis_cofins.aliquota_pis\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as pPIS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 3 then cast(tblitensboleto.qtde_pecas as numeric(15,4))\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 99 then cast(tblitensboleto.qtde_pecas as numeric(15,4))\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as qBCProd_PIS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 3 then tblnewperfil_pis_cofins.aliquota_pis\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_pis = 99 then tblnewperfil_pis_cofins.aliquota_pis\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as vAliqProd_PIS,\r\n" +
            "                    /*PISST: não implementado*/\r\n" +
            "                    /*COFINS:*/\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            'COFINSSN'\r\n" +
            "                        else -- RN\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 1 then 'COFINSAliq'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 2 then 'COFINSAliq'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 5 then 'COFINSAliq'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 4 then 'COFINSNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 6 then 'COFINSNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 7 then 'COFINSNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 8 then 'COFINSNT'\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 9 then 'COFINSNT'\r\n" +
            "                                else 'COFINSOutr'\r\n" +
            "                            end\r\n" +
            "                    end as GrupoCOFINS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            49\r\n" +
            "                        else /*RN*/\r\n" +
            "                            tblnewperfil_pis_cofins.situacao_tributaria_cofins\r\n" +
            "                    end as CSTCOFINS,\r\n" +
            "\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 1 then\r\n" +
            "                                    (cast(tblitensboleto.qtde_pecas as numeric(15,4)) * cast(tblitensboleto.precounit as numeric(15,3))) - cast(abs(tblitensboleto.descascitem) as numeric(15,3))\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 2 then\r\n" +
            "                                    (cast(tblitensboleto.qtde_pecas as numeric(15,4)) * cast(tblitensboleto.precounit as numeric(15,3))) - cast(abs(tblitensboleto.descascitem) as numeric(15,3))\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 5 then 0\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 99 then\r\n" +
            "                                    (cast(tblitensboleto.qtde_pecas as numeric(15,4)) * cast(tblitensboleto.precounit as numeric(15,3))) - cast(abs(tblitensboleto.descascitem) as numeric(15,3))\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as vBC_Cofins,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 1 then tblnewperfil_pis_cofins.aliquota_cofins\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 2 then tblnewperfil_pis_cofins.aliquota_cofins\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 5 then 0.03\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 99 then tblnewperfil_pis_cofins.aliquota_cofins\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as pCOFINS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 3 then cast(tblitensboleto.qtde_pecas as numeric(15,4))\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 99 then cast(tblitensboleto.qtde_pecas as numeric(15,4))\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as qBCProd_COFINS,\r\n" +
            "                    case\r\n" +
            "                        when cast(coalesce((tblloja.codigo_regime_tributario), 0) as smallint) <=3 then  /*SN*/\r\n" +
            "                            null\r\n" +
            "                        else /*RN*/\r\n" +
            "                            case\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 3 then tblnewperfil_pis_cofins.aliquota_cofins\r\n" +
            "                                when tblnewperfil_pis_cofins.situacao_tributaria_cofins = 99 then tblnewperfil_pis_cofins.aliquota_cofins\r\n" +
            "                                else null\r\n" +
            "                            end\r\n" +
            "                    end as vAliqProd_COFINS,\r\n" +
            "                    /*COFINSST: não implementado*/\r\n" +
            "                    case\r\n" +
            "                        when tblboleto.desccomercial < 0 then\r\n" +
            "                            cast(abs(tblboleto.desccomercial) as numeric(15,2))\r\n" +
            "                        else\r\n" +
            "                            null\r\n" +
            "                    end as vDescSubTot,\r\n" +
            "                    case\r\n" +
            "                        when tblboleto.desccomercial > 0 then\r\n" +
            "                            cast(abs(tblboleto.desccomercial) as numeric(15,2))\r\n" +
            "                        else\r\n" +
            "                            null\r\n" +
            "                    end as vAcresSubTot,\r\n" +
            "                    0 as vCFeLei12741, /*Atualizar o programa com a nova versão do Rogerio e implementar esse campo*/\r\n" +
            "                    tblboleto.observacao as infCpl\r\n" +
            "                from tblitensboleto\r\n" +
            "                inner join tblboleto on\r\n" +
            "                    tblboleto.chave = tblitensboleto.chave\r\n" +
            "                inner join TBLPRODUTOS on\r\n" +
            "                    tblprodutos.codigo = tblitensboleto.produto\r\n" +
            "                inner join tblloja on\r\n" +
            "                    tblloja.codloja = tblboleto.loja\r\n" +
            "                left outer join TBLNEWNCM_PERFIS on \r\n" +
            "                    TBLNEWNCM_PERFIS.NCM = TBLPRODUTOS.NCM \r\n" +
            "                    and TBLNEWNCM_PERFIS.ORIGEM = TBLPRODUTOS.ORIGEM \r\n" +
            "                left outer join TBLNEWPERFIL_ICMS PERFILCMSRN on\r\n" +
            "                    PERFILCMSRN.CODIGO_PERFIL = TBLNEWNCM_PERFIS.CODIGO_PERFIL_ICMS_RN\r\n" +
            "                left outer join tblnewicms as ICMSRN on\r\n" +
            "                    ICMSRN.codigo_icms = PERFILCMSRN.codigo_icms\r\n" +
            "                left outer join TBLNEWPERFIL_ICMS as PERFILCMSSN on\r\n" +
            "                    PERFILCMSSN.CODIGO_PERFIL = TBLNEWNCM_PERFIS.CODIGO_PERFIL_ICMS_SN\r\n" +
            "                left outer join tblnewicms as ICMSSN on\r\n" +
            "                    ICMSSN.codigo_icms = PERFILCMSSN.codigo_icms\r\n" +
            "                left outer join tblnewperfil_pis_cofins on\r\n" +
            "                    tblnewperfil_pis_cofins.codigo_perfil = TBLNEWNCM_PERFIS.codigo_perfil_piscofins\r\n" +
            "                where\r\n" +
            "                    tblitensboleto.chave = @chave order by tblitensboleto.seq ";
        }

        /// <summary>
        /// The SQL for the payment lines. It unions the boleto's eight payment slots, FORMAPGTO1 to
        /// FORMAPGTO8 with valorpgto1 to valorpgto8, and joins each to tblformapgto by DIGITO. A
        /// slot whose form code has no match in tblformapgto produces no row. A matching slot
        /// produces a row even when its amount is zero.
        /// </summary>
        private String queryMeiosDePagamentoBoleto()
        {
            // Form types map to codes as follows: D gives 01, C, P and V give 02, T gives 03, S
            // gives 04, and any other type gives 99.
            return "select\r\n" +
                            "                                case TIPO\r\n" +
                            "                                    when 'D' then '01'\r\n" +
                            "                                    when 'C' then '02'\r\n" +
                            "                                    when 'P' then '02'\r\n" +
                            "                                    when 'V' then '02'\r\n" +
                            "                                    when 'T' then '03'\r\n" +
                            "                                    when 'S' then '04'\r\n" +
                            "                                    else '99'\r\n" +
                            "                                end cMP,\r\n" +
                            "                                valor as vMP,\r\n" +
                            "                                null as cAdmC\r\n" +
                            "                            from\r\n" +
                            "                            (select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto1 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO1\r\n" +
                            "                            where\r\n" +
                            "                                chave = @chave\r\n" +
                            "\r\n" +
                            "                            union all\r\n" +
                            "\r\n" +
                            "                            select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto2 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO2\r\n" +
                            "                            where   \r\n" +
                            "                                chave = @chave\r\n" +
                            "\r\n" +
                            "                            union all\r\n" +
                            "\r\n" +
                            "                            select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto3 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO3\r\n" +
                            "                            where   \r\n" +
                            "                                chave = @chave\r\n" +
                            "\r\n" +
                            "                            union all\r\n" +
                            "\r\n" +
                            "                            select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto4 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO4\r\n" +
                            "                            where   \r\n" +
                            "                                chave = @chave\r\n" +
                            "\r\n" +
                            "                            union all\r\n" +
                            "\r\n" +
                            "                            select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto5 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO5\r\n" +
                            "                            where   \r\n" +
                            "                                chave = @chave\r\n" +
                            "\r\n" +
                            "                            union all\r\n" +
                            "\r\n" +
                            "                            select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto6 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO6\r\n" +
                            "                            where   \r\n" +
                            "                                chave = @chave\r\n" +
                            "\r\n" +
                            "                            union all\r\n" +
                            "\r\n" +
                            "                            select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto7 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO7\r\n" +
                            "                            where   \r\n" +
                            "                                chave = @chave\r\n" +
                            "\r\n" +
                            "                            union all\r\n" +
                            "\r\n" +
                            "                            select\r\n" +
                            "                                tblformapgto.TIPO,\r\n" +
                            "                                tblboleto.valorpgto8 as valor\r\n" +
                            "                            from tblboleto\r\n" +
                            "                            inner join tblformapgto on tblformapgto.DIGITO = tblboleto.FORMAPGTO8\r\n" +
                            "                            where   \r\n" +
                            "                                chave = @chave)";
        }

        #endregion

        /// <summary>
        /// Appends the sale buffer to cfe.sat, creating the file if it does not exist. The
        /// StreamWriter append constructor writes UTF-8. The file name is concatenated directly to
        /// DiretorioIntegracao, so that setting must end with a path separator. Otherwise the text
        /// lands in a sibling file such as C:\SATcfe.sat.
        /// </summary>
        private void Ret()
        {
            String FileName = "cfe.sat";
            StreamWriter sw = new StreamWriter(Config.DiretorioIntegracao + FileName, true);
            sw.Write(_Conteudo);
            sw.Close();
        }

        /// <summary>
        /// Appends the cancellation line to cfecanc.sat in the same directory, with the same
        /// append, encoding and trailing-separator rules as Ret.
        /// </summary>
        private void RetCanc()
        {
            String FileName = "cfecanc.sat";
            StreamWriter sw = new StreamWriter(Config.DiretorioIntegracao + FileName, true);
            sw.Write(_Conteudo);
            sw.Close();
        }

        /// <summary>
        /// Appends the current buffer to Ret.txt in the integration directory, using the same
        /// append behaviour as Ret.
        /// </summary>
        private void Bkp()
        {
            String FileName = "Ret.txt";
            StreamWriter sw = new StreamWriter(Config.DiretorioIntegracao + FileName, true);
            sw.Write(_Conteudo);
            sw.Close();
        }
    }
}
