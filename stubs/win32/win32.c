/* Stand-in for the Windows API under Mono on Linux (not the real user32/winmm/gdi32/kernel32/shlwapi).
 * Built with `cc -shared -fPIC -o libwin32stub.so win32.c`; stubs/mono.config maps the DLL names to it.
 * Each function does the plain thing a desktop without that Windows part would: nothing found, nothing
 * drawn, success for timers. mciSendString stands in for the sound device: it keeps the state of one
 * alias (open file, playing/paused/stopped, position advancing with the clock) and plays no sound.
 * Strings of CharSet.Unicode imports arrive as UTF-16 (uint16_t). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint16_t wchar16;

/* ---- user32 ---- */
int SetProcessDPIAware(void) { return 1; }
void *FindWindowW(const wchar16 *cls, const wchar16 *title) { return 0; }
int ShowWindow(void *h, int cmd) { return 0; }
int SetForegroundWindow(void *h) { return 0; }
void *SetCursor(void *cursor) { return 0; }
void *LoadCursorFromFileW(const wchar16 *file) { return 0; }
int UpdateLayeredWindow(void *hwnd, void *dst, void *ptDst, void *size, void *src, void *ptSrc,
                        int key, void *blend, int flags) { return 0; }
void *GetDC(void *hwnd) { return 0; }
int ReleaseDC(void *hwnd, void *dc) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wp, intptr_t lp) { return 0; }

/* ---- gdi32: no device contexts exist; handles are counted only so callers see success ---- */
static intptr_t next_dc = 0x1000;
void *CreateCompatibleDC(void *dc) { return (void *)(next_dc += 8); }
int DeleteDC(void *dc) { return 1; }
void *SelectObject(void *dc, void *obj) { return 0; }
int DeleteObject(void *obj) { return 1; }

/* ---- kernel32 / shlwapi ---- */
unsigned int GetACP(void) { return 65001; }   /* the stand-in programs print UTF-8 */
int SHLoadIndirectString(const wchar16 *src, wchar16 *out, int cch, void *reserved) { return (int)0x80004005; }

/* ---- winmm ---- */
int timeBeginPeriod(int ms) { return 0; }
int timeEndPeriod(int ms) { return 0; }

#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296

static struct {
    int open;
    char alias[64];
    long length;      /* ms */
    long base;        /* position (ms) when the clock last started or stopped */
    double started;   /* clock (ms) when playing began, if playing */
    int mode;         /* 0 stopped, 1 playing, 2 paused */
} dev;

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

static long position(void)
{
    if (dev.mode == 1) {
        long p = dev.base + (long)(now_ms() - dev.started);
        if (p < dev.length) return p;
        dev.base = dev.length; dev.mode = 0;
    }
    return dev.base;
}

/* Length of an MPEG audio (layer III) file in ms, from its frame headers; -1 when none is found. */
static long mp3_length(FILE *f)
{
    static const int br1[] = {0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320};
    static const int br2[] = {0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160};
    static const int sr[] = {44100, 48000, 32000};
    unsigned char h[10];
    long off = 0, frames = 0;
    double ms = 0;
    if (fread(h, 1, 10, f) == 10 && memcmp(h, "ID3", 3) == 0)
        off = 10 + ((h[6] & 0x7f) << 21 | (h[7] & 0x7f) << 14 | (h[8] & 0x7f) << 7 | (h[9] & 0x7f));
    while (fseek(f, off, SEEK_SET) == 0 && fread(h, 1, 4, f) == 4) {
        int ver = (h[1] >> 3) & 3, layer = (h[1] >> 1) & 3, bi = h[2] >> 4, si = (h[2] >> 2) & 3;
        if (h[0] != 0xff || (h[1] & 0xe0) != 0xe0 || ver == 1 || layer != 1 || bi == 0 || bi == 15 || si == 3) {
            if (frames == 0 && off < 65536) { off++; continue; }   /* look for the first frame */
            break;
        }
        int rate = sr[si] >> (ver == 3 ? 0 : ver == 2 ? 1 : 2);
        int kbps = ver == 3 ? br1[bi] : br2[bi];
        int samples = ver == 3 ? 1152 : 576;
        off += samples / 8 * kbps * 1000 / rate + ((h[2] >> 1) & 1);
        ms += samples * 1000.0 / rate;
        frames++;
    }
    return frames ? (long)ms : -1;
}

static int reply(wchar16 *ret, int len, const char *s)
{
    if (ret && len > 0) {
        int i = 0;
        for (; s[i] && i < len - 1; i++) ret[i] = (unsigned char)s[i];
        ret[i] = 0;
    }
    return 0;
}

static int reply_num(wchar16 *ret, int len, long v)
{
    char b[32];
    snprintf(b, sizeof b, "%ld", v);
    return reply(ret, len, b);
}

/* UTF-16 to UTF-8 (the command and any path in it). */
static void to_utf8(const wchar16 *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; s && *s && n + 4 < cap; s++) {
        unsigned int c = *s;
        if (c >= 0xd800 && c < 0xdc00 && s[1] >= 0xdc00 && s[1] < 0xe000) { c = 0x10000 + ((c - 0xd800) << 10) + (s[1] - 0xdc00); s++; }
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xc0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xe0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xf0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

int mciSendString(const wchar16 *command, wchar16 *ret, int retLen, void *callback)
{
    char cmd[4096], verb[32] = "", name[64] = "", rest[4000] = "";
    to_utf8(command, cmd, sizeof cmd);
    reply(ret, retLen, "");
    if (sscanf(cmd, " %31s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;

    if (strcmp(verb, "open") == 0) {
        char path[4000], *p = cmd + 4, *alias;
        while (*p == ' ') p++;
        if (*p == '"') { char *e = strchr(p + 1, '"'); if (!e) return MCIERR_FILE_NOT_FOUND; memcpy(path, p + 1, e - p - 1); path[e - p - 1] = 0; p = e + 1; }
        else { sscanf(p, "%3999s", path); p += strlen(path); }
        alias = strstr(p, " alias ");
        if (!alias || sscanf(alias + 7, "%63s", name) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
        if (dev.open) return MCIERR_DUPLICATE_ALIAS;
        FILE *f = fopen(path, "rb");
        if (!f) return MCIERR_FILE_NOT_FOUND;
        long len = mp3_length(f);
        fclose(f);
        if (len < 0) return MCIERR_INVALID_FILE;
        memset(&dev, 0, sizeof dev);
        dev.open = 1; dev.length = len;
        strcpy(dev.alias, name);
        return 0;
    }

    if (sscanf(cmd, " %*s %63s %3999[^\n]", name, rest) < 1) return MCIERR_UNRECOGNIZED_COMMAND;
    if (!dev.open || strcmp(name, dev.alias) != 0) return MCIERR_INVALID_DEVICE_NAME;
    long pos = position();

    if (strcmp(verb, "close") == 0) { dev.open = 0; return 0; }
    if (strcmp(verb, "set") == 0) return 0;   /* time format: always milliseconds */
    if (strcmp(verb, "status") == 0) {
        if (strncmp(rest, "length", 6) == 0) return reply_num(ret, retLen, dev.length);
        if (strncmp(rest, "position", 8) == 0) return reply_num(ret, retLen, pos);
        if (strncmp(rest, "mode", 4) == 0) return reply(ret, retLen, dev.mode == 1 ? "playing" : dev.mode == 2 ? "paused" : "stopped");
        return MCIERR_UNRECOGNIZED_COMMAND;
    }
    if (strcmp(verb, "play") == 0) {
        long from;
        if (sscanf(rest, "from %ld", &from) == 1) pos = from;
        dev.base = pos < 0 ? 0 : pos > dev.length ? dev.length : pos;
        dev.started = now_ms(); dev.mode = 1;
        return 0;
    }
    if (strcmp(verb, "pause") == 0) { if (dev.mode == 1) { dev.base = pos; dev.mode = 2; } return 0; }
    if (strcmp(verb, "resume") == 0) { if (dev.mode == 2) { dev.started = now_ms(); dev.mode = 1; } return 0; }
    if (strcmp(verb, "stop") == 0) { dev.base = pos; dev.mode = 0; return 0; }
    if (strcmp(verb, "seek") == 0) {
        long to;
        if (strncmp(rest, "to start", 8) == 0) to = 0;
        else if (strncmp(rest, "to end", 6) == 0) to = dev.length;
        else if (sscanf(rest, "to %ld", &to) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
        dev.base = to < 0 ? 0 : to > dev.length ? dev.length : to;
        dev.mode = 0;   /* seeking stops playback, as the MCI device does */
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}

int mciSendStringW(const wchar16 *command, wchar16 *ret, int retLen, void *callback)
{
    return mciSendString(command, ret, retLen, callback);
}
