/* Stand-in for Windows' winusb.dll, setupapi.dll and kernel32.dll's CreateFileW/CloseHandle, as the
   program's P/Invoke declarations (src/WinUsb.cs) call them: only those functions, with Windows' signatures;
   a failure returns FALSE and sets errno to the Win32 error code. Behind them is the stand-in camera
   (camera.c), seen as one Canon USB device. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include "camera.h"

typedef int BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint8_t type, request; uint16_t value, index, length; } SETUP;
typedef struct { uint32_t size; GUID cls; uint32_t flags; void *reserved; } IFDATA;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259
#define INVALID_HANDLE ((void *)-1)
#define USB_GUID "{a5dcbf10-6530-11d2-901f-00c04fb951ed}"

static BOOL fail(int code) { errno = code; return 0; }

/* ---- kernel32 ---- */
static int handle;

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags, void *tmpl)
{
    uint16_t path[160];
    int i = 0;
    if (cam_load()) {
        cam_path(path, USB_GUID);
        while (path[i] && path[i] == name[i]) i++;
        if (path[i] == name[i]) return &handle;
    }
    errno = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE;
}

BOOL CloseHandle(void *h) { return 1; }

/* ---- winusb: what the camera sends waits in a queue of packets for each IN pipe ---- */
typedef struct packet { struct packet *next; uint8_t *data; uint32_t len, off; } packet;
static packet *queue[2];        /* 0: bulk IN 0x81, 1: interrupt IN 0x83 */
static uint8_t *pending;        /* the command container of 0x9052, waiting for its data */

static void enqueue(int q, uint8_t *data, uint32_t len)
{
    packet *p = calloc(1, sizeof *p), **end = &queue[q];
    p->data = data; p->len = len;
    while (*end) end = &(*end)->next;
    *end = p;
}

static void drop(int q)
{
    packet *p = queue[q];
    queue[q] = p->next;
    free(p->data);
    free(p);
}

static uint8_t *container(uint16_t type, uint16_t code, uint32_t tid, const void *payload, uint32_t n)
{
    uint8_t *c = malloc(12 + n);
    uint32_t len = 12 + n;
    memcpy(c, &len, 4); memcpy(c + 4, &type, 2); memcpy(c + 6, &code, 2); memcpy(c + 8, &tid, 4);
    if (n) memcpy(c + 12, payload, n);
    return c;
}

/* Runs a command container (with its data, if any) and queues the data and the response. */
static void run(const uint8_t *cmd, const uint8_t *data, uint32_t datalen)
{
    uint32_t len, tid, par[5];
    uint16_t op;
    cam_resp r;
    memcpy(&len, cmd, 4); memcpy(&op, cmd + 6, 2); memcpy(&tid, cmd + 8, 4);
    int npar = len > 12 ? (int)(len - 12) / 4 : 0;
    if (npar > 5) npar = 5;
    memcpy(par, cmd + 12, 4 * npar);
    cam_ptp(op, par, npar, data, datalen, &r);
    if (r.data) enqueue(0, container(2, op, tid, r.data, r.len), 12 + r.len);
    free(r.data);
    enqueue(0, container(3, r.code, tid, r.params, 4 * r.nparams), 12 + 4 * r.nparams);
}

BOOL WinUsb_Initialize(void *dev, void **h)
{
    if (dev != &handle) return fail(ERROR_FILE_NOT_FOUND);
    while (queue[0]) drop(0);
    while (queue[1]) drop(1);
    *h = &handle;
    return 1;
}

BOOL WinUsb_Free(void *h) { return 1; }

BOOL WinUsb_SetPipePolicy(void *h, uint8_t pipe, uint32_t policy, uint32_t len, void *value) { return 1; }

BOOL WinUsb_WritePipe(void *h, uint8_t pipe, const uint8_t *buf, uint32_t len, uint32_t *done, void *ov)
{
    uint16_t type = 0, op = 0;
    *done = len;
    if (cam_dcp()) {
        uint8_t *reply;
        uint32_t n = cam_dcp_msg(buf, len, &reply);
        if (n) enqueue(1, reply, n);
        return 1;
    }
    if (len < 12) return 1;
    memcpy(&type, buf + 4, 2); memcpy(&op, buf + 6, 2);
    if (type == 1 && op == 0x9052) {
        free(pending);
        pending = malloc(len);
        memcpy(pending, buf, len);
    } else if (type == 1) run(buf, NULL, 0);
    else if (type == 2 && pending) {
        run(pending, buf + 12, len - 12);
        free(pending);
        pending = NULL;
    }
    return 1;
}

BOOL WinUsb_ReadPipe(void *h, uint8_t pipe, uint8_t *buf, uint32_t len, uint32_t *done, void *ov)
{
    int q = pipe == 0x83;
    packet *p = queue[q];
    *done = 0;
    if (!p) return fail(ERROR_SEM_TIMEOUT);
    *done = p->len - p->off < len ? p->len - p->off : len;
    memcpy(buf, p->data + p->off, *done);
    p->off += *done;
    if (p->off == p->len) drop(q);
    return 1;
}

BOOL WinUsb_ControlTransfer(void *h, SETUP setup, uint8_t *buf, uint32_t len, uint32_t *done, void *ov)
{
    if (setup.type & 0x80) memset(buf, 0, len);
    *done = len;
    return 1;
}

/* ---- setupapi: the camera, while connected, is the one present USB device ---- */
static int listed;

void *SetupDiGetClassDevsW(const GUID *cls, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    listed = cam_load();
    return &listed;
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *cls, uint32_t index, IFDATA *data)
{
    if (index > 0 || !listed) return fail(ERROR_NO_MORE_ITEMS);
    data->cls = *cls;
    data->flags = 1;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *set, IFDATA *data, uint8_t *detail, uint32_t size, uint32_t *needed, void *info)
{
    uint16_t path[160];
    uint32_t n = 0;
    cam_path(path, USB_GUID);
    while (path[n]) n++;
    if (needed) *needed = 4 + 2 * (n + 1);
    if (!detail || size < 4 + 2 * (n + 1)) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(detail + 4, path, 2 * (n + 1));
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *set) { return 1; }
