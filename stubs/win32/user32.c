/* Stand-in for user32.dll on a machine without Windows (built into libuser32.so, which Mono finds
   beside the add-in for DllImport("user32.dll")). It exports only the entries the add-in calls
   (DllImports in src, KeyboardHook, PaneDock, the UI Automation stand-in) and a few for the host:
   - StubRegisterWindow: the host's windows (handle, class, bounds, visible, foreground; a NULL
     class removes one), which FindWindowW / GetForegroundWindow / GetClassNameW /
     GetWindowRect / IsWindowVisible / IsIconic answer from;
   - StubDeliverKey / StubSetKeySink: keyboard input. A key runs through the installed
     WH_KEYBOARD_LL hooks (newest first, CallNextHookEx passes on, a nonzero result swallows it),
     each hook proc running on the thread that installed it, inside its GetMessageW; a key not
     swallowed updates the state GetAsyncKeyState reads and goes to the key sink (the host).
     keybd_event takes the same path, marked injected.
   Thread message queues (GetMessageW / PostThreadMessageW) and the clipboard (text kept in
   memory) work within the process; DPI is 96; SendMessage does nothing and returns 0. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef void (*KEYSINK)(int vk, int down);

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {
    intptr_t hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam;
    uint32_t time; int32_t x, y; uint32_t lPrivate;
} MSG;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

#define WH_KEYBOARD_LL 13
#define WM_QUIT 0x0012
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_SYSKEYDOWN 0x0104
#define WM_SYSKEYUP 0x0105
#define LLKHF_EXTENDED 0x01
#define LLKHF_INJECTED 0x10
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define KEYEVENTF_EXTENDEDKEY 0x0001
#define KEYEVENTF_KEYUP 0x0002
#define MAPVK_VK_TO_VSC 0
#define HOOK_TIMEOUT_MS 1000
#define HOOK_BASE 0x1000

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t call_done = PTHREAD_COND_INITIALIZER;

static uint32_t self_tid(void) { return (uint32_t)syscall(SYS_gettid); }

static uint32_t tick_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000u + ts.tv_nsec / 1000000);
}

static size_t u16len(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

static int u16eq(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

/* ---------------- thread message queues ---------------- */

#define MAX_HOOKS 64
typedef struct hook { HOOKPROC proc; uint32_t tid; int alive; } hook;
static hook hooks[MAX_HOOKS];
static int nhooks;

typedef struct posted { MSG msg; struct posted *next; } posted;
typedef struct hook_call {
    hook *h; int code; uintptr_t wp; intptr_t lp;
    intptr_t result; int state; /* 0 queued, 1 running, 2 done */
    struct hook_call *next;
} hook_call;
typedef struct queue {
    uint32_t tid;
    pthread_cond_t cond;
    posted *head, *tail;
    hook_call *calls;
    struct queue *next;
} queue;

static queue *queues;

static queue *find_queue(uint32_t tid)
{
    for (queue *q = queues; q; q = q->next) if (q->tid == tid) return q;
    return NULL;
}

static queue *own_queue(void)
{
    uint32_t tid = self_tid();
    queue *q = find_queue(tid);
    if (q) return q;
    q = calloc(1, sizeof(queue));
    q->tid = tid;
    pthread_cond_init(&q->cond, NULL);
    q->next = queues;
    queues = q;
    return q;
}

int PostThreadMessageW(uint32_t tid, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    pthread_mutex_lock(&lock);
    queue *q = find_queue(tid);
    if (!q) { pthread_mutex_unlock(&lock); return 0; }
    posted *p = calloc(1, sizeof(posted));
    p->msg.message = message;
    p->msg.wParam = wParam;
    p->msg.lParam = lParam;
    p->msg.time = tick_ms();
    if (q->tail) q->tail->next = p; else q->head = p;
    q->tail = p;
    pthread_cond_broadcast(&q->cond);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Runs hook procs sent to this thread while it waits; returns 0 for WM_QUIT, else 1.
   The window and message filters are not used (only thread messages exist here). */
int GetMessageW(MSG *msg, intptr_t hwnd, uint32_t filterMin, uint32_t filterMax)
{
    pthread_mutex_lock(&lock);
    queue *q = own_queue();
    for (;;) {
        hook_call *c = q->calls;
        if (c) {
            q->calls = c->next;
            c->state = 1;
            pthread_mutex_unlock(&lock);
            intptr_t r = c->h->proc(c->code, c->wp, c->lp);
            pthread_mutex_lock(&lock);
            c->result = r;
            c->state = 2;
            pthread_cond_broadcast(&call_done);
            continue;
        }
        if (q->head) {
            posted *p = q->head;
            q->head = p->next;
            if (!q->head) q->tail = NULL;
            pthread_mutex_unlock(&lock);
            *msg = p->msg;
            free(p);
            return msg->message == WM_QUIT ? 0 : 1;
        }
        pthread_cond_wait(&q->cond, &lock);
    }
}

/* ---------------- low-level keyboard hooks ---------------- */

intptr_t SetWindowsHookExW(int idHook, HOOKPROC proc, intptr_t hMod, uint32_t threadId)
{
    if (idHook != WH_KEYBOARD_LL || !proc || threadId != 0) return 0;
    pthread_mutex_lock(&lock);
    if (nhooks == MAX_HOOKS) { pthread_mutex_unlock(&lock); return 0; }
    own_queue();
    int i = nhooks++;
    hooks[i].proc = proc;
    hooks[i].tid = self_tid();
    hooks[i].alive = 1;
    pthread_mutex_unlock(&lock);
    return HOOK_BASE + i;
}

int UnhookWindowsHookEx(intptr_t hhk)
{
    intptr_t i = hhk - HOOK_BASE;
    pthread_mutex_lock(&lock);
    int ok = i >= 0 && i < nhooks && hooks[i].alive;
    if (ok) hooks[i].alive = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

static intptr_t run_chain(int from, int code, uintptr_t wp, intptr_t lp);

/* Calls hook i on its own thread (directly when that is this thread). A hook thread that does not
   pump messages within HOOK_TIMEOUT_MS is skipped, as Windows does. */
static intptr_t call_hook(int i, int code, uintptr_t wp, intptr_t lp)
{
    pthread_mutex_lock(&lock);
    hook *h = &hooks[i];
    if (h->tid == self_tid()) {
        pthread_mutex_unlock(&lock);
        return h->proc(code, wp, lp);
    }
    queue *q = find_queue(h->tid);
    hook_call c = { h, code, wp, lp, 0, 0, NULL };
    hook_call **tail = &q->calls;
    while (*tail) tail = &(*tail)->next;
    *tail = &c;
    pthread_cond_broadcast(&q->cond);
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += HOOK_TIMEOUT_MS / 1000;
    deadline.tv_nsec += (HOOK_TIMEOUT_MS % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }
    while (c.state != 2) {
        if (c.state == 1) { pthread_cond_wait(&call_done, &lock); continue; }
        if (pthread_cond_timedwait(&call_done, &lock, &deadline) == ETIMEDOUT && c.state == 0) {
            for (hook_call **p = &q->calls; *p; p = &(*p)->next)
                if (*p == &c) { *p = c.next; break; }
            pthread_mutex_unlock(&lock);
            return run_chain(i - 1, code, wp, lp);
        }
    }
    pthread_mutex_unlock(&lock);
    return c.result;
}

/* The newest live hook at index <= from gets the event; 0 when none is left. */
static intptr_t run_chain(int from, int code, uintptr_t wp, intptr_t lp)
{
    pthread_mutex_lock(&lock);
    int i = from;
    while (i >= 0 && !hooks[i].alive) i--;
    pthread_mutex_unlock(&lock);
    if (i < 0) return 0;
    return call_hook(i, code, wp, lp);
}

intptr_t CallNextHookEx(intptr_t hhk, int code, uintptr_t wParam, intptr_t lParam)
{
    intptr_t i = hhk - HOOK_BASE;
    if (i < 0 || i >= MAX_HOOKS) return 0;
    return run_chain((int)i - 1, code, wParam, lParam);
}

/* ---------------- keyboard input ---------------- */

static pthread_mutex_t input_lock;
static pthread_once_t input_once = PTHREAD_ONCE_INIT;
static volatile uint8_t key_down[256];
static KEYSINK key_sink;
static uint8_t scan_codes[256];

static void map_row(const char *keys, uint8_t first)
{
    for (int i = 0; keys[i]; i++) scan_codes[(uint8_t)keys[i]] = first + i;
}

static void input_init(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&input_lock, &a);
    /* PC set-1 scan codes of a US layout */
    static const uint8_t pairs[][2] = {
        {0x1B, 0x01}, {0xBD, 0x0C}, {0xBB, 0x0D}, {0x08, 0x0E}, {0x09, 0x0F}, {0xDB, 0x1A},
        {0xDD, 0x1B}, {0x0D, 0x1C}, {0x11, 0x1D}, {0xA2, 0x1D}, {0xA3, 0x1D}, {0xBA, 0x27},
        {0xDE, 0x28}, {0xC0, 0x29}, {0x10, 0x2A}, {0xA0, 0x2A}, {0xDC, 0x2B}, {0xBC, 0x33},
        {0xBE, 0x34}, {0xBF, 0x35}, {0xA1, 0x36}, {0x6A, 0x37}, {0x12, 0x38}, {0xA4, 0x38},
        {0xA5, 0x38}, {0x20, 0x39}, {0x14, 0x3A}, {0x90, 0x45}, {0x91, 0x46}, {0x24, 0x47},
        {0x26, 0x48}, {0x21, 0x49}, {0x6D, 0x4A}, {0x25, 0x4B}, {0x27, 0x4D}, {0x6B, 0x4E},
        {0x23, 0x4F}, {0x28, 0x50}, {0x22, 0x51}, {0x2D, 0x52}, {0x2E, 0x53}, {0x6E, 0x53},
        {0x7A, 0x57}, {0x7B, 0x58}, {0x60, 0x52}, {0x61, 0x4F}, {0x62, 0x50}, {0x63, 0x51},
        {0x64, 0x4B}, {0x65, 0x4C}, {0x66, 0x4D}, {0x67, 0x47}, {0x68, 0x48}, {0x69, 0x49},
    };
    for (size_t i = 0; i < sizeof pairs / sizeof pairs[0]; i++) scan_codes[pairs[i][0]] = pairs[i][1];
    map_row("123456789", 0x02);
    scan_codes['0'] = 0x0B;
    map_row("QWERTYUIOP", 0x10);
    map_row("ASDFGHJKL", 0x1E);
    map_row("ZXCVBNM", 0x2C);
    for (int f = 0; f < 10; f++) scan_codes[0x70 + f] = 0x3B + f;
}

static int is_extended(uint32_t vk)
{
    switch (vk) {
    case 0xA3: case 0xA5: case 0x2D: case 0x2E: case 0x24: case 0x23: case 0x21: case 0x22:
    case 0x25: case 0x26: case 0x27: case 0x28: case 0x90: case 0x6F: case 0x2C:
    case 0x5B: case 0x5C: case 0x5D:
        return 1;
    }
    return 0;
}

/* Returns 1 when a hook swallowed the key. */
static int deliver(uint32_t vk, int down, uint32_t scan, uint32_t flags, uintptr_t extra)
{
    pthread_once(&input_once, input_init);
    vk &= 0xFF;
    /* low-level hooks see left/right modifier keys */
    if (vk == 0x10) vk = 0xA0;
    else if (vk == 0x11) vk = 0xA2;
    else if (vk == 0x12) vk = 0xA4;
    pthread_mutex_lock(&input_lock);
    int isAlt = vk == 0xA4 || vk == 0xA5;
    int alt = key_down[0x12] || (isAlt && down);
    int ctrl = key_down[0x11];
    int sys = (alt && !ctrl) || vk == 0x79;
    KBDLLHOOKSTRUCT k;
    k.vkCode = vk;
    k.scanCode = scan ? scan : scan_codes[vk];
    k.flags = flags | (is_extended(vk) ? LLKHF_EXTENDED : 0) | (alt ? LLKHF_ALTDOWN : 0) | (down ? 0 : LLKHF_UP);
    k.time = tick_ms();
    k.dwExtraInfo = extra;
    uintptr_t wp = down ? (sys ? WM_SYSKEYDOWN : WM_KEYDOWN) : (sys ? WM_SYSKEYUP : WM_KEYUP);
    pthread_mutex_lock(&lock);
    int top = nhooks - 1;
    pthread_mutex_unlock(&lock);
    int swallowed = run_chain(top, 0, wp, (intptr_t)&k) != 0;
    if (!swallowed) {
        key_down[vk] = (uint8_t)down;
        key_down[0x10] = key_down[0xA0] || key_down[0xA1];
        key_down[0x11] = key_down[0xA2] || key_down[0xA3];
        key_down[0x12] = key_down[0xA4] || key_down[0xA5];
        KEYSINK sink = key_sink;
        if (sink) sink((int)vk, down);
    }
    pthread_mutex_unlock(&input_lock);
    return swallowed;
}

int StubDeliverKey(int vk, int down)
{
    return deliver((uint32_t)vk, down != 0, 0, 0, 0);
}

void StubSetKeySink(KEYSINK sink)
{
    key_sink = sink;
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    deliver(vk, !(flags & KEYEVENTF_KEYUP), scan,
            LLKHF_INJECTED | ((flags & KEYEVENTF_EXTENDEDKEY) ? LLKHF_EXTENDED : 0), extra);
}

int16_t GetAsyncKeyState(int vk)
{
    if (vk < 0 || vk > 0xFF) return 0;
    return key_down[vk] ? (int16_t)0x8000 : 0;
}

uint32_t MapVirtualKeyA(uint32_t code, uint32_t mapType)
{
    pthread_once(&input_once, input_init);
    if (mapType != MAPVK_VK_TO_VSC || code > 0xFF) return 0;
    return scan_codes[code];
}

/* ---------------- windows ---------------- */

#define MAX_WINDOWS 16
typedef struct { intptr_t hwnd; uint16_t cls[256]; RECT rect; int visible; } window;
static window windows[MAX_WINDOWS];
static int nwindows;
static intptr_t foreground;

static window *find_window(intptr_t hwnd)
{
    for (int i = 0; i < nwindows; i++) if (windows[i].hwnd == hwnd) return &windows[i];
    return NULL;
}

/* Adds or updates a host window; foreground nonzero makes it the foreground window, zero takes
   that away from it. A NULL class removes the window. */
int StubRegisterWindow(intptr_t hwnd, const uint16_t *cls, int x, int y, int w, int h, int visible, int fg)
{
    if (!hwnd) return 0;
    pthread_mutex_lock(&lock);
    window *win = find_window(hwnd);
    if (!cls) {
        if (win) *win = windows[--nwindows];
        if (foreground == hwnd) foreground = 0;
        pthread_mutex_unlock(&lock);
        return win != NULL;
    }
    if (!win) {
        if (nwindows == MAX_WINDOWS) { pthread_mutex_unlock(&lock); return 0; }
        win = &windows[nwindows++];
        win->hwnd = hwnd;
    }
    size_t n = u16len(cls);
    if (n > 255) n = 255;
    if (n) memcpy(win->cls, cls, n * sizeof(uint16_t));
    win->cls[n] = 0;
    win->rect.left = x;
    win->rect.top = y;
    win->rect.right = x + w;
    win->rect.bottom = y + h;
    win->visible = visible != 0;
    if (fg) foreground = hwnd;
    else if (foreground == hwnd) foreground = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Windows here have no titles, so a title never matches. */
intptr_t FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    if (title) return 0;
    intptr_t r = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < nwindows && !r; i++)
        if (!cls || u16eq(windows[i].cls, cls)) r = windows[i].hwnd;
    pthread_mutex_unlock(&lock);
    return r;
}

intptr_t GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    intptr_t r = foreground;
    pthread_mutex_unlock(&lock);
    return r;
}

int GetClassNameW(intptr_t hwnd, uint16_t *buf, int max)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    window *win = find_window(hwnd);
    if (win && buf && max > 0) {
        n = (int)u16len(win->cls);
        if (n > max - 1) n = max - 1;
        memcpy(buf, win->cls, n * sizeof(uint16_t));
        buf[n] = 0;
    }
    pthread_mutex_unlock(&lock);
    return n;
}

int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    pthread_mutex_lock(&lock);
    window *win = find_window(hwnd);
    if (win && rect) *rect = win->rect;
    pthread_mutex_unlock(&lock);
    return win != NULL;
}

int IsWindowVisible(intptr_t hwnd)
{
    pthread_mutex_lock(&lock);
    window *win = find_window(hwnd);
    int r = win && win->visible;
    pthread_mutex_unlock(&lock);
    return r;
}

/* The host's windows are never minimized. */
int IsIconic(intptr_t hwnd)
{
    return 0;
}

uint32_t GetDpiForWindow(intptr_t hwnd)
{
    return hwnd ? 96 : 0;
}

intptr_t SetThreadDpiAwarenessContext(intptr_t context)
{
    return -1; /* DPI_AWARENESS_CONTEXT_UNAWARE was in effect */
}

intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

intptr_t SendMessageA(intptr_t hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* ---------------- clipboard ---------------- */

#define MAX_FORMATS 16
static uint32_t clip_owner; /* thread that has it open, 0 when closed */
static struct { uint32_t format; intptr_t mem; } clip[MAX_FORMATS];
static int nclip;

int OpenClipboard(intptr_t hwndOwner)
{
    pthread_mutex_lock(&lock);
    int ok = clip_owner == 0 || clip_owner == self_tid();
    if (ok) clip_owner = self_tid();
    pthread_mutex_unlock(&lock);
    return ok;
}

int CloseClipboard(void)
{
    pthread_mutex_lock(&lock);
    int ok = clip_owner == self_tid();
    if (ok) clip_owner = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

int EmptyClipboard(void)
{
    pthread_mutex_lock(&lock);
    int ok = clip_owner == self_tid();
    if (ok) {
        for (int i = 0; i < nclip; i++) free((void *)clip[i].mem);
        nclip = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Takes ownership of a GlobalAlloc block (libkernel32.so, plain malloc). */
intptr_t SetClipboardData(uint32_t format, intptr_t mem)
{
    pthread_mutex_lock(&lock);
    intptr_t r = 0;
    if (clip_owner == self_tid() && mem) {
        int i = 0;
        while (i < nclip && clip[i].format != format) i++;
        if (i < nclip) free((void *)clip[i].mem);
        else if (nclip < MAX_FORMATS) nclip++;
        else i = -1;
        if (i >= 0) { clip[i].format = format; clip[i].mem = mem; r = mem; }
    }
    pthread_mutex_unlock(&lock);
    return r;
}
