/* Stand-in: a Canon EOS camera, for the program's tests and tries on a machine without one.
   Not a real camera: it answers the PTP operations and DCP messages that the program sends, from the
   APARAT_* variables, as shared/stand-in.md says. Only the USB mode is kept in memory. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "camera.h"

static struct { char model[128]; unsigned pid, count, serial; char events[128]; int tryb_dcp; } cfg;
static char last[512];          /* the settings the kept mode belongs to */
static unsigned mode_pid;       /* 0: PTP mode, else DCP mode with this PID */
static uint32_t queued[8];      /* properties queued for GetEvent */
static int nqueued;
static uint8_t *prep;           /* the data a procedure prepared for GetProcReturn */
static uint32_t preplen;
static uint8_t replyno;         /* number of the next EVNTPROCEXE reply */

static const char *env(const char *name) { const char *v = getenv(name); return v ? v : ""; }

int cam_load(void)
{
    char now[512];
    snprintf(cfg.model, sizeof cfg.model, "%s", env("APARAT_MODEL"));
    cfg.pid = (unsigned)strtoul(env("APARAT_PID"), NULL, 16);
    cfg.count = (unsigned)strtoul(env("APARAT_LICZNIK"), NULL, 10);
    cfg.serial = (unsigned)strtoul(env("APARAT_NUMER"), NULL, 10);
    snprintf(cfg.events, sizeof cfg.events, "%s", env("APARAT_ZDARZENIA"));
    cfg.tryb_dcp = strcmp(env("APARAT_TRYB"), "dcp") == 0;
    snprintf(now, sizeof now, "%s|%x|%d", cfg.model, cfg.pid, cfg.tryb_dcp);
    if (strcmp(now, last) != 0) {       /* another camera: it starts in the mode its settings give */
        strcpy(last, now);
        mode_pid = cfg.tryb_dcp ? cfg.pid : 0;
        nqueued = 0;
    }
    return cfg.model[0] != 0;
}

int cam_dcp(void) { return mode_pid != 0; }
unsigned cam_pid(void) { return mode_pid ? mode_pid : cfg.pid; }
const char *cam_model(void) { return cfg.model; }

void cam_path(uint16_t *out, const char *guid)
{
    char s[160];
    int i;
    snprintf(s, sizeof s, "\\\\?\\usb#vid_04a9&pid_%04x#standin#%s", cam_pid(), guid);
    for (i = 0; s[i]; i++) out[i] = (uint8_t)s[i];
    out[i] = 0;
}

/* ---- building the data phase ---- */
static void put(cam_resp *r, const void *p, uint32_t n)
{
    r->data = realloc(r->data, r->len + n);
    memcpy(r->data + r->len, p, n);
    r->len += n;
}
static void put16(cam_resp *r, uint16_t v) { put(r, &v, 2); }
static void put32(cam_resp *r, uint32_t v) { put(r, &v, 4); }
static void putstr(cam_resp *r, const char *s)      /* PTP string: u8 count with the NUL, UTF-16LE */
{
    uint8_t n = (uint8_t)(s[0] ? strlen(s) + 1 : 0);
    put(r, &n, 1);
    for (int i = 0; i < n; i++) put16(r, (uint8_t)s[i]);
}

static int reports(uint32_t prop)
{
    char buf[128], *t, *save;
    snprintf(buf, sizeof buf, "%s", cfg.events);
    for (t = strtok_r(buf, ",", &save); t; t = strtok_r(NULL, ",", &save))
        if (strtoul(t, NULL, 16) == prop) return 1;
    return 0;
}

static void prepare(uint32_t n)
{
    free(prep);
    prep = calloc(n ? n : 1, 1);
    preplen = n;
}

void cam_ptp(uint16_t op, const uint32_t *par, int npar, const uint8_t *in, uint32_t inlen, cam_resp *r)
{
    char s[160];
    memset(r, 0, sizeof *r);
    r->code = 0x2001;
    switch (op) {
    case 0x1001:                                    /* GetDeviceInfo */
        put16(r, 100); put32(r, 11); put16(r, 100); putstr(r, ""); put16(r, 0);
        for (int i = 0; i < 5; i++) put32(r, 0);
        snprintf(s, sizeof s, "%032x", cfg.serial);
        putstr(r, "Canon Inc."); putstr(r, cfg.model); putstr(r, "1-1.0.0"); putstr(r, s);
        break;
    case 0x1002: case 0x1003: case 0x9114: case 0x9115: case 0x9050: case 0x9051:
        break;
    case 0x9127:                                    /* RequestDevicePropValue */
        if (npar > 0 && reports(par[0]) && nqueued < 8) queued[nqueued++] = par[0];
        break;
    case 0x9116:                                    /* GetEvent */
        for (int i = 0; i < nqueued; i++) {
            if (queued[i] == 0xD1AF) snprintf(s, sizeof s, "%u", cfg.serial);
            uint32_t vlen = queued[i] == 0xD1AF ? (uint32_t)strlen(s) + 1 : 4;
            put32(r, 12 + vlen); put32(r, 0xC189); put32(r, queued[i]);
            if (queued[i] == 0xD1AF) put(r, s, vlen); else put32(r, cfg.count);
        }
        nqueued = 0;
        put32(r, 8); put32(r, 0);
        break;
    case 0x9052: {                                  /* EventProc: the name up to the first NUL */
        uint32_t result = 0;
        size_t n = strnlen((const char *)in, inlen);
        snprintf(s, sizeof s, "%.*s", (int)(n < sizeof s ? n : sizeof s - 1), (const char *)in);
        prepare(0);
        if (strcmp(s, "GetTotalShootCount") == 0) result = cfg.count;
        else if (strcmp(s, "MonReadAndGetData") == 0 && inlen >= 70) {
            uint32_t want;
            memcpy(&want, in + 66, 4);
            prepare(want);
            if (want >= 3) { prep[0] = cfg.count >> 16; prep[1] = cfg.count >> 8; prep[2] = cfg.count; }
        } else if (strcmp(s, "FA_GetProperty") == 0) {
            uint32_t half[2] = { 0, cfg.serial };   /* a 32-bit serial: the high half is 0 */
            prepare(8);
            memcpy(prep, half, 8);
        }
        r->params[0] = result; r->params[1] = preplen; r->nparams = 2;
        break;
    }
    case 0x9053:                                    /* GetProcReturn */
        if (preplen) put(r, prep, preplen);
        break;
    case 0x905B:                                    /* GetProcData: CAMINFODATA */
        snprintf(s, sizeof s, "<CameraInformation><Serial>%u</Serial><TotalShoot>%u</TotalShoot></CameraInformation>",
                 cfg.serial, cfg.count);
        put(r, s, (uint32_t)strlen(s));
        break;
    case 0x901F:                                    /* ChangeUSBProtocol */
        mode_pid = 0x3086;
        break;
    default:
        r->code = 0x2005;
    }
}

/* ---- DCP ---- */
static uint8_t *reply(const char *name, uint32_t n)
{
    uint8_t *p = calloc(n, 1);
    memcpy(p, "\xEF\xCD\xAB\x89", 4);
    memcpy(p + 16, name, strlen(name));
    if (strcmp(name, "EVNTPROCEXE") == 0) { p[32] = 0x02; p[38] = replyno++; }
    return p;
}
static void at32(uint8_t *p, int off, uint32_t v) { memcpy(p + off, &v, 4); }

uint32_t cam_dcp_msg(const uint8_t *msg, uint32_t len, uint8_t **out)
{
    uint32_t kind, n = 0;
    uint8_t *p = NULL;
    if (len < 4) return 0;
    memcpy(&kind, msg, 4);
    switch (kind) {
    case 0x0A:
        replyno = 0x41;
        /* fall through */
    case 0x3C0:
        p = reply("EVNTPROCEXE", n = 48);
        break;
    case 0x0B:
        p = reply("MEMMNGR", n = 56);
        at32(p, 51, cfg.serial);
        break;
    case 0xAC:
        p = reply("EVNTPROCEXE", n = 56);
        at32(p, 48, 4); at32(p, 52, cfg.serial);
        break;
    case 0x18:
        p = reply("MEMMNGR", n = 50);
        p[34] = 0x44; p[40] = 0x6D; at32(p, 42, 4); at32(p, 46, cfg.count);
        break;
    case 0xB0: {
        uint8_t c[6] = { cfg.count >> 24, cfg.count >> 16, cfg.count >> 8, cfg.count >> 8, cfg.count, cfg.count };
        p = reply("EVNTPROCEXE", n = 62);
        at32(p, 48, 10);
        p[52] = cfg.serial >> 24; p[53] = cfg.serial >> 16; p[54] = cfg.serial >> 8; p[55] = cfg.serial;
        memcpy(p + 56, c, 6);
        break;
    }
    case 0x110: case 0x10C:                         /* back to PTP mode, with its own PID */
        mode_pid = 0;
        break;
    }
    *out = p;
    return n;
}
