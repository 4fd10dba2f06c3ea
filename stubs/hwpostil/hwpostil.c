/* Stand-in for the HWPostil.ocx document engine and the UKey it reads:
   plain-text documents whose pages are split at form feeds ('\f').
   Written from the InternalCmd calls sealClient makes (src/sealClient/HwPostil.cs).
   Build: gcc -shared -fPIC -O2 -o HWPostil.ocx hwpostil.c
   Saved file: text, then per note "\n#HWNOTE|kind|name|page|x|y|w|h|sealId|signer|digest|sig".
   UKey: folder named by $HWPOSTIL_UKEY (basename = serial) holding cert.cer
   and <sealId>_<sealName>.png files. */
#define _GNU_SOURCE
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define OUTMAX 131071 /* UTF-16 units the caller's buffer holds, NUL aside */
#define MAXDOC 256    /* objects open at once */
#define MARK "\n#HWNOTE|"
#define SP(c) ((c) == ' ' || (c) == '\t' || (c) == '\r' || (c) == '\v')
#define LC(c) ((c) >= 'A' && (c) <= 'Z' ? (c) + 32 : (c))

typedef struct { char kind, *name, *seal, *signer, *sig, dg[17]; int page, x, y, w, h; } Note;
typedef struct { int id, login; char *path, *text, *signer; size_t len; Note *n; int nn; } Doc;

static Doc *docs[MAXDOC];
static int lastid;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

/* ---- text conversion ---- */
static char *to8(const uint16_t *s) { /* UTF-16LE -> malloc'd UTF-8 */
    size_t n = 0, i, k = 0; char *r;
    while (s && s[n]) n++;
    r = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) r[k++] = c;
        else if (c < 0x800) { r[k++] = 0xC0 | c >> 6; r[k++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { r[k++] = 0xE0 | c >> 12; r[k++] = 0x80 | (c >> 6 & 63); r[k++] = 0x80 | (c & 63); }
        else { r[k++] = 0xF0 | c >> 18; r[k++] = 0x80 | (c >> 12 & 63); r[k++] = 0x80 | (c >> 6 & 63); r[k++] = 0x80 | (c & 63); }
    }
    r[k] = 0;
    return r;
}

static uint32_t get8(const unsigned char **p, const unsigned char *e) { /* one code point */
    const unsigned char *s = *p; uint32_t c = *s++;
    int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (c >= 0x80 && !k) { *p = s; return 0xFFFD; }
    c &= k ? 0x3F >> k : 0x7F;
    while (k--) {
        if (s >= e || (*s & 0xC0) != 0x80) { *p = s; return 0xFFFD; }
        c = c << 6 | (*s++ & 63);
    }
    *p = s;
    return c > 0x10FFFF ? 0xFFFD : c;
}

static void out16(uint16_t *o, const char *s, size_t n) { /* UTF-8 -> caller's buffer, truncated */
    const unsigned char *p = (const unsigned char *)s, *e = p + n; size_t k = 0;
    while (p < e) {
        uint32_t c = get8(&p, e);
        if (c < 0x10000) { if (k + 1 > OUTMAX) break; o[k++] = c; }
        else { if (k + 2 > OUTMAX) break; o[k++] = 0xD800 + ((c - 0x10000) >> 10); o[k++] = 0xDC00 + (c & 0x3FF); }
    }
    o[k] = 0;
}

/* ---- helpers ---- */
static char *slurp(const char *path, size_t *len) {
    FILE *f = fopen(path, "rb"); char *r = NULL; size_t cap = 0, n = 0, k;
    if (!f) return NULL;
    do {
        if (n + 65536 > cap) r = realloc(r, cap = (cap + 65536) * 2);
        n += k = fread(r + n, 1, cap - n - 1, f);
    } while (k > 0);
    if (ferror(f)) { free(r); r = NULL; } else r[n] = 0;
    fclose(f);
    *len = n;
    return r;
}

static void b64(FILE *o, const unsigned char *s, size_t n) {
    size_t i;
    for (i = 0; i < n; i += 3) {
        uint32_t v = s[i] << 16 | (i + 1 < n ? s[i + 1] << 8 : 0) | (i + 2 < n ? s[i + 2] : 0);
        fputc(B64[v >> 18], o);
        fputc(B64[v >> 12 & 63], o);
        fputc(i + 1 < n ? B64[v >> 6 & 63] : '=', o);
        fputc(i + 2 < n ? B64[v & 63] : '=', o);
    }
}

static size_t unb64(const char *s, unsigned char *o) { /* skips non-alphabet chars */
    uint32_t v = 0; int bits = 0; size_t n = 0; const char *q;
    for (; *s && *s != '='; s++) {
        if (!(q = strchr(B64, *s))) continue;
        v = v << 6 | (q - B64);
        if ((bits += 6) >= 8) o[n++] = v >> (bits -= 8);
    }
    return n;
}

static const char *key(void) { /* the plugged-in key's folder, or NULL */
    const char *k = getenv("HWPOSTIL_UKEY"); struct stat st;
    return k && *k && !stat(k, &st) && S_ISDIR(st.st_mode) ? k : NULL;
}

static char *keyfile(const char *name, size_t *len) {
    const char *k = key(); char *p, *r;
    if (!k || asprintf(&p, "%s/%s", k, name) < 0) return NULL;
    r = slurp(p, len);
    free(p);
    return r;
}

/* DER element at *p: returns tag (-1 on error), sets content, advances *p */
static int el(const unsigned char **p, const unsigned char *e, const unsigned char **c, size_t *cl) {
    const unsigned char *q = *p; size_t l; int t, k;
    if (e - q < 2) return -1;
    t = *q++;
    l = *q++;
    if (l & 0x80) {
        if ((k = l & 0x7F) > 4 || e - q < k) return -1;
        for (l = 0; k--;) l = l << 8 | *q++;
    }
    if ((size_t)(e - q) < l) return -1;
    *c = q;
    *cl = l;
    *p = q + l;
    return t;
}

static char *cn(const unsigned char *d, size_t n) { /* subject CN of a DER certificate */
    const unsigned char *p = d, *e = d + n, *c, *s, *se, *q, *qe, *v; size_t l, vl; int i;
    if (el(&p, e, &c, &l) != 0x30) return NULL;              /* Certificate */
    p = c, e = c + l;
    if (el(&p, e, &c, &l) != 0x30) return NULL;              /* tbsCertificate */
    p = c, e = c + l;
    if (p < e && *p == 0xA0) el(&p, e, &c, &l);               /* [0] version */
    for (i = 0; i < 4; i++)                                   /* serial, alg, issuer, validity */
        if (el(&p, e, &c, &l) < 0) return NULL;
    if (el(&p, e, &c, &l) != 0x30) return NULL;              /* subject */
    p = c, e = c + l;
    while (el(&p, e, &s, &l) == 0x31)                         /* RDN SET */
        for (se = s + l; el(&s, se, &q, &l) == 0x30;) {       /* SEQUENCE{OID, value} */
            qe = q + l;
            if (el(&q, qe, &v, &vl) == 6 && vl == 3 && !memcmp(v, "\x55\x04\x03", 3) && el(&q, qe, &v, &vl) >= 0)
                return strndup((const char *)v, vl);
        }
    return NULL;
}

static void digest(Doc *d, char *o) { /* FNV-1a 64 of the text */
    uint64_t h = 14695981039346656037ULL; size_t i;
    for (i = 0; i < d->len; i++) h = (h ^ (unsigned char)d->text[i]) * 1099511628211ULL;
    sprintf(o, "%016llx", (unsigned long long)h);
}

static int npages(Doc *d) {
    int n = 1; size_t i;
    for (i = 0; i < d->len; i++) n += d->text[i] == '\f';
    return n;
}

static int page(Doc *d, int p, const char **s, size_t *n) { /* 1 if page p exists */
    const char *t = d->text, *e = t + d->len, *f;
    if (p < 1) return 0;
    while (--p) {
        if (!(f = memchr(t, '\f', e - t))) return 0;
        t = f + 1;
    }
    f = memchr(t, '\f', e - t);
    *s = t;
    *n = (f ? f : e) - t;
    return 1;
}

#define INPAGE(d, p) ((p) >= 1 && (p) <= npages(d))

/* ---- notes ---- */
static int safe(const char *s) { return !strpbrk(s, "|\n"); }
static void set(char **f, const char *v) { free(*f); *f = strdup(v); }

static Note *note(Doc *d, const char *name) {
    int i;
    for (i = 0; i < d->nn; i++)
        if (!strcmp(d->n[i].name, name)) return &d->n[i];
    return NULL;
}

static Note *addnote(Doc *d, char kind, const char *name, int pg, int x, int y, int w, int h) {
    Note *n;
    if (!*name || !safe(name) || note(d, name)) return NULL;
    d->n = realloc(d->n, (d->nn + 1) * sizeof *n);
    n = &d->n[d->nn++];
    memset(n, 0, sizeof *n);
    n->kind = kind, n->page = pg, n->x = x, n->y = y, n->w = w, n->h = h;
    n->name = strdup(name), n->seal = strdup(""), n->signer = strdup(""), n->sig = strdup("");
    return n;
}

static void loadnote(Doc *d, char *s) { /* "kind|name|page|x|y|w|h|sealId|signer|digest|sig" */
    char *f[10]; int i; Note *n;
    for (i = 0; i < 10 && s; i++) f[i] = strsep(&s, "|");
    if (!s) return;
    s[strcspn(s, "\r\n")] = 0;
    if (!(n = addnote(d, f[0][0], f[1], atoi(f[2]), atoi(f[3]), atoi(f[4]), atoi(f[5]), atoi(f[6])))) return;
    set(&n->seal, f[7]);
    set(&n->signer, f[8]);
    set(&n->sig, s);
    snprintf(n->dg, sizeof n->dg, "%s", f[9]);
}

/* ---- documents ---- */
static int open_doc(const char *path) {
    size_t len; char *buf, *s, *e; Doc *d; int i;
    for (i = 0; i < MAXDOC && docs[i]; i++);
    if (i == MAXDOC) return -2;
    if (!*path || !(buf = slurp(path, &len))) return -1;
    d = docs[i] = calloc(1, sizeof *d);
    d->id = ++lastid;
    d->path = strdup(path);
    d->text = buf;
    s = memmem(buf, len, MARK, 9);
    d->len = s ? (size_t)(s - buf) : len;
    for (; s; s = e) { /* parse notes in place, after the text */
        s += 9;
        if ((e = memmem(s, len - (s - buf), MARK, 9))) *e = 0;
        loadnote(d, s);
    }
    buf[d->len] = 0;
    return d->id;
}

static int save_doc(Doc *d, const char *path) {
    FILE *f = fopen(path, "wb"); Note *n; int i, ok;
    if (!f) return 0;
    fwrite(d->text, 1, d->len, f);
    for (i = 0; i < d->nn; i++) {
        n = &d->n[i];
        fprintf(f, MARK "%c|%s|%d|%d|%d|%d|%d|%s|%s|%s|%s", n->kind, n->name, n->page, n->x, n->y,
                n->w, n->h, n->seal, n->signer, n->dg, n->sig);
    }
    ok = !ferror(f);
    return (fclose(f) == 0) & ok;
}

static void free_doc(Doc *d) {
    int i;
    for (i = 0; i < MAXDOC; i++)
        if (docs[i] == d) docs[i] = NULL;
    for (i = 0; i < d->nn; i++) free(d->n[i].name), free(d->n[i].seal), free(d->n[i].signer), free(d->n[i].sig);
    free(d->n), free(d->path), free(d->text), free(d->signer), free(d);
}

/* ---- answers ---- */
static void outline(Doc *d, FILE *o) {
    const char *s, *e, *l, *le, *a, *b, *t; size_t n; int p;
    for (p = 1; page(d, p, &s, &n); p++) {
        for (t = b = "", l = s, e = s + n; l < e && t == b; l = le + 1) {
            if (!(le = memchr(l, '\n', e - l))) le = e;
            for (a = l, b = le; a < b && SP(*a);) a++;
            while (b > a && SP(b[-1])) b--;
            t = a;
        }
        fprintf(o, "%s%d,%.*s", p > 1 ? "\n" : "", p, (int)(b - t), t);
    }
}

static int find(Doc *d, const char *t, const char *b, FILE *o) {
    int cs = 0, ps = 1, pe = 0, idx = 0, cnt = npages(d), p, row, col, tl = 0;
    size_t tn = strlen(t), n, i; const char *s, *e, *l, *le, *q;
    if (!tn) return 0;
    sscanf(b, "%d;%d;%*d;%*d;%d;%*d;%*d;%d", &cs, &ps, &pe, &idx);
    if (ps < 1) ps = 1;
    if (pe < 1 || pe > cnt) pe = cnt;
    for (i = 0; i < tn; i++) tl += (t[i] & 0xC0) != 0x80;
    for (p = ps; p <= pe && page(d, p, &s, &n); p++)
        for (row = 0, l = s, e = s + n; l <= e; l = le + 1, row++) {
            if (!(le = memchr(l, '\n', e - l))) le = e;
            for (q = l, col = 0; q + tn <= le;) {
                for (i = 0; i < tn && (cs == 1 ? q[i] == t[i] : LC(q[i]) == LC(t[i])); i++);
                if (i < tn) { col += (*q++ & 0xC0) != 0x80; continue; }
                if (idx-- == 0) {
                    fprintf(o, "%d,%lld,%lld,%d,%lld,%lld", p, col * 50000LL / 80, row * 50000LL / 60, p,
                            (col + tl) * 50000LL / 80, (row + 1) * 50000LL / 60);
                    return 1;
                }
                q += tn, col += tl;
            }
        }
    return 0;
}

static int png(const struct dirent *e) {
    size_t n = strlen(e->d_name);
    return n > 4 && !strcmp(e->d_name + n - 4, ".png") && strchr(e->d_name, '_');
}

static int getvalue(Doc *d, const char *a, FILE *o) {
    const char *k = key(), *sep = ""; char *buf, *path, *nm, *u; struct dirent **l; size_t len; int i, n;
    if (!strcmp(a, "GET_OUTLINE")) {
        if (!d) return 0;
        outline(d, o);
        return 1;
    }
    if (!strcmp(a, "GET_KEY_READYSTATE")) return fputs(k ? "1" : "0", o), k != NULL;
    if (!k) return 0;
    if (!strcmp(a, "GET_KEY_CERT")) {
        if (!(buf = keyfile("cert.cer", &len))) return 0;
        b64(o, (unsigned char *)buf, len);
        return free(buf), 1;
    }
    if (!strcmp(a, "GET_KEY_SN")) {
        path = strdup(k);
        for (n = strlen(path); n > 1 && path[n - 1] == '/';) path[--n] = 0;
        fputs((u = strrchr(path, '/')) ? u + 1 : path, o);
        return free(path), 1;
    }
    if (strcmp(a, "GET_KEY_SEALS") || (n = scandir(k, &l, png, alphasort)) < 0) return 0;
    for (i = 0; i < n; i++) {
        nm = l[i]->d_name, u = strchr(nm, '_');
        if (asprintf(&path, "%s/%s", k, nm) < 0) path = NULL;
        if (path && (buf = slurp(path, &len))) {
            fprintf(o, "%s%.*s,%.*s,", sep, (int)(u - nm), nm, (int)strlen(u + 1) - 4, u + 1);
            b64(o, (unsigned char *)buf, len);
            sep = "\n";
            free(buf);
        }
        free(path), free(l[i]);
    }
    return free(l), 1;
}

static int setvalue(Doc *d, const char *a, const char *b, const char *p) {
    int st, en, cp, type = atoi(b);
    const char *pp = strchr(p, ';') ? strchr(p, ';') + 1 : p;
    unsigned char *der; char *c; Note *n;
    if (!strncmp(a, "SET_PRINT_DOCEX:", 16)) {
        if (sscanf(p, "%*d;%*d;%*d;%*d;%d;%d;%*d;%d", &st, &en, &cp) != 3 || st < 1 || st > en || en > npages(d))
            return 0;
        fprintf(stderr, "HWPostil print: %s pages %d-%d copies %d on %s\n", d->path, st, en, cp,
                a[16] ? a + 16 : "default printer");
        fflush(stderr);
        return 1;
    }
    if (!(n = note(d, a))) return 0;
    if (type == 44) {
        if (!safe(pp)) return 0;
        set(&n->sig, pp);
        digest(d, n->dg);
        return 1;
    }
    if (type != 45) return 0;
    der = malloc(strlen(pp) + 1);
    c = cn(der, unb64(pp, der));
    free(der);
    if (!c || !safe(c)) return free(c), 0;
    free(n->signer);
    n->signer = c;
    return 1;
}

static int run(int cmd, Doc *d, const char *a, const char *b, const char *p, FILE *o) {
    int pg, x, y, w, h, t, i; long long v;
    char nm[32], *buf, *c; size_t len; Note *n;
    if (cmd == 300001) return open_doc(a);
    if (cmd == 300009) return getvalue(d, a, o);
    if (!d) return cmd == 300007 ? -120 : 0;
    switch (cmd) {
    case 300003:
        if (*a && !save_doc(d, a)) return -1;
        free_doc(d);
        return 1;
    case 300004:
        if (!d->login || !key() || sscanf(a, "%d,%d,%d", &pg, &x, &y) != 3 || !INPAGE(d, pg) || !safe(b) ||
            !(n = addnote(d, 'K', p, pg, x, y, 0, 0)))
            return 0;
        set(&n->seal, b);
        set(&n->signer, d->signer);
        digest(d, n->dg);
        return 1;
    case 300005: return npages(d);
    case 300006:
        if (strcmp(p, "@::ukey::@")) return -2;
        if (!(buf = keyfile("cert.cer", &len))) return -1;
        c = cn((unsigned char *)buf, len);
        free(buf);
        if (!c || !safe(c)) return free(c), -1;
        free(d->signer);
        d->signer = c, d->login = 1;
        return 1;
    case 300007: {
        char dg[17];
        int any = 0, all = 1;
        digest(d, dg);
        for (i = 0; i < d->nn; i++) {
            n = &d->n[i];
            if (n->kind != 'K' && (n->kind != 'S' || !*n->dg)) continue;
            x = !strcmp(n->dg, dg);
            fprintf(o, "seal=%s;signer=%s;page=%d;valid=%d\n", n->name, n->signer, n->page, x);
            any = 1, all &= x;
        }
        if (any) fprintf(o, "RetCode=%d", all ? 0 : -1);
        return 1;
    }
    case 300015:
        pg = atoll(b) / 1000, v = strtoll(p, NULL, 10);
        if (!INPAGE(d, pg)) return 0;
        for (i = 1; sprintf(nm, "PIC%d", i), note(d, nm); i++);
        return addnote(d, 'P', nm, pg, v / 50000, v % 50000, 0, 0) != NULL;
    case 300020: return setvalue(d, a, b, p);
    case 300025:
    case 300026: return INPAGE(d, atoi(a)) ? (cmd == 300025 ? 794 : 1123) : 0;
    case 300027:
        if (sscanf(b, "%d;%d;%d;%d;%d;%d", &t, &pg, &x, &y, &w, &h) != 6 || !INPAGE(d, pg)) return 0;
        return addnote(d, t == 2 ? 'S' : 'T', a, pg, x, y, w, h) != NULL;
    case 300113:
        if (strcmp(b, "44")) return 0;
        digest(d, nm);
        fputs(nm, o);
        return 1;
    case 200038: return find(d, a, b, o);
    }
    return 0;
}

int InternalCmd(int cmd, int obj, const uint16_t *a16, const uint16_t *b16, uint16_t *pos) {
    char *a = to8(a16), *b = to8(b16), *p = to8(pos), *ob = NULL; size_t on = 0;
    FILE *o = open_memstream(&ob, &on); Doc *d = NULL; int r, i;
    pthread_mutex_lock(&mu);
    for (i = 0; i < MAXDOC; i++)
        if (docs[i] && docs[i]->id == obj) d = docs[i];
    r = run(cmd, d, a, b, p, o);
    pthread_mutex_unlock(&mu);
    fclose(o);
    if (pos && (cmd == 300007 || cmd == 300009 || cmd == 300113 || cmd == 200038)) out16(pos, ob, on);
    free(a), free(b), free(p), free(ob);
    return r;
}
