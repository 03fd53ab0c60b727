/* Stands in for the ODBC driver manager (libodbc.so.2) together with a MongoDB ODBC driver: it answers the
   wide-character ODBC calls of System.Data.Odbc, with tables from a local metadata JSON file or from the
   documents of a MongoDB database (libmongoc), and runs "select [top N] [c], null as [c] ... from [t]". */
#define _GNU_SOURCE
#include <ctype.h>
#include <locale.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <mongoc/mongoc.h>
#include <sql.h>
#include <sqlext.h>

typedef struct { char *n; short t; } Col;
typedef struct { char *n, *coll, *fld; Col *c; int nc; } Tab;
typedef struct { int nc, nr; char **nm, **v; short *ty; } RS;
typedef struct H
{
    struct H *dbc;
    char st[6], msg[512];
    char **kv; int nkv;                 /* connection: key/value pairs, string first, FileDsn after */
    char *db; mongoc_client_t *cl; int lim;
    Tab *t; int nt;
    RS rs; int row, gc, gdone; long go; /* statement: result, row, GetData column and offset */
    char *sql;
} H;

static const struct { short t; const char *n; int size, oct, dig; } TY[] = {
    {SQL_BIT, "BIT", 1, 1, 0}, {SQL_INTEGER, "INTEGER", 10, 4, 0}, {SQL_BIGINT, "BIGINT", 19, 8, 0},
    {SQL_DOUBLE, "DOUBLE", 15, 8, 0}, {SQL_DECIMAL, "DECIMAL", 34, 36, 0}, {SQL_VARCHAR, "VARCHAR", 65535, 65535, 0},
    {SQL_TYPE_TIMESTAMP, "TIMESTAMP", 23, 16, 3}, {SQL_SMALLINT, "SMALLINT", 5, 2, 0}};
static locale_t cloc;

static int ty(short t)
{
    int i = 0;
    while (i < 7 && TY[i].t != t) i++;
    return i;
}

static char *fs(const char *f, ...)
{
    char *s;
    va_list a;
    va_start(a, f);
    if (vasprintf(&s, f, a) < 0) s = NULL;
    va_end(a);
    return s;
}

static SQLRETURN err(H *h, const char *st, const char *f, ...)
{
    va_list a;
    va_start(a, f);
    strcpy(h->st, st);
    vsnprintf(h->msg, sizeof h->msg, f, a);
    va_end(a);
    return SQL_ERROR;
}

static char *u8(const SQLWCHAR *w, int n)
{
    if (!w) return NULL;
    if (n < 0) for (n = 0; w[n]; n++);
    char *s = malloc(n * 3 + 1), *p = s;
    for (int i = 0; i < n; i++)
    {
        unsigned c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) *p++ = 0xC0 | c >> 6;
        else if (c < 0x10000) *p++ = 0xE0 | c >> 12;
        else *p++ = 0xF0 | c >> 18;
        if (c >= 0x10000) *p++ = 0x80 | (c >> 12 & 63);
        if (c >= 0x800) *p++ = 0x80 | (c >> 6 & 63);
        if (c >= 0x80) *p++ = 0x80 | (c & 63);
    }
    *p = 0;
    return s;
}

static SQLWCHAR *u16(const char *s, long *n)
{
    SQLWCHAR *w = malloc((strlen(s) + 1) * 2);
    const unsigned char *p = (const unsigned char *)s;
    long k = 0;
    while (*p)
    {
        unsigned c = *p++, m = c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        if (c < 0x80) m = 0;
        else c &= 0x3F >> m;
        while (m-- && *p) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) w[k++] = 0xD800 + ((c - 0x10000) >> 10), c = 0xDC00 + (c & 0x3FF);
        w[k++] = c;
    }
    w[k] = 0;
    *n = k;
    return w;
}

/* Writes s into b (cap bytes) as UTF-16, NUL-terminated; *len gets the full length in bytes. */
static SQLRETURN put(void *b, long cap, const char *s, long *len)
{
    long n;
    SQLWCHAR *w = u16(s ? s : "", &n);
    *len = n * 2;
    long k = cap / 2 - 1 < n ? cap / 2 - 1 : n;
    if (b && k >= 0)
    {
        memcpy(b, w, k * 2);
        memset((char *)b + k * 2, 0, 2);
    }
    free(w);
    return k < n ? SQL_SUCCESS_WITH_INFO : SQL_SUCCESS;
}

static void rs_free(RS *r)
{
    for (int i = 0; i < r->nr * r->nc; i++) free(r->v[i]);
    for (int i = 0; i < r->nc; i++) free(r->nm[i]);
    free(r->v);
    free(r->nm);
    free(r->ty);
    memset(r, 0, sizeof *r);
}

static void rs_init(H *s, int n, const char **nm, const short *t)
{
    rs_free(&s->rs);
    s->rs.nc = n;
    s->rs.nm = calloc(n, sizeof(char *));
    s->rs.ty = calloc(n, sizeof(short));
    for (int i = 0; i < n; i++) s->rs.nm[i] = strdup(nm[i]), s->rs.ty[i] = t[i];
    s->row = -1;
    s->gc = 0;
}

static char **rs_row(RS *r)
{
    if (!(r->nr & (r->nr - 1))) r->v = realloc(r->v, (r->nr ? r->nr * 2 : 1) * r->nc * sizeof(char *));
    return memset(r->v + r->nr++ * r->nc, 0, r->nc * sizeof(char *));
}

static const char *get(H *c, const char *k)
{
    for (int i = 0; i < c->nkv; i++)
        if (!strcasecmp(c->kv[2 * i], k)) return c->kv[2 * i + 1];
    return NULL;
}

static char *trim(char *a, char *e)
{
    while (a < e && isspace((unsigned char)*a)) a++;
    while (e > a && isspace((unsigned char)e[-1])) e--;
    return strndup(a, e - a);
}

static void addkv(H *c, char *k, char *v)
{
    c->kv = realloc(c->kv, (c->nkv + 1) * 2 * sizeof(char *));
    c->kv[2 * c->nkv] = k;
    c->kv[2 * c->nkv++ + 1] = v;
}

static void parse_cs(H *c, char *p)
{
    while (*p)
    {
        char *e = strchr(p, '='), *v;
        if (!e) break;
        char *k = trim(p, e);
        for (p = e + 1; isspace((unsigned char)*p); p++);
        if (*p == '{')
        {
            char *q = v = malloc(strlen(p));
            for (p++; *p && !(*p == '}' && p[1] != '}'); p++) *q++ = *p == '}' ? *++p : *p;
            *q = 0;
            if (*p) p++;
            while (*p && *p != ';') p++;
        }
        else
        {
            for (e = p; *e && *e != ';'; e++);
            v = trim(p, e);
            p = e;
        }
        addkv(c, k, v);
        if (*p == ';') p++;
    }
}

static int read_dsn(H *c, const char *f)
{
    FILE *fp = fopen(f, "r");
    char l[1024], *e;
    int in = 0;
    if (!fp) return -1;
    while (fgets(l, sizeof l, fp))
    {
        char *k = trim(l, l + strlen(l));
        if (*k == '[') in = !strncasecmp(k, "[ODBC]", 6);
        else if (in && (e = strchr(k, '='))) addkv(c, trim(k, e), trim(e + 1, e + strlen(e)));
        free(k);
    }
    fclose(fp);
    return 0;
}

static void free_cat(H *c)
{
    for (int i = 0; i < c->nt; i++)
    {
        for (int j = 0; j < c->t[i].nc; j++) free(c->t[i].c[j].n);
        free(c->t[i].c);
        free(c->t[i].n);
        free(c->t[i].coll);
        free(c->t[i].fld);
    }
    free(c->t);
    c->t = NULL;
    c->nt = 0;
}

static int add_tab(H *c, char *n, const char *coll, const char *fld)
{
    for (int i = 0; i < c->nt; i++)
        if (!strcmp(c->t[i].n, n)) return free(n), i;
    c->t = realloc(c->t, (c->nt + 1) * sizeof(Tab));
    c->t[c->nt] = (Tab){n, strdup(coll), fld ? strdup(fld) : NULL, NULL, 0};
    return c->nt++;
}

static void add_col(Tab *t, const char *n, short ty)
{
    for (int i = 0; i < t->nc; i++)
        if (!strcmp(t->c[i].n, n))
        {
            if (!t->c[i].t) t->c[i].t = ty;
            return;
        }
    t->c = realloc(t->c, (t->nc + 1) * sizeof(Col));
    t->c[t->nc++] = (Col){strdup(n), ty};
}

static short bson_ty(bson_iter_t *it)
{
    switch (bson_iter_type(it))
    {
    case BSON_TYPE_INT32: return SQL_INTEGER;
    case BSON_TYPE_INT64: return SQL_BIGINT;
    case BSON_TYPE_DOUBLE: return SQL_DOUBLE;
    case BSON_TYPE_BOOL: return SQL_BIT;
    case BSON_TYPE_DATE_TIME: return SQL_TYPE_TIMESTAMP;
    case BSON_TYPE_NULL: case BSON_TYPE_UNDEFINED: return 0;
    default: return SQL_VARCHAR;
    }
}

static int sub(bson_iter_t *it, bson_t *d)
{
    uint32_t l;
    const uint8_t *b;
    if (BSON_ITER_HOLDS_DOCUMENT(it)) bson_iter_document(it, &l, &b);
    else bson_iter_array(it, &l, &b);
    return bson_init_static(d, b, l);
}

static int doc_array(bson_iter_t *it)
{
    bson_iter_t a;
    return BSON_ITER_HOLDS_ARRAY(it) && bson_iter_recurse(it, &a) && bson_iter_next(&a) && BSON_ITER_HOLDS_DOCUMENT(&a);
}

static void scan(H *c, int ti, const bson_t *d, int top)
{
    bson_iter_t it, a;
    bson_t e;
    bson_iter_init(&it, d);
    while (bson_iter_next(&it))
    {
        if (top && doc_array(&it))
        {
            int ci = add_tab(c, fs("%s_%s", c->t[ti].n, bson_iter_key(&it)), c->t[ti].n, bson_iter_key(&it));
            bson_iter_recurse(&it, &a);
            while (bson_iter_next(&a))
                if (BSON_ITER_HOLDS_DOCUMENT(&a) && sub(&a, &e)) scan(c, ci, &e, 0);
        }
        else add_col(&c->t[ti], bson_iter_key(&it), bson_ty(&it));
    }
}

static int by_name(const void *a, const void *b)
{
    return strcmp(((const Tab *)a)->n, ((const Tab *)b)->n);
}

/* Builds the table list of a MongoDB connection when it opens, by sampling each collection. */
static SQLRETURN catalog(H *c)
{
    bson_error_t e;
    const bson_t *d;
    mongoc_database_t *db = mongoc_client_get_database(c->cl, c->db);
    char **names = mongoc_database_get_collection_names_with_opts(db, NULL, &e);
    mongoc_database_destroy(db);
    if (!names) return err(c, "HY000", "listCollections failed: %s", e.message);
    for (char **n = names; *n; n++)
    {
        if (!strncmp(*n, "system.", 7)) continue;
        int ti = add_tab(c, strdup(*n), *n, NULL);
        mongoc_collection_t *co = mongoc_client_get_collection(c->cl, c->db, *n);
        bson_t *q = bson_new(), *o = c->lim > 0 ? BCON_NEW("limit", BCON_INT64(c->lim)) : NULL;
        mongoc_cursor_t *cu = mongoc_collection_find_with_opts(co, q, o, NULL);
        while (mongoc_cursor_next(cu, &d)) scan(c, ti, d, 1);
        mongoc_cursor_destroy(cu);
        mongoc_collection_destroy(co);
        bson_destroy(q);
        bson_destroy(o);
    }
    bson_strfreev(names);
    for (int i = 0; i < c->nt; i++)
        for (int j = 0; j < c->t[i].nc; j++)
            if (!c->t[i].c[j].t) c->t[i].c[j].t = SQL_VARCHAR;
    qsort(c->t, c->nt, sizeof(Tab), by_name);
    return SQL_SUCCESS;
}

static int load_meta(H *c, const char *f)
{
    FILE *fp = fopen(f, "rb");
    char *buf = NULL;
    size_t n = 0;
    bson_error_t e;
    bson_iter_t it, tt, ct, x;
    bson_t d, cd;
    if (!fp) return -1;
    FILE *m = open_memstream(&buf, &n);
    int ch;
    while ((ch = fgetc(fp)) != EOF) fputc(ch, m);
    fclose(fp);
    fclose(m);
    bson_t *b = bson_new_from_json((const uint8_t *)buf, n, &e);
    free(buf);
    if (!b) return -1;
    if (bson_iter_init_find_case(&it, b, "Tables") && bson_iter_recurse(&it, &tt))
        while (bson_iter_next(&tt))
        {
            if (!BSON_ITER_HOLDS_DOCUMENT(&tt) || !sub(&tt, &d) || !bson_iter_init_find_case(&x, &d, "Name")) continue;
            int ti = add_tab(c, strdup(bson_iter_utf8(&x, NULL)), bson_iter_utf8(&x, NULL), NULL);
            if (bson_iter_init_find_case(&it, &d, "Columns") && bson_iter_recurse(&it, &ct))
                while (bson_iter_next(&ct))
                {
                    if (!BSON_ITER_HOLDS_DOCUMENT(&ct) || !sub(&ct, &cd) || !bson_iter_init_find_case(&x, &cd, "Name")) continue;
                    const char *cn = bson_iter_utf8(&x, NULL);
                    int k = 7;
                    if (bson_iter_init_find_case(&x, &cd, "Type"))
                        for (k = 0; k < 7 && strcasecmp(TY[k].n, bson_iter_utf8(&x, NULL)); k++);
                    add_col(&c->t[ti], cn, TY[k < 7 ? k : 5].t);
                }
        }
    bson_destroy(b);
    qsort(c->t, c->nt, sizeof(Tab), by_name);
    return 0;
}

/* Text of a BSON value, shaped for the SQL type of its column; NULL for null/undefined. */
static char *cell(bson_iter_t *it, short t)
{
    char b[64];
    bson_t d = BSON_INITIALIZER;
    switch (bson_iter_type(it))
    {
    case BSON_TYPE_NULL: case BSON_TYPE_UNDEFINED: return NULL;
    case BSON_TYPE_UTF8: return strdup(bson_iter_utf8(it, NULL));
    case BSON_TYPE_BOOL: return strdup(bson_iter_bool(it) ? "true" : "false");
    case BSON_TYPE_OID: bson_oid_to_string(bson_iter_oid(it), b); return strdup(b);
    case BSON_TYPE_DATE_TIME:
    {
        int64_t ms = bson_iter_date_time(it);
        time_t sec = ms / 1000 - (ms % 1000 < 0);
        struct tm tm;
        gmtime_r(&sec, &tm);
        return fs("%04d-%02d-%02d %02d:%02d:%02d.%03d", tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour,
                  tm.tm_min, tm.tm_sec, (int)(ms - (int64_t)sec * 1000));
    }
    case BSON_TYPE_INT32: case BSON_TYPE_INT64:
        return t == SQL_DOUBLE ? fs("%.17g", bson_iter_as_double(it)) : fs("%lld", (long long)bson_iter_as_int64(it));
    case BSON_TYPE_DOUBLE:
    {
        double v = bson_iter_double(it);
        if (t == SQL_INTEGER || t == SQL_BIGINT) return fs("%lld", (long long)v);
        for (int p = 15; p < 18; p++)
            if (snprintf(b, sizeof b, "%.*g", p, v), strtod(b, NULL) == v) break;
        return strdup(b);
    }
    default:
    {
        bson_append_iter(&d, "", 0, it);
        char *j = bson_as_relaxed_extended_json(&d, NULL), *r = strndup(j + 7, strlen(j) - 9);
        bson_free(j);
        bson_destroy(&d);
        return r;
    }
    }
}

static void ws(const char **p)
{
    while (isspace((unsigned char)**p)) (*p)++;
}

static int kw(const char **p, const char *k)
{
    size_t n = strlen(k);
    ws(p);
    if (strncasecmp(*p, k, n) || isalnum((unsigned char)(*p)[n]) || (*p)[n] == '_') return 0;
    *p += n;
    return 1;
}

static char *ident(const char **p)
{
    const char *a, *e;
    ws(p);
    a = *p;
    if (*a == '[')
    {
        if (!(e = strchr(a, ']'))) return NULL;
        *p = e + 1;
        return strndup(a + 1, e - a - 1);
    }
    for (e = a; isalnum((unsigned char)*e) || *e == '_'; e++);
    *p = e;
    return e > a ? strndup(a, e - a) : NULL;
}

static void add_row(RS *r, const bson_t *d, const char *nul)
{
    bson_iter_t it;
    char **v = rs_row(r);
    for (int i = 0; i < r->nc; i++)
        if (!nul[i] && bson_iter_init_find(&it, d, r->nm[i])) v[i] = cell(&it, r->ty[i]);
}

static SQLRETURN run(H *s)
{
    H *c = s->dbc;
    const char *p = s->sql;
    char *nm[256], nul[256], *tn = NULL;
    short t[256];
    int n = 0;
    long top = -1;
    SQLRETURN rc = SQL_SUCCESS;
    rs_free(&s->rs);
    s->st[0] = 0;
    if (!c->cl) return err(s, "HY000", "no data source for statements");
    if (!kw(&p, "select")) goto syntax;
    if (kw(&p, "top"))
    {
        ws(&p);
        top = strtol(p, (char **)&p, 10);
    }
    do
    {
        if (n == 256 || !((nul[n] = kw(&p, "null")) ? kw(&p, "as") : 1) || !(nm[n] = ident(&p))) goto syntax;
        n++;
        ws(&p);
    } while (*p == ',' && p++);
    if (!kw(&p, "from") || !(tn = ident(&p)) || (ws(&p), *p && *p != ';')) goto syntax;
    Tab *tb = NULL;
    for (int i = 0; i < c->nt; i++)
        if (!strcasecmp(c->t[i].n, tn)) tb = &c->t[i];
    if (!tb)
    {
        rc = err(s, "42S02", "unknown table: %s", tn);
        goto done;
    }
    for (int i = 0; i < n; i++)
    {
        t[i] = SQL_VARCHAR;
        for (int j = 0; j < tb->nc && !nul[i]; j++)
            if (!strcmp(tb->c[j].n, nm[i])) t[i] = tb->c[j].t;
    }
    rs_init(s, n, (const char **)nm, t);
    mongoc_collection_t *co = mongoc_client_get_collection(c->cl, c->db, tb->coll);
    bson_t *q = bson_new(), *o = !tb->fld && top > 0 ? BCON_NEW("limit", BCON_INT64(top)) : NULL, e;
    mongoc_cursor_t *cu = mongoc_collection_find_with_opts(co, q, o, NULL);
    const bson_t *d;
    bson_iter_t it, a;
    bson_error_t er;
    locale_t ol = uselocale(cloc);
    while ((top < 0 || s->rs.nr < top) && mongoc_cursor_next(cu, &d))
    {
        if (!tb->fld) add_row(&s->rs, d, nul);
        else if (bson_iter_init_find(&it, d, tb->fld) && BSON_ITER_HOLDS_ARRAY(&it) && bson_iter_recurse(&it, &a))
            while ((top < 0 || s->rs.nr < top) && bson_iter_next(&a))
                if (BSON_ITER_HOLDS_DOCUMENT(&a) && sub(&a, &e)) add_row(&s->rs, &e, nul);
    }
    uselocale(ol);
    if (mongoc_cursor_error(cu, &er)) rc = err(s, "HY000", "find failed: %s", er.message);
    mongoc_cursor_destroy(cu);
    mongoc_collection_destroy(co);
    bson_destroy(q);
    bson_destroy(o);
    goto done;
syntax:
    rc = err(s, "42000", "syntax error or unsupported statement: %s", s->sql);
done:
    for (int i = 0; i < n; i++) free(nm[i]);
    free(tn);
    if (rc) rs_free(&s->rs);
    return rc;
}

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE in, SQLHANDLE *out)
{
    H *h = calloc(1, sizeof(H));
    h->dbc = in;
    *out = h;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT type, SQLHANDLE hh)
{
    H *h = hh;
    if (!h) return SQL_INVALID_HANDLE;
    rs_free(&h->rs);
    free(h->sql);
    free_cat(h);
    for (int i = 0; i < 2 * h->nkv; i++) free(h->kv[i]);
    free(h->kv);
    free(h->db);
    if (h->cl) mongoc_client_destroy(h->cl);
    free(h);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV h, SQLINTEGER a, SQLPOINTER v, SQLINTEGER l)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetConnectAttrW(SQLHDBC h, SQLINTEGER a, SQLPOINTER v, SQLINTEGER l)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetStmtAttrW(SQLHSTMT h, SQLINTEGER a, SQLPOINTER v, SQLINTEGER l)
{
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDriverConnectW(SQLHDBC hh, SQLHWND w, SQLWCHAR *in, SQLSMALLINT inl, SQLWCHAR *out,
                                    SQLSMALLINT cap, SQLSMALLINT *outl, SQLUSMALLINT cmp)
{
    H *c = hh;
    char *cs = u8(in, inl);
    const char *v;
    bson_error_t e;
    c->st[0] = 0;
    parse_cs(c, cs);
    if ((v = get(c, "FileDsn")) && read_dsn(c, v)) return free(cs), err(c, "08001", "cannot open FileDsn %s", v);
    c->db = strdup((v = get(c, "Database")) ? v : "");
    if ((v = get(c, "LOCALMETADATAFILE")))
    {
        if (load_meta(c, v)) return free(cs), err(c, "08001", "cannot read metadata file %s", v);
    }
    else
    {
        static int init;
        if (!init++) mongoc_init(), cloc = newlocale(LC_ALL_MASK, "C", 0);
        const char *sv = get(c, "Server"), *pt = get(c, "Port");
        char *uri = fs("mongodb://%s:%s/?serverSelectionTimeoutMS=5000", sv ? sv : "localhost", pt ? pt : "27017");
        c->lim = (v = get(c, "SamplingLimit")) ? atoi(v) : 100;
        c->cl = mongoc_client_new(uri);
        free(uri);
        bson_t *ping = BCON_NEW("ping", BCON_INT32(1));
        int ok = c->cl && mongoc_client_command_simple(c->cl, "admin", ping, NULL, NULL, &e);
        bson_destroy(ping);
        if (!ok) return free(cs), err(c, "08001", "cannot reach MongoDB: %s", c->cl ? e.message : "bad server");
        if (catalog(c)) return free(cs), SQL_ERROR;
    }
    free(cs);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDisconnect(SQLHDBC hh)
{
    H *c = hh;
    if (c->cl) mongoc_client_destroy(c->cl);
    c->cl = NULL;
    free_cat(c);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetInfoW(SQLHDBC hh, SQLUSMALLINT k, SQLPOINTER v, SQLSMALLINT cap, SQLSMALLINT *len)
{
    const char *s = NULL;
    long n = 0;
    switch (k)
    {
    case SQL_DRIVER_NAME: s = "libodbc.so.2"; break;
    case SQL_DRIVER_ODBC_VER: s = "03.80"; break;
    case SQL_DBMS_VER: s = "03.80.0000"; break;
    }
    SQLRETURN rc = put(v, cap, s, &n);
    if (len) *len = n;
    return rc;
}

SQLRETURN SQL_API SQLGetFunctions(SQLHDBC h, SQLUSMALLINT f, SQLUSMALLINT *v)
{
    *v = f == SQL_API_SQLCOLUMNS || f == SQL_API_SQLTABLES;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLExecDirectW(SQLHSTMT hh, SQLWCHAR *q, SQLINTEGER n)
{
    H *s = hh;
    free(s->sql);
    s->sql = u8(q, n);
    return run(s);
}

static const char *TC[] = {"TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "TABLE_TYPE", "REMARKS", "COLUMN_NAME",
    "DATA_TYPE", "TYPE_NAME", "COLUMN_SIZE", "BUFFER_LENGTH", "DECIMAL_DIGITS", "NUM_PREC_RADIX", "NULLABLE",
    "REMARKS", "COLUMN_DEF", "SQL_DATA_TYPE", "SQL_DATETIME_SUB", "CHAR_OCTET_LENGTH", "ORDINAL_POSITION", "IS_NULLABLE"};
static const short TT[] = {12, 12, 12, 12, 12, 5, 12, 4, 4, 5, 5, 5, 12, 12, 5, 5, 4, 4, 12};

/* SQLTables (cols == 0) or SQLColumns, for every table. */
static SQLRETURN meta(H *s, int cols)
{
    const char *cn[18];
    H *c = s->dbc;
    for (int i = 0; i < 18; i++) cn[i] = TC[i < 3 ? i : i + 2];
    rs_init(s, cols ? 18 : 5, cols ? cn : TC, cols ? TT + 1 : TT);
    for (int i = 0; i < c->nt; i++)
    {
        Tab *t = &c->t[i];
        if (!cols)
        {
            char **v = rs_row(&s->rs);
            v[0] = strdup(c->db), v[2] = strdup(t->n), v[3] = strdup("TABLE");
        }
        for (int j = 0; cols && j < t->nc; j++)
        {
            int k = ty(t->c[j].t), num = t->c[j].t != SQL_VARCHAR && t->c[j].t != SQL_TYPE_TIMESTAMP;
            char **v = rs_row(&s->rs);
            v[0] = strdup(c->db), v[2] = strdup(t->n), v[3] = strdup(t->c[j].n);
            v[4] = fs("%d", TY[k].t), v[5] = strdup(TY[k].n), v[6] = fs("%d", TY[k].size), v[7] = fs("%d", TY[k].oct);
            v[8] = num || TY[k].dig ? fs("%d", TY[k].dig) : NULL, v[9] = num ? strdup("10") : NULL;
            v[10] = strdup("1"), v[13] = fs("%d", k == 6 ? SQL_DATETIME : TY[k].t), v[14] = k == 6 ? strdup("3") : NULL;
            v[15] = k == 5 ? fs("%d", TY[k].oct) : NULL, v[16] = fs("%d", j + 1), v[17] = strdup("YES");
        }
    }
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLTablesW(SQLHSTMT h, SQLWCHAR *c, SQLSMALLINT cl, SQLWCHAR *s, SQLSMALLINT sl, SQLWCHAR *t,
                             SQLSMALLINT tl, SQLWCHAR *y, SQLSMALLINT yl)
{
    return ((H *)h)->st[0] = 0, meta(h, 0);
}

SQLRETURN SQL_API SQLColumnsW(SQLHSTMT h, SQLWCHAR *c, SQLSMALLINT cl, SQLWCHAR *s, SQLSMALLINT sl, SQLWCHAR *t,
                              SQLSMALLINT tl, SQLWCHAR *n, SQLSMALLINT nl)
{
    return ((H *)h)->st[0] = 0, meta(h, 1);
}

SQLRETURN SQL_API SQLNumResultCols(SQLHSTMT h, SQLSMALLINT *n)
{
    *n = ((H *)h)->rs.nc;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLRowCount(SQLHSTMT h, SQLLEN *n)
{
    *n = -1;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLColAttributeW(SQLHSTMT hh, SQLUSMALLINT col, SQLUSMALLINT f, SQLPOINTER cv, SQLSMALLINT cap,
                                   SQLSMALLINT *len, SQLLEN *nv)
{
    H *s = hh;
    const char *str = NULL;
    SQLLEN x = 0;
    long n = 0;
    if (col < 1 || col > s->rs.nc) return err(s, "07009", "invalid column %d", col);
    int k = ty(s->rs.ty[col - 1]);
    switch (f)
    {
    case SQL_DESC_NAME: str = s->rs.nm[col - 1]; break;
    case SQL_DESC_CONCISE_TYPE: x = TY[k].t; break;
    case SQL_DESC_OCTET_LENGTH: x = TY[k].oct; break;
    case SQL_COLUMN_PRECISION: x = TY[k].size; break;
    case SQL_COLUMN_SCALE: x = TY[k].dig; break;
    case SQL_DESC_NULLABLE: x = SQL_NULLABLE; break;
    case SQL_DESC_UNSIGNED: x = TY[k].t == SQL_VARCHAR || TY[k].t == SQL_TYPE_TIMESTAMP; break;
    }
    if (str)
    {
        SQLRETURN rc = put(cv, cap, str, &n);
        if (len) *len = n;
        return rc;
    }
    if (nv) *nv = x;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFetch(SQLHSTMT hh)
{
    H *s = hh;
    s->gc = 0;
    if (!s->rs.nc) return err(s, "24000", "no result set");
    return ++s->row < s->rs.nr ? SQL_SUCCESS : (s->row = s->rs.nr, SQL_NO_DATA);
}

SQLRETURN SQL_API SQLGetData(SQLHSTMT hh, SQLUSMALLINT col, SQLSMALLINT ct, SQLPOINTER v, SQLLEN cap, SQLLEN *ind)
{
    H *s = hh;
    s->st[0] = 0;
    if (s->row < 0 || s->row >= s->rs.nr) return err(s, "24000", "no current row");
    if (col < 1 || col > s->rs.nc) return err(s, "07009", "invalid column %d", col);
    const char *x = s->rs.v[s->row * s->rs.nc + col - 1];
    if (col != s->gc) s->gc = col, s->go = 0, s->gdone = 0;
    if (!x)
    {
        if (ind) *ind = SQL_NULL_DATA;
        return SQL_SUCCESS;
    }
    long n = 0, len = 4;
    locale_t ol = uselocale(cloc);
    double dv = *x == 't' ? 1 : strtod(x, NULL);
    long long iv = *x == 't' ? 1 : strtoll(x, NULL, 10);
    uselocale(ol);
    switch (ct)
    {
    case SQL_C_WCHAR:
    {
        if (s->gdone) return SQL_NO_DATA;
        SQLWCHAR *w = u16(x, &n);
        long rest = n - s->go, room = cap / 2 - 1, k = rest < room ? rest : room;
        if (k < 0) k = 0;
        if (v && cap >= 2) memcpy(v, w + s->go, k * 2);
        if (v && cap >= 2) memset((char *)v + k * 2, 0, 2);
        s->go += k;
        free(w);
        if (ind) *ind = rest * 2;
        if (k < rest) return strcpy(s->st, "01004"), strcpy(s->msg, "string data, right truncated"),
                      SQL_SUCCESS_WITH_INFO;
        s->gdone = 1;
        return SQL_SUCCESS;
    }
    case SQL_C_SLONG: *(int *)v = iv; break;
    case SQL_C_SSHORT: *(short *)v = iv, len = 2; break;
    case SQL_C_BIT: *(char *)v = dv != 0, len = 1; break;
    case SQL_C_DOUBLE: *(double *)v = dv, len = 8; break;
    case SQL_C_TYPE_TIMESTAMP:
    {
        SQL_TIMESTAMP_STRUCT ts = {0};
        int y = 0, mo = 0, d = 0, h = 0, mi = 0, se = 0;
        char fr[10] = "";
        sscanf(x, "%d-%d-%d%*c%d:%d:%d.%9[0-9]", &y, &mo, &d, &h, &mi, &se, fr);
        ts.year = y, ts.month = mo, ts.day = d, ts.hour = h, ts.minute = mi, ts.second = se;
        ts.fraction = atoi(fr);
        for (size_t i = strlen(fr); i < 9; i++) ts.fraction *= 10;
        len = 16;
        memcpy(v, &ts, len);
        break;
    }
    default: return err(s, "HYC00", "unsupported C type %d", ct);
    }
    if (ind) *ind = len;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLMoreResults(SQLHSTMT h)
{
    return SQL_NO_DATA;
}

SQLRETURN SQL_API SQLFreeStmt(SQLHSTMT h, SQLUSMALLINT o)
{
    if (o == SQL_CLOSE) rs_free(&((H *)h)->rs);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetDiagRecW(SQLSMALLINT t, SQLHANDLE hh, SQLSMALLINT rec, SQLWCHAR *st, SQLINTEGER *nat,
                                 SQLWCHAR *msg, SQLSMALLINT cap, SQLSMALLINT *len)
{
    H *h = hh;
    long n;
    if (!h || rec != 1 || !h->st[0]) return SQL_NO_DATA;
    if (st) put(st, 12, h->st, &n);
    if (nat) *nat = 0;
    SQLRETURN rc = put(msg, cap * 2, h->msg, &n);
    if (len) *len = n / 2;
    return rc;
}
