/*
 * Stand-in for the printer maker's InterfaceEpsonNF library, under both name sets the SATLib
 * classes call (EPSON_* for Epson, unprefixed for Elgin). IniciaPorta opens the port, here a file
 * path, for appending; the text calls write their text; EPSON_SAT_Imprimir and
 * EPSON_SAT_Imprimir_Cancelamento write the XML file they are given (and the sale's QR text);
 * the guillotine and drawer calls write a marker; FechaPorta closes. Each call returns 1 on
 * success and 0 when the port is not open or the file cannot be read.
 */
#include <stdio.h>
#include <stdlib.h>

static FILE *porta;
static int taxa;

static int escreve(const char *texto)
{
    if (!porta || !texto) return 0;
    fputs(texto, porta);
    fflush(porta);
    return 1;
}

static int escreve_arquivo(const char *caminho)
{
    if (!porta || !caminho) return 0;
    FILE *f = fopen(caminho, "rb");
    if (!f) return 0;
    char buf[8192];
    size_t n;
    while ((n = fread(buf, 1, sizeof buf, f)) > 0) fwrite(buf, 1, n, porta);
    fclose(f);
    fputs("\n", porta);
    fflush(porta);
    return 1;
}

int EPSON_ConfiguraTaxaSerial(int t) { taxa = t; return t > 0; }

int EPSON_IniciaPorta(const char *caminho)
{
    if (porta || !caminho) return 0;
    porta = fopen(caminho, "ab");
    if (porta) fprintf(porta, "[porta aberta a %d bps]\n", taxa);
    return porta != NULL;
}

int EPSON_FechaPorta(void)
{
    if (!porta) return 0;
    fclose(porta);
    porta = NULL;
    return 1;
}

int EPSON_ImprimeTexto(const char *texto) { return escreve(texto); }

int EPSON_ImprimeTextoTag(const char *texto) { return escreve(texto) && escreve("\n"); }

int EPSON_AcionaGuilhotina(int tipo) { (void)tipo; return escreve("[guilhotina]\n"); }

int EPSON_AcionaGaveta(void) { return escreve("[gaveta]\n"); }

int EPSON_SAT_Imprimir(const char *xml, const char *tipo)
{
    (void)tipo;
    return escreve_arquivo(xml);
}

int EPSON_SAT_Imprimir_Cancelamento(const char *xml, const char *qrcode_venda, const char *teste)
{
    (void)teste;
    return escreve_arquivo(xml) && escreve("QRCode da venda: ") && escreve(qrcode_venda) && escreve("\n");
}

int ConfiguraTaxaSerial(int t) { return EPSON_ConfiguraTaxaSerial(t); }
int IniciaPorta(const char *caminho) { return EPSON_IniciaPorta(caminho); }
int FechaPorta(void) { return EPSON_FechaPorta(); }
int ImprimeTexto(const char *texto) { return EPSON_ImprimeTexto(texto); }
int ImprimeTextoTag(const char *texto) { return EPSON_ImprimeTextoTag(texto); }
int AcionaGuilhotina(int tipo) { return EPSON_AcionaGuilhotina(tipo); }
