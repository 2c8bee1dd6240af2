/*
 * Stand-in for the Windows spooler (winspool.drv) calls that RawPrinterHelper makes. Each raw job
 * is appended, byte for byte, to a file named after the printer in the folder named by
 * SPOOL_STUB_DIR (default /tmp/spool-stub). A printer name holding '/' cannot be opened.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char caminho[1200]; FILE *f; } impressora;

int OpenPrinterA(const char *nome, impressora **h, void *padrao)
{
    (void)padrao;
    const char *d = getenv("SPOOL_STUB_DIR");
    if (!nome || !*nome || strchr(nome, '/')) return 0;
    impressora *p = calloc(1, sizeof *p);
    mkdir(d && *d ? d : "/tmp/spool-stub", 0755);
    snprintf(p->caminho, sizeof p->caminho, "%s/%s", d && *d ? d : "/tmp/spool-stub", nome);
    *h = p;
    return 1;
}

int StartDocPrinterA(impressora *p, int nivel, void *docinfo)
{
    (void)nivel; (void)docinfo;
    if (!p || p->f) return 0;
    p->f = fopen(p->caminho, "ab");
    return p->f != NULL;
}

int StartPagePrinter(impressora *p) { return p && p->f; }

int WritePrinter(impressora *p, const void *dados, int n, int *escritos)
{
    *escritos = 0;
    if (!p || !p->f) return 0;
    *escritos = (int)fwrite(dados, 1, n, p->f);
    return *escritos == n;
}

int EndPagePrinter(impressora *p) { return p && p->f; }

int EndDocPrinter(impressora *p)
{
    if (!p || !p->f) return 0;
    fclose(p->f);
    p->f = NULL;
    return 1;
}

int ClosePrinter(impressora *p)
{
    if (!p) return 0;
    if (p->f) fclose(p->f);
    free(p);
    return 1;
}
