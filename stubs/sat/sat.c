/*
 * Stand-in for the SAT device (CF-e-SAT) and its makers' libraries: one shared library that takes
 * the place of C:\SAT\SAT.dll, Elgin.dll, Dimep.dll, Epson.dll, Sweda.dll and ControlId.dll
 * (Mono dllmap entries in Servico.dll.config point them here). It exports the ten functions the
 * drivers call and answers as a device does, from its input and its state.
 *
 * State (activation code, CNPJ, blocked, last CF-e number, last sale, last fiscal reply, log)
 * lives in the folder named by SAT_STUB_DIR (default /tmp/sat-stub). The taxpayer the device is
 * activated for (name, trade name, address, UF, serial number) comes from sat.cfg beside this
 * library, or from the file named by SAT_STUB_CFG.
 *
 * Each reply is held in a buffer that the library owns until the next call.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

/* ---- growing strings ---------------------------------------------------------------------- */

typedef struct { char *s; size_t n, cap; } texto;

static void tx_add_n(texto *t, const char *s, size_t n)
{
    if (t->n + n + 1 > t->cap) {
        t->cap = (t->n + n + 1) * 2;
        t->s = realloc(t->s, t->cap);
    }
    memcpy(t->s + t->n, s, n);
    t->n += n;
    t->s[t->n] = 0;
}

static void tx_add(texto *t, const char *s) { tx_add_n(t, s, strlen(s)); }

static void tx_fmt(texto *t, const char *fmt, ...)
{
    char buf[4096];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    tx_add(t, buf);
}

/* ---- files and settings ------------------------------------------------------------------- */

static char dir_estado[1024];

static const char *caminho(const char *nome)
{
    static char p[4][1200];
    static int i;
    i = (i + 1) % 4;
    snprintf(p[i], sizeof p[i], "%s/%s", dir_estado, nome);
    return p[i];
}

static char *le_arquivo(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    texto t = {0};
    char buf[8192];
    size_t n;
    tx_add(&t, "");
    while ((n = fread(buf, 1, sizeof buf, f)) > 0) tx_add_n(&t, buf, n);
    fclose(f);
    return t.s;
}

static void grava_arquivo(const char *path, const char *conteudo, const char *modo)
{
    FILE *f = fopen(path, modo);
    if (!f) return;
    fputs(conteudo, f);
    fclose(f);
}

/* Value of "chave=valor" in a settings text; "" when missing. */
static void valor(const char *cfg, const char *chave, char *out, size_t max)
{
    out[0] = 0;
    if (!cfg) return;
    size_t n = strlen(chave);
    for (const char *l = cfg; l && *l; l = strchr(l, '\n') ? strchr(l, '\n') + 1 : NULL) {
        if (strncmp(l, chave, n) == 0 && l[n] == '=') {
            const char *v = l + n + 1;
            size_t k = strcspn(v, "\r\n");
            if (k >= max) k = max - 1;
            memcpy(out, v, k);
            out[k] = 0;
            return;
        }
    }
}

typedef struct {
    char codigo[64], cnpj[32], assinatura_ac[1024];
    int ativado, bloqueado;
    long ultimo_ncfe;
    char ultima_chave[80], ultimo_vcfe[32], ultimo_doc[32], ultima_dest[512];
} estado_t;

typedef struct {
    char xNome[128], xFant[128], xLgr[128], nro[32], xCpl[64], xBairro[64], xMun[64], cUF[8], nserie[16];
} contribuinte_t;

static estado_t est;
static contribuinte_t contrib;

static void carrega(void)
{
    const char *d = getenv("SAT_STUB_DIR");
    snprintf(dir_estado, sizeof dir_estado, "%s", d && *d ? d : "/tmp/sat-stub");
    mkdir(dir_estado, 0755);

    char *s = le_arquivo(caminho("estado.txt"));
    char n[64];
    memset(&est, 0, sizeof est);
    valor(s, "codigo", est.codigo, sizeof est.codigo);
    valor(s, "cnpj", est.cnpj, sizeof est.cnpj);
    valor(s, "assinaturaAC", est.assinatura_ac, sizeof est.assinatura_ac);
    valor(s, "ativado", n, sizeof n); est.ativado = atoi(n);
    valor(s, "bloqueado", n, sizeof n); est.bloqueado = atoi(n);
    valor(s, "ultimoNCFe", n, sizeof n); est.ultimo_ncfe = atol(n);
    valor(s, "ultimaChave", est.ultima_chave, sizeof est.ultima_chave);
    valor(s, "ultimoVCFe", est.ultimo_vcfe, sizeof est.ultimo_vcfe);
    valor(s, "ultimoDoc", est.ultimo_doc, sizeof est.ultimo_doc);
    valor(s, "ultimaDest", est.ultima_dest, sizeof est.ultima_dest);
    free(s);

    char cfgpath[1200];
    const char *c = getenv("SAT_STUB_CFG");
    if (c && *c) {
        snprintf(cfgpath, sizeof cfgpath, "%s", c);
    } else {
        Dl_info info;
        dladdr((void *)carrega, &info);
        snprintf(cfgpath, sizeof cfgpath, "%s", info.dli_fname);
        char *barra = strrchr(cfgpath, '/');
        snprintf(barra ? barra + 1 : cfgpath, sizeof cfgpath - (barra ? barra + 1 - cfgpath : 0), "sat.cfg");
    }
    char *cfg = le_arquivo(cfgpath);
    valor(cfg, "xNome", contrib.xNome, sizeof contrib.xNome);
    valor(cfg, "xFant", contrib.xFant, sizeof contrib.xFant);
    valor(cfg, "xLgr", contrib.xLgr, sizeof contrib.xLgr);
    valor(cfg, "nro", contrib.nro, sizeof contrib.nro);
    valor(cfg, "xCpl", contrib.xCpl, sizeof contrib.xCpl);
    valor(cfg, "xBairro", contrib.xBairro, sizeof contrib.xBairro);
    valor(cfg, "xMun", contrib.xMun, sizeof contrib.xMun);
    valor(cfg, "cUF", contrib.cUF, sizeof contrib.cUF);
    valor(cfg, "nserieSAT", contrib.nserie, sizeof contrib.nserie);
    free(cfg);
}

static void salva(void)
{
    texto t = {0};
    tx_fmt(&t, "codigo=%s\ncnpj=%s\nassinaturaAC=%s\nativado=%d\nbloqueado=%d\nultimoNCFe=%ld\n",
           est.codigo, est.cnpj, est.assinatura_ac, est.ativado, est.bloqueado, est.ultimo_ncfe);
    tx_fmt(&t, "ultimaChave=%s\nultimoVCFe=%s\nultimoDoc=%s\nultimaDest=%s\n",
           est.ultima_chave, est.ultimo_vcfe, est.ultimo_doc, est.ultima_dest);
    grava_arquivo(caminho("estado.txt"), t.s, "w");
    free(t.s);
}

static void agora(char *data, char *hora, char *stamp)
{
    time_t t = time(NULL);
    struct tm tm;
    localtime_r(&t, &tm);
    if (data) strftime(data, 16, "%Y%m%d", &tm);
    if (hora) strftime(hora, 16, "%H%M%S", &tm);
    if (stamp) strftime(stamp, 16, "%Y%m%d%H%M%S", &tm);
}

static void registra(const char *comando, int sessao, const char *codigo_ret)
{
    char stamp[16];
    agora(NULL, NULL, stamp);
    texto t = {0};
    tx_fmt(&t, "%s %s sessao %d: %s\n", stamp, comando, sessao, codigo_ret);
    grava_arquivo(caminho("log.txt"), t.s, "a");
    free(t.s);
}

/* ---- reply buffer owned by the library ---------------------------------------------------- */

static texto resposta;

static const char *responde(const char *comando, int sessao, const char *cod, const char *fmt, ...)
{
    char buf[2048];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    resposta.n = 0;
    tx_fmt(&resposta, "%d|%s|%s", sessao, cod, buf);
    registra(comando, sessao, cod);
    return resposta.s;
}

/* Checks the activation code of command prefix pp ("06" for a sale...). NULL when it passes. */
static const char *confere(const char *comando, int sessao, const char *pp, const char *codigo)
{
    char cod[8];
    if (!est.ativado) {
        snprintf(cod, sizeof cod, "%s002", pp);
        return responde(comando, sessao, cod, "SAT ainda nao ativado.|||");
    }
    if (!codigo || strcmp(codigo, est.codigo) != 0) {
        snprintf(cod, sizeof cod, "%s001", pp);
        return responde(comando, sessao, cod, "Codigo de ativacao invalido.|||");
    }
    return NULL;
}

/* ---- base64 --------------------------------------------------------------------------------- */

static const char b64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static void base64(texto *t, const unsigned char *d, size_t n)
{
    for (size_t i = 0; i < n; i += 3) {
        unsigned v = d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        char q[5] = { b64[v >> 18 & 63], b64[v >> 12 & 63], i + 1 < n ? b64[v >> 6 & 63] : '=', i + 2 < n ? b64[v & 63] : '=', 0 };
        tx_add(t, q);
    }
}

/* Stand-in signature: base64 of a 32-byte FNV-1a digest chain over the signed text. */
static void assina(texto *t, const char *dados)
{
    unsigned char d[32];
    uint64_t h = 1469598103934665603ULL;
    for (int r = 0; r < 4; r++) {
        for (const char *p = dados; *p; p++) h = (h ^ (unsigned char)*p) * 1099511628211ULL;
        h = (h ^ r) * 1099511628211ULL;
        for (int k = 0; k < 8; k++) d[r * 8 + k] = h >> (8 * k);
    }
    base64(t, d, sizeof d);
}

/* ---- XML of the sale, as SAT.SerializaXml writes it ------------------------------------------ */

/* Content of the first <tag>...</tag> in [ini, fim); "" when missing. */
static void conteudo(const char *ini, const char *fim, const char *tag, char *out, size_t max)
{
    char a[64], f[64];
    snprintf(a, sizeof a, "<%s>", tag);
    snprintf(f, sizeof f, "</%s>", tag);
    out[0] = 0;
    const char *p = strstr(ini, a);
    if (!p || (fim && p >= fim)) return;
    p += strlen(a);
    const char *q = strstr(p, f);
    if (!q) return;
    size_t n = q - p < (long)max - 1 ? (size_t)(q - p) : max - 1;
    memcpy(out, p, n);
    out[n] = 0;
}

/* Pointers to the first <tag ...> block: from its '<' to just past its end tag. */
static int bloco(const char *ini, const char *tag, const char **b, const char **e)
{
    char a[64], f[64];
    snprintf(a, sizeof a, "<%s", tag);
    snprintf(f, sizeof f, "</%s>", tag);
    const char *p = ini;
    while ((p = strstr(p, a)) != NULL) {
        char c = p[strlen(a)];
        if (c == '>' || c == ' ' || c == '/') break;
        p++;
    }
    if (!p) return 0;
    const char *q = strchr(p, '>');
    if (q && q[-1] == '/') { *b = p; *e = q + 1; return 1; }
    q = strstr(p, f);
    if (!q) return 0;
    *b = p;
    *e = q + strlen(f);
    return 1;
}

static long centavos(const char *v)
{
    return *v ? (long)(atof(v) * 100 + (atof(v) < 0 ? -0.5 : 0.5)) : 0;
}

static void valor2(char *out, long c)
{
    sprintf(out, "%s%ld.%02ld", c < 0 ? "-" : "", labs(c) / 100, labs(c) % 100);
}

static void elemento(texto *t, const char *tag, const char *v)
{
    if (*v) tx_fmt(t, "<%s>%s</%s>", tag, v, tag);
}

static void monta_chave(char *chave, const char *dEmi, long ncfe, const char *cnf)
{
    char base[64];
    snprintf(base, sizeof base, "%2.2s%4.4s%14.14s59%9.9s%06ld%6.6s", contrib.cUF, dEmi + 2, est.cnpj, contrib.nserie, ncfe % 1000000, cnf);
    int soma = 0, peso = 2;
    for (int i = (int)strlen(base) - 1; i >= 0; i--) {
        soma += (base[i] - '0') * peso;
        peso = peso == 9 ? 2 : peso + 1;
    }
    int resto = soma % 11;
    sprintf(chave, "%s%d", base, resto < 2 ? 0 : 11 - resto);
}

static void ide_emit(texto *x, const char *cnf, const char *dEmi, const char *hEmi, const char *chave,
                     const char *cnpj_sh, const char *signac, const char *assinatura, const char *caixa, int canc)
{
    tx_fmt(x, "<ide><cUF>%s</cUF><cNF>%s</cNF><mod>59</mod><nserieSAT>%s</nserieSAT><nCFe>%06ld</nCFe>"
              "<dEmi>%s</dEmi><hEmi>%s</hEmi><cDV>%c</cDV>%s<CNPJ>%s</CNPJ><signAC>%s</signAC>"
              "<assinaturaQRCODE>%s</assinaturaQRCODE><numeroCaixa>%s</numeroCaixa></ide>",
           contrib.cUF, cnf, contrib.nserie, est.ultimo_ncfe % 1000000, dEmi, hEmi, chave[43],
           canc ? "" : "<tpAmb>2</tpAmb>", cnpj_sh, signac, assinatura, caixa);
}

static void emitente(texto *x, const char *ie, const char *im, const char *resto)
{
    tx_fmt(x, "<emit><CNPJ>%s</CNPJ><xNome>%s</xNome>", est.cnpj, contrib.xNome);
    elemento(x, "xFant", contrib.xFant);
    tx_add(x, "<enderEmit>");
    elemento(x, "xLgr", contrib.xLgr);
    elemento(x, "nro", contrib.nro);
    elemento(x, "xCpl", contrib.xCpl);
    elemento(x, "xBairro", contrib.xBairro);
    elemento(x, "xMun", contrib.xMun);
    tx_add(x, "</enderEmit>");
    elemento(x, "IE", ie);
    elemento(x, "IM", im);
    tx_fmt(x, "%s</emit>", resto);
}

static const char *fiscal(const char *comando, int sessao, const char *cod, const char *msg, texto *xml,
                          const char *stamp, const char *chave, const char *vcfe, const char *doc, const char *assinatura)
{
    texto r = {0};
    tx_fmt(&r, "%d|%s|0000|%s|||", sessao, cod, msg);
    base64(&r, (const unsigned char *)xml->s, xml->n);
    tx_fmt(&r, "|%s|CFe%s|%s|%s|%s", stamp, chave, vcfe, doc, assinatura);
    resposta.n = 0;
    tx_add(&resposta, r.s);
    free(r.s);
    grava_arquivo(caminho("ultima_sessao_fiscal.txt"), resposta.s, "w");
    registra(comando, sessao, cod);
    return resposta.s;
}

/* ---- exported commands ------------------------------------------------------------------------ */

const char *AtivarSAT(int sessao, int subComando, const char *codigo, const char *cnpj, const char *cUF)
{
    (void)subComando; (void)cUF;
    carrega();
    if (est.ativado)
        return strcmp(codigo ? codigo : "", est.codigo) != 0
            ? responde("AtivarSAT", sessao, "04001", "Codigo de ativacao invalido.|||")
            : responde("AtivarSAT", sessao, "04003", "SAT ja ativado.|||");
    snprintf(est.codigo, sizeof est.codigo, "%s", codigo ? codigo : "");
    snprintf(est.cnpj, sizeof est.cnpj, "%s", cnpj ? cnpj : "");
    est.ativado = 1;
    salva();
    return responde("AtivarSAT", sessao, "04000", "Ativado corretamente.|||");
}

const char *ConsultarSAT(int sessao)
{
    carrega();
    return responde("ConsultarSAT", sessao, "08000", "SAT em operacao.|||");
}

const char *ConsultarStatusOperacional(int sessao, const char *codigo)
{
    carrega();
    const char *r = confere("ConsultarStatusOperacional", sessao, "10", codigo);
    if (r) return r;
    char stamp[16];
    agora(NULL, NULL, stamp);
    return responde("ConsultarStatusOperacional", sessao, "10000",
                    "Resposta com Sucesso.|||%s|%s|%s|%s|%06ld|%s", contrib.nserie, est.cnpj, stamp,
                    est.ultima_chave[0] ? est.ultima_chave : "", est.ultimo_ncfe % 1000000,
                    est.bloqueado ? "BLOQUEADO" : "DESBLOQUEADO");
}

const char *EnviarDadosVenda(int sessao, const char *codigo, const char *dados)
{
    carrega();
    const char *r = confere("EnviarDadosVenda", sessao, "06", codigo);
    if (r) return r;
    if (est.bloqueado)
        return responde("EnviarDadosVenda", sessao, "06006", "SAT bloqueado pelo contribuinte.|||");
    const char *ib, *ie;
    if (!dados || !bloco(dados, "infCFe", &ib, &ie))
        return responde("EnviarDadosVenda", sessao, "06010", "Erro de validacao do conteudo: infCFe ausente.|||");

    char dEmi[16], hEmi[16], stamp[16], cnf[8], chave[64];
    agora(dEmi, hEmi, stamp);
    snprintf(cnf, sizeof cnf, "%06ld", (long)((time(NULL) ^ (sessao * 7919L)) % 1000000));
    est.ultimo_ncfe++;
    monta_chave(chave, dEmi, est.ultimo_ncfe, cnf);

    char cnpj_sh[32], signac[512], caixa[16], ie_emit[32], im[32], regtrib[8], indrat[8];
    const char *b, *e;
    bloco(ib, "ide", &b, &e);
    conteudo(b, e, "CNPJ", cnpj_sh, sizeof cnpj_sh);
    conteudo(b, e, "signAC", signac, sizeof signac);
    conteudo(b, e, "numeroCaixa", caixa, sizeof caixa);
    bloco(ib, "emit", &b, &e);
    conteudo(b, e, "IE", ie_emit, sizeof ie_emit);
    conteudo(b, e, "IM", im, sizeof im);
    conteudo(b, e, "cRegTribISSQN", regtrib, sizeof regtrib);
    conteudo(b, e, "indRatISSQN", indrat, sizeof indrat);

    char cpf[32], cnpj_dest[32], doc[32];
    const char *db = NULL, *de = NULL;
    cpf[0] = cnpj_dest[0] = 0;
    if (bloco(ib, "dest", &db, &de)) {
        conteudo(db, de, "CPF", cpf, sizeof cpf);
        conteudo(db, de, "CNPJ", cnpj_dest, sizeof cnpj_dest);
    }
    snprintf(doc, sizeof doc, "%s%s", cpf, cnpj_dest);

    /* Items: each prod gets vProd = qCom x vUnCom after vUnCom. */
    texto dets = {0};
    tx_add(&dets, "");
    long tot_prod = 0, tot_desc = 0, tot_outro = 0;
    const char *p = ib;
    while (bloco(p, "det", &b, &e) && b < ie) {
        char q[32], v[32], vd[32], vo[32], vp[32];
        conteudo(b, e, "qCom", q, sizeof q);
        conteudo(b, e, "vUnCom", v, sizeof v);
        conteudo(b, e, "vDesc", vd, sizeof vd);
        conteudo(b, e, "vOutro", vo, sizeof vo);
        long c = (long)(atof(q) * atof(v) * 100 + 0.5);
        valor2(vp, c);
        tot_prod += c;
        tot_desc += centavos(vd);
        tot_outro += centavos(vo);
        const char *fimv = strstr(b, "</vUnCom>");
        if (fimv && fimv < e) {
            fimv += strlen("</vUnCom>");
            tx_add_n(&dets, b, fimv - b);
            tx_fmt(&dets, "<vProd>%s</vProd>", vp);
            tx_add_n(&dets, fimv, e - fimv);
        } else {
            tx_add_n(&dets, b, e - b);
        }
        p = e;
    }

    /* Totals. */
    char desc_sub[32], acres_sub[32], lei[32], s_prod[32], s_desc[32], s_outro[32], s_cfe[32], s_troco[32];
    desc_sub[0] = acres_sub[0] = lei[0] = 0;
    const char *tb = NULL, *te = NULL;
    if (bloco(ib, "total", &tb, &te)) {
        conteudo(tb, te, "vDescSubtot", desc_sub, sizeof desc_sub);
        conteudo(tb, te, "vAcresSubtot", acres_sub, sizeof acres_sub);
        conteudo(tb, te, "vCFeLei12741", lei, sizeof lei);
    }
    long vcfe = tot_prod - tot_desc + tot_outro - centavos(desc_sub) + centavos(acres_sub);
    valor2(s_prod, tot_prod);
    valor2(s_desc, tot_desc);
    valor2(s_outro, tot_outro);
    valor2(s_cfe, vcfe);

    /* Payments. */
    long pago = 0;
    const char *pb, *pe;
    texto mps = {0};
    tx_add(&mps, "");
    if (bloco(ib, "pgto", &pb, &pe)) {
        p = pb;
        while (bloco(p, "MP", &b, &e) && b < pe) {
            char vmp[32];
            conteudo(b, e, "vMP", vmp, sizeof vmp);
            pago += centavos(vmp);
            tx_add_n(&mps, b, e - b);
            p = e;
        }
    }
    valor2(s_troco, pago - vcfe);

    texto qr = {0}, assinatura = {0};
    tx_fmt(&qr, "%s|%s%s|%s|%s", chave, dEmi, hEmi, s_cfe, doc);
    assina(&assinatura, qr.s);

    /* The completed CF-e. */
    texto x = {0};
    tx_fmt(&x, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CFe><infCFe Id=\"CFe%s\" versao=\"0.07\" versaoDadosEnt=\"0.07\" versaoSB=\"010000\">", chave);
    ide_emit(&x, cnf, dEmi, hEmi, chave, cnpj_sh, signac, assinatura.s, caixa, 0);
    char resto[128];
    snprintf(resto, sizeof resto, "%s%s%s%s%s%s",
             *regtrib ? "<cRegTribISSQN>" : "", regtrib, *regtrib ? "</cRegTribISSQN>" : "",
             *indrat ? "<indRatISSQN>" : "", indrat, *indrat ? "</indRatISSQN>" : "");
    emitente(&x, ie_emit, im, resto);
    if (db) tx_add_n(&x, db, de - db); else tx_add(&x, "<dest/>");
    tx_add(&x, dets.s);
    tx_fmt(&x, "<total><ICMSTot><vICMS>0.00</vICMS><vProd>%s</vProd><vDesc>%s</vDesc><vPIS>0.00</vPIS><vCOFINS>0.00</vCOFINS>"
               "<vPISST>0.00</vPISST><vCOFINSST>0.00</vCOFINSST><vOutro>%s</vOutro></ICMSTot><vCFe>%s</vCFe>",
           s_prod, s_desc, s_outro, s_cfe);
    if (*desc_sub || *acres_sub) {
        tx_add(&x, "<DescAcrEntr>");
        elemento(&x, "vDescSubtot", desc_sub);
        elemento(&x, "vAcresSubtot", acres_sub);
        tx_add(&x, "</DescAcrEntr>");
    }
    elemento(&x, "vCFeLei12741", lei);
    tx_fmt(&x, "</total><pgto>%s<vTroco>%s</vTroco></pgto>", mps.s, s_troco);
    const char *ab, *ae;
    if (bloco(ib, "infAdic", &ab, &ae)) tx_add_n(&x, ab, ae - ab);
    tx_add(&x, "</infCFe></CFe>");

    snprintf(est.ultima_chave, sizeof est.ultima_chave, "CFe%s", chave);
    snprintf(est.ultimo_vcfe, sizeof est.ultimo_vcfe, "%s", s_cfe);
    snprintf(est.ultimo_doc, sizeof est.ultimo_doc, "%s", doc);
    est.ultima_dest[0] = 0;
    if (db && (size_t)(de - db) < sizeof est.ultima_dest) { memcpy(est.ultima_dest, db, de - db); est.ultima_dest[de - db] = 0; }
    salva();
    grava_arquivo(caminho("ultima_venda.xml"), x.s, "w");

    r = fiscal("EnviarDadosVenda", sessao, "06000", "Emitido com sucesso + conteudo notas.", &x, stamp, chave, s_cfe, doc, assinatura.s);
    free(dets.s); free(mps.s); free(qr.s); free(assinatura.s); free(x.s);
    return r;
}

const char *CancelarUltimaVenda(int sessao, const char *codigo, const char *chave, const char *dados)
{
    carrega();
    const char *r = confere("CancelarUltimaVenda", sessao, "07", codigo);
    if (r) return r;
    if (!est.ultima_chave[0] || !chave || strcmp(chave, est.ultima_chave) != 0)
        return responde("CancelarUltimaVenda", sessao, "07007", "Chave de acesso invalida: nao e a ultima venda.|||");

    char cnpj_sh[32], signac[512], caixa[16];
    cnpj_sh[0] = signac[0] = caixa[0] = 0;
    const char *b, *e;
    if (dados && bloco(dados, "ide", &b, &e)) {
        conteudo(b, e, "CNPJ", cnpj_sh, sizeof cnpj_sh);
        conteudo(b, e, "signAC", signac, sizeof signac);
        conteudo(b, e, "numeroCaixa", caixa, sizeof caixa);
    }

    char dEmi[16], hEmi[16], stamp[16], cnf[8], nova[64];
    agora(dEmi, hEmi, stamp);
    snprintf(cnf, sizeof cnf, "%06ld", (long)((time(NULL) ^ (sessao * 104729L)) % 1000000));
    est.ultimo_ncfe++;
    monta_chave(nova, dEmi, est.ultimo_ncfe, cnf);

    texto qr = {0}, assinatura = {0};
    tx_fmt(&qr, "%s|%s%s|%s|%s", nova, dEmi, hEmi, est.ultimo_vcfe, est.ultimo_doc);
    assina(&assinatura, qr.s);

    texto x = {0};
    tx_fmt(&x, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CFeCanc><infCFe Id=\"CFe%s\" chCanc=\"%s\" versao=\"0.07\">"
               "<dEmi>%s</dEmi><hEmi>%s</hEmi>", nova, est.ultima_chave, dEmi, hEmi);
    ide_emit(&x, cnf, dEmi, hEmi, nova, cnpj_sh, signac, assinatura.s, caixa, 1);
    emitente(&x, "", "", "");
    tx_add(&x, est.ultima_dest[0] ? est.ultima_dest : "<dest/>");
    tx_fmt(&x, "<total><vCFe>%s</vCFe></total><infAdic/></infCFe></CFeCanc>", est.ultimo_vcfe);

    char vcfe[32], doc[32];
    snprintf(vcfe, sizeof vcfe, "%s", est.ultimo_vcfe);
    snprintf(doc, sizeof doc, "%s", est.ultimo_doc);
    est.ultima_chave[0] = 0;
    salva();
    r = fiscal("CancelarUltimaVenda", sessao, "07000", "Cupom cancelado com sucesso + conteudo CF-eSAT cancelado.", &x, stamp, nova, vcfe, doc, assinatura.s);
    free(qr.s); free(assinatura.s); free(x.s);
    return r;
}

const char *AssociarAssinatura(int sessao, const char *codigo, const char *cnpj, const char *assinatura)
{
    carrega();
    const char *r = confere("AssociarAssinatura", sessao, "13", codigo);
    if (r) return r;
    snprintf(est.assinatura_ac, sizeof est.assinatura_ac, "%s", assinatura ? assinatura : "");
    salva();
    return responde("AssociarAssinatura", sessao, "13000", "Assinatura do AC Registrada para %s.|||", cnpj ? cnpj : "");
}

const char *ExtrairLogs(int sessao, const char *codigo)
{
    carrega();
    const char *r = confere("ExtrairLogs", sessao, "15", codigo);
    if (r) return r;
    registra("ExtrairLogs", sessao, "15000");
    char *log = le_arquivo(caminho("log.txt"));
    resposta.n = 0;
    tx_fmt(&resposta, "%d|15000|Transferencia completa.|||", sessao);
    base64(&resposta, (const unsigned char *)(log ? log : ""), log ? strlen(log) : 0);
    free(log);
    return resposta.s;
}

const char *BloquearSAT(int sessao, const char *codigo)
{
    carrega();
    const char *r = confere("BloquearSAT", sessao, "16", codigo);
    if (r) return r;
    est.bloqueado = 1;
    salva();
    return responde("BloquearSAT", sessao, "16000", "Equipamento SAT bloqueado com sucesso.|||");
}

const char *DesbloquearSAT(int sessao, const char *codigo)
{
    carrega();
    const char *r = confere("DesbloquearSAT", sessao, "17", codigo);
    if (r) return r;
    est.bloqueado = 0;
    salva();
    return responde("DesbloquearSAT", sessao, "17000", "Equipamento SAT desbloqueado com sucesso.|||");
}

const char *ConsultarUltimaSessaoFiscal(int sessao, const char *codigo)
{
    carrega();
    const char *r = confere("ConsultarUltimaSessaoFiscal", sessao, "11", codigo);
    if (r) return r;
    char *ultima = le_arquivo(caminho("ultima_sessao_fiscal.txt"));
    if (!ultima) return responde("ConsultarUltimaSessaoFiscal", sessao, "11003", "Nenhuma sessao fiscal registrada.|||");
    registra("ConsultarUltimaSessaoFiscal", sessao, "ultima");
    resposta.n = 0;
    tx_add(&resposta, ultima);
    free(ultima);
    return resposta.s;
}
