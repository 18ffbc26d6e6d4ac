/* Stand-in: the Canon camera behind the WinUSB and WPD stand-ins (usb.c, wpd.c). Not a real camera:
   a plain replacement configured by the APARAT_* variables (shared/stand-in.md), answering in the formats
   that the program parses. This header is the one small interface both stand-ins call. */
#ifndef CAMERA_H
#define CAMERA_H
#include <stdint.h>

typedef struct {
    uint16_t code;          /* PTP response code */
    uint32_t params[5];     /* response parameters */
    int nparams;
    uint8_t *data;          /* data phase to the host (malloc'ed), or NULL */
    uint32_t len;
} cam_resp;

int cam_load(void);             /* re-reads the settings; 1 while a camera is connected */
int cam_dcp(void);              /* 1 while the camera is in Canon's DCP mode */
unsigned cam_pid(void);         /* the current USB product id */
const char *cam_model(void);
void cam_path(uint16_t *out, const char *guid);   /* the device path in UTF-16, with this interface GUID */
/* Runs one PTP operation; in/inlen: the data phase to the camera (0x9052 only). */
void cam_ptp(uint16_t op, const uint32_t *par, int npar, const uint8_t *in, uint32_t inlen, cam_resp *r);
/* Handles one DCP bulk message; returns the length of the reply (malloc'ed in *reply), 0 for none. */
uint32_t cam_dcp_msg(const uint8_t *msg, uint32_t len, uint8_t **reply);

#endif
