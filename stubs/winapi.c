/* Stand-in for Windows and the scanner: not Windows. It exports, with their Windows signatures, the
   kernel32, hid, setupapi and user32 functions that src/ calls, doing their work on a folder that plays
   the devices: $STUB_DEVICES/NAME is the device \\?\NAME (see README). Built into libwinapi.so. */
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uintptr_t Internal, InternalHigh; DWORD Offset, OffsetHigh; void *hEvent; } OVERLAPPED;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { char dir[4096]; long offset; } FILEH;        /* an opened device folder */
typedef struct { int count; char **names; } DEVLIST;           /* a SetupDi device list */

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
static const GUID hidGuid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

static const char *root(void) { const char *r = getenv("STUB_DEVICES"); return r ? r : "."; }

static BOOL fail(int error) { errno = error; return 0; }

static void file_in(FILEH *f, const char *name, char *out) { snprintf(out, 4200, "%s/%s", f->dir, name); }

/* Reads a whole small file of a device folder; returns its length, or -1 when it is missing. */
static long read_all(FILEH *f, const char *name, char *buf, long size) {
    char p[4200];
    file_in(f, name, p);
    FILE *fp = fopen(p, "rb");
    if (!fp) return -1;
    long n = (long)fread(buf, 1, size, fp);
    fclose(fp);
    return n;
}

static void complete(DWORD n, DWORD *count, OVERLAPPED *ov) {
    if (count) *count = n;
    if (ov) { ov->Internal = 0; ov->InternalHigh = n; }
}

void *CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *tmpl) {
    FILEH *f = calloc(1, sizeof(FILEH));
    struct stat st;
    int n = snprintf(f->dir, sizeof f->dir, "%s/", root());
    if (name[0] == '\\' && name[1] == '\\' && name[2] == '?' && name[3] == '\\') name += 4;
    for (; *name && n < (int)sizeof f->dir - 1; name++) f->dir[n++] = *name == '\\' ? '/' : (char)*name;
    f->dir[n] = 0;
    if (stat(f->dir, &st) != 0 || !S_ISDIR(st.st_mode)) { free(f); errno = 2; return INVALID_HANDLE_VALUE; }
    return f;
}

BOOL CloseHandle(void *h) {
    if (h == INVALID_HANDLE_VALUE || !h) return fail(6);
    free(h);
    return 1;
}

/* Returns the next bytes of `in`, waiting as tail -f does; an interrupted wait fails with 995.
   Signals are let in only while it sleeps, so one that comes while it reads is not lost. */
BOOL ReadFile(void *h, void *buf, DWORD size, DWORD *count, OVERLAPPED *ov) {
    FILEH *f = h;
    char p[4200];
    sigset_t all, old;
    sigfillset(&all);
    pthread_sigmask(SIG_BLOCK, &all, &old);
    if (h == INVALID_HANDLE_VALUE || !h) { pthread_sigmask(SIG_SETMASK, &old, NULL); return fail(6); }
    file_in(f, "in", p);
    for (;;) {
        size_t got = 0;
        FILE *fp = fopen(p, "rb");
        if (fp) {
            fseek(fp, f->offset, SEEK_SET);
            got = fread(buf, 1, size, fp);
            fclose(fp);
        }
        if (got > 0) {
            f->offset += (long)got;
            complete((DWORD)got, count, ov);
            pthread_sigmask(SIG_SETMASK, &old, NULL);
            return 1;
        }
        struct timespec wait = { 0, 10000000 };
        if (pselect(0, NULL, NULL, NULL, &wait, &old) != 0) {
            pthread_sigmask(SIG_SETMASK, &old, NULL);
            return fail(995);
        }
    }
}

BOOL WriteFile(void *h, const void *buf, DWORD size, DWORD *count, OVERLAPPED *ov) {
    char p[4200];
    if (h == INVALID_HANDLE_VALUE || !h) return fail(6);
    file_in(h, "out", p);
    FILE *fp = fopen(p, "ab");
    if (!fp) return fail(5);
    size_t n = fwrite(buf, 1, size, fp);
    fclose(fp);
    complete((DWORD)n, count, ov);
    return 1;
}

BOOL GetOverlappedResult(void *h, OVERLAPPED *ov, DWORD *count, BOOL wait) {
    *count = (DWORD)ov->InternalHigh;
    return 1;
}

void HidD_GetHidGuid(GUID *guid) { *guid = hidGuid; }

BOOL HidD_GetSerialNumberString(void *h, WCHAR *buf, DWORD size) {
    char text[256];
    long n = read_all(h, "serial", text, sizeof text);
    long i;
    if (n < 0) return fail(2);
    while (n > 0 && (text[n - 1] == '\n' || text[n - 1] == '\r')) n--;
    for (i = 0; i < n && i < (long)size / 2 - 1; i++) buf[i] = (unsigned char)text[i];
    buf[i] = 0;
    return 1;
}

/* The preparsed data is the three report lengths of `caps`. */
BOOL HidD_GetPreparsedData(void *h, uint16_t **data) {
    char text[128];
    unsigned in, out, feature;
    long n = read_all(h, "caps", text, sizeof text - 1);
    if (n < 0) return fail(2);
    text[n] = 0;
    if (sscanf(text, "%u %u %u", &in, &out, &feature) != 3) return fail(13);
    *data = malloc(3 * sizeof(uint16_t));
    (*data)[0] = in; (*data)[1] = out; (*data)[2] = feature;
    return 1;
}

BOOL HidD_FreePreparsedData(uint16_t *data) { free(data); return 1; }

/* HIDP_CAPS: Usage, UsagePage, then the input, output and feature report lengths, 64 bytes in all. */
int HidP_GetCaps(uint16_t *data, uint16_t *caps) {
    memset(caps, 0, 64);
    memcpy(caps + 2, data, 3 * sizeof(uint16_t));
    return 0x00110000;
}

BOOL HidD_GetFeature(void *h, uint8_t *buf, DWORD size) {
    char name[32];
    snprintf(name, sizeof name, "feature-%u", buf[0]);
    return read_all(h, name, (char *)buf, size) < 0 ? fail(31) : 1;
}

static void guid_text(const GUID *g, char *out) {
    snprintf(out, 40, "#{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->Data1, g->Data2, g->Data3,
             g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

static int by_name(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* Lists the entries of $STUB_DEVICES whose names end, ignoring case, in #{guid}. */
void *SetupDiGetClassDevsW(const GUID *guid, const WCHAR *enumerator, void *parent, DWORD flags) {
    DEVLIST *list = calloc(1, sizeof(DEVLIST));
    char suffix[40];
    struct dirent *e;
    DIR *d = opendir(root());
    guid_text(guid, suffix);
    size_t sl = strlen(suffix);
    while (d && (e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l > sl && strcasecmp(e->d_name + l - sl, suffix) == 0) {
            list->names = realloc(list->names, (list->count + 1) * sizeof(char *));
            list->names[list->count++] = strdup(e->d_name);
        }
    }
    if (d) closedir(d);
    qsort(list->names, list->count, sizeof(char *), by_name);
    return list;
}

BOOL SetupDiEnumDeviceInterfaces(DEVLIST *list, void *devinfo, const GUID *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data) {
    if (index >= (DWORD)list->count) return fail(259);
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the path \\?\NAME in UTF-16. */
BOOL SetupDiGetDeviceInterfaceDetailW(DEVLIST *list, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, DWORD size, DWORD *required, void *devinfo) {
    const char *name = list->names[data->Reserved];
    DWORD need = 4 + (DWORD)(strlen(name) + 5) * 2;
    WCHAR *path = (WCHAR *)(detail + 4);
    size_t i;
    if (required) *required = need;
    if (!detail || size < need) return fail(122);
    path[0] = path[1] = path[3] = '\\';
    path[2] = '?';
    for (i = 0; name[i]; i++) path[4 + i] = (unsigned char)name[i];
    path[4 + i] = 0;
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(DEVLIST *list) {
    for (int i = 0; i < list->count; i++) free(list->names[i]);
    free(list->names);
    free(list);
    return 1;
}

/* Nothing here sends WM_DEVICECHANGE: a registration is only a handle. */
static int registration;

void *RegisterDeviceNotificationW(void *recipient, void *filter, DWORD flags) { return &registration; }

BOOL UnregisterDeviceNotification(void *h) { return 1; }
