/* Stand-in for user32.dll off Windows: built as libuser32.so beside Ponte.exe. Windows are the X
   display's top-level windows (the root's children, HWND = X window id), the foreground window is
   the one holding the input focus (or under the pointer while focus follows it), input goes out
   through XTest, and display modes live in this process's memory. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef int (*WNDENUMPROC)(Window, void *);
static Display *x;
static int failed;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static int quiet(Display *d, XErrorEvent *e) { failed = 1; return 0; }
static XErrorHandler previous;
/* Every call works under one lock on this library's own connection; X errors (a closed window)
   make the call fail instead of reaching Mono's handler. */
static Display *begin(void) {
    pthread_mutex_lock(&gate);
    if (!x) x = XOpenDisplay(NULL);
    failed = 0; previous = XSetErrorHandler(quiet);
    return x;
}
static int end(int result) { if (x) XSync(x, False); XSetErrorHandler(previous); pthread_mutex_unlock(&gate); return failed ? 0 : result; }

int SetProcessDPIAware(void) { return 1; }

static Window toplevel(Window w) {
    Window root, parent, *children; unsigned n;
    while (w && XQueryTree(x, w, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root || parent == None) return w == root ? 0 : w;
        w = parent;
    }
    return 0;
}

int EnumWindows(WNDENUMPROC callback, void *parameter) {
    Window root, parent, *children = NULL, *list; unsigned n = 0;
    if (!begin() || !XQueryTree(x, DefaultRootWindow(x), &root, &parent, &children, &n)) n = 0;
    list = calloc(n + 1, sizeof(Window)); if (n) memcpy(list, children, n * sizeof(Window));
    if (children) XFree(children);
    end(1);
    /* Top of the stacking order first, as EnumWindows goes. */
    for (int i = (int)n - 1; i >= 0; --i) if (!callback(list[i], parameter)) break;
    free(list);
    return 1;
}

Window GetForegroundWindow(void) {
    Window focus = None, root, child = None; int revert, rx, ry, wx, wy; unsigned mask;
    if (!begin()) return end(0);
    XGetInputFocus(x, &focus, &revert);
    if (focus == PointerRoot || focus == None) { XQueryPointer(x, DefaultRootWindow(x), &root, &child, &rx, &ry, &wx, &wy, &mask); focus = child; }
    Window w = toplevel(focus);
    return end(1) ? w : 0;
}

/* GA_ROOTOWNER (3) and the others: the top-level window it belongs to. */
Window GetAncestor(Window w, unsigned flags) { begin(); Window t = toplevel(w); return end(1) ? t : 0; }

static int attributes(Window w, XWindowAttributes *a) { return w && XGetWindowAttributes(x, w, a) && !failed; }

int IsWindow(Window w) { XWindowAttributes a; begin(); return end(attributes(w, &a)); }
int IsWindowVisible(Window w) { XWindowAttributes a; begin(); return end(attributes(w, &a) && a.map_state == IsViewable); }

/* GW_OWNER (4): the window this one is transient for. */
Window GetWindow(Window w, unsigned command) { Window owner = None; begin(); if (command == 4) XGetTransientForHint(x, w, &owner); return end(1) ? owner : 0; }

/* GWL_EXSTYLE (-20): override-redirect windows (menus, tips) count as tool windows (0x80). */
intptr_t GetWindowLongPtrW(Window w, int index) { XWindowAttributes a; begin(); return end(index == -20 && attributes(w, &a) && a.override_redirect ? 0x80 : 0); }

/* The PID of the client that made the window, from the X-Resource extension. */
unsigned GetWindowThreadProcessId(Window w, unsigned *process) {
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK }; XResClientIdValue *values = NULL; long n = 0; int pid = 0;
    if (begin() && XResQueryClientIds(x, 1, &spec, &n, &values) == Success) {
        for (long i = 0; i < n && pid <= 0; ++i) pid = XResGetClientPid(&values[i]);
        XResClientIdsDestroy(n, values);
    }
    if (!end(1) || pid < 0) pid = 0;
    if (process) *process = pid;
    return pid;
}

int SetForegroundWindow(Window w) {
    XWindowAttributes a;
    if (begin() && attributes(w, &a) && a.map_state == IsViewable) { XRaiseWindow(x, w); XSetInputFocus(x, w, RevertToPointerRoot, CurrentTime); }
    else failed = 1;
    return end(1);
}

int IsIconic(Window w) {
    Atom state, type; int format; unsigned long n, left; unsigned char *data = NULL; int iconic = 0;
    begin(); state = XInternAtom(x, "WM_STATE", False);
    if (XGetWindowProperty(x, w, state, 0, 1, False, state, &type, &format, &n, &left, &data) == Success && data) { iconic = n && *(long *)data == IconicState; XFree(data); }
    return end(iconic);
}

/* SW_RESTORE (9) and the other showing commands map the window; SW_HIDE (0) unmaps it. */
int ShowWindowAsync(Window w, int command) { begin(); if (command) XMapRaised(x, w); else XUnmapWindow(x, w); return end(1); }

static int wide(const char *text, WCHAR *buffer, int size) {
    int n = 0;
    for (const unsigned char *s = (const unsigned char *)text; text && *s && n < size - 1; ++s)
        if ((*s & 0xC0) != 0x80) buffer[n++] = *s < 0x80 ? *s : '?';
    if (size > 0) buffer[n] = 0;
    return n;
}

int GetClassNameW(Window w, WCHAR *name, int size) {
    XClassHint hint = { NULL, NULL }; int n;
    begin(); XGetClassHint(x, w, &hint);
    n = wide(hint.res_class, name, size);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return end(n);
}

/* The title: _NET_WM_NAME (UTF-8), else WM_NAME; the length counts characters. */
int GetWindowTextLengthW(Window w) {
    Atom type; int format, n = 0; unsigned long count, left; unsigned char *data = NULL;
    begin();
    if (XGetWindowProperty(x, w, XInternAtom(x, "_NET_WM_NAME", False), 0, 1024, False, AnyPropertyType, &type, &format, &count, &left, &data) != Success || !data || !count) {
        if (data) XFree(data); data = NULL; XFetchName(x, w, (char **)&data);
    }
    for (unsigned char *s = data; s && *s; ++s) n += (*s & 0xC0) != 0x80;
    if (data) XFree(data);
    return end(n);
}

typedef struct { int left, top, right, bottom; } RECT;

int GetWindowRect(Window w, RECT *r) {
    XWindowAttributes a; Window child; int px = 0, py = 0;
    if (!begin() || !attributes(w, &a)) return end(0);
    XTranslateCoordinates(x, w, a.root, -a.border_width, -a.border_width, &px, &py, &child);
    r->left = px; r->top = py; r->right = px + a.width + 2 * a.border_width; r->bottom = py + a.height + 2 * a.border_width;
    return end(1);
}

int MoveWindow(Window w, int left, int top, int width, int height, int repaint) {
    XWindowAttributes a;
    if (!begin() || !attributes(w, &a) || width <= 2 * a.border_width || height <= 2 * a.border_width) return end(0);
    XMoveResizeWindow(x, w, left, top, width - 2 * a.border_width, height - 2 * a.border_width);
    return end(1);
}

int SetCursorPos(int left, int top) { if (!begin()) return end(0); XTestFakeMotionEvent(x, -1, left, top, CurrentTime); return end(1); }

/* INPUT as Windows lays it out: a type, then the mouse or keyboard record. */
typedef struct { int32_t dx, dy, data; uint32_t flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mouse; KEYBDINPUT key; }; } INPUT;

/* Windows virtual-key codes of a US keyboard and their X keysyms. */
static KeySym keysym(unsigned vk) {
    static const struct { unsigned char vk; KeySym sym; } table[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0C, XK_Clear}, {0x0D, XK_Return}, {0x10, XK_Shift_L}, {0x11, XK_Control_L},
        {0x12, XK_Alt_L}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior},
        {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down},
        {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu},
        {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6C, XK_KP_Separator}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal},
        {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R},
        {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xBA, XK_semicolon},
        {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave},
        {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe} };
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return vk | 0x20 * (vk >= 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    for (unsigned i = 0; i < sizeof table / sizeof *table; ++i) if (table[i].vk == vk) return table[i].sym;
    return NoSymbol;
}

static void wheel(unsigned up, unsigned down, int data) {
    for (int i = 0; i < abs(data) / 120; ++i) { XTestFakeButtonEvent(x, data > 0 ? up : down, True, CurrentTime); XTestFakeButtonEvent(x, data > 0 ? up : down, False, CurrentTime); }
}

unsigned SendInput(unsigned count, INPUT *inputs, int size) {
    unsigned sent = 0;
    if (!begin() || size != sizeof(INPUT)) return end(0);
    for (; sent < count; ++sent) {
        INPUT *in = &inputs[sent];
        if (in->type == 0) {
            MOUSEINPUT *m = &in->mouse;
            /* MOUSEEVENTF_MOVE, absolute over the primary screen (0..65535) or relative. */
            if (m->flags & 1) {
                if (m->flags & 0x8000) XTestFakeMotionEvent(x, -1, (int)((long)m->dx * DisplayWidth(x, DefaultScreen(x)) / 65536), (int)((long)m->dy * DisplayHeight(x, DefaultScreen(x)) / 65536), CurrentTime);
                else XTestFakeRelativeMotionEvent(x, m->dx, m->dy, CurrentTime);
            }
            /* A button going down activates the window under the pointer, as Windows does. */
            if (m->flags & (0x2 | 0x8 | 0x20)) {
                Window root, child = None; int rx, ry, wx, wy; unsigned mask;
                XQueryPointer(x, DefaultRootWindow(x), &root, &child, &rx, &ry, &wx, &wy, &mask);
                if (child) { XRaiseWindow(x, child); XSetInputFocus(x, child, RevertToPointerRoot, CurrentTime); }
            }
            /* Left, right and middle down (0x2, 0x8, 0x20), each followed by its up flag. */
            for (unsigned i = 0; i < 6; ++i) if (m->flags & (2u << i)) XTestFakeButtonEvent(x, "\1\3\2"[i / 2], i % 2 == 0, CurrentTime);
            if (m->flags & 0x800) wheel(4, 5, m->data);
            if (m->flags & 0x1000) wheel(7, 6, m->data);
        } else if (in->type == 1) {
            KeyCode code = XKeysymToKeycode(x, keysym(in->key.vk));
            /* KEYEVENTF_KEYUP (2) releases. */
            if (code) XTestFakeKeyEvent(x, code, !(in->key.flags & 2), CurrentTime);
        }
    }
    return end(sent);
}

/* DEVMODEW, of which the display fields are read and set. */
typedef struct {
    WCHAR device[32]; uint16_t spec, driver, size, extra; uint32_t fields; int32_t px, py; uint32_t orientation, fixed;
    int16_t color, duplex, yresolution, tt, collate; WCHAR form[32]; uint16_t logpixels;
    uint32_t bits, width, height, flags, frequency, rest[8];
} DEVMODEW;
static DEVMODEW mode;

/* ENUM_CURRENT_SETTINGS (-1): the mode set last, at first the X screen's size at 60 Hz. */
int EnumDisplaySettingsExW(const WCHAR *device, int number, DEVMODEW *m, unsigned flags) {
    if (number != -1 || !begin()) return end(0);
    if (!mode.width) { mode.width = DisplayWidth(x, DefaultScreen(x)); mode.height = DisplayHeight(x, DefaultScreen(x)); mode.bits = 32; mode.frequency = 60; }
    m->fields = 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x400000;
    m->orientation = mode.orientation; m->bits = mode.bits; m->width = mode.width; m->height = mode.height; m->frequency = mode.frequency;
    return end(1);
}

/* CDS_TEST (2) only checks; any other call sets the fields named in dmFields. */
int ChangeDisplaySettingsExW(const WCHAR *device, DEVMODEW *m, void *window, unsigned flags, void *parameter) {
    if (!m || (m->fields & 0x80000 && m->width < 1) || (m->fields & 0x100000 && m->height < 1) || (m->fields & 0x80 && m->orientation > 3)) return -2;
    if (flags & 2) return 0;
    pthread_mutex_lock(&gate);
    if (m->fields & 0x80) mode.orientation = m->orientation;
    if (m->fields & 0x40000) mode.bits = m->bits;
    if (m->fields & 0x80000) mode.width = m->width;
    if (m->fields & 0x100000) mode.height = m->height;
    if (m->fields & 0x400000) mode.frequency = m->frequency;
    pthread_mutex_unlock(&gate);
    return 0;
}
