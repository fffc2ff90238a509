/*
 * ericapi.c - Stand-in (Attrappe) fuer ERiC, die native Bibliothek der
 * Steuerverwaltung, fuer Entwicklung und Tests. Dies ist NICHT das echte ERiC:
 * keine Schema-/Plausibilitaetspruefung, keine Verschluesselung, kein Versand.
 *
 * Die Funktionen folgen dem Vorbild der oeffentlichen C-Schnittstelle von ERiC,
 * soweit EricLib (ElsterLib) sie nutzt:
 *  - EricInitialisiere/EricBeende, Rueckgabepuffer, EricHoleFehlerText
 *  - EricHoleFinanzaemter/EricHoleFinanzamtsdaten: aus finanzaemter.txt neben
 *    dieser Bibliothek (Zeilen "BuFaNummer;Name;Strasse;PLZ;Ort;Telefon")
 *  - EricCreateTH: ersetzt/ergaenzt den TransferHeader eines ELSTER-Dokuments
 *  - EricBearbeiteVorgang: prueft die Grundstruktur (Wurzel Elster, TransferHeader
 *    mit Verfahren, DatenArt, Vorgang, DatenLieferant, mind. ein Nutzdatenblock),
 *    "sendet" (die Serverantwort wird aus dem Dokument berechnet: TransferTicket
 *    und RC) und druckt ein einfaches PDF 1.4 mit einer Zeile "Element: Wert"
 *    je Blatt-Element. Mit Verschluesselungsparameter muss dessen Zertifikat-Handle
 *    offen sein und die PIN passen; Proxy (http.proxy.host/port) und Handle stehen in
 *    der Log-Zeile. Als ELSTER-Server fuehrt die Attrappe das ELStAM-Postfach in
 *    postfach.txt neben dieser Bibliothek (siehe "ELStAM-Postfach" unten).
 *  - EricMakeElsterStnr/EricPruefeSteuernummer: 13-stellige ELSTER-Steuernummer
 *    (Bundesfinanzamtsnummer, "0", letzte 8 Ziffern der Bescheid-Steuernummer)
 *  - EricGetHandleToCertificate/EricCloseHandleToCertificate, EricCreateKey,
 *    EricGetPublicKey: siehe "Zertifikate und Transportschluessel" unten
 *  - EricEinstellung*: Einstellungen im Speicher (Tabelle g_einst mit Standardwerten)
 * Jeder exportierte Aufruf schreibt eine Zeile nach <logPfad>/eric.log, sofern ihre
 * Stufe (ERROR bei rc != 0, sonst INFO; Rueckgabepuffer FINE) die Einstellung
 * log.level nicht uebersteigt.
 * XML wird per einfacher Textsuche verarbeitet (wohlgeformte Dokumente der
 * Bibliothek ohne CDATA; gleichnamige verschachtelte Elemente werden nicht erkannt).
 * Nicht threadsicher.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <openssl/pkcs12.h>

#define EXPORT __attribute__((visibility("default")))

/* Rueckgabecodes: 0 und 61000100x wie ERiC, die 6109990xx sind Codes der Attrappe */
#define ERIC_OK                              0
#define ERIC_GLOBAL_PRUEF_FEHLER             610001002
#define ERIC_GLOBAL_KEINE_DATEN_VORHANDEN    610001008
#define ERIC_GLOBAL_NULL_PARAMETER           610999001
#define ERIC_GLOBAL_NICHT_INITIALISIERT      610999002
#define ERIC_GLOBAL_MEHRFACHE_INITIALISIERUNG 610999003
#define ERIC_GLOBAL_UNGUELTIGER_PFAD         610999004
#define ERIC_GLOBAL_BUFANR_UNBEKANNT         610999005
#define ERIC_GLOBAL_KEIN_ELSTER_DOKUMENT     610999006
#define ERIC_GLOBAL_DATEI_FEHLER             610999007
#define ERIC_GLOBAL_DATENARTVERSION_FEHLT    610999008
#define ERIC_GLOBAL_STEUERNUMMER_UNGUELTIG   610999009
#define ERIC_GLOBAL_EINSTELLUNG_UNBEKANNT    610999010
#define ERIC_GLOBAL_EINSTELLUNG_UNGUELTIG    610999011
#define ERIC_CRYPT_ZERTIFIKAT_UNGUELTIG      610999012
#define ERIC_CRYPT_HANDLE_UNGUELTIG          610999013
#define ERIC_CRYPT_PIN_FALSCH                610999014
#define ERIC_CRYPT_KEIN_SCHLUESSEL           610999015
#define ERIC_CRYPT_ZU_VIELE_HANDLES          610999016

#define ERIC_VALIDIERE 2u
#define ERIC_SENDE     4u
#define ERIC_DRUCKE    32u

typedef struct {
    unsigned int version, vorschau, ersteSeite, duplexDruck;
    const char *pdfName, *fussText;
} eric_druck_parameter_t;

/* Verschluesselungsparameter (Version 2): Zertifikat-Handle und PIN */
typedef struct { unsigned int version, zertifikatHandle; const char *pin; } eric_verschluesselungs_parameter_t;

/* Namensangaben des Transportschluessels fuer EricCreateKey (Version 1) */
typedef struct {
    unsigned int version;
    const char *name, *land, *ort, *adresse, *email, *organisation, *abteilung, *beschreibung;
} eric_zertifikat_parameter_t;

/* offene Zertifikat-Handles: Pfad und ob es ein Schluesselordner von EricCreateKey oder eine PKCS#12-Datei ist */
static struct { unsigned int handle; int ordner, datei; char pfad[4096]; } g_zert[16];
static unsigned int g_zert_zaehler;
static int zert_slot(unsigned int handle)
{
    for (int i = 0; handle && i < 16; i++) if (g_zert[i].handle == handle) return i;
    return -1;
}
static int pin_pruefen(int i, const char *pin);

/* Rueckgabepuffer: wachsender, stets nullterminierter Text */
typedef struct { char *d; size_t n, cap; } puffer_t;

static int g_init;
static char g_plugin[4096], g_log[4096];
static unsigned int g_handle, g_zaehler;

EXPORT int EricInitialisiere(const char *pluginPfad, const char *logPfad);

/* ---------- Hilfsfunktionen ---------- */

static int leer(const char *s) { return !s || !*s; }
static const char *nz(const char *s) { return s ? s : "(null)"; }

static void p_reserve(puffer_t *p, size_t n)
{
    if (n + 1 <= p->cap) return;
    size_t c = p->cap ? p->cap : 256;
    while (c < n + 1) c *= 2;
    p->d = realloc(p->d, c);
    if (!p->d) abort();
    p->cap = c;
}
static void p_add(puffer_t *p, const char *s, size_t n)
{
    p_reserve(p, p->n + n);
    memcpy(p->d + p->n, s, n);
    p->n += n;
    p->d[p->n] = 0;
}
static void p_str(puffer_t *p, const char *s) { p_add(p, s, strlen(s)); }
static void p_clear(puffer_t *p) { p->n = 0; p_add(p, "", 0); }
static void p_fmt(puffer_t *p, const char *fmt, ...)
{
    char t[1024];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(t, sizeof t, fmt, ap);
    va_end(ap);
    p_add(p, t, n < (int)sizeof t ? (size_t)n : sizeof t - 1);
}
/* haengt s mit &, <, > maskiert an */
static void p_esc(puffer_t *p, const char *s)
{
    for (; s && *s; s++)
        if (*s == '&') p_str(p, "&amp;");
        else if (*s == '<') p_str(p, "&lt;");
        else if (*s == '>') p_str(p, "&gt;");
        else p_add(p, s, 1);
}
static void p_elem(puffer_t *p, const char *tag, const char *wert)
{
    p_fmt(p, "<%s>", tag); p_esc(p, wert); p_fmt(p, "</%s>", tag);
}
/* Element nur bei nicht leerem Wert */
static void p_opt(puffer_t *p, const char *tag, const char *wert) { if (!leer(wert)) p_elem(p, tag, wert); }
/* ersetzt die Bytes [a,b) durch s */
static void p_splice(puffer_t *p, size_t a, size_t b, const char *s)
{
    size_t ls = strlen(s), rest = p->n - b;
    p_reserve(p, p->n - (b - a) + ls);
    memmove(p->d + a + ls, p->d + b, rest + 1);
    memcpy(p->d + a, s, ls);
    p->n = a + ls + rest;
}

/* Verzeichnis dieser Bibliothek (ueber dladdr) */
static const char *eigenes_verzeichnis(void)
{
    static char dir[4096];
    Dl_info info;
    if (!dir[0]) {
        if (dladdr((void *)&EricInitialisiere, &info) && info.dli_fname && strrchr(info.dli_fname, '/')) {
            snprintf(dir, sizeof dir, "%s", info.dli_fname);
            *strrchr(dir, '/') = 0;
        } else strcpy(dir, ".");
    }
    return dir;
}

/* Einstellungen: Name, Standardwert, gesetzter Wert */
static struct { const char *name, *standard; int gesetzt; char wert[512]; } g_einst[] = {
    { "log.level", "INFO" }, { "http.proxy.host", "" }, { "http.proxy.port", "" },
    { "http.proxy.username", "" }, { "http.proxy.password", "" }, { "http.proxy.auth", "" },
    { "https.proxy.host", "" }, { "https.proxy.port", "" },
};
#define ANZ_EINST (int)(sizeof g_einst / sizeof *g_einst)
static int einst_index(const char *name)
{
    for (int i = 0; name && i < ANZ_EINST; i++) if (!strcmp(g_einst[i].name, name)) return i;
    return -1;
}
static const char *einst(const char *name)
{
    int i = einst_index(name);
    return i < 0 ? "" : g_einst[i].gesetzt ? g_einst[i].wert : g_einst[i].standard;
}

enum { L_ERROR, L_WARN, L_INFO, L_FINE };
static const char *g_stufen[] = { "ERROR", "WARN", "INFO", "FINE" };
#define STUFE(rc) ((rc) ? L_ERROR : L_INFO)
static int stufe_index(const char *s)
{
    for (int i = 0; i < 4; i++) if (s && !strcmp(g_stufen[i], s)) return i;
    return -1;
}

/* eine Zeile der Stufe stufe nach <logPfad>/eric.log (vor der Initialisierung: Verzeichnis
   der Bibliothek), wenn die Stufe log.level nicht uebersteigt */
static void eric_log(int stufe, const char *funktion, const char *fmt, ...)
{
    char pfad[4200], ts[32];
    if (stufe > stufe_index(einst("log.level"))) return;
    snprintf(pfad, sizeof pfad, "%s/eric.log", g_log[0] ? g_log : eigenes_verzeichnis());
    FILE *f = fopen(pfad, "a");
    if (!f) return;
    time_t t = time(NULL);
    struct tm tm;
    localtime_r(&t, &tm);
    strftime(ts, sizeof ts, "%Y-%m-%d %H:%M:%S", &tm);
    fprintf(f, "%s %s %s: ", ts, g_stufen[stufe], funktion);
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static int ist_verzeichnis(const char *p) { struct stat st; return stat(p, &st) == 0 && S_ISDIR(st.st_mode); }

/* ---------- XML per Textsuche ---------- */

/* Sucht das erste Element <name ...> in [s,e). a/b: ganzes Element, ia/ib: Inhalt
   (bei <name/> ist der Inhalt leer, ia = ib = b). Liefert 0, wenn nicht gefunden. */
static int x_find(const char *s, const char *e, const char *name,
                  const char **a, const char **b, const char **ia, const char **ib)
{
    size_t ln = strlen(name);
    char ende[160];
    snprintf(ende, sizeof ende, "</%s>", name);
    for (const char *p = s; p < e && (p = memchr(p, '<', e - p)); p++) {
        if ((size_t)(e - p) < ln + 2 || strncmp(p + 1, name, ln) != 0) continue;
        char c = p[1 + ln];
        if (c != '>' && c != '/' && !isspace((unsigned char)c)) continue;
        const char *gt = memchr(p, '>', e - p), *i0, *i1, *z;
        if (!gt) return 0;
        if (gt[-1] == '/') { i0 = i1 = z = gt + 1; }
        else {
            i0 = gt + 1;
            i1 = memmem(i0, e - i0, ende, strlen(ende));
            if (!i1) return 0;
            z = i1 + strlen(ende);
        }
        if (a) *a = p;
        if (b) *b = z;
        if (ia) *ia = i0;
        if (ib) *ib = i1;
        return 1;
    }
    return 0;
}

/* Text eines Elements ohne Leerraum aussen nach out; 0 wenn fehlend oder leer */
static int x_text(const char *s, const char *e, const char *name, char *out, size_t n)
{
    const char *ia, *ib;
    out[0] = 0;
    if (!x_find(s, e, name, NULL, NULL, &ia, &ib)) return 0;
    while (ia < ib && isspace((unsigned char)*ia)) ia++;
    while (ib > ia && isspace((unsigned char)ib[-1])) ib--;
    snprintf(out, n, "%.*s", (int)(ib - ia), ia);
    return ib > ia;
}

/* Name des Wurzelelements (Zeiger hinter '<'), ueberspringt <?...?>, Kommentare, DOCTYPE */
static const char *wurzel(const char *s)
{
    while ((s = strchr(s, '<'))) {
        if (s[1] == '?' || s[1] == '!') {
            const char *z = strncmp(s, "<!--", 4) == 0 ? strstr(s, "-->") : strchr(s, '>');
            if (!z) return NULL;
            s = z + 1;
        } else return s + 1;
    }
    return NULL;
}
static int ist_elster(const char *r)
{
    return r && strncmp(r, "Elster", 6) == 0 && (r[6] == '>' || isspace((unsigned char)r[6]));
}

/* ---------- Pruefung ---------- */

static void fund(puffer_t *p, const char *fk, const char *regel, const char *id, const char *text)
{
    p_str(p, "<FehlerRegelpruefung><Nutzdatenticket></Nutzdatenticket>");
    p_elem(p, "Feldidentifikator", fk);
    p_str(p, "<Mehrfachzeilenindex></Mehrfachzeilenindex><VordruckZeilennummer></VordruckZeilennummer>"
             "<Untersachbereich></Untersachbereich>");
    p_elem(p, "RegelName", regel);
    p_elem(p, "FachlicheFehlerId", id);
    p_elem(p, "Text", text);
    p_str(p, "</FehlerRegelpruefung>");
}

/* schreibt je fehlendem Teil einen Fund nach p; liefert die Anzahl */
static int pruefe(const char *xml, puffer_t *p)
{
    static const char *pflicht[] = { "Verfahren", "DatenArt", "Vorgang", "DatenLieferant" };
    const char *e = xml + strlen(xml), *ia, *ib;
    char fk[64], text[256], wert[256];
    int n = 0;
    if (!ist_elster(wurzel(xml))) {
        fund(p, "Elster", "Wurzelelement", "100001",
             "Das Dokument ist kein ELSTER-Dokument (Wurzelelement 'Elster' fehlt).");
        return 1;
    }
    if (!x_find(xml, e, "TransferHeader", NULL, NULL, &ia, &ib)) {
        fund(p, "TransferHeader", "TransferHeader_Pflicht", "100002", "Der TransferHeader fehlt.");
        n++;
    } else {
        for (int i = 0; i < 4; i++) {
            if (x_text(ia, ib, pflicht[i], wert, sizeof wert)) continue;
            snprintf(fk, sizeof fk, "TransferHeader/%s", pflicht[i]);
            snprintf(text, sizeof text, "Die Angabe '%s' im TransferHeader fehlt oder ist leer.", pflicht[i]);
            snprintf(wert, sizeof wert, "%d", 100003 + i);
            fund(p, fk, "TransferHeader_Pflichtangabe", wert, text);
            n++;
        }
    }
    if (!x_find(xml, e, "Nutzdatenblock", NULL, NULL, NULL, NULL)) {
        fund(p, "DatenTeil/Nutzdatenblock", "Nutzdatenblock_Pflicht", "100007",
             "Das Dokument enthält keinen Nutzdatenblock.");
        n++;
    }
    return n;
}

/* ---------- ELStAM-Postfach (die Attrappe steht auch fuer den ELSTER-Server) ----------
 * postfach.txt neben dieser Bibliothek, nur angehaengt: "B;id;stnrAG;art;zeitstempel;idnr,idnr,..." je
 * Bereitstellung (art: Anmeldung, Abmeldung, Ummeldung) und "Q;id" je Empfangsbestaetigung. */

#define POSTFACH_DATENART "ElsterLohn2Daten"
#define NDS_BEREITSTELLUNG_UNBEKANNT "610999017"

typedef struct { int id, offen; char stnr[64], art[16], zeit[16], *an; } bereitstellung_t;

/* Zeitstempel jjjjmmtthhmmss (Ortszeit) */
static void jetzt(char zeit[16])
{
    time_t t = time(NULL);
    struct tm tm;
    localtime_r(&t, &tm);
    strftime(zeit, 16, "%Y%m%d%H%M%S", &tm);
}

static FILE *pf_oeffnen(const char *modus)
{
    char pfad[4200];
    snprintf(pfad, sizeof pfad, "%s/postfach.txt", eigenes_verzeichnis());
    return fopen(pfad, modus);
}

/* liest alle Bereitstellungen (Array b[0..*n), mit pf_frei freizugeben) */
static bereitstellung_t *pf_lesen(int *n)
{
    bereitstellung_t *b = NULL;
    char z[8192];
    FILE *f = pf_oeffnen("r");
    *n = 0;
    while (f && fgets(z, sizeof z, f)) {
        z[strcspn(z, "\r\n")] = 0;
        char *fd[6] = { z }, *p = z;
        int k = 1;
        while (k < 6 && (p = strchr(p, ';'))) { *p++ = 0; fd[k++] = p; }
        if (!strcmp(fd[0], "Q") && k >= 2) {
            for (int i = 0; i < *n; i++) if (b[i].id == atoi(fd[1])) b[i].offen = 0;
        } else if (!strcmp(fd[0], "B") && k == 6) {
            b = realloc(b, (*n + 1) * sizeof *b);
            bereitstellung_t *e = &b[(*n)++];
            e->id = atoi(fd[1]);
            e->offen = 1;
            snprintf(e->stnr, sizeof e->stnr, "%s", fd[2]);
            snprintf(e->art, sizeof e->art, "%s", fd[3]);
            snprintf(e->zeit, sizeof e->zeit, "%s", fd[4]);
            e->an = strdup(fd[5]);
        }
    }
    if (f) fclose(f);
    return b;
}
static void pf_frei(bereitstellung_t *b, int n)
{
    for (int i = 0; i < n; i++) free(b[i].an);
    free(b);
}

/* Wert des Attributs name im Start-Tag ab a nach out ("" wenn fehlend) */
static void x_attr(const char *a, const char *name, char *out, size_t n)
{
    const char *gt = strchr(a, '>'), *p = a;
    size_t ln = strlen(name);
    out[0] = 0;
    while ((p = strstr(p + 1, name)) && p < gt)
        if (isspace((unsigned char)p[-1]) && p[ln] == '=' && (p[ln + 1] == '"' || p[ln + 1] == '\'')) {
            const char *e = strchr(p + ln + 2, p[ln + 1]);
            if (e) snprintf(out, n, "%.*s", (int)(e - p - ln - 2), p + ln + 2);
            return;
        }
}

/* An-, Ab- und Ummeldung: je Anfrage mit stnrAG eine neue Bereitstellung fuer den Arbeitgeber */
static void pf_ablegen(const char *xml)
{
    static const char *anfrage[][3] = { { "ArbeitnehmerAnmeldenRequest", "ArbeitnehmerAn", "Anmeldung" },
        { "ArbeitnehmerAbmeldenRequest", "ArbeitnehmerAb", "Abmeldung" },
        { "DatenuebermittlerWechselRequest", "ArbeitnehmerUm", "Ummeldung" } };
    const char *e = xml + strlen(xml), *a, *b, *ia, *ib, *aa, *ab;
    char stnr[64], idnr[64], zeit[16];
    jetzt(zeit);
    for (int k = 0; k < 3; k++)
        for (const char *p = xml; x_find(p, e, anfrage[k][0], &a, &b, &ia, &ib); p = b) {
            int n;
            x_attr(a, "stnrAG", stnr, sizeof stnr);
            if (leer(stnr)) continue;
            bereitstellung_t *alt = pf_lesen(&n); /* n erst nach pf_lesen an pf_frei geben */
            pf_frei(alt, n);
            FILE *f = pf_oeffnen("a");
            if (!f) return;
            fprintf(f, "B;%d;%s;%s;%s;", n + 1, stnr, anfrage[k][2], zeit);
            for (const char *q = ia, *sep = ""; x_find(q, ib, anfrage[k][1], &aa, &ab, NULL, NULL); q = ab, sep = ",") {
                x_attr(aa, "idnr", idnr, sizeof idnr);
                fprintf(f, "%s%s", sep, idnr);
            }
            fputc('\n', f);
            fclose(f);
            eric_log(L_INFO, "Postfach", "Bereitstellung %d fuer stnrAG=%s (%s)", n + 1, stnr, anfrage[k][2]);
        }
}

/* DatenAnfrage: offene Bereitstellungen der angefragten Datenarten (hoechstens max, bei agstnr nur
   die dieses Arbeitgebers) als PostfachAnfrageAntwort */
static void pf_anfrage(const char *a, const char *ia, const char *ib, puffer_t *out)
{
    char max[16], ag[64], name[128];
    const char *da, *db, *p = ia;
    int n, anzahl = 0, grenze;
    bereitstellung_t *b = pf_lesen(&n);
    puffer_t l = {0};
    x_attr(a, "max", max, sizeof max);
    x_attr(a, "agstnr", ag, sizeof ag);
    grenze = atoi(max) > 0 ? atoi(max) : n;
    do {
        int gefunden = x_find(p, ib, "DatenartBereitstellung", &da, &db, NULL, NULL);
        if (gefunden) x_attr(da, "name", name, sizeof name);
        else if (p == ia) strcpy(name, POSTFACH_DATENART);
        else break;
        p_str(&l, "<DatenartBereitstellung name=\""); p_esc(&l, name); p_str(&l, "\"><Bereitstellungen>");
        for (int i = 0; i < n && !strcmp(name, POSTFACH_DATENART); i++)
            if (b[i].offen && anzahl < grenze && (leer(ag) || !strcmp(ag, b[i].stnr))) {
                p_fmt(&l, "<Bereitstellung id=\"%d\"><MetaInformationen>", b[i].id);
                p_str(&l, "<Meta name=\"stnrAG\">"); p_esc(&l, b[i].stnr);
                p_fmt(&l, "</Meta><Meta name=\"art\">%s</Meta><Meta name=\"zeitstempel\">%s</Meta>", b[i].art, b[i].zeit);
                p_str(&l, "</MetaInformationen></Bereitstellung>");
                anzahl++;
            }
        p_str(&l, "</Bereitstellungen></DatenartBereitstellung>");
        p = gefunden ? db : ib;
    } while (p < ib);
    p_fmt(out, "<PostfachAnfrageAntwort anzahl=\"%d\">", anzahl);
    p_add(out, l.d, l.n);
    p_str(out, "</PostfachAnfrageAntwort>");
    free(l.d);
    pf_frei(b, n);
}

/* Abholung: Aenderungsliste der Bereitstellung id (Protokoll wie Otto_Parser es liest), sonst NdSFehler */
static void pf_abholung(const char *id, puffer_t *out)
{
    int n, i = 0;
    bereitstellung_t *b = pf_lesen(&n);
    while (i < n && (!b[i].offen || b[i].id != atoi(id) || leer(id))) i++;
    p_str(out, "<Abholung id=\""); p_esc(out, id); p_str(out, "\"><Protokoll>");
    if (i < n) {
        p_fmt(out, "<ZeitStempel>%s</ZeitStempel><DatenTeil><Nutzdatenblock>", b[i].zeit);
        p_fmt(out, "<ael:Aenderungsliste xmlns:ael=\"http://finkonsens.de/lavendel/aenderungsliste/v1\" id=\"%d\">", b[i].id);
        p_str(out, "<ael:Arbeitgeber stnrAG=\""); p_esc(out, b[i].stnr); p_str(out, "\">");
        for (char *q = b[i].an, *k; q && *q; q = k ? k + 1 : q + strlen(q)) {
            k = strchr(q, ',');
            p_fmt(out, "<ael:Arbeitnehmer idnr=\"%.*s\" art=\"%s\"></ael:Arbeitnehmer>", (int)(k ? k - q : (long)strlen(q)), q, b[i].art);
        }
        p_str(out, "</ael:Arbeitgeber></ael:Aenderungsliste>");
    } else {
        char zeit[16];
        jetzt(zeit);
        p_fmt(out, "<ZeitStempel>%s</ZeitStempel><DatenTeil><Nutzdatenblock>", zeit);
        p_str(out, "<NdSFehler code=\"" NDS_BEREITSTELLUNG_UNBEKANNT "\" text=\"Die Bereitstellung ");
        p_esc(out, id);
        p_str(out, " ist unbekannt oder bereits bestaetigt.\"></NdSFehler>");
    }
    p_str(out, "</Nutzdatenblock></DatenTeil></Protokoll></Abholung>");
    pf_frei(b, n);
}

/* Empfangsbestaetigung: jede bestaetigte Bereitstellung ist danach nicht mehr offen */
static void pf_bestaetigen(const char *a)
{
    char id[32];
    FILE *f;
    x_attr(a, "id", id, sizeof id);
    if (leer(id) || !(f = pf_oeffnen("a"))) return;
    fprintf(f, "Q;%s\n", id);
    fclose(f);
    eric_log(L_INFO, "Postfach", "Bereitstellung %s bestaetigt", id);
}

/* bearbeitet die Anfragen an das Postfach in der Serverantwort s (Kopie des gesendeten Dokuments) */
static void postfach(puffer_t *s)
{
    const char *a, *b, *ia, *ib, *da, *db, *dia, *dib;
    char id[32];
    size_t pos = 0;
    pf_ablegen(s->d);
    while (x_find(s->d + pos, s->d + s->n, "Datenabholung", &da, &db, &dia, &dib)) {
        puffer_t antwort = {0};
        pos = db - s->d;
        if (x_find(dia, dib, "PostfachAnfrage", &a, &b, &ia, &ib) || x_find(dia, dib, "Anfrage", &a, &b, &ia, &ib))
            pf_anfrage(a, ia, ib, &antwort);
        else if (x_find(dia, dib, "Abholung", &a, &b, NULL, NULL)) {
            x_attr(a, "id", id, sizeof id);
            pf_abholung(id, &antwort);
        } else {
            for (const char *p = dia; x_find(p, dib, "Bereitstellung", &a, &b, NULL, NULL); p = b) pf_bestaetigen(a);
            if (x_find(dia, dib, "Empfangsbestaetigung", &a, &b, NULL, NULL)) pf_bestaetigen(a);
            continue;
        }
        size_t oa = a - s->d;
        p_splice(s, oa, b - s->d, antwort.d);
        pos = oa + antwort.n;
        free(antwort.d);
    }
}

/* ---------- Senden ---------- */

/* TransferTicket: FNV-1a-Hash des Dokuments und eines Zaehlers, 12 Zeichen [0-9a-z] */
static void transferticket(const char *xml, char out[13])
{
    unsigned long long h = 1469598103934665603ULL;
    for (const unsigned char *p = (const unsigned char *)xml; *p; p++) h = (h ^ *p) * 1099511628211ULL;
    h ^= (unsigned long long)(++g_zaehler) * 0x9E3779B97F4A7C15ULL;
    for (int i = 0; i < 12; i++, h /= 36) out[i] = "0123456789abcdefghijklmnopqrstuvwxyz"[h % 36];
    out[12] = 0;
}

/* setzt in das Element ab Offset pos einen RC-Block: ersetzt einen vorhandenen RC,
   sonst vor <vor> oder vor dem Ende-Tag */
static void setze_rc(puffer_t *d, size_t pos, const char *element, const char *vor)
{
    static const char *rc = "<RC><Rueckgabe><Code>0</Code><Text>Daten wurden erfolgreich angenommen.</Text></Rueckgabe></RC>";
    const char *e = d->d + d->n, *ia, *ib, *a, *b;
    if (!x_find(d->d + pos, e, element, NULL, NULL, &ia, &ib) || ia == ib) return;
    if (x_find(ia, ib, "RC", &a, &b, NULL, NULL)) p_splice(d, a - d->d, b - d->d, rc);
    else if (x_find(ia, ib, vor, &a, NULL, NULL, NULL)) p_splice(d, a - d->d, a - d->d, rc);
    else p_splice(d, ib - d->d, ib - d->d, rc);
}

/* baut die Serverantwort: Dokument + TransferTicket und RC im TransferHeader,
   RC und NutzdatenTicket in jedem NutzdatenHeader */
static void sende(const char *xml, char ticket[13], puffer_t *s)
{
    const char *ia, *ib, *a, *b;
    char t[64];
    transferticket(xml, ticket);
    p_clear(s);
    p_str(s, xml);
    setze_rc(s, 0, "TransferHeader", "VersionClient");
    x_find(s->d, s->d + s->n, "TransferHeader", NULL, NULL, &ia, &ib);
    snprintf(t, sizeof t, "<TransferTicket>%s</TransferTicket>", ticket);
    if (x_find(ia, ib, "TransferTicket", &a, &b, NULL, NULL)) p_splice(s, a - s->d, b - s->d, t);
    else if (x_find(ia, ib, "Vorgang", NULL, &b, NULL, NULL)) p_splice(s, b - s->d, b - s->d, t);
    else p_splice(s, ia - s->d, ia - s->d, t);

    size_t pos = 0;
    for (int nr = 1; x_find(s->d + pos, s->d + s->n, "NutzdatenHeader", &a, &b, &ia, &ib); nr++) {
        pos = a - s->d;
        if (ia == ib) { pos = b - s->d; continue; }   /* <NutzdatenHeader/> */
        setze_rc(s, pos, "NutzdatenHeader", "Zusatz");
        x_find(s->d + pos, s->d + s->n, "NutzdatenHeader", NULL, &b, &ia, &ib);
        if (!x_find(ia, ib, "NutzdatenTicket", NULL, NULL, NULL, NULL)) {
            snprintf(t, sizeof t, "<NutzdatenTicket>%d</NutzdatenTicket>", nr);
            p_splice(s, ia - s->d, ia - s->d, t);
            x_find(s->d + pos, s->d + s->n, "NutzdatenHeader", NULL, &b, NULL, NULL);
        }
        pos = b - s->d;
    }
    postfach(s);
}

/* ---------- Drucken (PDF 1.4) ---------- */

static void utf8_put(puffer_t *p, unsigned long c)
{
    char u[4];
    if (c < 0x80) { u[0] = c; p_add(p, u, 1); }
    else if (c < 0x800) { u[0] = 0xC0 | c >> 6; u[1] = 0x80 | (c & 0x3F); p_add(p, u, 2); }
    else { u[0] = 0xE0 | (c >> 12 & 0x0F); u[1] = 0x80 | (c >> 6 & 0x3F); u[2] = 0x80 | (c & 0x3F); p_add(p, u, 3); }
}

/* haengt [s,e) mit aufgeloesten Entitaeten an */
static void entitaeten(puffer_t *p, const char *s, const char *e)
{
    static const char *namen[][2] = { {"&amp;", "&"}, {"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"} };
    while (s < e) {
        int ok = 0;
        if (*s == '&') {
            for (int i = 0; i < 5 && !ok; i++)
                if ((size_t)(e - s) >= strlen(namen[i][0]) && !strncmp(s, namen[i][0], strlen(namen[i][0]))) {
                    p_str(p, namen[i][1]); s += strlen(namen[i][0]); ok = 1;
                }
            if (!ok && s[1] == '#') {
                char *z;
                unsigned long c = s[2] == 'x' ? strtoul(s + 3, &z, 16) : strtoul(s + 2, &z, 10);
                if (*z == ';' && z < e) { utf8_put(p, c); s = z + 1; ok = 1; }
            }
        }
        if (!ok) p_add(p, s++, 1);
    }
}

/* haengt eine UTF-8-Zeile in WinAnsi an (Latin-1 und Euro, sonst '?'),
   umbrochen nach 90 Zeichen */
static void zeile(puffer_t *z, const char *s)
{
    int spalte = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p; ) {
        unsigned char c;
        if (*p < 0x80) c = *p < 0x20 ? ' ' : *p, p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { unsigned v = (p[0] & 0x1F) << 6 | (p[1] & 0x3F); c = v >= 0xA0 && v <= 0xFF ? v : '?'; p += 2; }
        else if (p[0] == 0xE2 && p[1] == 0x82 && p[2] == 0xAC) c = 0x80, p += 3;
        else { c = '?'; p++; while ((*p & 0xC0) == 0x80) p++; }
        if (spalte == 90) { p_str(z, "\n  "); spalte = 2; }
        p_add(z, (char *)&c, 1);
        spalte++;
    }
    p_str(z, "\n");
}

/* eine Zeile "Element: Wert" je Blatt-Element des Dokuments */
static void blaetter(const char *xml, puffer_t *z)
{
    puffer_t t = {0};
    for (const char *p = xml; (p = strchr(p, '<')); ) {
        if (p[1] == '!' && !strncmp(p, "<!--", 4)) { p = strstr(p, "-->"); if (!p) break; continue; }
        const char *gt = strchr(p, '>');
        if (!gt) break;
        if (p[1] == '?' || p[1] == '!' || p[1] == '/') { p = gt + 1; continue; }
        size_t ln = strcspn(p + 1, " \t\r\n/>");
        const char *q = gt[-1] == '/' ? gt + 1 : strchr(gt + 1, '<');
        if (gt[-1] == '/' || (q && q[1] == '/')) {   /* Blatt: leer oder nur Text */
            const char *ia = gt + 1, *ib = gt[-1] == '/' ? ia : q;
            while (ia < ib && isspace((unsigned char)*ia)) ia++;
            while (ib > ia && isspace((unsigned char)ib[-1])) ib--;
            p_clear(&t);
            p_add(&t, p + 1, ln);
            p_str(&t, ": ");
            entitaeten(&t, ia, ib);
            zeile(z, t.d);
        }
        p = gt + 1;
    }
    free(t.d);
}

/* schreibt die Zeilen (WinAnsi, durch \n getrennt) als PDF mit Helvetica */
static int schreibe_pdf(const char *pfad, const char *zeilen, const char *fuss, unsigned int ersteSeite)
{
    enum { ZPS = 52 };                       /* Zeilen je Seite */
    int nz = 0;
    for (const char *p = zeilen; *p; p++) nz += *p == '\n';
    int seiten = nz ? (nz + ZPS - 1) / ZPS : 1, nobj = 3 + 2 * seiten;
    size_t *off = calloc(nobj + 1, sizeof *off);
    puffer_t pdf = {0}, c = {0}, fz = {0};
    p_str(&pdf, "%PDF-1.4\n%\xE2\xE3\xCF\xD3\n");
    off[1] = pdf.n; p_str(&pdf, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
    off[2] = pdf.n; p_fmt(&pdf, "2 0 obj\n<< /Type /Pages /Count %d /Kids [", seiten);
    for (int i = 0; i < seiten; i++) p_fmt(&pdf, " %d 0 R", 4 + 2 * i);
    p_str(&pdf, " ] >>\nendobj\n");
    off[3] = pdf.n;
    p_str(&pdf, "3 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
    const char *p = zeilen;
    for (int i = 0; i < seiten; i++) {
        p_clear(&c);
        p_str(&c, "BT\n/F1 10 Tf\n14 TL\n50 790 Td\n");
        for (int k = 0; k < ZPS && *p; k++, p++) {
            p_str(&c, "(");
            for (; *p != '\n'; p++) {
                unsigned char ch = *p;
                if (ch == '(' || ch == ')' || ch == '\\') p_fmt(&c, "\\%c", ch);
                else if (ch >= 0x80) p_fmt(&c, "\\%03o", ch);
                else p_add(&c, p, 1);
            }
            p_str(&c, ") Tj T*\n");
        }
        p_clear(&fz);
        if (!leer(fuss)) { zeile(&fz, fuss); fz.d[--fz.n] = 0; p_str(&fz, "   "); }
        p_fmt(&fz, "Seite %u", (ersteSeite ? ersteSeite : 1) + i);
        p_str(&c, "ET\nBT\n/F1 8 Tf\n50 30 Td\n(");
        for (const char *f = fz.d; *f; f++)
            if (*f == '(' || *f == ')' || *f == '\\') p_fmt(&c, "\\%c", *f);
            else if ((unsigned char)*f >= 0x80) p_fmt(&c, "\\%03o", (unsigned char)*f);
            else p_add(&c, f, 1);
        p_str(&c, ") Tj\nET\n");
        off[4 + 2 * i] = pdf.n;
        p_fmt(&pdf, "%d 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] "
                    "/Resources << /Font << /F1 3 0 R >> >> /Contents %d 0 R >>\nendobj\n", 4 + 2 * i, 5 + 2 * i);
        off[5 + 2 * i] = pdf.n;
        p_fmt(&pdf, "%d 0 obj\n<< /Length %zu >>\nstream\n", 5 + 2 * i, c.n);
        p_add(&pdf, c.d, c.n);
        p_str(&pdf, "\nendstream\nendobj\n");
    }
    size_t xref = pdf.n;
    p_fmt(&pdf, "xref\n0 %d\n0000000000 65535 f \n", nobj + 1);
    for (int i = 1; i <= nobj; i++) p_fmt(&pdf, "%010zu 00000 n \n", off[i]);
    p_fmt(&pdf, "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%zu\n%%%%EOF\n", nobj + 1, xref);
    FILE *f = fopen(pfad, "wb");
    int ok = f && fwrite(pdf.d, 1, pdf.n, f) == pdf.n;
    if (f && fclose(f) != 0) ok = 0;
    free(off); free(pdf.d); free(c.d); free(fz.d);
    return ok ? ERIC_OK : ERIC_GLOBAL_DATEI_FEHLER;
}

/* ---------- Exportierte Funktionen ---------- */

EXPORT int EricInitialisiere(const char *pluginPfad, const char *logPfad)
{
    int rc = ERIC_OK;
    if (g_init) rc = ERIC_GLOBAL_MEHRFACHE_INITIALISIERUNG;
    else if ((!leer(pluginPfad) && !ist_verzeichnis(pluginPfad)) || (!leer(logPfad) && !ist_verzeichnis(logPfad)))
        rc = ERIC_GLOBAL_UNGUELTIGER_PFAD;
    else {
        snprintf(g_plugin, sizeof g_plugin, "%s", leer(pluginPfad) ? eigenes_verzeichnis() : pluginPfad);
        snprintf(g_log, sizeof g_log, "%s", leer(logPfad) ? eigenes_verzeichnis() : logPfad);
        g_init = 1;
    }
    eric_log(STUFE(rc), "EricInitialisiere", "pluginPfad=%s logPfad=%s rc=%d", nz(pluginPfad), nz(logPfad), rc);
    return rc;
}

EXPORT int EricBeende(void)
{
    int rc = g_init ? ERIC_OK : ERIC_GLOBAL_NICHT_INITIALISIERT;
    eric_log(STUFE(rc), "EricBeende", "rc=%d", rc);
    g_init = 0;
    g_log[0] = g_plugin[0] = 0;
    memset(g_zert, 0, sizeof g_zert);
    return rc;
}

EXPORT void *EricRueckgabepufferErzeugen(void)
{
    puffer_t *p = calloc(1, sizeof *p);
    if (p) p_clear(p);
    eric_log(L_FINE, "EricRueckgabepufferErzeugen", "puffer=%p", (void *)p);
    return p;
}

EXPORT const char *EricRueckgabepufferInhalt(void *puffer)
{
    eric_log(L_FINE, "EricRueckgabepufferInhalt", "puffer=%p", puffer);
    return puffer ? ((puffer_t *)puffer)->d : NULL;
}

EXPORT unsigned int EricRueckgabepufferLaenge(void *puffer)
{
    unsigned int n = puffer ? (unsigned int)((puffer_t *)puffer)->n : 0;
    eric_log(L_FINE, "EricRueckgabepufferLaenge", "puffer=%p laenge=%u", puffer, n);
    return n;
}

EXPORT int EricRueckgabepufferFreigeben(void *puffer)
{
    eric_log(L_FINE, "EricRueckgabepufferFreigeben", "puffer=%p", puffer);
    if (!puffer) return ERIC_GLOBAL_NULL_PARAMETER;
    free(((puffer_t *)puffer)->d);
    free(puffer);
    return ERIC_OK;
}

EXPORT int EricHoleFehlerText(int code, void *puffer)
{
    static const struct { int code; const char *text; } texte[] = {
        { ERIC_OK, "Verarbeitung fehlerfrei." },
        { ERIC_GLOBAL_PRUEF_FEHLER, "Die übergebenen Daten sind fehlerhaft." },
        { ERIC_GLOBAL_KEINE_DATEN_VORHANDEN, "Es sind keine Daten vorhanden." },
        { ERIC_GLOBAL_NULL_PARAMETER, "Ein Pflichtparameter fehlt oder ist leer." },
        { ERIC_GLOBAL_NICHT_INITIALISIERT, "ERiC ist nicht initialisiert." },
        { ERIC_GLOBAL_MEHRFACHE_INITIALISIERUNG, "ERiC ist bereits initialisiert." },
        { ERIC_GLOBAL_UNGUELTIGER_PFAD, "Der Plugin- oder Log-Pfad ist kein vorhandenes Verzeichnis." },
        { ERIC_GLOBAL_BUFANR_UNBEKANNT, "Die Bundesfinanzamtsnummer ist unbekannt." },
        { ERIC_GLOBAL_KEIN_ELSTER_DOKUMENT, "Das Dokument ist kein ELSTER-Dokument." },
        { ERIC_GLOBAL_DATEI_FEHLER, "Eine Datei konnte nicht gelesen oder geschrieben werden." },
        { ERIC_GLOBAL_DATENARTVERSION_FEHLT, "Die Datenartversion fehlt (TransferHeader/DatenArt nicht gefunden)." },
        { ERIC_GLOBAL_STEUERNUMMER_UNGUELTIG, "Die Steuernummer ist ungültig." },
        { ERIC_GLOBAL_EINSTELLUNG_UNBEKANNT, "Die Einstellung ist unbekannt." },
        { ERIC_GLOBAL_EINSTELLUNG_UNGUELTIG, "Der Wert der Einstellung ist ungültig." },
        { ERIC_CRYPT_ZERTIFIKAT_UNGUELTIG, "Das Zertifikat fehlt oder ist keine PKCS#12-Datei." },
        { ERIC_CRYPT_HANDLE_UNGUELTIG, "Das Zertifikat-Handle ist ungültig." },
        { ERIC_CRYPT_PIN_FALSCH, "Die PIN ist falsch." },
        { ERIC_CRYPT_KEIN_SCHLUESSEL, "Zum Zertifikat-Handle gibt es keinen mit EricCreateKey erzeugten Schlüssel." },
        { ERIC_CRYPT_ZU_VIELE_HANDLES, "Es sind zu viele Zertifikat-Handles offen." },
    };
    puffer_t *p = puffer;
    if (!p) { eric_log(L_ERROR, "EricHoleFehlerText", "code=%d rc=%d", code, ERIC_GLOBAL_NULL_PARAMETER); return ERIC_GLOBAL_NULL_PARAMETER; }
    p_clear(p);
    for (size_t i = 0; i < sizeof texte / sizeof *texte && !p->n; i++)
        if (texte[i].code == code) p_str(p, texte[i].text);
    if (!p->n) p_fmt(p, "Unbekannter Fehlercode %d.", code);
    eric_log(L_INFO, "EricHoleFehlerText", "code=%d", code);
    return ERIC_OK;
}

/* naechste Zeile aus finanzaemter.txt: feld[0..5] = Nummer, Name, Strasse, PLZ, Ort, Telefon */
static int fa_lesen(FILE *f, char *z, size_t n, char *feld[6])
{
    while (fgets(z, n, f)) {
        z[strcspn(z, "\r\n")] = 0;
        if (!z[0] || z[0] == '#') continue;
        int k = 1;
        feld[0] = z;
        for (char *p = z; k < 6 && (p = strchr(p, ';')); ) { *p++ = 0; feld[k++] = p; }
        if (k == 6) return 1;
    }
    return 0;
}
static FILE *fa_oeffnen(void)
{
    char pfad[4200];
    snprintf(pfad, sizeof pfad, "%s/finanzaemter.txt", eigenes_verzeichnis());
    return fopen(pfad, "r");
}

EXPORT int EricHoleFinanzaemter(const char *landesnummer, void *puffer)
{
    puffer_t *p = puffer;
    int rc = ERIC_OK, anzahl = 0;
    FILE *f = NULL;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(landesnummer) || !p) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (!(f = fa_oeffnen())) rc = ERIC_GLOBAL_DATEI_FEHLER;
    else {
        char z[1024], *fd[6];
        p_clear(p);
        p_str(p, "<EricHoleFinanzaemter>");
        while (fa_lesen(f, z, sizeof z, fd))
            if (!strncmp(fd[0], landesnummer, strlen(landesnummer))) {
                p_str(p, "<Finanzamt>");
                p_elem(p, "BuFaNummer", fd[0]);
                p_elem(p, "Name", fd[1]);
                p_str(p, "</Finanzamt>");
                anzahl++;
            }
        p_str(p, "</EricHoleFinanzaemter>");
        fclose(f);
        if (!anzahl) rc = ERIC_GLOBAL_KEINE_DATEN_VORHANDEN;
    }
    eric_log(STUFE(rc), "EricHoleFinanzaemter", "landesnummer=%s anzahl=%d rc=%d", nz(landesnummer), anzahl, rc);
    return rc;
}

EXPORT int EricHoleFinanzamtsdaten(const char *bufaNr, void *puffer)
{
    static const char *namen[] = { "BuFaNummer", "Name", "Strasse", "PLZ", "Ort", "Telefon" };
    puffer_t *p = puffer;
    int rc = ERIC_GLOBAL_BUFANR_UNBEKANNT;
    FILE *f = NULL;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(bufaNr) || !p) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (!(f = fa_oeffnen())) rc = ERIC_GLOBAL_DATEI_FEHLER;
    else {
        char z[1024], *fd[6];
        while (rc != ERIC_OK && fa_lesen(f, z, sizeof z, fd))
            if (!strcmp(fd[0], bufaNr)) {
                p_clear(p);
                p_str(p, "<EricHoleFinanzamtsdaten>");
                p_elem(p, "Name", fd[1]);
                for (int i = 0; i < 6; i++) if (i != 1) p_elem(p, namen[i], fd[i]);
                p_str(p, "</EricHoleFinanzamtsdaten>");
                rc = ERIC_OK;
            }
        fclose(f);
    }
    eric_log(STUFE(rc), "EricHoleFinanzamtsdaten", "bufaNr=%s rc=%d", nz(bufaNr), rc);
    return rc;
}

EXPORT int EricCreateTH(const char *xml, const char *verfahren, const char *datenart, const char *vorgang,
                        const char *testmerker, const char *herstellerId, const char *datenLieferant,
                        const char *versionClient, const char *publicKey, void *puffer)
{
    puffer_t *p = puffer;
    const char *r = NULL, *gt = NULL, *a, *b;
    int rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(xml) || !p) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (!ist_elster(r = wurzel(xml)) || !(gt = strchr(r, '>')) || gt[-1] == '/') rc = ERIC_GLOBAL_KEIN_ELSTER_DOKUMENT;
    else {
        puffer_t th = {0};
        p_str(&th, "<TransferHeader version=\"11\">");
        p_opt(&th, "Verfahren", verfahren);
        p_opt(&th, "DatenArt", datenart);
        p_opt(&th, "Vorgang", vorgang);
        p_opt(&th, "Testmerker", testmerker);
        p_opt(&th, "HerstellerID", herstellerId);
        p_opt(&th, "DatenLieferant", datenLieferant);
        p_str(&th, "<Datei><Verschluesselung>CMSEncryptedData</Verschluesselung><Kompression>GZIP</Kompression>");
        p_opt(&th, "TransportSchluessel", publicKey);
        p_str(&th, "</Datei>");
        p_opt(&th, "VersionClient", versionClient);
        p_str(&th, "</TransferHeader>");
        p_clear(p);
        if (x_find(xml, xml + strlen(xml), "TransferHeader", &a, &b, NULL, NULL)) {
            p_add(p, xml, a - xml); p_add(p, th.d, th.n); p_str(p, b);
        } else {
            p_add(p, xml, gt + 1 - xml); p_add(p, th.d, th.n); p_str(p, gt + 1);
        }
        free(th.d);
    }
    eric_log(STUFE(rc), "EricCreateTH", "verfahren=%s datenart=%s vorgang=%s rc=%d", nz(verfahren), nz(datenart), nz(vorgang), rc);
    return rc;
}

EXPORT int EricBearbeiteVorgang(const char *datenpuffer, const char *datenartVersion, unsigned int bearbeitungsFlags,
                                const eric_druck_parameter_t *druckParameter, const eric_verschluesselungs_parameter_t *cryptoParameter,
                                unsigned int *transferHandle, void *rueckgabePuffer, void *serverantwortPuffer)
{
    puffer_t *r = rueckgabePuffer, *s = serverantwortPuffer, funde = {0}, z = {0};
    unsigned int fl = bearbeitungsFlags;
    int drucken = (fl & ERIC_DRUCKE) && druckParameter && !leer(druckParameter->pdfName);
    char ticket[13] = "", proxy[600] = "-";
    int rc = ERIC_OK;
    if (!leer(einst("http.proxy.host")))
        snprintf(proxy, sizeof proxy, "%s:%s", einst("http.proxy.host"), einst("http.proxy.port"));
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(datenartVersion)) rc = ERIC_GLOBAL_DATENARTVERSION_FEHLT;
    else if (cryptoParameter && zert_slot(cryptoParameter->zertifikatHandle) < 0) rc = ERIC_CRYPT_HANDLE_UNGUELTIG;
    else if (cryptoParameter && pin_pruefen(zert_slot(cryptoParameter->zertifikatHandle), cryptoParameter->pin) != ERIC_OK)
        rc = ERIC_CRYPT_PIN_FALSCH;
    else if (leer(datenpuffer) || !r || !(fl & (ERIC_VALIDIERE | ERIC_SENDE | ERIC_DRUCKE))
             || ((fl & ERIC_SENDE) && !s) || ((fl & ERIC_DRUCKE) && !(fl & ERIC_SENDE) && !drucken))
        rc = ERIC_GLOBAL_NULL_PARAMETER;
    else {
        p_clear(r);
        p_str(r, "<EricBearbeiteVorgang>");
        if (pruefe(datenpuffer, &funde)) {
            p_add(r, funde.d, funde.n);
            rc = ERIC_GLOBAL_PRUEF_FEHLER;
        } else {
            const char *dok = datenpuffer;
            p_str(r, "<Erfolg/>");
            if (fl & ERIC_SENDE) {
                if (transferHandle && !*transferHandle) *transferHandle = ++g_handle;
                sende(datenpuffer, ticket, s);
                dok = s->d;
                p_fmt(r, "<TransferHeader><TransferTicket>%s</TransferTicket></TransferHeader>", ticket);
            }
            if (drucken) {
                char titel[512];
                if (fl & ERIC_SENDE)
                    snprintf(titel, sizeof titel, "Übertragungsprotokoll - TransferTicket %s - %s", ticket, datenartVersion);
                else
                    snprintf(titel, sizeof titel, "%s - %s", druckParameter->vorschau ? "Vorschau" : "Ausdruck", datenartVersion);
                zeile(&z, titel);
                zeile(&z, "");
                blaetter(dok, &z);
                rc = schreibe_pdf(druckParameter->pdfName, z.d, druckParameter->fussText, druckParameter->ersteSeite);
            }
        }
        p_str(r, "</EricBearbeiteVorgang>");
    }
    eric_log(STUFE(rc), "EricBearbeiteVorgang", "datenartVersion=%s flags=%u transferHandle=%u ticket=%s pdf=%s zertifikat=%u proxy=%s rc=%d",
             nz(datenartVersion), fl, transferHandle ? *transferHandle : 0, ticket,
             drucken ? druckParameter->pdfName : "-", cryptoParameter ? cryptoParameter->zertifikatHandle : 0,
             fl & ERIC_SENDE ? proxy : "-", rc);
    free(funde.d);
    free(z.d);
    return rc;
}

/* ---------- Steuernummer ---------- */

/* Finanzamt-Landesnummer: die ersten zwei Ziffern der Bundesfinanzamtsnummer */
static int landesnummer_ok(const char *s)
{
    static const char *nr[] = { "28", "91", "92", "11", "30", "24", "22", "26", "40", "23", "51", "52", "53",
                                "27", "10", "32", "31", "21", "41" };
    for (size_t i = 0; i < sizeof nr / sizeof *nr; i++) if (!strncmp(s, nr[i], 2)) return 1;
    return 0;
}
/* s besteht aus genau n Ziffern */
static int ziffern(const char *s, size_t n)
{
    size_t i = 0;
    while (isdigit((unsigned char)s[i])) i++;
    return i == n && !s[i];
}

/* ELSTER-Steuernummer: Bundesfinanzamtsnummer, "0", die letzten 8 Ziffern der Steuernummer des Bescheids
   (Trenner '/' und Leerzeichen entfallen; 8 bis 13 Ziffern) */
EXPORT int EricMakeElsterStnr(const char *steuernrBescheid, const char *bundesfinanzamtsnr, void *puffer)
{
    puffer_t *p = puffer;
    char z[16];
    size_t n = 0;
    int rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(steuernrBescheid) || leer(bundesfinanzamtsnr) || !p) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (!ziffern(bundesfinanzamtsnr, 4) || !landesnummer_ok(bundesfinanzamtsnr)) rc = ERIC_GLOBAL_BUFANR_UNBEKANNT;
    else {
        for (const char *s = steuernrBescheid; *s && rc == ERIC_OK; s++)
            if (isdigit((unsigned char)*s) && n < 13) z[n++] = *s;
            else if (*s != '/' && *s != ' ') rc = ERIC_GLOBAL_STEUERNUMMER_UNGUELTIG;
        z[n] = 0;
        if (n < 8) rc = ERIC_GLOBAL_STEUERNUMMER_UNGUELTIG;
        if (rc == ERIC_OK) { p_clear(p); p_fmt(p, "%s0%s", bundesfinanzamtsnr, z + n - 8); }
    }
    eric_log(STUFE(rc), "EricMakeElsterStnr", "steuernrBescheid=%s bundesfinanzamtsnr=%s rc=%d",
             nz(steuernrBescheid), nz(bundesfinanzamtsnr), rc);
    return rc;
}

/* 13 Ziffern, gueltige Landesnummer, fuenfte Ziffer 0 (keine Pruefziffernrechnung) */
EXPORT int EricPruefeSteuernummer(const char *steuernummer)
{
    int rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(steuernummer)) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (!ziffern(steuernummer, 13) || !landesnummer_ok(steuernummer) || steuernummer[4] != '0')
        rc = ERIC_GLOBAL_STEUERNUMMER_UNGUELTIG;
    eric_log(STUFE(rc), "EricPruefeSteuernummer", "steuernummer=%s rc=%d", nz(steuernummer), rc);
    return rc;
}

/* ---------- Zertifikate und Transportschluessel ----------
 * KEINE echte Kryptographie: EricCreateKey schreibt in den Ordner pfad
 *  - eric_public.cer: eine Zeile Base64 aus 96 Bytes, die ein FNV-1a-Hash aus PIN, Namensangaben
 *    und Uhrzeit ergibt (kein Zertifikat, kein RSA-Schluessel),
 *  - eric_private.p12: Text (kein PKCS#12) mit dem FNV-1a-Hash der PIN und den Namensangaben.
 * EricGetHandleToCertificate: ein Ordner muss eric_private.p12 enthalten; eine vorhandene Datei oder
 * ein Pfad auf .pfx/.p12 muss eine Datei sein, die mit 0x30 (ASN.1 SEQUENCE, PKCS#12) beginnt; jeder
 * andere Name gilt als Kartenleser oder Sicherheitsstick. Die PIN einer PKCS#12-Datei prueft die
 * Attrappe beim Senden ueber OpenSSL (MAC der Datei), die eines Schluesselordners an der Zeile pin= in
 * eric_private.p12; die eines Kartenlesers nicht. EricGetPublicKey liefert den Inhalt von
 * eric_public.cer, wenn die PIN passt. */

#define FNV0 1469598103934665603ULL
static unsigned long long fnv(unsigned long long h, const char *s)
{
    for (; s && *s; s++) h = (h ^ (unsigned char)*s) * 1099511628211ULL;
    return h;
}
static void base64(puffer_t *p, const unsigned char *d, size_t n)
{
    static const char b[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    for (size_t i = 0; i < n; i += 3) {
        unsigned long v = (unsigned long)d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        char q[4] = { b[v >> 18 & 63], b[v >> 12 & 63], i + 1 < n ? b[v >> 6 & 63] : '=', i + 2 < n ? b[v & 63] : '=' };
        p_add(p, q, 4);
    }
}
static FILE *schluesseldatei(const char *ordner, const char *name, const char *modus)
{
    char pfad[4200];
    snprintf(pfad, sizeof pfad, "%s/%s", ordner, name);
    return fopen(pfad, modus);
}
static int schreibe_datei(const char *ordner, const char *name, const puffer_t *inhalt)
{
    FILE *f = schluesseldatei(ordner, name, "w");
    int ok = f && fwrite(inhalt->d, 1, inhalt->n, f) == inhalt->n;
    if (f && fclose(f) != 0) ok = 0;
    return ok ? ERIC_OK : ERIC_GLOBAL_DATEI_FEHLER;
}
static int endet(const char *s, const char *e)
{
    size_t a = strlen(s), b = strlen(e);
    return a >= b && !strcasecmp(s + a - b, e);
}

/* prueft die PIN zum Handle in Slot i: ERIC_OK, ERIC_CRYPT_PIN_FALSCH oder ERIC_GLOBAL_DATEI_FEHLER */
static int pin_pruefen(int i, const char *pin)
{
    char z[1024], soll[40];
    int rc = ERIC_OK;
    if (g_zert[i].datei) {
        FILE *f = fopen(g_zert[i].pfad, "rb");
        PKCS12 *p12 = f ? d2i_PKCS12_fp(f, NULL) : NULL;
        rc = !f ? ERIC_GLOBAL_DATEI_FEHLER : p12 && PKCS12_verify_mac(p12, pin ? pin : "", -1) ? ERIC_OK : ERIC_CRYPT_PIN_FALSCH;
        PKCS12_free(p12);
        if (f) fclose(f);
    } else if (g_zert[i].ordner) {
        FILE *f = schluesseldatei(g_zert[i].pfad, "eric_private.p12", "r");
        snprintf(soll, sizeof soll, "pin=%016llx", fnv(FNV0, pin));
        rc = f ? ERIC_CRYPT_PIN_FALSCH : ERIC_GLOBAL_DATEI_FEHLER;
        while (f && rc != ERIC_OK && fgets(z, sizeof z, f))
            if (z[strcspn(z, "\r\n")] = 0, !leer(pin) && !strcmp(z, soll)) rc = ERIC_OK;
        if (f) fclose(f);
    }
    return rc;
}

EXPORT int EricGetHandleToCertificate(unsigned int *hToken, const char *pathToKeystore)
{
    struct stat st;
    int rc = ERIC_OK, frei = -1, ordner = 0, datei = 0, da = !leer(pathToKeystore) && stat(pathToKeystore, &st) == 0;
    for (int i = 0; i < 16 && frei < 0; i++) if (!g_zert[i].handle) frei = i;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (!hToken || leer(pathToKeystore)) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (frei < 0) rc = ERIC_CRYPT_ZU_VIELE_HANDLES;
    else if (da && S_ISDIR(st.st_mode)) {
        FILE *f = schluesseldatei(pathToKeystore, "eric_private.p12", "r");
        ordner = 1;
        if (!f) rc = ERIC_CRYPT_ZERTIFIKAT_UNGUELTIG;
        else fclose(f);
    } else if (da || endet(pathToKeystore, ".pfx") || endet(pathToKeystore, ".p12")) {
        FILE *f = fopen(pathToKeystore, "rb");
        datei = 1;
        if (!f || fgetc(f) != 0x30) rc = ERIC_CRYPT_ZERTIFIKAT_UNGUELTIG;
        if (f) fclose(f);
    }
    if (rc == ERIC_OK) {
        g_zert[frei].handle = *hToken = ++g_zert_zaehler;
        g_zert[frei].ordner = ordner;
        g_zert[frei].datei = datei;
        snprintf(g_zert[frei].pfad, sizeof g_zert[frei].pfad, "%s", pathToKeystore);
    }
    eric_log(STUFE(rc), "EricGetHandleToCertificate", "pfad=%s handle=%u rc=%d", nz(pathToKeystore),
             rc == ERIC_OK ? *hToken : 0, rc);
    return rc;
}

EXPORT int EricCloseHandleToCertificate(unsigned int hToken)
{
    int i = zert_slot(hToken), rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (i < 0) rc = ERIC_CRYPT_HANDLE_UNGUELTIG;
    else memset(&g_zert[i], 0, sizeof g_zert[i]);
    eric_log(STUFE(rc), "EricCloseHandleToCertificate", "handle=%u rc=%d", hToken, rc);
    return rc;
}

EXPORT int EricCreateKey(const char *pin, const char *pfad, const eric_zertifikat_parameter_t *zertifikatInfo)
{
    int rc = ERIC_OK;
    const eric_zertifikat_parameter_t *z = zertifikatInfo;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(pin) || leer(pfad) || !z || leer(z->name)) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (!ist_verzeichnis(pfad)) rc = ERIC_GLOBAL_UNGUELTIGER_PFAD;
    else {
        static const char *namen[] = { "name", "land", "ort", "adresse", "email", "organisation", "abteilung", "beschreibung" };
        const char *felder[] = { z->name, z->land, z->ort, z->adresse, z->email, z->organisation, z->abteilung, z->beschreibung };
        unsigned char schluessel[96];
        char zeit[64];
        puffer_t pub = {0}, priv = {0};
        unsigned long long h = fnv(FNV0, pin);
        for (int k = 0; k < 8; k++) h = fnv(fnv(h, "\n"), felder[k]);
        snprintf(zeit, sizeof zeit, "%ld.%ld", (long)time(NULL), (long)clock());
        h = fnv(h, zeit);
        for (size_t i = 0; i < sizeof schluessel; i++) { h = (h ^ i) * 1099511628211ULL; schluessel[i] = h >> 56; }
        base64(&pub, schluessel, sizeof schluessel);
        p_str(&pub, "\n");
        p_fmt(&priv, "# ERiC-Attrappe: kein PKCS#12, kein privater Schluessel\npin=%016llx\n", fnv(FNV0, pin));
        for (int k = 0; k < 8; k++) { p_fmt(&priv, "%s=", namen[k]); p_str(&priv, felder[k] ? felder[k] : ""); p_str(&priv, "\n"); }
        rc = schreibe_datei(pfad, "eric_public.cer", &pub);
        if (rc == ERIC_OK) rc = schreibe_datei(pfad, "eric_private.p12", &priv);
        free(pub.d);
        free(priv.d);
    }
    eric_log(STUFE(rc), "EricCreateKey", "pfad=%s name=%s rc=%d", nz(pfad), z ? nz(z->name) : "(null)", rc);
    return rc;
}

EXPORT int EricGetPublicKey(const eric_verschluesselungs_parameter_t *cryptoParameter, void *rueckgabePuffer)
{
    puffer_t *p = rueckgabePuffer;
    int i = cryptoParameter ? zert_slot(cryptoParameter->zertifikatHandle) : -1, rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (!cryptoParameter || !p) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (i < 0) rc = ERIC_CRYPT_HANDLE_UNGUELTIG;
    else if (!g_zert[i].ordner) rc = ERIC_CRYPT_KEIN_SCHLUESSEL;
    else {
        char z[1024];
        FILE *f;
        rc = pin_pruefen(i, cryptoParameter->pin);
        if (rc == ERIC_OK) {
            f = schluesseldatei(g_zert[i].pfad, "eric_public.cer", "r");
            if (!f || !fgets(z, sizeof z, f)) rc = ERIC_GLOBAL_DATEI_FEHLER;
            else { z[strcspn(z, "\r\n")] = 0; p_clear(p); p_str(p, z); }
            if (f) fclose(f);
        }
    }
    eric_log(STUFE(rc), "EricGetPublicKey", "handle=%u rc=%d", cryptoParameter ? cryptoParameter->zertifikatHandle : 0, rc);
    return rc;
}

/* ---------- Einstellungen ---------- */

/* leer oder 1 bis 65535 */
static int port_ok(const char *w)
{
    char *e;
    long v = strtol(w, &e, 10);
    return !*w || (isdigit((unsigned char)*w) && !*e && v >= 1 && v <= 65535);
}

EXPORT int EricEinstellungSetzen(const char *name, const char *wert)
{
    int i = einst_index(name), rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(name) || !wert) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (i < 0) rc = ERIC_GLOBAL_EINSTELLUNG_UNBEKANNT;
    else if (strlen(wert) >= sizeof g_einst[i].wert || (!strcmp(name, "log.level") && stufe_index(wert) < 0)
             || (strstr(name, ".proxy.port") && !port_ok(wert)))
        rc = ERIC_GLOBAL_EINSTELLUNG_UNGUELTIG;
    else { strcpy(g_einst[i].wert, wert); g_einst[i].gesetzt = 1; }
    eric_log(STUFE(rc), "EricEinstellungSetzen", "name=%s rc=%d", nz(name), rc);
    return rc;
}

EXPORT int EricEinstellungLesen(const char *name, void *puffer)
{
    puffer_t *p = puffer;
    int rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(name) || !p) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (einst_index(name) < 0) rc = ERIC_GLOBAL_EINSTELLUNG_UNBEKANNT;
    else { p_clear(p); p_str(p, einst(name)); }
    eric_log(STUFE(rc), "EricEinstellungLesen", "name=%s rc=%d", nz(name), rc);
    return rc;
}

EXPORT int EricEinstellungZuruecksetzen(const char *name)
{
    int i = einst_index(name), rc = ERIC_OK;
    if (!g_init) rc = ERIC_GLOBAL_NICHT_INITIALISIERT;
    else if (leer(name)) rc = ERIC_GLOBAL_NULL_PARAMETER;
    else if (i < 0) rc = ERIC_GLOBAL_EINSTELLUNG_UNBEKANNT;
    else g_einst[i].gesetzt = 0;
    eric_log(STUFE(rc), "EricEinstellungZuruecksetzen", "name=%s rc=%d", nz(name), rc);
    return rc;
}

EXPORT int EricEinstellungAlleZuruecksetzen(void)
{
    int rc = g_init ? ERIC_OK : ERIC_GLOBAL_NICHT_INITIALISIERT;
    for (int i = 0; rc == ERIC_OK && i < ANZ_EINST; i++) g_einst[i].gesetzt = 0;
    eric_log(STUFE(rc), "EricEinstellungAlleZuruecksetzen", "rc=%d", rc);
    return rc;
}
