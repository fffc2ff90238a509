/*
 * Stand-in for the PC/SC card reader layer (winscard / pcsclite) for development
 * and tests. It is NOT a real card reader driver: no hardware is accessed.
 *
 * Readers and cards come from the text file named by the environment variable
 * ELSTER_KARTENLESER (re-read on every call, so cards can be "inserted"/"removed"
 * while a program runs). No variable or no file -> no readers.
 * Format, one reader per line:
 *     Readername;ATR-hex
 *   - ATR as hex bytes, separators (space, ':' or '-') allowed: 3B 8F 80 01 ...
 *   - empty ATR (or no ';') = reader without a card
 *   - lines starting with '#' and blank lines are ignored; names cannot contain ';'
 * Example:
 *     # Kartenleser
 *     REINER SCT cyberJack RFID basis 00 00;3B 8F 80 01 80 4F 0C A0 00 00 03 06 03 00 01 00 00 00 00 6A
 *     Identiv uTrust 3700 F 00 00;
 *
 * Types follow the Windows API as declared by the C# side: DWORD/LONG = uint32_t,
 * SCARDCONTEXT/SCARDHANDLE = intptr_t. Contexts and card handles are heap
 * allocations tracked here; unknown handles give SCARD_E_INVALID_HANDLE.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS               0x00000000u
#define SCARD_E_INVALID_HANDLE        0x80100003u
#define SCARD_E_INVALID_PARAMETER     0x80100004u
#define SCARD_E_NO_MEMORY             0x80100006u
#define SCARD_E_INSUFFICIENT_BUFFER   0x80100008u
#define SCARD_E_UNKNOWN_READER        0x80100009u
#define SCARD_E_NO_SMARTCARD          0x8010000Cu
#define SCARD_E_PROTO_MISMATCH        0x8010000Fu
#define SCARD_E_INVALID_VALUE         0x80100011u
#define SCARD_E_INVALID_ATR           0x80100016u
#define SCARD_E_NO_READERS_AVAILABLE  0x8010002Eu
#define SCARD_W_REMOVED_CARD          0x80100069u
#define SCARD_SHARE_DIRECT   3u
#define SCARD_PROTOCOL_T0    1u
#define SCARD_PROTOCOL_T1    2u
#define SCARD_ABSENT         1u   /* Windows state values */
#define SCARD_SPECIFIC       6u

#define NAME_MAX_LEN 256
#define ATR_MAX_LEN  33

typedef struct obj {             /* context (ctx == NULL) or card handle */
    struct obj *next, *ctx;
    char reader[NAME_MAX_LEN];
    uint8_t atr[ATR_MAX_LEN];
    uint32_t atrlen, protocol;
} obj;

static obj *objs;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* handle -> tracked object of the wanted kind (card != 0: card handle), else NULL */
static obj *find(intptr_t h, int card)
{
    obj *o;
    for (o = objs; o; o = o->next)
        if ((intptr_t)o == h && (o->ctx != NULL) == card) return o;
    return NULL;
}

static obj *add(obj *ctx)
{
    obj *o = calloc(1, sizeof *o);
    if (o) { o->ctx = ctx; o->next = objs; objs = o; }
    return o;
}

static void drop(obj *o)
{
    obj **p;
    for (p = &objs; *p; p = &(*p)->next)
        if (*p == o) { *p = o->next; free(o); return; }
}

/* next reader of the file: 1 and name/ATR-hex, 0 at the end */
static int next_reader(FILE *f, char *name, char *atr)
{
    char line[1024], *semi;
    size_t n;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[strspn(line, " \t")] == 0) continue;
        semi = strchr(line, ';');
        if (semi) *semi = 0;
        n = strlen(line);
        while (n && isspace((unsigned char)line[n - 1])) line[--n] = 0;
        snprintf(name, NAME_MAX_LEN, "%s", line);
        snprintf(atr, 512, "%s", semi ? semi + 1 : "");
        return 1;
    }
    return 0;
}

static FILE *open_readers(void)
{
    const char *path = getenv("ELSTER_KARTENLESER");
    return path && *path ? fopen(path, "r") : NULL;
}

/* ATR hex of a reader: 1 found, 0 unknown reader */
static int lookup(const char *reader, char *atr)
{
    char name[NAME_MAX_LEN];
    int found = 0;
    FILE *f = open_readers();
    if (!f) return 0;
    while (!found && next_reader(f, name, atr)) found = strcmp(name, reader) == 0;
    fclose(f);
    return found;
}

/* hex -> bytes; -1 on malformed hex, else byte count (0 = no card) */
static int parse_atr(const char *s, uint8_t *out)
{
    int n = 0, half = -1;
    for (; *s; s++) {
        int v = isdigit((unsigned char)*s) ? *s - '0'
              : isxdigit((unsigned char)*s) ? tolower((unsigned char)*s) - 'a' + 10 : -1;
        if (v < 0) { if (strchr(" \t:-", *s) && half < 0) continue; return -1; }
        if (half < 0) half = v;
        else { if (n == ATR_MAX_LEN) return -1; out[n++] = (uint8_t)(half << 4 | v); half = -1; }
    }
    return half < 0 ? n : -1;
}

/* protocols offered by the ATR (T=0/T=1 of the TDi chain) as SCARD_PROTOCOL_ mask; T=0 if none named */
static uint32_t atr_protocols(const uint8_t *atr, int len)
{
    uint32_t mask = 0;
    int i = 1, y;
    while (i < len) {
        y = atr[i] >> 4;
        i += 1 + !!(y & 1) + !!(y & 2) + !!(y & 4);   /* -> TDi */
        if (!(y & 8) || i >= len) break;
        mask |= (1u << (atr[i] & 0x0F)) & 3u;
    }
    return mask ? mask : SCARD_PROTOCOL_T0;
}

uint32_t SCardEstablishContext(uint32_t scope, const void *r1, const void *r2, intptr_t *phContext)
{
    obj *o;
    (void)r1; (void)r2;
    if (!phContext) return SCARD_E_INVALID_PARAMETER;
    if (scope > 2) return SCARD_E_INVALID_VALUE;
    pthread_mutex_lock(&lock);
    o = add(NULL);
    pthread_mutex_unlock(&lock);
    if (!o) return SCARD_E_NO_MEMORY;
    *phContext = (intptr_t)o;
    return SCARD_S_SUCCESS;
}

uint32_t SCardReleaseContext(intptr_t hContext)
{
    obj *c, *o, *next;
    pthread_mutex_lock(&lock);
    c = find(hContext, 0);
    if (c) {
        for (o = objs; o; o = next) { next = o->next; if (o->ctx == c) drop(o); }
        drop(c);
    }
    pthread_mutex_unlock(&lock);
    return c ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

uint32_t SCardListReaders(intptr_t hContext, const char *groups, char *readers, uint32_t *pcchReaders)
{
    char name[NAME_MAX_LEN], atr[512], list[8192];
    uint32_t len = 0;
    FILE *f;
    int ok;
    (void)groups;
    pthread_mutex_lock(&lock);
    ok = find(hContext, 0) != NULL;
    pthread_mutex_unlock(&lock);
    if (!ok) return SCARD_E_INVALID_HANDLE;
    if (!pcchReaders) return SCARD_E_INVALID_PARAMETER;
    f = open_readers();
    while (f && next_reader(f, name, atr) && len + strlen(name) + 2 <= sizeof list) {
        memcpy(list + len, name, strlen(name) + 1);
        len += strlen(name) + 1;
    }
    if (f) fclose(f);
    if (!len) return SCARD_E_NO_READERS_AVAILABLE;
    list[len++] = 0;
    if (readers && *pcchReaders < len) { *pcchReaders = len; return SCARD_E_INSUFFICIENT_BUFFER; }
    if (readers) memcpy(readers, list, len);
    *pcchReaders = len;
    return SCARD_S_SUCCESS;
}

uint32_t SCardConnect(intptr_t hContext, const char *reader, uint32_t share, uint32_t protocols,
                      intptr_t *phCard, uint32_t *pdwActiveProtocol)
{
    char atr[512];
    uint8_t bytes[ATR_MAX_LEN];
    uint32_t proto;
    int n;
    obj *c, *o;
    if (!reader || !phCard || !pdwActiveProtocol) return SCARD_E_INVALID_PARAMETER;
    if (share < 1 || share > 3) return SCARD_E_INVALID_VALUE;
    if (!lookup(reader, atr)) return SCARD_E_UNKNOWN_READER;
    n = parse_atr(atr, bytes);
    if (n < 0) return SCARD_E_INVALID_ATR;
    if (n == 0 && share != SCARD_SHARE_DIRECT) return SCARD_E_NO_SMARTCARD;
    proto = n ? atr_protocols(bytes, n) & protocols : 0;
    proto = proto & SCARD_PROTOCOL_T1 ? SCARD_PROTOCOL_T1 : proto;
    if (share != SCARD_SHARE_DIRECT && !proto) return SCARD_E_PROTO_MISMATCH;
    if (share == SCARD_SHARE_DIRECT) proto = 0;
    pthread_mutex_lock(&lock);
    c = find(hContext, 0);
    o = c ? add(c) : NULL;
    if (o) {
        snprintf(o->reader, sizeof o->reader, "%s", reader);
        memcpy(o->atr, bytes, n);
        o->atrlen = (uint32_t)n;
        o->protocol = proto;
    }
    pthread_mutex_unlock(&lock);
    if (!c) return SCARD_E_INVALID_HANDLE;
    if (!o) return SCARD_E_NO_MEMORY;
    *phCard = (intptr_t)o;
    *pdwActiveProtocol = proto;
    return SCARD_S_SUCCESS;
}

uint32_t SCardStatus(intptr_t hCard, char *szReaderName, uint32_t *pcchReaderLen, uint32_t *pdwState,
                     uint32_t *pdwProtocol, uint8_t *pbAtr, uint32_t *pcbAtrLen)
{
    char atr[512];
    uint8_t now[ATR_MAX_LEN];
    obj card, *o;
    uint32_t namelen, rc = SCARD_S_SUCCESS;
    pthread_mutex_lock(&lock);
    o = find(hCard, 1);
    if (o) card = *o;
    pthread_mutex_unlock(&lock);
    if (!o) return SCARD_E_INVALID_HANDLE;
    /* the card must still be in the reader (same ATR as at connect) */
    if (!lookup(card.reader, atr) || parse_atr(atr, now) != (int)card.atrlen
        || memcmp(now, card.atr, card.atrlen)) return SCARD_W_REMOVED_CARD;
    namelen = (uint32_t)strlen(card.reader) + 2;   /* multi-string: name\0\0 */
    if (pcchReaderLen) {
        if (szReaderName && *pcchReaderLen < namelen) rc = SCARD_E_INSUFFICIENT_BUFFER;
        else if (szReaderName) { memcpy(szReaderName, card.reader, namelen - 1); szReaderName[namelen - 1] = 0; }
        *pcchReaderLen = namelen;
    }
    if (pcbAtrLen) {
        if (pbAtr && *pcbAtrLen < card.atrlen) rc = SCARD_E_INSUFFICIENT_BUFFER;
        else if (pbAtr) memcpy(pbAtr, card.atr, card.atrlen);
        *pcbAtrLen = card.atrlen;
    }
    if (pdwState) *pdwState = card.atrlen ? SCARD_SPECIFIC : SCARD_ABSENT;
    if (pdwProtocol) *pdwProtocol = card.protocol;
    return rc;
}

uint32_t SCardDisconnect(intptr_t hCard, uint32_t disposition)
{
    obj *o;
    if (disposition > 3) return SCARD_E_INVALID_VALUE;
    pthread_mutex_lock(&lock);
    o = find(hCard, 1);
    if (o) drop(o);
    pthread_mutex_unlock(&lock);
    return o ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}
