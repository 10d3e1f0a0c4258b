/*
 * Stand-in for Windows' user32, gdi32, kernel32, winmm and shcore, for running RoadsterCursor under
 * Mono on Linux. It is not Windows: one monitor, one foreground window, no messages and no window
 * on screen. It exports only what Native declares (and SystemParametersInfo, which Common calls).
 *
 * Input: the file `desktop` in $WIN32_STAND_IN (default /tmp/win32-stand-in), key=value lines,
 * read again whenever it changes; keys left out keep their defaults:
 *   cursor=X,Y  shape=arrow|hand|appstarting|ibeam|wait|hidden  foreground=EXE PATH
 *   class=WINDOW CLASS  window=L,T,R,B  monitor=L,T,R,B  dpi=N  clip=L,T,R,B  desktop=NAME
 * Output in the same folder: `log`, a line `PID CALL details` for each change a program asks of
 * the screen; `overlay.bmp`, the last frame given to UpdateLayeredWindow; `cursor.bmp`, the last
 * image set as a system cursor.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef intptr_t HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { DWORD cbSize, flags; HANDLE hCursor; POINT pt; } CURSORINFO;
typedef struct { DWORD cbSize; RECT rcMonitor, rcWork; DWORD dwFlags; } MONITORINFO;
typedef struct { BOOL fIcon; DWORD xHotspot, yHotspot; HANDLE hbmMask, hbmColor; } ICONINFO;
typedef struct { DWORD biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount; DWORD rest[6]; } BITMAPINFOHEADER;

#define EXPORT __attribute__((visibility("default")))
#define FOREGROUND_HWND ((HANDLE)0x7f0001)
#define FOREGROUND_PID 4242u
#define MONITOR ((HANDLE)0x7f0002)
#define MODULE ((HANDLE)0x400000)
#define SHAPE_BASE 0x7e0000

/* ---------- the desktop description ---------- */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    POINT cursor; int shape; int showing;
    char foreground[1024], cls[256], desktop[64];
    RECT window, monitor, clip; int clip_set; unsigned dpi;
} desk;
static struct timespec desk_mtime; static off_t desk_size = -1;

static const char *dir(void)
{
    const char *d = getenv("WIN32_STAND_IN");
    return d && *d ? d : "/tmp/win32-stand-in";
}

static void path(char *out, size_t n, const char *name) { snprintf(out, n, "%s/%s", dir(), name); }

static int shape_id(const char *s)
{
    static const struct { const char *name; int id; } shapes[] = {
        {"arrow", 32512}, {"ibeam", 32513}, {"wait", 32514}, {"hand", 32649}, {"appstarting", 32650}};
    for (size_t i = 0; i < sizeof shapes / sizeof *shapes; i++)
        if (!strcmp(s, shapes[i].name)) return shapes[i].id;
    return 32512;
}

static void rect(const char *v, RECT *r) { sscanf(v, "%d,%d,%d,%d", &r->left, &r->top, &r->right, &r->bottom); }

/* Called with the lock held: reads `desktop` again when its size or time changed. */
static void refresh(void)
{
    char p[1200]; struct stat st;
    path(p, sizeof p, "desktop");
    int exists = stat(p, &st) == 0;
    if (exists ? st.st_size == desk_size && st.st_mtim.tv_sec == desk_mtime.tv_sec &&
                 st.st_mtim.tv_nsec == desk_mtime.tv_nsec : desk_size == -2) return;
    desk_size = exists ? st.st_size : -2;
    if (exists) desk_mtime = st.st_mtim;
    memset(&desk, 0, sizeof desk);
    desk.cursor = (POINT){100, 100}; desk.shape = 32512; desk.showing = 1; desk.dpi = 96;
    desk.window = (RECT){100, 100, 900, 700}; desk.monitor = (RECT){0, 0, 1920, 1080};
    strcpy(desk.desktop, "Default");
    FILE *f = exists ? fopen(p, "r") : NULL;
    char line[1300];
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *v = strchr(line, '=');
        if (!v) continue;
        *v++ = 0;
        if (!strcmp(line, "cursor")) sscanf(v, "%d,%d", &desk.cursor.x, &desk.cursor.y);
        else if (!strcmp(line, "shape")) { desk.showing = strcmp(v, "hidden") != 0; desk.shape = shape_id(v); }
        else if (!strcmp(line, "foreground")) snprintf(desk.foreground, sizeof desk.foreground, "%s", v);
        else if (!strcmp(line, "class")) snprintf(desk.cls, sizeof desk.cls, "%s", v);
        else if (!strcmp(line, "window")) rect(v, &desk.window);
        else if (!strcmp(line, "monitor")) rect(v, &desk.monitor);
        else if (!strcmp(line, "dpi")) desk.dpi = (unsigned)atoi(v);
        else if (!strcmp(line, "clip")) { rect(v, &desk.clip); desk.clip_set = 1; }
        else if (!strcmp(line, "desktop")) snprintf(desk.desktop, sizeof desk.desktop, "%s", v);
    }
    if (f) fclose(f);
    if (!desk.clip_set) desk.clip = desk.monitor;
}

static int on_default_desktop(void) { return !strcmp(desk.desktop, "Default"); }

/* ---------- output ---------- */

static void say(const char *call, const char *fmt, ...)
{
    char p[1200], msg[512]; va_list ap;
    int n = snprintf(msg, sizeof msg, "%d %s ", (int)getpid(), call);
    va_start(ap, fmt); vsnprintf(msg + n, sizeof msg - n - 1, fmt, ap); va_end(ap);
    strcat(msg, "\n");
    mkdir(dir(), 0777);
    path(p, sizeof p, "log");
    int fd = open(p, O_WRONLY | O_CREAT | O_APPEND, 0666);
    if (fd >= 0) { if (write(fd, msg, strlen(msg)) < 0) {} close(fd); }
}

/* Writes a 32-bit top-down bitmap whole under a temporary name, then renames it into place. */
static void save_bmp(const char *name, const uint8_t *bits, int w, int h)
{
    char p[1200], tmp[1300];
    path(p, sizeof p, name); snprintf(tmp, sizeof tmp, "%s.%d.tmp", p, (int)getpid());
    mkdir(dir(), 0777);
    FILE *f = fopen(tmp, "wb");
    if (!f) return;
    uint32_t size = (uint32_t)(w * h * 4);
    uint8_t hdr[54] = {'B', 'M'};
    uint32_t v[] = {54 + size, 0, 54, 40, (uint32_t)w, (uint32_t)-h};
    memcpy(hdr + 2, v, sizeof v);
    uint16_t planes_bpp[] = {1, 32};
    memcpy(hdr + 26, planes_bpp, sizeof planes_bpp);
    memcpy(hdr + 34, &size, 4);
    fwrite(hdr, 1, sizeof hdr, f);
    fwrite(bits, 1, size, f);
    fclose(f);
    rename(tmp, p);
}

/* ---------- handles ---------- */

enum { FREE, DC, BITMAP, CURSOR, WINDOW, HOOK, PROCESS, DESKTOP };
typedef struct {
    int kind;
    int w, h, bpp, stride; uint8_t *bits;   /* BITMAP, and CURSOR's image */
    HANDLE selected;                        /* DC */
    int blank, hx, hy;                      /* CURSOR */
    int visible, x, y;                      /* WINDOW, with w and h */
} object;
#define MAX_OBJECTS 4096
#define HANDLE_BASE 0x10000
static object objects[MAX_OBJECTS];

static HANDLE add(object o)
{
    for (int i = 1; i < MAX_OBJECTS; i++)
        if (objects[i].kind == FREE) { objects[i] = o; return HANDLE_BASE + i; }
    return 0;
}

static object *get(HANDLE h, int kind)
{
    intptr_t i = h - HANDLE_BASE;
    return i > 0 && i < MAX_OBJECTS && objects[i].kind == kind ? &objects[i] : NULL;
}

static BOOL drop(HANDLE h, int kind)
{
    object *o = get(h, kind);
    if (!o) return 0;
    free(o->bits);
    memset(o, 0, sizeof *o);
    return 1;
}

static HANDLE new_bitmap(int w, int h, int bpp, const void *bits, void **out)
{
    object o = {BITMAP, w, h, bpp, ((w * bpp + 31) / 32) * 4};
    o.bits = calloc((size_t)o.stride * h, 1);
    if (!o.bits) return 0;
    if (bits) memcpy(o.bits, bits, (size_t)o.stride * h);
    if (out) *out = o.bits;
    HANDLE r = add(o);
    if (!r) free(o.bits);
    return r;
}

/* ---------- user32: windows ---------- */

static DWORD atoms = 0xC000;

EXPORT intptr_t DefWindowProcW(HANDLE hwnd, DWORD msg, intptr_t w, intptr_t l) { return 0; }
EXPORT uint16_t RegisterClassExW(const void *wc) { pthread_mutex_lock(&lock); DWORD a = atoms++; pthread_mutex_unlock(&lock); return (uint16_t)a; }

EXPORT HANDLE CreateWindowExW(DWORD ex, const WCHAR *cls, const WCHAR *name, DWORD style, int x, int y, int w, int h,
                              HANDLE parent, HANDLE menu, HANDLE inst, void *param)
{
    pthread_mutex_lock(&lock);
    object o = {WINDOW, w, h}; o.x = x; o.y = y; o.visible = (style & 0x10000000) != 0;
    HANDLE r = add(o);
    pthread_mutex_unlock(&lock);
    return r;
}

/* With the lock held: logs the window's place once it shows, moves or hides. */
static void window_changed(const char *call, object *o, int visible, int x, int y, int w, int h)
{
    if (visible == o->visible && (!visible || (x == o->x && y == o->y && w == o->w && h == o->h))) {
        o->x = x; o->y = y; o->w = w; o->h = h;
        return;
    }
    o->visible = visible; o->x = x; o->y = y; o->w = w; o->h = h;
    if (visible) say(call, "layered window shown at %d,%d size %dx%d", x, y, w, h);
    else say(call, "layered window hidden");
}

EXPORT BOOL DestroyWindow(HANDLE hwnd)
{
    pthread_mutex_lock(&lock);
    object *o = get(hwnd, WINDOW);
    if (o) window_changed("DestroyWindow", o, 0, o->x, o->y, o->w, o->h);
    BOOL r = drop(hwnd, WINDOW);
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT BOOL ShowWindow(HANDLE hwnd, int cmd)
{
    pthread_mutex_lock(&lock);
    object *o = get(hwnd, WINDOW);
    BOOL was = o && o->visible;
    if (o) window_changed("ShowWindow", o, cmd != 0, o->x, o->y, o->w, o->h);
    pthread_mutex_unlock(&lock);
    return was;
}

EXPORT BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, DWORD flags)
{
    pthread_mutex_lock(&lock);
    object *o = get(hwnd, WINDOW);
    if (o) {
        int nx = flags & 0x2 ? o->x : x, ny = flags & 0x2 ? o->y : y;   /* SWP_NOMOVE */
        int nw = flags & 0x1 ? o->w : cx, nh = flags & 0x1 ? o->h : cy; /* SWP_NOSIZE */
        int vis = flags & 0x80 ? 0 : flags & 0x40 ? 1 : o->visible;    /* SWP_HIDEWINDOW, SWP_SHOWWINDOW */
        window_changed("SetWindowPos", o, vis, nx, ny, nw, nh);
    }
    pthread_mutex_unlock(&lock);
    return o != NULL;
}

EXPORT BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE dst, POINT *pt, SIZE *size, HANDLE src, POINT *srcPt,
                                DWORD key, void *blend, DWORD flags)
{
    pthread_mutex_lock(&lock);
    object *o = get(hwnd, WINDOW), *dc = get(src, DC);
    object *bmp = dc ? get(dc->selected, BITMAP) : NULL;
    BOOL ok = o && size && bmp && bmp->bpp == 32 && size->cx <= bmp->w && size->cy <= bmp->h;
    if (ok) {
        window_changed("UpdateLayeredWindow", o, o->visible, pt ? pt->x : o->x, pt ? pt->y : o->y, size->cx, size->cy);
        uint8_t *frame = malloc((size_t)size->cx * size->cy * 4);
        if (frame) {
            for (int row = 0; row < size->cy; row++)
                memcpy(frame + (size_t)row * size->cx * 4, bmp->bits + (size_t)row * bmp->stride, (size_t)size->cx * 4);
            save_bmp("overlay.bmp", frame, size->cx, size->cy);
            free(frame);
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT BOOL PeekMessageW(void *msg, HANDLE hwnd, DWORD min, DWORD max, DWORD remove) { return 0; }
EXPORT BOOL TranslateMessage(const void *msg) { return 0; }
EXPORT intptr_t DispatchMessageW(const void *msg) { return 0; }

EXPORT HANDLE SetWinEventHook(DWORD min, DWORD max, HANDLE module, void *proc, DWORD pid, DWORD thread, DWORD flags)
{
    pthread_mutex_lock(&lock);
    HANDLE h = add((object){HOOK});
    say("SetWinEventHook", "hook set for events %u-%u", min, max);
    pthread_mutex_unlock(&lock);
    return h;
}

EXPORT BOOL UnhookWinEvent(HANDLE hook)
{
    pthread_mutex_lock(&lock);
    BOOL r = drop(hook, HOOK);
    if (r) say("UnhookWinEvent", "hook removed");
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT BOOL SetProcessDpiAwarenessContext(HANDLE context) { return 1; }

/* ---------- user32: the desktop ---------- */

EXPORT HANDLE GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock); refresh();
    HANDLE h = desk.foreground[0] ? FOREGROUND_HWND : 0;
    pthread_mutex_unlock(&lock);
    return h;
}

EXPORT DWORD GetWindowThreadProcessId(HANDLE hwnd, DWORD *pid)
{
    DWORD p = hwnd == FOREGROUND_HWND ? FOREGROUND_PID : get(hwnd, WINDOW) ? (DWORD)getpid() : 0;
    if (pid) *pid = p;
    return p ? 1 : 0;
}

static int copy_w(WCHAR *out, int max, const char *s)
{
    int n = 0;
    for (; s[n] && n < max - 1; n++) out[n] = (unsigned char)s[n];
    if (max > 0) out[n] = 0;
    return n;
}

EXPORT int GetClassNameW(HANDLE hwnd, WCHAR *name, int max)
{
    pthread_mutex_lock(&lock); refresh();
    int n = hwnd == FOREGROUND_HWND && desk.cls[0] ? copy_w(name, max, desk.cls) : 0;
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT BOOL GetWindowRect(HANDLE hwnd, RECT *r)
{
    pthread_mutex_lock(&lock); refresh();
    object *o = get(hwnd, WINDOW);
    BOOL ok = hwnd == FOREGROUND_HWND || o;
    if (ok) *r = o ? (RECT){o->x, o->y, o->x + o->w, o->y + o->h} : desk.window;
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT HANDLE MonitorFromWindow(HANDLE hwnd, DWORD flags) { return MONITOR; }
EXPORT HANDLE MonitorFromPoint(POINT pt, DWORD flags) { return MONITOR; }

EXPORT BOOL GetMonitorInfoW(HANDLE monitor, MONITORINFO *mi)
{
    if (monitor != MONITOR || mi->cbSize < sizeof *mi) return 0;
    pthread_mutex_lock(&lock); refresh();
    mi->rcMonitor = mi->rcWork = desk.monitor; mi->dwFlags = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT int GetSystemMetrics(int index)
{
    pthread_mutex_lock(&lock); refresh();
    RECT m = desk.monitor;
    pthread_mutex_unlock(&lock);
    switch (index) {
    case 0: case 78: return m.right - m.left;  /* SM_CXSCREEN, SM_CXVIRTUALSCREEN */
    case 1: case 79: return m.bottom - m.top;  /* SM_CYSCREEN, SM_CYVIRTUALSCREEN */
    case 76: return m.left;
    case 77: return m.top;
    default: return 0;
    }
}

EXPORT BOOL GetClipCursor(RECT *r)
{
    pthread_mutex_lock(&lock); refresh(); *r = desk.clip; pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT BOOL GetCursorPos(POINT *pt)
{
    pthread_mutex_lock(&lock); refresh(); *pt = desk.cursor; pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT BOOL GetCursorInfo(CURSORINFO *ci)
{
    pthread_mutex_lock(&lock); refresh();
    BOOL ok = ci->cbSize == sizeof *ci && on_default_desktop();
    if (ok) {
        ci->flags = desk.showing ? 1 : 0;
        ci->hCursor = desk.showing ? SHAPE_BASE + desk.shape : 0;
        ci->pt = desk.cursor;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT HANDLE OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access)
{
    pthread_mutex_lock(&lock); refresh();
    HANDLE h = on_default_desktop() ? add((object){DESKTOP}) : 0;
    pthread_mutex_unlock(&lock);
    return h;
}

EXPORT BOOL GetUserObjectInformationW(HANDLE obj, int index, WCHAR *info, DWORD bytes, DWORD *needed)
{
    pthread_mutex_lock(&lock); refresh();
    DWORD want = (DWORD)(strlen(desk.desktop) + 1) * 2;
    BOOL ok = get(obj, DESKTOP) && index == 2 && bytes >= want;  /* UOI_NAME */
    if (needed) *needed = want;
    if (ok) copy_w(info, (int)(bytes / 2), desk.desktop);
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT BOOL CloseDesktop(HANDLE d) { pthread_mutex_lock(&lock); BOOL r = drop(d, DESKTOP); pthread_mutex_unlock(&lock); return r; }

/* ---------- user32: cursors ---------- */

/* One stable handle per standard shape, the one GetCursorInfo gives for it. */
EXPORT HANDLE LoadCursorW(HANDLE inst, intptr_t id) { return inst == 0 && id >= 32512 && id <= 32651 ? SHAPE_BASE + id : 0; }

EXPORT HANDLE CreateCursor(HANDLE inst, int hx, int hy, int w, int h, const uint8_t *and, const uint8_t *xor)
{
    int bytes = ((w + 15) / 16) * 2 * h, blank = 1;
    for (int i = 0; i < bytes; i++) if (and[i] != 0xFF || xor[i] != 0) blank = 0;
    pthread_mutex_lock(&lock);
    object o = {CURSOR, w, h}; o.blank = blank; o.hx = hx; o.hy = hy;
    HANDLE r = add(o);
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT HANDLE CreateIconIndirect(const ICONINFO *ii)
{
    pthread_mutex_lock(&lock);
    object *color = get(ii->hbmColor, BITMAP);
    HANDLE r = 0;
    if (color && color->bpp == 32) {
        object o = {CURSOR, color->w, color->h, 32, color->stride};
        o.hx = (int)ii->xHotspot; o.hy = (int)ii->yHotspot;
        o.bits = malloc((size_t)o.stride * o.h);
        if (o.bits) { memcpy(o.bits, color->bits, (size_t)o.stride * o.h); r = add(o); }
    }
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT HANDLE CopyIcon(HANDLE icon)
{
    pthread_mutex_lock(&lock);
    object *src = get(icon, CURSOR);
    HANDLE r = 0;
    if (src) {
        object o = *src;
        if (src->bits) { o.bits = malloc((size_t)o.stride * o.h); if (o.bits) memcpy(o.bits, src->bits, (size_t)o.stride * o.h); }
        if (!src->bits || o.bits) r = add(o);
    }
    pthread_mutex_unlock(&lock);
    return r;
}

/* Like Windows, takes over the cursor it is given and destroys it. */
EXPORT BOOL SetSystemCursor(HANDLE cursor, DWORD id)
{
    pthread_mutex_lock(&lock);
    object *o = get(cursor, CURSOR);
    if (o && o->blank) say("SetSystemCursor", "system cursor %u blanked", id);
    else if (o && o->bits) {
        say("SetSystemCursor", "system cursor %u set to the car %dx%d, hot spot %d,%d", id, o->w, o->h, o->hx, o->hy);
        save_bmp("cursor.bmp", o->bits, o->w, o->h);
    } else if (o) say("SetSystemCursor", "system cursor %u set", id);
    BOOL r = drop(cursor, CURSOR);
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT BOOL SystemParametersInfoW(DWORD action, DWORD param, void *data, DWORD flags)
{
    if (action != 0x57) return 0;  /* SPI_SETCURSORS */
    pthread_mutex_lock(&lock);
    say("SystemParametersInfo", "cursors restored");
    pthread_mutex_unlock(&lock);
    return 1;
}
/* Common declares it without a suffix and ANSI, where Mono looks for the A name. */
EXPORT BOOL SystemParametersInfoA(DWORD, DWORD, void *, DWORD) __attribute__((alias("SystemParametersInfoW")));

/* ---------- gdi32 ---------- */

#define STOCK_BITMAP ((HANDLE)0x7f0003)

EXPORT HANDLE GetDC(HANDLE hwnd)
{
    pthread_mutex_lock(&lock); HANDLE r = add((object){DC, .selected = STOCK_BITMAP}); pthread_mutex_unlock(&lock);
    return r;
}
EXPORT int ReleaseDC(HANDLE hwnd, HANDLE dc) { pthread_mutex_lock(&lock); BOOL r = drop(dc, DC); pthread_mutex_unlock(&lock); return r; }
EXPORT HANDLE CreateCompatibleDC(HANDLE dc) { return GetDC(0); }
EXPORT BOOL DeleteDC(HANDLE dc) { return ReleaseDC(0, dc); }

EXPORT HANDLE SelectObject(HANDLE dc, HANDLE obj)
{
    pthread_mutex_lock(&lock);
    object *d = get(dc, DC);
    HANDLE prev = 0;
    if (d && (obj == STOCK_BITMAP || get(obj, BITMAP))) { prev = d->selected; d->selected = obj; }
    pthread_mutex_unlock(&lock);
    return prev;
}

EXPORT BOOL DeleteObject(HANDLE obj)
{
    pthread_mutex_lock(&lock);
    BOOL selected = 0;
    for (int i = 1; i < MAX_OBJECTS; i++) if (objects[i].kind == DC && objects[i].selected == obj) selected = 1;
    BOOL r = !selected && drop(obj, BITMAP);  /* as in GDI, a bitmap still selected into a DC stays */
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT HANDLE CreateDIBSection(HANDLE dc, const BITMAPINFOHEADER *bi, DWORD usage, void **bits, HANDLE section, DWORD offset)
{
    int h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    if (bits) *bits = NULL;
    if (bi->biWidth <= 0 || h == 0 || bi->biBitCount != 32) { errno = EINVAL; return 0; }
    pthread_mutex_lock(&lock);
    HANDLE r = new_bitmap(bi->biWidth, h, 32, NULL, bits);
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT HANDLE CreateBitmap(int w, int h, DWORD planes, DWORD bpp, const void *bits)
{
    if (w <= 0 || h <= 0 || (bpp != 1 && bpp != 32)) return 0;
    pthread_mutex_lock(&lock);
    HANDLE r = new_bitmap(w, h, (int)bpp, bits, NULL);
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT BOOL GdiFlush(void) { return 1; }

/* ---------- kernel32 ---------- */

EXPORT HANDLE GetModuleHandleW(const WCHAR *name) { return name ? 0 : MODULE; }

EXPORT HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    pthread_mutex_lock(&lock); refresh();
    HANDLE h = pid == FOREGROUND_PID && desk.foreground[0] ? add((object){PROCESS}) : 0;
    pthread_mutex_unlock(&lock);
    return h;
}

EXPORT BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *name, DWORD *size)
{
    pthread_mutex_lock(&lock); refresh();
    DWORD n = (DWORD)strlen(desk.foreground);
    BOOL ok = get(process, PROCESS) && n > 0 && n < *size;
    if (ok) *size = (DWORD)copy_w(name, (int)*size, desk.foreground);
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT BOOL CloseHandle(HANDLE h) { pthread_mutex_lock(&lock); BOOL r = drop(h, PROCESS); pthread_mutex_unlock(&lock); return r; }

/* ---------- winmm and shcore ---------- */

EXPORT DWORD timeBeginPeriod(DWORD ms) { return 0; }
EXPORT DWORD timeEndPeriod(DWORD ms) { return 0; }

EXPORT int GetDpiForMonitor(HANDLE monitor, int type, DWORD *x, DWORD *y)
{
    if (monitor != MONITOR) return (int)0x80070057;  /* E_INVALIDARG */
    pthread_mutex_lock(&lock); refresh(); *x = *y = desk.dpi; pthread_mutex_unlock(&lock);
    return 0;
}
