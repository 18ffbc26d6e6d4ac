/* Stand-in for ole32.dll's CoCreateInstance and the four Windows Portable Devices classes the program
   creates (PortableDeviceManager, PortableDevice, PortableDeviceValues, PortableDevicePropVariantCollection).
   Each object's vtable follows its [ComImport] interface in src/ after IUnknown's three; methods the program
   never calls answer E_NOTIMPL. PortableDevice runs the MTP vendor-extension commands on the stand-in camera
   (camera.c), which WPD lists while it is connected and in PTP mode. */
#include <stdlib.h>
#include <string.h>
#include "camera.h"

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; uint64_t val; void *p2; } PROPVARIANT;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define NOT_FOUND ((HRESULT)0x80070490)
#define FILE_NOT_FOUND ((HRESULT)0x80070002)
#define INSUFFICIENT_BUFFER ((HRESULT)0x8007007A)
#define CLASS_NOT_REG ((HRESULT)0x80040154)
#define VT_UI4 19
#define WPD_GUID "{6ac27878-a6fa-4155-ba85-f98f491d4f33}"

static const GUID COMMON = { 0xF0422A9C, 0x5DC8, 0x4440, { 0xB5, 0xBD, 0x5D, 0xF2, 0x88, 0x35, 0x65, 0x8A } };
static const GUID MTPX   = { 0x4d545058, 0x1a2e, 0x4106, { 0xa3, 0x57, 0x77, 0x1e, 0x08, 0x19, 0xfc, 0x56 } };

enum { STR, UINT, ULARGE, ERROR, GUIDV, BUFFER, UNKNOWN };
typedef struct Obj Obj;
typedef struct { PROPERTYKEY k; int type; uint64_t n; GUID g; uint8_t *buf; uint32_t len; Obj *unk; } Entry;
struct Obj {
    void **vtbl;
    int refs;
    Entry *e; int ne;               /* PortableDeviceValues */
    PROPVARIANT *pv; int npv;       /* PortableDevicePropVariantCollection */
    int open;                       /* PortableDevice */
};

static HRESULT notimpl(void) { return E_NOTIMPL; }
static HRESULT qi(Obj *o, const GUID *iid, void **out) { o->refs++; *out = o; return S_OK; }
static uint32_t addref(Obj *o) { return ++o->refs; }
static uint32_t release(Obj *o)
{
    if (--o->refs > 0) return o->refs;
    for (int i = 0; i < o->ne; i++) { free(o->e[i].buf); if (o->e[i].unk) release(o->e[i].unk); }
    free(o->e); free(o->pv); free(o);
    return 0;
}

static Obj *create(void **vtbl)
{
    Obj *o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    o->refs = 1;
    return o;
}

/* ---- PortableDeviceValues: a property bag keyed by PROPERTYKEY ---- */
static Entry *find(Obj *o, const PROPERTYKEY *k)
{
    for (int i = 0; i < o->ne; i++) if (!memcmp(&o->e[i].k, k, sizeof *k)) return &o->e[i];
    return NULL;
}
static Entry *slot(Obj *o, const PROPERTYKEY *k, int type)
{
    Entry *e = find(o, k);
    if (e) { free(e->buf); if (e->unk) release(e->unk); }
    else { o->e = realloc(o->e, (o->ne + 1) * sizeof *e); e = &o->e[o->ne++]; }
    memset(e, 0, sizeof *e);
    e->k = *k; e->type = type;
    return e;
}
static void *copy(const void *p, uint32_t n) { void *c = malloc(n ? n : 1); memcpy(c, p, n); return c; }

static HRESULT v_count(Obj *o, uint32_t *c) { *c = o->ne; return S_OK; }
static HRESULT v_setstr(Obj *o, const PROPERTYKEY *k, const uint16_t *s)
{
    uint32_t n = 0;
    while (s[n]) n++;
    Entry *e = slot(o, k, STR);
    e->buf = copy(s, 2 * (n + 1)); e->len = 2 * (n + 1);
    return S_OK;
}
static HRESULT v_getstr(Obj *o, const PROPERTYKEY *k, uint16_t **s)
{
    Entry *e = find(o, k);
    if (!e || e->type != STR) return NOT_FOUND;
    *s = copy(e->buf, e->len);
    return S_OK;
}
static HRESULT setnum(Obj *o, const PROPERTYKEY *k, int type, uint64_t v) { slot(o, k, type)->n = v; return S_OK; }
static HRESULT v_setuint(Obj *o, const PROPERTYKEY *k, uint32_t v) { return setnum(o, k, UINT, v); }
static HRESULT v_setularge(Obj *o, const PROPERTYKEY *k, uint64_t v) { return setnum(o, k, ULARGE, v); }
static HRESULT v_seterror(Obj *o, const PROPERTYKEY *k, int32_t v) { return setnum(o, k, ERROR, (uint32_t)v); }
static HRESULT v_getuint(Obj *o, const PROPERTYKEY *k, uint32_t *v)
{
    Entry *e = find(o, k);
    if (!e || e->type != UINT) return NOT_FOUND;
    *v = (uint32_t)e->n;
    return S_OK;
}
static HRESULT v_getularge(Obj *o, const PROPERTYKEY *k, uint64_t *v)
{
    Entry *e = find(o, k);
    if (!e || e->type != ULARGE) return NOT_FOUND;
    *v = e->n;
    return S_OK;
}
static HRESULT v_geterror(Obj *o, const PROPERTYKEY *k, int32_t *v)
{
    Entry *e = find(o, k);
    if (!e || e->type != ERROR) return NOT_FOUND;
    *v = (int32_t)e->n;
    return S_OK;
}
static HRESULT v_setguid(Obj *o, const PROPERTYKEY *k, const GUID *g) { slot(o, k, GUIDV)->g = *g; return S_OK; }
static HRESULT v_getguid(Obj *o, const PROPERTYKEY *k, GUID *g)
{
    Entry *e = find(o, k);
    if (!e || e->type != GUIDV) return NOT_FOUND;
    *g = e->g;
    return S_OK;
}
static HRESULT v_setbuf(Obj *o, const PROPERTYKEY *k, const uint8_t *b, uint32_t n)
{
    Entry *e = slot(o, k, BUFFER);
    e->buf = copy(b, n); e->len = n;
    return S_OK;
}
static HRESULT v_getbuf(Obj *o, const PROPERTYKEY *k, uint8_t **b, uint32_t *n)
{
    Entry *e = find(o, k);
    if (!e || e->type != BUFFER) return NOT_FOUND;
    *b = copy(e->buf, e->len); *n = e->len;
    return S_OK;
}
static HRESULT v_setcoll(Obj *o, const PROPERTYKEY *k, Obj *c)
{
    addref(c);
    slot(o, k, UNKNOWN)->unk = c;
    return S_OK;
}
static HRESULT v_getcoll(Obj *o, const PROPERTYKEY *k, Obj **c)
{
    Entry *e = find(o, k);
    if (!e || e->type != UNKNOWN) return NOT_FOUND;
    *c = e->unk;
    addref(e->unk);
    return S_OK;
}

static void *values_vtbl[43] = {
    qi, addref, release, v_count, notimpl, notimpl, notimpl, v_setstr, v_getstr, v_setuint, v_getuint,
    notimpl, notimpl, v_setularge, v_getularge, notimpl, notimpl, notimpl, notimpl, v_seterror, v_geterror,
    notimpl, notimpl, notimpl, notimpl, notimpl, notimpl, v_setguid, v_getguid, v_setbuf, v_getbuf,
    notimpl, notimpl, v_setcoll, v_getcoll, notimpl, notimpl, notimpl, notimpl, notimpl, notimpl, notimpl, notimpl
};

/* ---- PortableDevicePropVariantCollection ---- */
static HRESULT c_count(Obj *o, uint32_t *c) { *c = o->npv; return S_OK; }
static HRESULT c_get(Obj *o, uint32_t i, PROPVARIANT *v)
{
    if (i >= (uint32_t)o->npv) return E_INVALIDARG;
    *v = o->pv[i];
    return S_OK;
}
static HRESULT c_add(Obj *o, const PROPVARIANT *v)
{
    o->pv = realloc(o->pv, (o->npv + 1) * sizeof *v);
    o->pv[o->npv++] = *v;
    return S_OK;
}
static void *coll_vtbl[10] = { qi, addref, release, c_count, c_get, c_add, notimpl, notimpl, notimpl, notimpl };

/* ---- PortableDeviceManager ---- */
static int listed(void) { return cam_load() && !cam_dcp(); }
static void wpd_id(uint16_t *id) { cam_path(id, WPD_GUID); }
static uint32_t wlen(const uint16_t *s) { uint32_t n = 0; while (s[n]) n++; return n; }

static HRESULT m_devices(Obj *o, uint16_t **ids, uint32_t *count)
{
    uint16_t id[160];
    uint32_t n = listed();
    if (ids && *count < n) n = *count;
    if (ids && n) { wpd_id(id); ids[0] = copy(id, 2 * (wlen(id) + 1)); }
    *count = n;
    return S_OK;
}
static HRESULT m_refresh(Obj *o) { return S_OK; }
/* Size-then-buffer: size in chars with the closing NUL. */
static HRESULT text(const char *s, uint16_t *buf, uint32_t *size)
{
    uint32_t n = (uint32_t)strlen(s) + 1;
    if (buf && *size < n) { *size = n; return INSUFFICIENT_BUFFER; }
    if (buf) for (uint32_t i = 0; i < n; i++) buf[i] = (uint8_t)s[i];
    *size = n;
    return S_OK;
}
static HRESULT m_name(Obj *o, const uint16_t *id, uint16_t *buf, uint32_t *size) { return text(cam_model(), buf, size); }
static HRESULT m_maker(Obj *o, const uint16_t *id, uint16_t *buf, uint32_t *size) { return text("Canon Inc.", buf, size); }
static void *manager_vtbl[10] = { qi, addref, release, m_devices, m_refresh, m_name, m_name, m_maker, notimpl, notimpl };

/* ---- PortableDevice: MTP vendor-extension commands 12 to 17 ---- */
static PROPERTYKEY key(GUID g, uint32_t pid) { PROPERTYKEY k = { g, pid }; return k; }
static struct { uint16_t op; uint32_t par[5]; int npar; cam_resp r; uint32_t off; } transfer;

static HRESULT d_open(Obj *o, const uint16_t *id, Obj *client)
{
    uint16_t mine[160];
    wpd_id(mine);
    if (!listed() || wlen(id) != wlen(mine) || memcmp(id, mine, 2 * wlen(id))) return FILE_NOT_FOUND;
    o->open = 1;
    return S_OK;
}

/* The operation code and parameters of a command, into the transfer. */
static void operation(Obj *p)
{
    PROPERTYKEY k = key(MTPX, 1001);
    Entry *op = find(p, &k), *par;
    k = key(MTPX, 1002);
    par = find(p, &k);
    free(transfer.r.data);
    memset(&transfer, 0, sizeof transfer);
    transfer.op = op ? (uint16_t)op->n : 0;
    for (int i = 0; par && par->unk && i < par->unk->npv && i < 5; i++) transfer.par[transfer.npar++] = (uint32_t)par->unk->pv[i].val;
}

static void run(const uint8_t *data, uint32_t len)
{
    cam_ptp(transfer.op, transfer.par, transfer.npar, data, len, &transfer.r);
}

static void response(Obj *r)
{
    PROPERTYKEY k = key(MTPX, 1003);
    Obj *c = create(coll_vtbl);
    v_setuint(r, &k, transfer.r.code);
    for (int i = 0; i < transfer.r.nparams; i++) {
        PROPVARIANT v = { VT_UI4, 0, 0, 0, transfer.r.params[i], NULL };
        c_add(c, &v);
    }
    k = key(MTPX, 1004);
    v_setcoll(r, &k, c);
    release(c);
}

static HRESULT d_send(Obj *o, uint32_t flags, Obj *p, Obj **results)
{
    PROPERTYKEY kcat = key(COMMON, 1001), kcmd = key(COMMON, 1002), kctx = key(MTPX, 1006), k;
    uint16_t ctx[] = { 'P', 'T', 'P', 0 };
    Entry *cat = find(p, &kcat), *cmd = find(p, &kcmd), *e;
    Obj *r = create(values_vtbl);
    HRESULT hr = S_OK;
    *results = r;
    if (!o->open) hr = FILE_NOT_FOUND;
    else if (!cat || memcmp(&cat->g, &MTPX, sizeof MTPX) || !cmd) hr = E_NOTIMPL;
    else switch (cmd->n) {
    case 12:                                    /* no data phase */
        operation(p); run(NULL, 0); response(r);
        break;
    case 13:                                    /* with data from the camera */
        operation(p); run(NULL, 0);
        v_setstr(r, &kctx, ctx);
        k = key(MTPX, 1007); v_setularge(r, &k, transfer.r.len);
        k = key(MTPX, 1013); v_setuint(r, &k, 512);
        break;
    case 14:                                    /* with data to the camera: runs once the data is there */
        operation(p);
        v_setstr(r, &kctx, ctx);
        break;
    case 15: {                                  /* the next piece of the camera's data */
        uint32_t want = 0, n;
        k = key(MTPX, 1008); v_getuint(p, &k, &want);
        n = transfer.r.len - transfer.off < want ? transfer.r.len - transfer.off : want;
        k = key(MTPX, 1009); v_setuint(r, &k, n);
        k = key(MTPX, 1012); v_setbuf(r, &k, transfer.r.data + transfer.off, n);
        transfer.off += n;
        break;
    }
    case 16:                                    /* the data to the camera */
        k = key(MTPX, 1012);
        e = find(p, &k);
        if (e && e->type == BUFFER) run(e->buf, e->len); else hr = E_INVALIDARG;
        break;
    case 17:                                    /* end of the transfer: the response */
        response(r);
        break;
    default:
        hr = E_NOTIMPL;
    }
    k = key(COMMON, 1003);
    v_seterror(r, &k, hr);
    return S_OK;
}
static HRESULT d_close(Obj *o) { o->open = 0; return S_OK; }
static void *device_vtbl[12] = { qi, addref, release, d_open, d_send, notimpl, notimpl, notimpl, d_close, notimpl, notimpl, notimpl };

/* ---- ole32 ---- */
static const struct { GUID clsid; void **vtbl; } classes[] = {
    { { 0x0af10cec, 0x2ecd, 0x4b92, { 0x95, 0x81, 0x34, 0xf6, 0xae, 0x06, 0x37, 0xf3 } }, manager_vtbl },
    { { 0x728a21c5, 0x3d9e, 0x48d7, { 0x98, 0x10, 0x86, 0x48, 0x48, 0xf0, 0xf4, 0x04 } }, device_vtbl },
    { { 0x0c15d503, 0xd017, 0x47ce, { 0x90, 0x16, 0x7b, 0x3f, 0x97, 0x87, 0x21, 0xcc } }, values_vtbl },
    { { 0x08a99e2f, 0x6d6d, 0x4b80, { 0xaf, 0x5a, 0xba, 0xf2, 0xbc, 0xbe, 0x4c, 0xb9 } }, coll_vtbl },
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    for (unsigned i = 0; i < sizeof classes / sizeof classes[0]; i++)
        if (!memcmp(clsid, &classes[i].clsid, sizeof *clsid)) { *out = create(classes[i].vtbl); return S_OK; }
    *out = NULL;
    return CLASS_NOT_REG;
}
