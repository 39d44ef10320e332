/*
 * Stand-in for Windows' user32.dll, for running EbiEbi under Mono on Linux/X11 (Xvfb).
 * Not Windows: a plain host stand-in that lets the project's own code run unchanged.
 * Built as libuser32.dll.so, which Mono finds for [DllImport("user32.dll")] through
 * LD_LIBRARY_PATH. Holds only the functions EbiEbi calls:
 *  - low-level mouse and keyboard hooks (WH_MOUSE_LL / WH_KEYBOARD_LL), fed from the display's
 *    real input seen through the X RECORD extension, with Windows' message numbers, structs and
 *    virtual-key codes. The callbacks run on one record thread, in input order;
 *  - RegisterHotKey / UnregisterHotKey: the chord, seen in the same input, posts WM_HOTKEY to the
 *    registered window as Mono's own posted-message ClientMessage (the key is not swallowed);
 *  - window lookups answered from X (WindowFromPoint, GetAncestor, GetWindowRect,
 *    GetWindowThreadProcessId through the X-Resource extension, foreground window through the
 *    input focus, IsWindowEnabled through the transient windows that stand for modal dialogs).
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t (*HOOKPROC)(int code, intptr_t wparam, intptr_t lparam);
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14 };
enum { MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000 };
enum { WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105, WM_HOTKEY = 0x312,
       WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_MBUTTONDOWN = 0x207 };
enum { LLKHF_ALTDOWN = 0x20, LLKHF_UP = 0x80 };

#define MAX_SLOTS 16
static struct { int type; HOOKPROC proc; } g_hooks[MAX_SLOTS];
static struct { int used; Window hwnd; int id; unsigned mods, vk; } g_hotkeys[MAX_SLOTS];

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *g_dpy;             /* lookups and record control; used under g_lock only */
static XRecordContext g_ctx;
static int g_recording;
static unsigned char g_vk[256];    /* X keycode -> virtual-key code, filled when recording starts */
static unsigned g_mods;            /* MOD_* held now; record thread only */
static int (*g_prev_handler)(Display *, XErrorEvent *);

/* Errors on our own connections (a window that is gone) only make the call fail. */
static int on_xerror(Display *d, XErrorEvent *e)
{
    if (d == g_dpy || !g_prev_handler) return 0;
    return g_prev_handler(d, e);
}

static Display *dpy(void)
{
    if (!g_dpy) {
        g_dpy = XOpenDisplay(NULL);
        g_prev_handler = XSetErrorHandler(on_xerror);
    }
    return g_dpy;
}

static unsigned keysym_to_vk(KeySym ks)
{
    if (ks >= XK_a && ks <= XK_z) return 'A' + (unsigned)(ks - XK_a);
    if (ks >= XK_A && ks <= XK_Z) return 'A' + (unsigned)(ks - XK_A);
    if (ks >= XK_0 && ks <= XK_9) return '0' + (unsigned)(ks - XK_0);
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + (unsigned)(ks - XK_F1);
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + (unsigned)(ks - XK_KP_0);
    switch (ks) {
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: case XK_Meta_L: return 0xA4;
    case XK_Alt_R: case XK_Meta_R: case XK_ISO_Level3_Shift: return 0xA5;
    case XK_Super_L: return 0x5B;
    case XK_Super_R: return 0x5C;
    case XK_BackSpace: return 0x08;
    case XK_Tab: return 0x09;
    case XK_Return: case XK_KP_Enter: return 0x0D;
    case XK_Pause: return 0x13;
    case XK_Caps_Lock: return 0x14;
    case XK_Escape: return 0x1B;
    case XK_space: return 0x20;
    case XK_Prior: return 0x21;
    case XK_Next: return 0x22;
    case XK_End: return 0x23;
    case XK_Home: return 0x24;
    case XK_Left: return 0x25;
    case XK_Up: return 0x26;
    case XK_Right: return 0x27;
    case XK_Down: return 0x28;
    case XK_Print: return 0x2C;
    case XK_Insert: return 0x2D;
    case XK_Delete: return 0x2E;
    case XK_Menu: return 0x5D;
    case XK_Num_Lock: return 0x90;
    case XK_Scroll_Lock: return 0x91;
    case XK_semicolon: return 0xBA;
    case XK_equal: return 0xBB;
    case XK_comma: return 0xBC;
    case XK_minus: return 0xBD;
    case XK_period: return 0xBE;
    case XK_slash: return 0xBF;
    case XK_grave: return 0xC0;
    case XK_bracketleft: return 0xDB;
    case XK_backslash: return 0xDC;
    case XK_bracketright: return 0xDD;
    case XK_apostrophe: return 0xDE;
    }
    return 0;
}

static unsigned vk_to_mod(unsigned vk)
{
    switch (vk) {
    case 0xA0: case 0xA1: return MOD_SHIFT;
    case 0xA2: case 0xA3: return MOD_CONTROL;
    case 0xA4: case 0xA5: return MOD_ALT;
    case 0x5B: case 0x5C: return MOD_WIN;
    }
    return 0;
}

/* Calls every hook of the type; the table is copied so no lock is held inside managed code. */
static void call_hooks(int type, intptr_t msg, void *info)
{
    HOOKPROC procs[MAX_SLOTS];
    int n = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_SLOTS; i++)
        if (g_hooks[i].proc && g_hooks[i].type == type) procs[n++] = g_hooks[i].proc;
    pthread_mutex_unlock(&g_lock);
    for (int i = 0; i < n; i++) procs[i](0, msg, (intptr_t)info);
}

static void post_hotkeys(unsigned vk)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (!g_hotkeys[i].used || g_hotkeys[i].vk != vk || g_hotkeys[i].mods != g_mods) continue;
        XClientMessageEvent ev;
        memset(&ev, 0, sizeof ev);
        ev.type = ClientMessage;
        ev.window = g_hotkeys[i].hwnd;
        ev.message_type = XInternAtom(g_dpy, "_SWF_PostMessageAtom", False);
        ev.format = 32;
        ev.data.l[0] = (long)g_hotkeys[i].hwnd;
        ev.data.l[1] = WM_HOTKEY;
        ev.data.l[2] = g_hotkeys[i].id;
        ev.data.l[3] = (long)((vk << 16) | g_mods);
        XSendEvent(g_dpy, g_hotkeys[i].hwnd, False, 0, (XEvent *)&ev);
        XFlush(g_dpy);
    }
    pthread_mutex_unlock(&g_lock);
}

/* One recorded core input event (xEvent layout: type, detail, seq, time@4, rootX@20, rootY@22). */
static void on_record(XPointer priv, XRecordInterceptData *d)
{
    (void)priv;
    if (d->category == XRecordFromServer && d->data_len * 4 >= 32) {
        const unsigned char *p = d->data;
        int type = p[0] & 0x7f, detail = p[1];
        uint32_t time;
        int16_t rx, ry;
        memcpy(&time, p + 4, 4);
        memcpy(&rx, p + 20, 2);
        memcpy(&ry, p + 22, 2);

        if (type == KeyPress || type == KeyRelease) {
            unsigned vk = g_vk[detail & 0xff];
            int down = type == KeyPress;
            int alt = (g_mods & MOD_ALT) != 0;
            KBDLLHOOKSTRUCT k = { vk, (uint32_t)detail, (alt ? LLKHF_ALTDOWN : 0) | (down ? 0 : LLKHF_UP), time, 0 };
            /* Keys typed while Alt is held (without Ctrl), and Alt itself, are system keys. */
            int sys = (alt && !(g_mods & MOD_CONTROL)) || vk_to_mod(vk) == MOD_ALT;
            if (vk) {
                if (down) g_mods |= vk_to_mod(vk); else g_mods &= ~vk_to_mod(vk);
                call_hooks(WH_KEYBOARD_LL, down ? (sys ? WM_SYSKEYDOWN : WM_KEYDOWN) : (sys ? WM_SYSKEYUP : WM_KEYUP), &k);
                if (down && !vk_to_mod(vk)) post_hotkeys(vk);
            }
        } else if (type == ButtonPress || type == ButtonRelease || type == MotionNotify) {
            MSLLHOOKSTRUCT m = { { rx, ry }, 0, 0, time, 0 };
            intptr_t msg = WM_MOUSEMOVE;
            if (type != MotionNotify) {
                if (detail == 1) msg = WM_LBUTTONDOWN;
                else if (detail == 2) msg = WM_MBUTTONDOWN;
                else if (detail == 3) msg = WM_RBUTTONDOWN;
                else msg = 0; /* wheel and extra buttons are not passed on */
                if (msg && type == ButtonRelease) msg += 1; /* the ...BUTTONUP message follows each DOWN */
            }
            if (msg) call_hooks(WH_MOUSE_LL, msg, &m);
        }
    }
    XRecordFreeData(d);
}

struct record_args { Display *data; XRecordContext ctx; };

static void *record_thread(void *arg)
{
    struct record_args *a = arg;
    XRecordEnableContext(a->data, a->ctx, on_record, NULL); /* returns once disabled */
    XRecordFreeContext(a->data, a->ctx);
    XCloseDisplay(a->data);
    free(a);
    return NULL;
}

/* Starts recording while any hook or hot key is registered and stops it when none is; under g_lock. */
static int update_recording(void)
{
    int needed = 0;
    for (int i = 0; i < MAX_SLOTS; i++)
        if (g_hooks[i].proc || g_hotkeys[i].used) needed = 1;

    if (needed && !g_recording) {
        Display *d = dpy();
        if (!d) return 0;
        int kmin, kmax;
        XDisplayKeycodes(d, &kmin, &kmax);
        memset(g_vk, 0, sizeof g_vk);
        for (int kc = kmin; kc <= kmax && kc < 256; kc++)
            g_vk[kc] = (unsigned char)keysym_to_vk(XkbKeycodeToKeysym(d, (KeyCode)kc, 0, 0));
        g_mods = 0;

        XRecordClientSpec spec = XRecordAllClients;
        XRecordRange *range = XRecordAllocRange();
        if (!range) return 0;
        range->device_events.first = KeyPress;
        range->device_events.last = MotionNotify;
        XRecordContext ctx = XRecordCreateContext(d, 0, &spec, 1, &range, 1);
        XFree(range);
        XSync(d, False);
        struct record_args *a = malloc(sizeof *a);
        if (!ctx || !a || !(a->data = XOpenDisplay(NULL))) {
            if (ctx) XRecordFreeContext(d, ctx);
            free(a);
            return 0;
        }
        a->ctx = ctx;
        pthread_t t;
        if (pthread_create(&t, NULL, record_thread, a) != 0) {
            XCloseDisplay(a->data);
            XRecordFreeContext(d, ctx);
            free(a);
            return 0;
        }
        pthread_detach(t);
        g_ctx = ctx;
        g_recording = 1;
    } else if (!needed && g_recording) {
        /* Not joined: the record thread may be waiting on the caller's thread inside a hook. */
        XRecordDisableContext(g_dpy, g_ctx);
        XSync(g_dpy, False);
        g_recording = 0;
    }
    return 1;
}

EXPORT intptr_t SetWindowsHookEx(int idHook, HOOKPROC lpfn, intptr_t hMod, uint32_t threadId)
{
    (void)hMod; (void)threadId;
    intptr_t handle = 0;
    if (idHook != WH_MOUSE_LL && idHook != WH_KEYBOARD_LL) return 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_SLOTS && !handle; i++) {
        if (g_hooks[i].proc) continue;
        g_hooks[i].type = idHook;
        g_hooks[i].proc = lpfn;
        handle = i + 1;
        if (!update_recording()) {
            g_hooks[i].proc = NULL;
            handle = 0;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return handle;
}

EXPORT int UnhookWindowsHookEx(intptr_t hhk)
{
    if (hhk < 1 || hhk > MAX_SLOTS) return 0;
    pthread_mutex_lock(&g_lock);
    int ok = g_hooks[hhk - 1].proc != NULL;
    g_hooks[hhk - 1].proc = NULL;
    update_recording();
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT intptr_t CallNextHookEx(intptr_t hhk, int code, intptr_t wparam, intptr_t lparam)
{
    (void)hhk; (void)code; (void)wparam; (void)lparam;
    return 0;
}

EXPORT int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    int ok = 0;
    mods &= ~MOD_NOREPEAT;
    pthread_mutex_lock(&g_lock);
    int taken = 0;
    for (int i = 0; i < MAX_SLOTS; i++)
        if (g_hotkeys[i].used && ((g_hotkeys[i].mods == mods && g_hotkeys[i].vk == vk) ||
                                  (g_hotkeys[i].hwnd == (Window)hwnd && g_hotkeys[i].id == id)))
            taken = 1;
    for (int i = 0; i < MAX_SLOTS && !taken && !ok; i++) {
        if (g_hotkeys[i].used) continue;
        g_hotkeys[i].used = 1;
        g_hotkeys[i].hwnd = (Window)hwnd;
        g_hotkeys[i].id = id;
        g_hotkeys[i].mods = mods;
        g_hotkeys[i].vk = vk;
        ok = update_recording();
        if (!ok) g_hotkeys[i].used = 0;
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT int UnregisterHotKey(intptr_t hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (g_hotkeys[i].used && g_hotkeys[i].hwnd == (Window)hwnd && g_hotkeys[i].id == id) {
            g_hotkeys[i].used = 0;
            ok = 1;
        }
    }
    update_recording();
    pthread_mutex_unlock(&g_lock);
    return ok;
}

/* The parent of w, or 0; under g_lock. */
static Window parent_of(Window w)
{
    Window root, parent = 0, *children = NULL;
    unsigned n;
    if (!XQueryTree(g_dpy, w, &root, &parent, &children, &n)) return 0;
    if (children) XFree(children);
    return parent;
}

/* The top-level window (child of the root) that holds w; under g_lock. */
static Window toplevel_of(Window w)
{
    Window root = DefaultRootWindow(g_dpy), p;
    if (w == root) return root;
    while ((p = parent_of(w)) && p != root) w = p;
    return p ? w : 0;
}

/* The deepest mapped window under the point, or the root window where there is none. */
EXPORT intptr_t WindowFromPoint(POINT pt)
{
    pthread_mutex_lock(&g_lock);
    Window found = 0;
    if (dpy()) {
        Window root = DefaultRootWindow(g_dpy), w = root, child;
        int x, y;
        while (XTranslateCoordinates(g_dpy, root, w, pt.x, pt.y, &x, &y, &child) && child) w = child;
        found = w;
    }
    pthread_mutex_unlock(&g_lock);
    return (intptr_t)found;
}

EXPORT intptr_t GetAncestor(intptr_t hwnd, unsigned flags)
{
    pthread_mutex_lock(&g_lock);
    Window w = 0;
    if (dpy() && hwnd) w = flags == 1 /* GA_PARENT */ ? parent_of((Window)hwnd) : toplevel_of((Window)hwnd);
    pthread_mutex_unlock(&g_lock);
    return (intptr_t)w;
}

EXPORT int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    int ok = 0;
    pthread_mutex_lock(&g_lock);
    XWindowAttributes a;
    Window child;
    int x, y;
    if (dpy() && hwnd && XGetWindowAttributes(g_dpy, (Window)hwnd, &a) &&
        XTranslateCoordinates(g_dpy, (Window)hwnd, DefaultRootWindow(g_dpy), 0, 0, &x, &y, &child)) {
        rect->left = x;
        rect->top = y;
        rect->right = x + a.width;
        rect->bottom = y + a.height;
        ok = 1;
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

/* The id of the process that made the window, through the X-Resource extension; returns a thread id (1) or 0. */
EXPORT uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    uint32_t found = 0;
    pthread_mutex_lock(&g_lock);
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    long n = 0;
    XResClientIdValue *ids = NULL;
    if (dpy() && hwnd && XResQueryClientIds(g_dpy, 1, &spec, &n, &ids) == Success) {
        for (long i = 0; i < n && !found; i++) {
            pid_t p = XResGetClientPid(&ids[i]);
            if (p > 0) found = (uint32_t)p;
        }
        XResClientIdsDestroy(n, ids);
    }
    pthread_mutex_unlock(&g_lock);
    if (pid) *pid = found;
    return found ? 1 : 0;
}

EXPORT intptr_t GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    pthread_mutex_lock(&g_lock);
    if (dpy()) XGetInputFocus(g_dpy, &focus, &revert);
    pthread_mutex_unlock(&g_lock);
    return focus == PointerRoot ? 0 : (intptr_t)focus;
}

EXPORT int SetForegroundWindow(intptr_t hwnd)
{
    int ok = 0;
    pthread_mutex_lock(&g_lock);
    XWindowAttributes a;
    if (dpy() && hwnd && XGetWindowAttributes(g_dpy, (Window)hwnd, &a) && a.map_state == IsViewable) {
        XRaiseWindow(g_dpy, toplevel_of((Window)hwnd));
        XSetInputFocus(g_dpy, (Window)hwnd, RevertToParent, CurrentTime);
        XSync(g_dpy, False);
        ok = 1;
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

/* X has no disabled windows: a window counts as disabled while a mapped window is transient for
 * its top-level, as a Windows owner is while its modal dialog is open. */
EXPORT int IsWindowEnabled(intptr_t hwnd)
{
    int enabled = 0;
    pthread_mutex_lock(&g_lock);
    XWindowAttributes a;
    if (dpy() && hwnd && XGetWindowAttributes(g_dpy, (Window)hwnd, &a)) {
        Window top = toplevel_of((Window)hwnd), root, parent, *children = NULL, owner;
        unsigned n = 0;
        enabled = 1;
        if (XQueryTree(g_dpy, DefaultRootWindow(g_dpy), &root, &parent, &children, &n)) {
            for (unsigned i = 0; i < n && enabled; i++)
                if (XGetWindowAttributes(g_dpy, children[i], &a) && a.map_state == IsViewable &&
                    XGetTransientForHint(g_dpy, children[i], &owner) && owner == top)
                    enabled = 0;
            if (children) XFree(children);
        }
    }
    pthread_mutex_unlock(&g_lock);
    return enabled;
}
