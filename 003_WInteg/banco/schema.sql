/* Store database (ATMALOJA.FDB): the tables and columns that Boleto's queries read, and the
   functions strlen and sright in PSQL (the server keeps UDF libraries off). */

set term ^ ;
create function strlen(texto varchar(32765)) returns integer
as
begin
    return char_length(texto);
end^
create function sright(texto varchar(32765), tamanho integer) returns varchar(32765)
as
begin
    return right(texto, tamanho);
end^
set term ; ^

create table tblloja (
    codloja integer not null primary key,
    cnpj varchar(18),
    inscricaoestadual varchar(20),
    codigo_regime_tributario smallint,
    uf char(2)
);

create table tblformapgto (
    digito smallint not null primary key,
    tipo char(1)
);

create table tblboleto (
    modulo_sistema char(1) not null,
    loja integer not null,
    chave integer not null primary key,
    cpf_cnpj varchar(18),
    desccomercial numeric(15,2),
    observacao varchar(500),
    formapgto1 smallint, valorpgto1 numeric(15,2),
    formapgto2 smallint, valorpgto2 numeric(15,2),
    formapgto3 smallint, valorpgto3 numeric(15,2),
    formapgto4 smallint, valorpgto4 numeric(15,2),
    formapgto5 smallint, valorpgto5 numeric(15,2),
    formapgto6 smallint, valorpgto6 numeric(15,2),
    formapgto7 smallint, valorpgto7 numeric(15,2),
    formapgto8 smallint, valorpgto8 numeric(15,2)
);

create table tblprodutos (
    codigo varchar(20) not null primary key,
    codigo_ean varchar(14),
    ncm varchar(8),
    ex_tipi varchar(3) default '' not null,
    origem smallint
);

create table tblitensboleto (
    modulo_sistema char(1) not null,
    loja integer not null,
    chave integer not null,
    seq integer not null,
    produto varchar(20) not null,
    descr_completa varchar(120),
    unidademedida varchar(6),
    qtde_pecas numeric(15,4),
    precounit numeric(15,3),
    precototal numeric(15,2),
    descascitem numeric(15,2) default 0 not null,
    descacspedido numeric(15,2) default 0 not null,
    statusitem char(1),
    primary key (chave, seq)
);

create table tblboletosat (
    chaveboleto integer not null primary key,
    chavecfesat varchar(50),
    qrcode varchar(1000)
);

create table tblnewicms (
    codigo_icms integer not null primary key,
    aliquota_icms numeric(5,2)
);

create table tblnewperfil_icms (
    codigo_perfil integer not null primary key,
    codigo_icms integer,
    situacao_tributaria_icms varchar(3)
);

create table tblnewperfil_pis_cofins (
    codigo_perfil integer not null primary key,
    situacao_tributaria_pis varchar(2),
    aliquota_pis numeric(9,4),
    situacao_tributaria_cofins varchar(2),
    aliquota_cofins numeric(9,4)
);

create table tblnewncm_perfis (
    ncm varchar(8) not null,
    origem smallint not null,
    codigo_perfil_icms_rn integer,
    codigo_perfil_icms_sn integer,
    codigo_perfil_piscofins integer,
    primary key (ncm, origem)
);

create table tblnewibpt_ncm_tributos (
    ncm varchar(8) not null,
    ex_tipi varchar(3) default '' not null,
    uf char(2) not null,
    aliquota_nacional_federal double precision,
    aliquota_importado_federal double precision,
    aliquota_estadual double precision,
    aliquota_municipal double precision,
    primary key (ncm, ex_tipi, uf)
);

create table tblnewtrib_control (
    ibpt_chave varchar(20),
    ibpt_vigencia_inicio timestamp,
    ibpt_vigencia_fim timestamp
);

commit;
