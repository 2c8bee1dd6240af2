/* Example data for store 1 (normal tax regime, SP): sale 1001 with items in the ICMS00/ICMS40,
   PISAliq/PISNT/PISOutr and COFINSAliq/COFINSNT/COFINSOutr groups, a subtotal discount, payments
   in two slots, IBPT rates in force today and the sale's tblboletosat row. */

insert into tblloja (codloja, cnpj, inscricaoestadual, codigo_regime_tributario, uf)
    values (1, '11111111000191', '111111111111', 4, 'SP');

insert into tblformapgto (digito, tipo) values (1, 'D');
insert into tblformapgto (digito, tipo) values (2, 'C');
insert into tblformapgto (digito, tipo) values (3, 'T');
insert into tblformapgto (digito, tipo) values (4, 'S');
insert into tblformapgto (digito, tipo) values (5, 'X');

insert into tblnewicms (codigo_icms, aliquota_icms) values (1, 18.00);
insert into tblnewicms (codigo_icms, aliquota_icms) values (2, 0.00);
insert into tblnewicms (codigo_icms, aliquota_icms) values (3, 2.56);

insert into tblnewperfil_icms (codigo_perfil, codigo_icms, situacao_tributaria_icms) values (1, 1, '00');
insert into tblnewperfil_icms (codigo_perfil, codigo_icms, situacao_tributaria_icms) values (2, 2, '40');
insert into tblnewperfil_icms (codigo_perfil, codigo_icms, situacao_tributaria_icms) values (3, 2, '102');
insert into tblnewperfil_icms (codigo_perfil, codigo_icms, situacao_tributaria_icms) values (4, 3, '900');

insert into tblnewperfil_pis_cofins (codigo_perfil, situacao_tributaria_pis, aliquota_pis, situacao_tributaria_cofins, aliquota_cofins)
    values (1, '01', 0.0165, '01', 0.0760);
insert into tblnewperfil_pis_cofins (codigo_perfil, situacao_tributaria_pis, aliquota_pis, situacao_tributaria_cofins, aliquota_cofins)
    values (2, '04', null, '04', null);
insert into tblnewperfil_pis_cofins (codigo_perfil, situacao_tributaria_pis, aliquota_pis, situacao_tributaria_cofins, aliquota_cofins)
    values (3, '03', 0.1200, '03', 0.5500);

insert into tblprodutos (codigo, codigo_ean, ncm, ex_tipi, origem) values ('7891000100103', '7891000100103', '09012100', '', 0);
insert into tblprodutos (codigo, codigo_ean, ncm, ex_tipi, origem) values ('7896000200201', '7896000200201', '17019900', '', 0);
insert into tblprodutos (codigo, codigo_ean, ncm, ex_tipi, origem) values ('7894900011517', '7894900011517', '22021000', '', 2);

insert into tblnewncm_perfis (ncm, origem, codigo_perfil_icms_rn, codigo_perfil_icms_sn, codigo_perfil_piscofins) values ('09012100', 0, 1, 3, 1);
insert into tblnewncm_perfis (ncm, origem, codigo_perfil_icms_rn, codigo_perfil_icms_sn, codigo_perfil_piscofins) values ('17019900', 0, 2, 3, 2);
insert into tblnewncm_perfis (ncm, origem, codigo_perfil_icms_rn, codigo_perfil_icms_sn, codigo_perfil_piscofins) values ('22021000', 2, 1, 4, 3);

insert into tblnewibpt_ncm_tributos (ncm, ex_tipi, uf, aliquota_nacional_federal, aliquota_importado_federal, aliquota_estadual, aliquota_municipal)
    values ('09012100', '', 'SP', 13.45, 15.45, 18.00, 0.00);
insert into tblnewibpt_ncm_tributos (ncm, ex_tipi, uf, aliquota_nacional_federal, aliquota_importado_federal, aliquota_estadual, aliquota_municipal)
    values ('17019900', '', 'SP', 11.20, 13.20, 7.00, 0.00);
insert into tblnewibpt_ncm_tributos (ncm, ex_tipi, uf, aliquota_nacional_federal, aliquota_importado_federal, aliquota_estadual, aliquota_municipal)
    values ('22021000', '', 'SP', 20.00, 30.00, 12.00, 0.00);

insert into tblnewtrib_control (ibpt_chave, ibpt_vigencia_inicio, ibpt_vigencia_fim)
    values ('26.2.A', dateadd(-30 day to current_timestamp), dateadd(365 day to current_timestamp));

insert into tblboleto (modulo_sistema, loja, chave, cpf_cnpj, desccomercial, observacao, formapgto1, valorpgto1, formapgto2, valorpgto2)
    values ('V', 1, 1001, '12345678909', -1.00, 'Obrigado pela preferencia', 1, 35.00, 3, 15.80);

insert into tblitensboleto (modulo_sistema, loja, chave, seq, produto, descr_completa, unidademedida, qtde_pecas, precounit, precototal, descascitem, descacspedido, statusitem)
    values ('V', 1, 1001, 1, '7891000100103', 'CAFÉ TORRADO 500G', 'UN', 2, 15.90, 31.80, 0, 0, null);
insert into tblitensboleto (modulo_sistema, loja, chave, seq, produto, descr_completa, unidademedida, qtde_pecas, precounit, precototal, descascitem, descacspedido, statusitem)
    values ('V', 1, 1001, 2, '7896000200201', 'AÇÚCAR CRISTAL 1KG', 'KG', 1, 4.99, 4.99, -0.49, 0, null);
insert into tblitensboleto (modulo_sistema, loja, chave, seq, produto, descr_completa, unidademedida, qtde_pecas, precounit, precototal, descascitem, descacspedido, statusitem)
    values ('V', 1, 1001, 3, '7894900011517', 'REFRIGERANTE 2L', 'UN', 3, 3.50, 10.50, 0, 0, null);

insert into tblboletosat (chaveboleto, chavecfesat, qrcode)
    values (1001, '35261211111111000191599000040190000011464385',
            '35261211111111000191599000040190000011464385|20261213105936|45.80|12345678909|XHxVPDVCs/VIMb3P+UUMQN3z2usPyZ7WS/pwYCga/Ic=');

commit;
