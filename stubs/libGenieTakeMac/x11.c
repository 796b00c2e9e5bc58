/*
 * x11.c - libGenieTakeMac stand-in: the X display.
 *
 * A stand-in for the macOS host bridge, for running and testing on Linux/X11. It opens its own
 * connection to the X display ($DISPLAY) and does there what the host does on the Mac desktop:
 * - floating panels: override-redirect windows showing the BGRA pixels the program sets, stacked by
 *   level above the program's main window; mouse modes through / catch (not where fully transparent, as on the Mac) / where drawn
 *   (Shape extension); mouse, wheel (120 a notch) and key events, context menus and screen changes go
 *   back through the gt_windowing_start callback;
 * - the menu bar item: a small window at the bottom right showing its title; a click opens its entries above it,
 *   and a chosen entry goes to host.c's callback;
 * - one display (the root window, id 1) and the top-level windows (by XID): list, frames, grabs,
 *   thumbnails, a picture stream, and screen recording into a YUV4MPEG2 file (media.c);
 * - global hotkeys as key grabs on the root, pasting as a synthetic Ctrl+V (XTest; once no key is down,
 *   a hotkey's grab let go first), the CLIPBOARD selection served from the in-process clipboard (host.c),
 *   the program's own main window found by its process id (_NET_WM_PID, else the X-Resource extension)
 *   to hide, show and measure it.
 * With no display reachable (or once it has gone away) every call fails the way its callers read a
 * failure (0, NULL, empty).
 * One recursive lock guards the connection; callbacks run without it, from the event thread.
 */
#include "gt.h"

#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/cursorfont.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/shape.h>
#include <X11/keysym.h>
#include <math.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

#define DISPLAY_ID 1u
#define HOTKEY_TAKEN (-9878)
#define PICTURE_WIDTH 1280

enum { EV_LEFT_DOWN = 1, EV_LEFT_DRAG, EV_LEFT_UP, EV_RIGHT_DOWN, EV_RIGHT_DRAG, EV_RIGHT_UP, EV_MOVE, EV_WHEEL,
       EV_KEY, EV_MENU, EV_SCREENS_CHANGED, EV_LOST_KEYBOARD };
enum { MOUSE_THROUGH = 0, MOUSE_CATCH = 1, MOUSE_WHERE_DRAWN = 2 };

typedef void (*panel_callback)(int id, int kind, double x, double y, double sx, double sy, uint64_t flags, double delta, int code);
typedef void (*pixels_callback)(intptr_t context, uint8_t *bgra, int w, int h);
typedef void (*event_callback)(intptr_t context, int kind, float value, const char *message);
typedef void (*picture_callback)(intptr_t context, uint8_t *bgra, int w, int h, int stride, int target_w, int target_h);

static pthread_mutex_t xlock;
static pthread_once_t xlock_once = PTHREAD_ONCE_INIT;
static Display *dpy;
static Window root, owner;
static int screen, have_shape, have_xtest, have_xres, trapped, lost;
static double last_try = -10;
static XErrorHandler chained;
static panel_callback on_panel_event;
static int root_w, root_h;
static Atom a_clipboard, a_targets, a_utf8, a_text, a_plain_utf8, a_plain, a_png, a_uri_list, a_net_wm_pid,
    a_net_wm_name, a_wm_state, a_workarea, a_cm;

/* ---------------------------------------------------------------- connection */

static void xlock_init(void)
{
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&xlock, &attr);
}

static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) {
        trapped = e->error_code;
        return 0;
    }
    return chained ? chained(d, e) : 0;
}

static void *event_thread(void *arg);

/* The X server went away: Xlib's default would end the process; this connection is given up instead. */
static XIOErrorHandler io_chained;

static int on_x_io_error(Display *d)
{
    if (d == dpy) {
        lost = 1;
        return 0;
    }
    return io_chained ? io_chained(d) : 0;
}

static void on_x_lost(Display *d, void *data)
{
    (void)d, (void)data;
    lost = 1;
}

/* Locks the connection and returns the display, opening it on first use; NULL without one (still
 * locked: always pair with xend). */
static Display *xbegin(void)
{
    pthread_once(&xlock_once, xlock_init);
    pthread_mutex_lock(&xlock);
    /* The program's toolkit may set its own handler; errors on this connection stay here. */
    XErrorHandler previous = XSetErrorHandler(on_x_error);
    if (previous != on_x_error) chained = previous;
    XIOErrorHandler io_previous = XSetIOErrorHandler(on_x_io_error);
    if (io_previous != on_x_io_error) io_chained = io_previous;
    if (dpy) return lost ? NULL : dpy;
    const char *name = getenv("DISPLAY");
    if (!name || !*name || gt_now() - last_try < 1) return NULL;
    last_try = gt_now();
    if (!(dpy = XOpenDisplay(NULL))) return NULL;
    XSetIOErrorExitHandler(dpy, on_x_lost, NULL);
    screen = DefaultScreen(dpy);
    root = RootWindow(dpy, screen);
    root_w = DisplayWidth(dpy, screen);
    root_h = DisplayHeight(dpy, screen);
    int ev, er, major, minor;
    have_shape = XShapeQueryExtension(dpy, &ev, &er);
    have_xtest = XTestQueryExtension(dpy, &ev, &er, &major, &minor);
    have_xres = XResQueryExtension(dpy, &ev, &er);
    char cm[32];
    snprintf(cm, sizeof cm, "_NET_WM_CM_S%d", screen);
    a_clipboard = XInternAtom(dpy, "CLIPBOARD", False);
    a_targets = XInternAtom(dpy, "TARGETS", False);
    a_utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    a_text = XInternAtom(dpy, "TEXT", False);
    a_plain_utf8 = XInternAtom(dpy, "text/plain;charset=utf-8", False);
    a_plain = XInternAtom(dpy, "text/plain", False);
    a_png = XInternAtom(dpy, "image/png", False);
    a_uri_list = XInternAtom(dpy, "text/uri-list", False);
    a_net_wm_pid = XInternAtom(dpy, "_NET_WM_PID", False);
    a_net_wm_name = XInternAtom(dpy, "_NET_WM_NAME", False);
    a_wm_state = XInternAtom(dpy, "WM_STATE", False);
    a_workarea = XInternAtom(dpy, "_NET_WORKAREA", False);
    a_cm = XInternAtom(dpy, cm, False);
    XSetWindowAttributes wa = {.override_redirect = True, .event_mask = PropertyChangeMask};
    owner = XCreateWindow(dpy, root, -10, -10, 1, 1, 0, CopyFromParent, InputOnly, CopyFromParent, CWOverrideRedirect | CWEventMask, &wa);
    XSelectInput(dpy, root, StructureNotifyMask | SubstructureNotifyMask);
    XFlush(dpy);
    pthread_t thread;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    pthread_create(&thread, &attr, event_thread, NULL);
    pthread_attr_destroy(&attr);
    return dpy;
}

static void xend(void) { pthread_mutex_unlock(&xlock); }

static void trap(void) { trapped = 0; }

/* Syncs and says whether a request since trap() failed. */
static int trapped_error(void)
{
    XSync(dpy, False);
    return trapped != 0;
}

static uint64_t mac_flags(unsigned state)
{
    /* The Linux Control key stands for the Mac's Command, as for hotkeys; Super for Control. */
    return (state & ShiftMask ? 1ULL << 17 : 0) | (state & Mod4Mask ? 1ULL << 18 : 0) |
           (state & Mod1Mask ? 1ULL << 19 : 0) | (state & ControlMask ? 1ULL << 20 : 0);
}

/* A Mac virtual key code as an X keysym (0 when unknown). */
static KeySym mac_keysym(int code)
{
    static const int letters[26] = {0, 11, 8, 2, 14, 3, 5, 4, 34, 38, 40, 37, 46, 45, 31, 35, 12, 15, 1, 17, 32, 9, 13, 7, 16, 6};
    static const int digits[10] = {29, 18, 19, 20, 21, 23, 22, 26, 28, 25};
    static const int fkeys[20] = {122, 120, 99, 118, 96, 97, 98, 100, 101, 109, 103, 111, 105, 107, 113, 106, 64, 79, 80, 90};
    static const struct { int code; KeySym sym; } other[] = {
        {53, XK_Escape}, {36, XK_Return}, {76, XK_KP_Enter}, {48, XK_Tab}, {49, XK_space}, {51, XK_BackSpace},
        {117, XK_Delete}, {123, XK_Left}, {124, XK_Right}, {125, XK_Down}, {126, XK_Up}, {115, XK_Home},
        {119, XK_End}, {116, XK_Prior}, {121, XK_Next}};
    for (int i = 0; i < 26; i++) if (letters[i] == code) return XK_a + i;
    for (int i = 0; i < 10; i++) if (digits[i] == code) return XK_0 + i;
    for (int i = 0; i < 20; i++) if (fkeys[i] == code) return XK_F1 + i;
    for (size_t i = 0; i < sizeof other / sizeof other[0]; i++) if (other[i].code == code) return other[i].sym;
    return 0;
}

/* ---------------------------------------------------------------- panels */

typedef struct {
    int id, level, mouse, exclude, visible, keyboard, hidden_for_grab;
    Window win, catcher;
    int x, y, w, h;
    uint8_t *image; /* premultiplied BGRA, iw x ih, tight */
    int iw, ih, depth;
    Visual *visual;
    Colormap colormap;
    GC gc;
    Cursor cursor;
} panel;

static panel *panels[256];
static int panel_count, next_panel_id;
static Window focus_before;
static int focus_revert;

static struct {
    Window win;
    int panel, count, hover, width, height;
    char **items; /* NULL: hidden; "-": separator */
    int *tops;
    XFontStruct *font;
} menu;

static panel *panel_by_id(int id)
{
    for (int i = 0; i < panel_count; i++) if (panels[i]->id == id) return panels[i];
    return NULL;
}

static panel *panel_by_window(Window w)
{
    for (int i = 0; i < panel_count; i++) if (panels[i]->win == w || panels[i]->catcher == w) return panels[i];
    return NULL;
}

static struct {
    Window win;
    int open, count, width, line;
    char *title; /* Latin-1, as are the entries */
    char **texts;
    int *commands; /* 0: greyed */
    void (*chosen)(int command);
} bar;

static int is_ours(Window w) { return w == owner || w == menu.win || w == bar.win || panel_by_window(w) != NULL; }

static int catches(const panel *p) { return p->mouse != MOUSE_THROUGH && p->mouse != MOUSE_WHERE_DRAWN; }

/* Stacks visible panels by level, the menu above all. */
static void restack(void)
{
    panel *order[256];
    int n = 0;
    for (int i = 0; i < panel_count; i++) if (panels[i]->visible) order[n++] = panels[i];
    for (int i = 1; i < n; i++)
        for (int k = i; k > 0 && order[k - 1]->level > order[k]->level; k--) {
            panel *t = order[k];
            order[k] = order[k - 1];
            order[k - 1] = t;
        }
    for (int i = 0; i < n; i++) {
        XRaiseWindow(dpy, order[i]->win);
        if (catches(order[i])) XRaiseWindow(dpy, order[i]->catcher);
    }
    if (bar.win) XRaiseWindow(dpy, bar.win);
    if (menu.win) XRaiseWindow(dpy, menu.win);
}

/* A 1-bit mask of the pixels with any alpha, at the window's size. */
static Pixmap alpha_mask(panel *p)
{
    int stride = (p->w + 7) / 8;
    char *bits = calloc((size_t)stride * p->h, 1);
    if (!bits) return None;
    if (p->image)
        for (int r = 0; r < p->h; r++) {
            const uint8_t *row = p->image + (size_t)((int64_t)r * p->ih / p->h) * p->iw * 4;
            for (int c = 0; c < p->w; c++)
                if (row[(size_t)((int64_t)c * p->iw / p->w) * 4 + 3]) bits[(size_t)r * stride + c / 8] |= (char)(1 << (c % 8));
        }
    Pixmap mask = XCreateBitmapFromData(dpy, p->win, bits, (unsigned)p->w, (unsigned)p->h);
    free(bits);
    return mask;
}

/* The shapes: without a compositing manager only drawn pixels are shown; input by mouse mode. As on
 * the Mac, a panel that catches the mouse lets clicks through where its pixels are fully transparent. */
static void panel_shape(panel *p)
{
    if (!have_shape) return;
    Pixmap mask = None;
    int composited = XGetSelectionOwner(dpy, a_cm) != None;
    if (!composited || p->mouse != MOUSE_THROUGH) mask = alpha_mask(p);
    XShapeCombineMask(dpy, p->win, ShapeBounding, 0, 0, composited ? None : mask, ShapeSet);
    if (p->mouse == MOUSE_WHERE_DRAWN && mask != None) XShapeCombineMask(dpy, p->win, ShapeInput, 0, 0, mask, ShapeSet);
    else XShapeCombineRectangles(dpy, p->win, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    XShapeCombineMask(dpy, p->catcher, ShapeInput, 0, 0, catches(p) ? mask : None, ShapeSet);
    if (mask != None) XFreePixmap(dpy, mask);
}

static void panel_paint(panel *p)
{
    if (!p->image || p->w <= 0 || p->h <= 0) return;
    uint8_t *data = p->image;
    if (p->iw != p->w || p->ih != p->h) {
        if (!(data = malloc((size_t)p->w * p->h * 4))) return;
        gt_scale_bgra(p->image, p->iw, p->ih, p->iw * 4, data, p->w, p->h, p->w * 4);
    }
    XImage *img = XCreateImage(dpy, p->visual, (unsigned)p->depth, ZPixmap, 0, (char *)data, (unsigned)p->w, (unsigned)p->h, 32, p->w * 4);
    if (img) {
        XPutImage(dpy, p->win, p->gc, img, 0, 0, 0, 0, (unsigned)p->w, (unsigned)p->h);
        img->data = NULL;
        XDestroyImage(img);
    }
    if (data != p->image) free(data);
}

static void panel_map(panel *p)
{
    if (p->visible && !p->hidden_for_grab) {
        XMapWindow(dpy, p->win);
        if (catches(p)) XMapWindow(dpy, p->catcher);
        else XUnmapWindow(dpy, p->catcher);
        restack();
        panel_paint(p); /* a window mapped again has lost its pixels */
    } else {
        XUnmapWindow(dpy, p->catcher);
        XUnmapWindow(dpy, p->win);
    }
}

GT_API int gt_windowing_available(void)
{
    int ok = xbegin() != NULL;
    xend();
    return ok;
}

GT_API void gt_windowing_start(panel_callback on_event)
{
    xbegin();
    on_panel_event = on_event;
    xend();
}

/* A new panel: its id, 0 when there is no display. */
GT_API int gt_windowing_create(int level, int mouse, int exclude_from_capture)
{
    int id = 0;
    panel *p;
    if (!xbegin() || panel_count >= 256 || !(p = calloc(1, sizeof *p))) {
        xend();
        return 0;
    }
    XVisualInfo vi;
    if (XMatchVisualInfo(dpy, screen, 32, TrueColor, &vi)) {
        p->visual = vi.visual;
        p->depth = 32;
        p->colormap = XCreateColormap(dpy, root, vi.visual, AllocNone);
    } else {
        p->visual = DefaultVisual(dpy, screen);
        p->depth = DefaultDepth(dpy, screen);
        p->colormap = DefaultColormap(dpy, screen);
    }
    long events = ButtonPressMask | ButtonReleaseMask | PointerMotionMask | KeyPressMask | FocusChangeMask;
    XSetWindowAttributes wa = {.override_redirect = True, .background_pixel = 0, .border_pixel = 0,
                               .colormap = p->colormap, .event_mask = events | ExposureMask};
    p->win = XCreateWindow(dpy, root, 0, 0, 1, 1, 0, p->depth, InputOutput, p->visual,
                           CWOverrideRedirect | CWBackPixel | CWBorderPixel | CWColormap | CWEventMask, &wa);
    XSetWindowAttributes ca = {.override_redirect = True, .event_mask = events};
    p->catcher = XCreateWindow(dpy, root, 0, 0, 1, 1, 0, 0, InputOnly, CopyFromParent, CWOverrideRedirect | CWEventMask, &ca);
    XStoreName(dpy, p->win, "GenieTake panel");
    long pid = getpid();
    XChangeProperty(dpy, p->win, a_net_wm_pid, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    p->gc = XCreateGC(dpy, p->win, 0, NULL);
    p->id = id = ++next_panel_id;
    p->level = level;
    p->mouse = mouse;
    p->exclude = exclude_from_capture != 0;
    p->w = p->h = 1;
    panels[panel_count++] = p;
    panel_shape(p);
    XFlush(dpy);
    xend();
    return id;
}

static void close_menu(void);

GT_API void gt_windowing_close(int id)
{
    if (!xbegin()) { xend(); return; }
    panel *p = panel_by_id(id);
    if (p) {
        if (menu.win && menu.panel == id) close_menu();
        if (p->keyboard) XSetInputFocus(dpy, focus_before ? focus_before : PointerRoot, focus_revert, CurrentTime);
        for (int i = 0; i < panel_count; i++)
            if (panels[i] == p) panels[i] = panels[--panel_count];
        trap();
        XDestroyWindow(dpy, p->catcher);
        XDestroyWindow(dpy, p->win);
        XFreeGC(dpy, p->gc);
        if (p->cursor) XFreeCursor(dpy, p->cursor);
        if (p->colormap != DefaultColormap(dpy, screen)) XFreeColormap(dpy, p->colormap);
        trapped_error();
        free(p->image);
        free(p);
    }
    xend();
}

/* Top-left origin, in points (pixels here: every display has scale 1). */
GT_API void gt_windowing_set_frame(int id, double x, double y, double w, double h)
{
    panel *p;
    if (xbegin() && (p = panel_by_id(id))) {
        p->x = (int)lround(x), p->y = (int)lround(y);
        p->w = (int)fmax(1, lround(w)), p->h = (int)fmax(1, lround(h));
        XMoveResizeWindow(dpy, p->win, p->x, p->y, (unsigned)p->w, (unsigned)p->h);
        XMoveResizeWindow(dpy, p->catcher, p->x, p->y, (unsigned)p->w, (unsigned)p->h);
        panel_shape(p);
        panel_paint(p);
        XFlush(dpy);
    }
    xend();
}

GT_API void gt_windowing_set_image(int id, const uint8_t *bgra, int w, int h, int stride)
{
    panel *p;
    if (bgra && w > 0 && h > 0 && stride >= w * 4 && xbegin() && (p = panel_by_id(id))) {
        uint8_t *copy = (w == p->iw && h == p->ih) ? p->image : malloc((size_t)w * h * 4);
        if (copy) {
            for (int r = 0; r < h; r++) memcpy(copy + (size_t)r * w * 4, bgra + (size_t)r * stride, (size_t)w * 4);
            if (copy != p->image) free(p->image);
            p->image = copy, p->iw = w, p->ih = h;
            panel_shape(p);
            panel_paint(p);
            XFlush(dpy);
        }
    }
    xend();
}

GT_API void gt_windowing_show(int id, int visible)
{
    panel *p;
    if (xbegin() && (p = panel_by_id(id))) {
        p->visible = visible != 0;
        panel_map(p);
        XFlush(dpy);
    }
    xend();
}

GT_API void gt_windowing_set_mouse(int id, int mode)
{
    panel *p;
    if (xbegin() && (p = panel_by_id(id))) {
        p->mouse = mode;
        panel_shape(p);
        panel_map(p);
        XFlush(dpy);
    }
    xend();
}

/* kind 4 with pixels: a size x size ARGB bitmap shown points wide; else a stock cursor. */
GT_API void gt_windowing_set_cursor(int id, int kind, const uint8_t *pixels, int size, double points, double hot_x, double hot_y)
{
    panel *p;
    if (xbegin() && (p = panel_by_id(id))) {
        Cursor c = None;
        if (pixels && size > 0) {
            /* A two-colour cursor: the bitmap's opaque pixels in their average colour. */
            int n = (int)fmax(1, lround(points > 0 ? points : size)), stride = (n + 7) / 8;
            char *shape = calloc((size_t)stride * n, 1);
            unsigned long r = 0, g = 0, b = 0, count = 0;
            const uint32_t *argb = (const uint32_t *)pixels;
            for (int y = 0; shape && y < n; y++)
                for (int x = 0; x < n; x++) {
                    uint32_t v = argb[(size_t)(y * size / n) * size + (size_t)(x * size / n)];
                    if ((v >> 24) < 128) continue;
                    shape[(size_t)y * stride + x / 8] |= (char)(1 << (x % 8));
                    r += (v >> 16) & 255, g += (v >> 8) & 255, b += v & 255, count++;
                }
            if (shape && count) {
                Pixmap bits = XCreateBitmapFromData(dpy, p->win, shape, (unsigned)n, (unsigned)n);
                XColor fg = {.red = (unsigned short)(r / count * 257), .green = (unsigned short)(g / count * 257),
                             .blue = (unsigned short)(b / count * 257), .flags = DoRed | DoGreen | DoBlue};
                XColor bg = {.flags = DoRed | DoGreen | DoBlue};
                unsigned hx = (unsigned)fmin(n - 1, fmax(0, lround(hot_x))), hy = (unsigned)fmin(n - 1, fmax(0, lround(hot_y)));
                c = XCreatePixmapCursor(dpy, bits, bits, &fg, &bg, hx, hy);
                XFreePixmap(dpy, bits);
            }
            free(shape);
        } else {
            c = XCreateFontCursor(dpy, kind == 2 ? XC_fleur : kind == 3 ? XC_hand2 : kind > 3 ? XC_hand1 : XC_left_ptr);
        }
        if (c != None) {
            XDefineCursor(dpy, p->win, c);
            XDefineCursor(dpy, p->catcher, c);
            if (p->cursor) XFreeCursor(dpy, p->cursor);
            p->cursor = c;
            XFlush(dpy);
        }
    }
    xend();
}

GT_API void gt_windowing_take_keyboard(int id, int on)
{
    panel *p;
    if (xbegin() && (p = panel_by_id(id))) {
        trap();
        if (on && !p->keyboard) {
            XGetInputFocus(dpy, &focus_before, &focus_revert);
            if (is_ours(focus_before)) focus_before = PointerRoot;
            XSetInputFocus(dpy, p->win, RevertToPointerRoot, CurrentTime);
            p->keyboard = !trapped_error();
        } else if (!on && p->keyboard) {
            p->keyboard = 0;
            XSetInputFocus(dpy, focus_before ? focus_before : PointerRoot, focus_revert, CurrentTime);
            trapped_error();
        }
    }
    xend();
}

/* 10 doubles a display (id, frame x y w h, work x y w h, scale): one display, the root. */
GT_API int gt_windowing_screens(double *values, int max)
{
    int n = 0;
    if (xbegin() && values && max > 0) {
        XWindowAttributes wa;
        XGetWindowAttributes(dpy, root, &wa);
        root_w = wa.width, root_h = wa.height;
        double work[4] = {0, 0, root_w, root_h};
        Atom type;
        int format;
        unsigned long count, after;
        unsigned char *data = NULL;
        if (XGetWindowProperty(dpy, root, a_workarea, 0, 4, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success &&
            data && format == 32 && count >= 4)
            for (int i = 0; i < 4; i++) work[i] = (double)((long *)data)[i];
        if (data) XFree(data);
        double v[10] = {DISPLAY_ID, 0, 0, root_w, root_h, work[0], work[1], work[2], work[3], 1};
        memcpy(values, v, sizeof v);
        n = 1;
    }
    xend();
    return n;
}

GT_API uint64_t gt_windowing_modifiers(void)
{
    uint64_t flags = 0;
    Window r, c;
    int rx, ry, x, y;
    unsigned mask;
    if (xbegin() && XQueryPointer(dpy, root, &r, &c, &rx, &ry, &x, &y, &mask)) flags = mac_flags(mask);
    xend();
    return flags;
}

GT_API uint64_t gt_input_modifiers(void) { return gt_windowing_modifiers(); }

GT_API int gt_windowing_pointer(double *x, double *y)
{
    int ok = 0;
    Window r, c;
    int rx, ry, wx, wy;
    unsigned mask;
    if (xbegin() && XQueryPointer(dpy, root, &r, &c, &rx, &ry, &wx, &wy, &mask)) {
        if (x) *x = rx;
        if (y) *y = ry;
        ok = 1;
    }
    xend();
    return ok;
}

/* The window's rectangle on the root; 0 when it does not exist. */
static int window_rect(Window w, double *frame, int *viewable)
{
    XWindowAttributes wa;
    Window child;
    int x, y;
    trap();
    if (!XGetWindowAttributes(dpy, w, &wa) || trapped_error()) return 0;
    XTranslateCoordinates(dpy, w, root, 0, 0, &x, &y, &child);
    if (trapped_error()) return 0;
    frame[0] = x, frame[1] = y, frame[2] = wa.width, frame[3] = wa.height;
    if (viewable) *viewable = wa.map_state == IsViewable;
    return 1;
}

/* Another window's frame: 0 gone, 1 shown, 2 not shown (unmapped or minimised). */
GT_API int gt_windowing_window_frame(uint32_t number, double *frame)
{
    int found = 0, viewable = 0;
    double f[4];
    if (xbegin() && number && window_rect(number, f, &viewable)) {
        if (frame) memcpy(frame, f, sizeof f);
        found = viewable ? 1 : 2;
    }
    xend();
    return found;
}

/* The child of the root that holds w (w itself for a top-level window). */
static Window top_level(Window w)
{
    for (;;) {
        Window r, parent, *children = NULL;
        unsigned n;
        trap();
        if (!XQueryTree(dpy, w, &r, &parent, &children, &n) || trapped_error()) return None;
        if (children) XFree(children);
        if (parent == root || parent == None) return w;
        w = parent;
    }
}

/* The frames of the shown windows stacked above the window (ours left out). */
GT_API int gt_windowing_windows_above(uint32_t number, double *frames, int max)
{
    int n = 0;
    Window top, r, parent, *children = NULL;
    unsigned count;
    if (xbegin() && number && (top = top_level(number)) != None && XQueryTree(dpy, root, &r, &parent, &children, &count)) {
        unsigned i = 0;
        while (i < count && children[i] != top) i++;
        for (i++; i < count && n < max; i++) {
            XWindowAttributes wa;
            trap();
            if (is_ours(children[i]) || !XGetWindowAttributes(dpy, children[i], &wa) || trapped_error()) continue;
            if (wa.map_state != IsViewable || wa.class == InputOnly) continue;
            double *f = frames + 4 * n++;
            f[0] = wa.x, f[1] = wa.y, f[2] = wa.width + 2 * wa.border_width, f[3] = wa.height + 2 * wa.border_width;
        }
    }
    if (children) XFree(children);
    xend();
    return n;
}

/* The window a client draws in: w itself, or the child a window manager's frame holds. */
static Window client_of(Window w)
{
    Atom type = None;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    trap();
    if (XGetWindowProperty(dpy, w, a_wm_state, 0, 0, False, AnyPropertyType, &type, &format, &count, &after, &data) == Success && data)
        XFree(data);
    if (!trapped_error() && type != None) return w;
    Window r, parent, *children = NULL, found = w;
    unsigned n;
    if (XQueryTree(dpy, w, &r, &parent, &children, &n) && !trapped_error())
        for (unsigned i = 0; i < n; i++) {
            data = NULL;
            type = None;
            if (XGetWindowProperty(dpy, children[i], a_wm_state, 0, 0, False, AnyPropertyType, &type, &format, &count, &after, &data) == Success && data)
                XFree(data);
            if (type != None) { found = children[i]; break; }
        }
    if (children) XFree(children);
    trapped_error();
    return found;
}

static long window_pid(Window w)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    long pid = -1;
    trap();
    if (XGetWindowProperty(dpy, w, a_net_wm_pid, 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success &&
        data && format == 32 && count == 1)
        pid = ((long *)data)[0];
    if (data) XFree(data);
    if (pid < 0 && have_xres) {
        XResClientIdSpec spec = {.client = w, .mask = XRES_CLIENT_ID_PID_MASK};
        XResClientIdValue *values = NULL;
        long n = 0;
        if (XResQueryClientIds(dpy, 1, &spec, &n, &values) == Success) {
            for (long i = 0; i < n && pid < 0; i++) pid = XResGetClientPid(&values[i]);
            XResClientIdsDestroy(n, values);
        }
    }
    trapped_error();
    return pid;
}

/* The program's own main window: a top-level window of this process that is not a panel. */
static Window app_window(void)
{
    Window r, parent, *children = NULL, found = None;
    unsigned n;
    if (!XQueryTree(dpy, root, &r, &parent, &children, &n)) return None;
    for (unsigned i = n; i-- > 0 && found == None;) {
        if (is_ours(children[i])) continue;
        Window c = client_of(children[i]);
        XWindowAttributes wa;
        trap();
        if (!XGetWindowAttributes(dpy, c, &wa) || trapped_error() || wa.class == InputOnly || wa.width < 2) continue;
        if (window_pid(c) == getpid()) found = c;
    }
    if (children) XFree(children);
    return found;
}

GT_API int gt_windowing_app_content(double *frame)
{
    int ok = 0, viewable = 0;
    Window w;
    double f[4];
    if (xbegin() && (w = app_window()) != None && window_rect(w, f, &viewable) && viewable) {
        if (frame) memcpy(frame, f, sizeof f);
        ok = 1;
    }
    xend();
    return ok;
}

GT_API int gt_windowing_excluded(uint32_t *numbers, int max)
{
    int n = 0;
    if (xbegin() && numbers)
        for (int i = 0; i < panel_count && n < max; i++)
            if (panels[i]->exclude) numbers[n++] = (uint32_t)panels[i]->win;
    xend();
    return n;
}

GT_API int gt_windowing_on_main(void) { return syscall(SYS_gettid) == getpid(); }

/* Whether the key (a Mac key code) is held down now. */
GT_API int gt_windowing_key_down(uint16_t key)
{
    int down = 0;
    KeySym sym = mac_keysym(key);
    if (xbegin() && sym) {
        KeyCode code = XKeysymToKeycode(dpy, sym);
        char keys[32];
        if (code && XQueryKeymap(dpy, keys)) down = (keys[code / 8] >> (code % 8)) & 1;
    }
    xend();
    return down;
}

GT_API uint32_t gt_windowing_window_number(int id)
{
    uint32_t n = 0;
    panel *p;
    if (xbegin() && (p = panel_by_id(id))) n = (uint32_t)p->win;
    xend();
    return n;
}

/* ---------------------------------------------------------------- menu */

static void close_menu(void)
{
    if (!menu.win) return;
    XUngrabPointer(dpy, CurrentTime);
    XDestroyWindow(dpy, menu.win);
    for (int i = 0; i < menu.count; i++) free(menu.items[i]);
    free(menu.items);
    free(menu.tops);
    menu.win = None;
    menu.items = NULL;
    menu.tops = NULL;
    menu.count = 0;
    XFlush(dpy);
}

/* UTF-8 as Latin-1 for the core font. */
static char *latin1(const char *s)
{
    char *out = malloc(strlen(s) * 3 + 1), *o = out;
    if (!out) return NULL;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        unsigned cp = *p++;
        if (cp >= 0xC0) {
            int extra = cp >= 0xF0 ? 3 : cp >= 0xE0 ? 2 : 1;
            cp &= 0x3F >> extra;
            while (extra-- && (*p & 0xC0) == 0x80) cp = cp << 6 | (*p++ & 0x3F);
        }
        if (cp == 0x2026) o += sprintf(o, "...");
        else if (cp == 0x203A) *o++ = '>';
        else *o++ = cp < 256 ? (char)cp : '?';
    }
    *o = 0;
    return out;
}

static void draw_menu(void)
{
    GC gc = DefaultGC(dpy, screen);
    unsigned long white = WhitePixel(dpy, screen), black = BlackPixel(dpy, screen);
    XSetForeground(dpy, gc, white);
    XFillRectangle(dpy, menu.win, gc, 0, 0, (unsigned)menu.width, (unsigned)menu.height);
    XSetFont(dpy, gc, menu.font->fid);
    for (int i = 0; i < menu.count; i++) {
        char *item = menu.items[i];
        if (!item) continue;
        int top = menu.tops[i], line = menu.font->ascent + menu.font->descent + 8;
        XSetForeground(dpy, gc, black);
        if (!strcmp(item, "-")) {
            XDrawLine(dpy, menu.win, gc, 4, top + 3, menu.width - 5, top + 3);
            continue;
        }
        if (i == menu.hover) {
            XFillRectangle(dpy, menu.win, gc, 1, top, (unsigned)menu.width - 2, (unsigned)line);
            XSetForeground(dpy, gc, white);
        }
        int checked = item[0] == '*';
        char *text = checked ? item + 1 : item;
        if (checked) {
            XPoint tick[3] = {{6, (short)(top + line / 2)}, {10, (short)(top + line - 6)}, {16, (short)(top + 5)}};
            XDrawLines(dpy, menu.win, gc, tick, 3, CoordModeOrigin);
        }
        XDrawString(dpy, menu.win, gc, 24, top + 4 + menu.font->ascent, text, (int)strlen(text));
    }
    XSetForeground(dpy, gc, black);
    XDrawRectangle(dpy, menu.win, gc, 0, 0, (unsigned)menu.width - 1, (unsigned)menu.height - 1);
}

/* Pops up the panel's menu at the pointer: items separated by '\n', "-" a separator, a leading '*'
 * a check mark, "" a hidden item. The chosen item's index comes back as a Menu event. */
GT_API void gt_windowing_menu(int id, const char *lines)
{
    if (!xbegin() || !lines || !panel_by_id(id)) { xend(); return; }
    close_menu();
    if (!menu.font) menu.font = XLoadQueryFont(dpy, "fixed");
    int n = 1;
    for (const char *p = lines; *p; p++) n += *p == '\n';
    menu.items = calloc((size_t)n, sizeof(char *));
    menu.tops = calloc((size_t)n, sizeof(int));
    if (!menu.font || !menu.items || !menu.tops) { free(menu.items), free(menu.tops), menu.items = NULL, menu.tops = NULL; xend(); return; }
    int line = menu.font->ascent + menu.font->descent + 8, y = 2, width = 60;
    const char *start = lines;
    for (int i = 0; i < n; i++) {
        const char *end = strchr(start, '\n');
        size_t len = end ? (size_t)(end - start) : strlen(start);
        char *raw = strndup(start, len);
        menu.items[i] = raw && *raw ? latin1(raw) : NULL;
        free(raw);
        menu.tops[i] = y;
        if (menu.items[i]) {
            int text = XTextWidth(menu.font, menu.items[i], (int)strlen(menu.items[i]));
            if (text + 40 > width) width = text + 40;
            y += strcmp(menu.items[i], "-") ? line : 7;
        }
        start = end ? end + 1 : start + len;
    }
    menu.count = n;
    menu.panel = id;
    menu.hover = -1;
    menu.width = width;
    menu.height = y + 2;
    Window r, c;
    int px = 0, py = 0, wx, wy;
    unsigned mask;
    XQueryPointer(dpy, root, &r, &c, &px, &py, &wx, &wy, &mask);
    if (px + menu.width > root_w) px = root_w - menu.width;
    if (py + menu.height > root_h) py = root_h - menu.height;
    XSetWindowAttributes wa = {.override_redirect = True, .background_pixel = WhitePixel(dpy, screen),
                               .event_mask = ExposureMask | ButtonPressMask | ButtonReleaseMask | PointerMotionMask};
    menu.win = XCreateWindow(dpy, root, px < 0 ? 0 : px, py < 0 ? 0 : py, (unsigned)menu.width, (unsigned)menu.height, 0,
                             CopyFromParent, InputOutput, CopyFromParent, CWOverrideRedirect | CWBackPixel | CWEventMask, &wa);
    XMapRaised(dpy, menu.win);
    XGrabPointer(dpy, menu.win, False, ButtonPressMask | ButtonReleaseMask | PointerMotionMask, GrabModeAsync, GrabModeAsync,
                 None, None, CurrentTime);
    XFlush(dpy);
    xend();
}

static int menu_item_at(int x, int y)
{
    if (x < 0 || x >= menu.width) return -1;
    int line = menu.font->ascent + menu.font->descent + 8;
    for (int i = 0; i < menu.count; i++)
        if (menu.items[i] && strcmp(menu.items[i], "-") && y >= menu.tops[i] && y < menu.tops[i] + line) return i;
    return -1;
}

/* ---------------------------------------------------------------- menu bar item */

/* The item: a small window at the bottom right of the screen, clear of the main window's controls, showing
 * its title; a click on the title opens (or closes) its entries above it, a click on an entry chooses it.
 * Entry i (1..count) is row i - 1 from the top; the title is the last row. */
static void draw_bar(void)
{
    GC gc = DefaultGC(dpy, screen);
    int rows = bar.open ? bar.count + 1 : 1;
    XSetForeground(dpy, gc, 0xE8E8E8);
    XFillRectangle(dpy, bar.win, gc, 0, bar.line * (rows - 1), (unsigned)bar.width, (unsigned)bar.line);
    XSetForeground(dpy, gc, WhitePixel(dpy, screen));
    XFillRectangle(dpy, bar.win, gc, 0, 0, (unsigned)bar.width, (unsigned)(bar.line * (rows - 1)));
    XSetFont(dpy, gc, menu.font->fid);
    for (int i = 0; i < rows; i++) {
        char *text = i == 0 ? bar.title : bar.texts[i - 1];
        XSetForeground(dpy, gc, i > 0 && !bar.commands[i - 1] ? 0x909090 : BlackPixel(dpy, screen));
        XDrawString(dpy, bar.win, gc, i == 0 ? 8 : 16, bar.line * ((i + rows - 1) % rows) + 4 + menu.font->ascent, text, (int)strlen(text));
    }
    XSetForeground(dpy, gc, BlackPixel(dpy, screen));
    XDrawRectangle(dpy, bar.win, gc, 0, 0, (unsigned)bar.width - 1, (unsigned)(bar.line * rows) - 1);
}

static void place_bar(void)
{
    int rows = bar.open ? bar.count + 1 : 1;
    XMoveResizeWindow(dpy, bar.win, root_w - bar.width - 4, root_h - bar.line * rows - 4, (unsigned)bar.width, (unsigned)(bar.line * rows));
    XRaiseWindow(dpy, bar.win);
    draw_bar();
}

void gt_x_menubar(const char *title, int count, const char *const *texts, const int *commands, void (*chosen)(int))
{
    if (xbegin() && !menu.font) menu.font = XLoadQueryFont(dpy, "fixed");
    if (dpy && !lost && menu.font) {
        free(bar.title);
        for (int i = 0; i < bar.count; i++) free(bar.texts[i]);
        free(bar.texts);
        free(bar.commands);
        bar.count = 0;
        bar.title = latin1(title ? title : "");
        bar.texts = calloc((size_t)count + 1, sizeof(char *));
        bar.commands = calloc((size_t)count + 1, sizeof(int));
        if (count < 1 || !bar.title || !bar.texts || !bar.commands) {
            if (bar.win) XDestroyWindow(dpy, bar.win);
            bar.win = None;
            bar.open = 0;
        } else {
            bar.chosen = chosen;
            bar.line = menu.font->ascent + menu.font->descent + 8;
            bar.width = XTextWidth(menu.font, bar.title, (int)strlen(bar.title)) + 16;
            for (int i = 0; i < count; i++) {
                bar.texts[i] = latin1(texts[i] ? texts[i] : "");
                bar.commands[i] = commands[i];
                int w = bar.texts[i] ? XTextWidth(menu.font, bar.texts[i], (int)strlen(bar.texts[i])) + 32 : 0;
                if (w > bar.width) bar.width = w;
                bar.count += bar.texts[i] != NULL;
            }
            if (!bar.win) {
                XSetWindowAttributes wa = {.override_redirect = True, .background_pixel = WhitePixel(dpy, screen),
                                           .event_mask = ExposureMask | ButtonPressMask};
                bar.win = XCreateWindow(dpy, root, 0, 0, 1, 1, 0, CopyFromParent, InputOutput, CopyFromParent,
                                        CWOverrideRedirect | CWBackPixel | CWEventMask, &wa);
                XStoreName(dpy, bar.win, "GenieTake menu bar item");
                XMapWindow(dpy, bar.win);
            }
            place_bar();
        }
        XFlush(dpy);
    }
    xend();
}

/* ---------------------------------------------------------------- hotkeys */

typedef struct {
    int id;
    KeyCode code;
    unsigned mods;
    void (*on_pressed)(int id);
} hotkey;

static hotkey hotkeys[64];
static int hotkey_count, next_hotkey_id;
static const unsigned lock_variants[4] = {0, LockMask, Mod2Mask, LockMask | Mod2Mask};

/* A system-wide hotkey: the Mac key code and Carbon modifiers (cmd 256, shift 512, option 2048,
 * control 4096). Returns its id (> 0), -9878 when taken, -50 for a key this host has not, -1 without
 * a display. on_pressed gets the id, from the event thread. */
GT_API int gt_input_hotkey_register(int key_code, int carbon_modifiers, void (*on_pressed)(int id))
{
    int result = -1;
    if (!xbegin()) { xend(); return -1; }
    KeySym sym = mac_keysym(key_code);
    KeyCode code = sym ? XKeysymToKeycode(dpy, sym) : 0;
    unsigned mods = (carbon_modifiers & 256 ? ControlMask : 0) | (carbon_modifiers & 512 ? ShiftMask : 0) |
                    (carbon_modifiers & 2048 ? Mod1Mask : 0) | (carbon_modifiers & 4096 ? Mod4Mask : 0);
    if (!code || hotkey_count >= 64) result = -50;
    else {
        result = 0;
        for (int i = 0; i < hotkey_count; i++)
            if (hotkeys[i].code == code && hotkeys[i].mods == mods) result = HOTKEY_TAKEN;
        for (int v = 0; result == 0 && v < 4; v++) {
            trap();
            XGrabKey(dpy, code, mods | lock_variants[v], root, False, GrabModeAsync, GrabModeAsync);
            if (trapped_error()) {
                while (v-- > 0) XUngrabKey(dpy, code, mods | lock_variants[v], root);
                result = HOTKEY_TAKEN;
            }
        }
        if (result == 0) {
            hotkeys[hotkey_count++] = (hotkey){++next_hotkey_id, code, mods, on_pressed};
            result = next_hotkey_id;
        }
        XFlush(dpy);
    }
    xend();
    return result;
}

/* 0 released, -1 no such hotkey. */
GT_API int gt_input_hotkey_unregister(int id)
{
    int result = -1;
    if (xbegin())
        for (int i = 0; i < hotkey_count; i++)
            if (hotkeys[i].id == id) {
                for (int v = 0; v < 4; v++) XUngrabKey(dpy, hotkeys[i].code, hotkeys[i].mods | lock_variants[v], root);
                hotkeys[i] = hotkeys[--hotkey_count];
                XFlush(dpy);
                result = 0;
                break;
            }
    xend();
    return result;
}

/* Ctrl+V to whatever has the keyboard: 1 sent. A hotkey's key grab holds the keyboard until its key
 * is let go, which may be after its modifiers, and a Ctrl+V sent while a key is down can be lost: it
 * waits (up to a second) until no key is down, then lets go of the grab, or Ctrl+V would come back here. */
GT_API int gt_input_send_paste(void)
{
    int sent = 0;
    for (double until = gt_now() + 1; gt_now() < until; usleep(10000)) {
        char keys[32] = {0}, down = 0;
        if (xbegin()) XQueryKeymap(dpy, keys);
        xend();
        for (int i = 0; i < 32; i++) down |= keys[i];
        if (!down) break;
    }
    if (xbegin() && have_xtest) {
        KeyCode control = XKeysymToKeycode(dpy, XK_Control_L), v = XKeysymToKeycode(dpy, XK_v);
        if (control && v) {
            XUngrabKeyboard(dpy, CurrentTime);
            XSync(dpy, False);
            XTestFakeKeyEvent(dpy, control, True, CurrentTime);
            XTestFakeKeyEvent(dpy, v, True, CurrentTime);
            XTestFakeKeyEvent(dpy, v, False, CurrentTime);
            XTestFakeKeyEvent(dpy, control, False, CurrentTime);
            XFlush(dpy);
            sent = 1;
        }
    }
    xend();
    return sent;
}

/* ---------------------------------------------------------------- clipboard selection */

void gt_x_own_clipboard(void)
{
    if (xbegin()) {
        XSetSelectionOwner(dpy, a_clipboard, owner, CurrentTime);
        XFlush(dpy);
    }
    xend();
}

static void serve_selection(XSelectionRequestEvent *rq)
{
    XSelectionEvent reply = {.type = SelectionNotify, .requestor = rq->requestor, .selection = rq->selection,
                             .target = rq->target, .property = None, .time = rq->time};
    Atom property = rq->property != None ? rq->property : rq->target;
    int n = 0;
    uint8_t *data = NULL;
    trap();
    if (rq->selection == a_clipboard && rq->target == a_targets) {
        Atom targets[8];
        int count = 0;
        targets[count++] = a_targets;
        if ((data = gt_clip_copy(1, &n))) {
            targets[count++] = a_utf8, targets[count++] = XA_STRING, targets[count++] = a_text;
            targets[count++] = a_plain_utf8, targets[count++] = a_plain;
        }
        free(data);
        if ((data = gt_clip_copy(2, &n))) targets[count++] = a_png;
        free(data);
        if ((data = gt_clip_copy(3, &n))) targets[count++] = a_uri_list;
        free(data);
        data = NULL;
        XChangeProperty(dpy, rq->requestor, property, XA_ATOM, 32, PropModeReplace, (unsigned char *)targets, count);
        reply.property = property;
    } else if (rq->selection == a_clipboard) {
        Atom t = rq->target;
        int what = (t == a_utf8 || t == XA_STRING || t == a_text || t == a_plain_utf8 || t == a_plain) ? 1 : t == a_png ? 2 : t == a_uri_list ? 3 : 0;
        long limit = XExtendedMaxRequestSize(dpy) ? XExtendedMaxRequestSize(dpy) : XMaxRequestSize(dpy);
        if (what && (data = gt_clip_copy(what, &n)) && n < limit * 4 - 1024) {
            XChangeProperty(dpy, rq->requestor, property, t == a_text ? a_utf8 : t, 8, PropModeReplace, data, n);
            reply.property = property;
        }
        free(data);
    }
    XSendEvent(dpy, rq->requestor, False, NoEventMask, (XEvent *)&reply);
    trapped_error();
}

/* ---------------------------------------------------------------- event thread */

typedef struct {
    int panel, kind, code;
    double x, y, sx, sy, delta;
    uint64_t flags;
    void (*call)(int); /* a hotkey's callback with its id, or the menu bar's with a command, in panel */
} outgoing;

static void *event_thread(void *arg)
{
    (void)arg;
    outgoing out[256];
    for (;;) {
        int n = 0, fd;
        panel_callback deliver;
        Display *d = xbegin();
        if (!d) { xend(); return NULL; }
        fd = ConnectionNumber(d);
        while (n < 250 && XPending(d)) {
            XEvent ev;
            XNextEvent(d, &ev);
            panel *p = panel_by_window(ev.xany.window);
            outgoing o = {0};
            switch (ev.type) {
            case Expose:
                if (p && ev.xexpose.count == 0) panel_paint(p);
                else if (ev.xany.window == menu.win && menu.win && ev.xexpose.count == 0) draw_menu();
                else if (ev.xany.window == bar.win && bar.win && ev.xexpose.count == 0) draw_bar();
                break;
            case ButtonPress:
            case ButtonRelease:
                if (bar.win && ev.xany.window == bar.win) {
                    int row = (ev.xbutton.y / bar.line + 1) % (bar.open ? bar.count + 1 : 1); /* 0: the title */
                    if (ev.type != ButtonPress || ev.xbutton.button != Button1) break;
                    if (row == 0) bar.open = !bar.open;
                    else if (row <= bar.count && bar.commands[row - 1]) {
                        if (bar.chosen) out[n++] = (outgoing){.panel = bar.commands[row - 1], .call = bar.chosen};
                        bar.open = 0;
                    }
                    place_bar();
                    break;
                }
                if (menu.win && ev.xany.window == menu.win) {
                    int inside = ev.xbutton.x >= 0 && ev.xbutton.y >= 0 && ev.xbutton.x < menu.width && ev.xbutton.y < menu.height;
                    int item = menu_item_at(ev.xbutton.x, ev.xbutton.y);
                    if (ev.type == ButtonRelease && item >= 0)
                        out[n++] = (outgoing){.panel = menu.panel, .kind = EV_MENU, .code = item, .sx = ev.xbutton.x_root, .sy = ev.xbutton.y_root};
                    if ((ev.type == ButtonRelease && item >= 0) || (ev.type == ButtonPress && !inside)) close_menu();
                    break;
                }
                if (!p) break;
                o = (outgoing){.panel = p->id, .x = ev.xbutton.x, .y = ev.xbutton.y, .sx = ev.xbutton.x_root, .sy = ev.xbutton.y_root,
                               .flags = mac_flags(ev.xbutton.state)};
                if (ev.xbutton.button == Button1) o.kind = ev.type == ButtonPress ? EV_LEFT_DOWN : EV_LEFT_UP;
                else if (ev.xbutton.button == Button3) o.kind = ev.type == ButtonPress ? EV_RIGHT_DOWN : EV_RIGHT_UP;
                else if ((ev.xbutton.button == Button4 || ev.xbutton.button == Button5) && ev.type == ButtonPress)
                    o.kind = EV_WHEEL, o.delta = ev.xbutton.button == Button4 ? 120 : -120; /* a notch, as the program counts it */
                if (o.kind) out[n++] = o;
                break;
            case MotionNotify:
                while (XCheckTypedWindowEvent(d, ev.xany.window, MotionNotify, &ev)) {}
                if (menu.win && ev.xany.window == menu.win) {
                    int item = menu_item_at(ev.xmotion.x, ev.xmotion.y);
                    if (item != menu.hover) menu.hover = item, draw_menu();
                    break;
                }
                if (!p) break;
                out[n++] = (outgoing){.panel = p->id,
                                      .kind = ev.xmotion.state & Button1Mask ? EV_LEFT_DRAG : ev.xmotion.state & Button3Mask ? EV_RIGHT_DRAG : EV_MOVE,
                                      .x = ev.xmotion.x, .y = ev.xmotion.y, .sx = ev.xmotion.x_root, .sy = ev.xmotion.y_root,
                                      .flags = mac_flags(ev.xmotion.state)};
                break;
            case KeyPress:
                if (ev.xkey.window == root || !p) {
                    unsigned state = ev.xkey.state & ~(LockMask | Mod2Mask) & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
                    for (int i = 0; i < hotkey_count; i++)
                        if (hotkeys[i].code == ev.xkey.keycode && hotkeys[i].mods == state && hotkeys[i].on_pressed)
                            out[n++] = (outgoing){.panel = hotkeys[i].id, .call = hotkeys[i].on_pressed};
                } else {
                    char text[8];
                    KeySym sym = 0;
                    int len = XLookupString(&ev.xkey, text, sizeof text, &sym, NULL);
                    int code = sym == XK_Escape ? 27 : sym == XK_Return || sym == XK_KP_Enter ? 13 : sym == XK_BackSpace ? 8
                             : sym == XK_Tab ? 9 : sym == XK_Delete ? 127 : (sym & 0xFF000000) == 0x01000000 ? (int)(sym & 0xFFFFFF)
                             : sym >= 0x20 && sym < 0x100 ? (int)sym : len == 1 ? (unsigned char)text[0] : 0;
                    if (code)
                        out[n++] = (outgoing){.panel = p->id, .kind = EV_KEY, .code = code, .x = ev.xkey.x, .y = ev.xkey.y,
                                              .sx = ev.xkey.x_root, .sy = ev.xkey.y_root, .flags = mac_flags(ev.xkey.state)};
                }
                break;
            case FocusOut:
                /* only the panel's own window losing the focus: taking the keyboard sends the catcher a NotifyPointer FocusOut */
                if (p && p->keyboard && ev.xfocus.window == p->win && ev.xfocus.mode == NotifyNormal &&
                    ev.xfocus.detail != NotifyInferior && ev.xfocus.detail != NotifyPointer) {
                    p->keyboard = 0;
                    out[n++] = (outgoing){.panel = p->id, .kind = EV_LOST_KEYBOARD};
                }
                break;
            case ConfigureNotify:
                if (ev.xconfigure.window == root && (ev.xconfigure.width != root_w || ev.xconfigure.height != root_h)) {
                    root_w = ev.xconfigure.width, root_h = ev.xconfigure.height;
                    out[n++] = (outgoing){.panel = 0, .kind = EV_SCREENS_CHANGED};
                } else if (ev.xconfigure.window != root && !is_ours(ev.xconfigure.window) && window_pid(ev.xconfigure.window) == getpid())
                    restack(); /* the main window moved or came forward: the panels stay above it, as on the Mac */
                break;
            case SelectionRequest:
                serve_selection(&ev.xselectionrequest);
                break;
            case SelectionClear:
                if (ev.xselectionclear.selection == a_clipboard && ev.xselectionclear.window == owner) gt_clip_foreign();
                break;
            }
        }
        deliver = on_panel_event;
        xend();
        for (int i = 0; i < n; i++) {
            if (out[i].call) out[i].call(out[i].panel);
            else if (deliver)
                deliver(out[i].panel, out[i].kind, out[i].x, out[i].y, out[i].sx, out[i].sy, out[i].flags, out[i].delta, out[i].code);
        }
        if (n == 0) {
            struct pollfd pfd = {.fd = fd, .events = POLLIN};
            poll(&pfd, 1, 100);
        }
    }
}

/* ---------------------------------------------------------------- main window */

GT_API void gt_system_window_hide(int leave_dock)
{
    (void)leave_dock; /* no dock here: the window is withdrawn either way */
    Window w;
    if (xbegin() && (w = app_window()) != None) {
        XUnmapWindow(dpy, w);
        XSync(dpy, False);
    }
    xend();
}

GT_API void gt_system_window_show(void)
{
    Window w;
    if (xbegin() && (w = app_window()) != None) {
        XMapRaised(dpy, w);
        if (bar.win) XRaiseWindow(dpy, bar.win); /* the menu bar stays above */
        XFlush(dpy);
    }
    xend();
}

GT_API void gt_system_window_fit(double width, double height)
{
    Window w;
    if (width >= 1 && height >= 1 && xbegin() && (w = app_window()) != None) {
        XResizeWindow(dpy, w, (unsigned)lround(width), (unsigned)lround(height));
        XFlush(dpy);
    }
    xend();
}

/* ---------------------------------------------------------------- screen: list and grabs */

/* Screen access needs no permission here, only a display; GENIETAKE_SCREEN_ACCESS=denied stands for
 * the Screen Recording permission turned off. */
GT_API int gt_screen_allowed(void)
{
    const char *access = getenv("GENIETAKE_SCREEN_ACCESS");
    if (access && !strcmp(access, "denied")) return 0;
    int ok = xbegin() != NULL;
    xend();
    return ok;
}

GT_API int gt_screen_request_access(void) { return gt_screen_allowed(); }

GT_API void gt_screen_main_display_pixels(int *width, int *height)
{
    if (xbegin()) {
        if (width) *width = DisplayWidth(dpy, screen);
        if (height) *height = DisplayHeight(dpy, screen);
    }
    xend();
}

typedef struct {
    char *s;
    size_t n, cap;
} sbuf;

static void sb_add(sbuf *b, const char *format, ...)
{
    va_list ap;
    for (;;) {
        va_start(ap, format);
        int need = vsnprintf(b->s ? b->s + b->n : NULL, b->s ? b->cap - b->n : 0, format, ap);
        va_end(ap);
        if (need < 0) return;
        if (b->s && b->n + (size_t)need < b->cap) { b->n += (size_t)need; return; }
        size_t cap = (b->cap + (size_t)need + 1) * 2;
        char *grown = realloc(b->s, cap);
        if (!grown) return;
        b->s = grown, b->cap = cap;
    }
}

static void sb_json(sbuf *b, const char *text)
{
    sb_add(b, "\"");
    for (const unsigned char *p = (const unsigned char *)(text ? text : ""); *p; p++) {
        if (*p == '"' || *p == '\\') sb_add(b, "\\%c", *p);
        else if (*p < 0x20) sb_add(b, "\\u%04x", *p);
        else sb_add(b, "%c", *p);
    }
    sb_add(b, "\"");
}

static char *window_name(Window w)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    char *name = NULL;
    trap();
    if (XGetWindowProperty(dpy, w, a_net_wm_name, 0, 1024, False, a_utf8, &type, &format, &count, &after, &data) == Success && data && count)
        name = strndup((char *)data, count);
    if (data) XFree(data);
    XTextProperty tp;
    if (!name && XGetWMName(dpy, w, &tp) && tp.value) {
        char **list = NULL;
        int n = 0;
        if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &n) >= Success && n > 0 && list) name = strdup(list[0]);
        if (list) XFreeStringList(list);
        XFree(tp.value);
    }
    trapped_error();
    return name;
}

/* Shareable displays and windows as JSON: [{id, name, w, h, kind, scale, x, y, monitor | program}]. */
GT_API char *gt_screen_list(void)
{
    char *json = NULL;
    Window r, parent, *children = NULL;
    unsigned count;
    if (xbegin()) {
        sbuf b = {0};
        sb_add(&b, "[{\"id\":%u,\"name\":\"Display 1\",\"w\":%d,\"h\":%d,\"kind\":0,\"scale\":1,\"x\":0,\"y\":0,\"monitor\":",
               DISPLAY_ID, DisplayWidth(dpy, screen), DisplayHeight(dpy, screen));
        sb_json(&b, DisplayString(dpy));
        sb_add(&b, "}");
        if (XQueryTree(dpy, root, &r, &parent, &children, &count))
            for (unsigned i = count; i-- > 0;) {
                if (is_ours(children[i])) continue;
                Window c = client_of(children[i]);
                XWindowAttributes wa;
                trap();
                if (!XGetWindowAttributes(dpy, c, &wa) || trapped_error() || wa.map_state != IsViewable || wa.class == InputOnly ||
                    wa.width < 2 || wa.height < 2)
                    continue;
                char *name = window_name(c);
                if (!name || !*name) { free(name); continue; }
                XClassHint hint = {0};
                trap();
                XGetClassHint(dpy, c, &hint);
                trapped_error();
                sb_add(&b, ",{\"id\":%lu,\"name\":", (unsigned long)c);
                sb_json(&b, name);
                sb_add(&b, ",\"w\":%d,\"h\":%d,\"kind\":1,\"scale\":1,\"program\":", wa.width, wa.height);
                sb_json(&b, hint.res_class ? hint.res_class : hint.res_name ? hint.res_name : "");
                sb_add(&b, "}");
                if (hint.res_class) XFree(hint.res_class);
                if (hint.res_name) XFree(hint.res_name);
                free(name);
            }
        if (children) XFree(children);
        sb_add(&b, "]");
        json = b.s;
    }
    xend();
    return json;
}

/* Pixels of a drawable's rectangle as tight BGRA (alpha 255). */
static uint8_t *grab(Drawable d, int x, int y, int w, int h)
{
    if (w <= 0 || h <= 0) return NULL;
    trap();
    XImage *img = XGetImage(dpy, d, x, y, (unsigned)w, (unsigned)h, AllPlanes, ZPixmap);
    if (trapped_error() || !img) {
        if (img) XDestroyImage(img);
        return NULL;
    }
    uint8_t *out = malloc((size_t)w * h * 4);
    if (out) {
        int direct = img->bits_per_pixel == 32 && img->red_mask == 0xFF0000 && img->green_mask == 0xFF00 && img->blue_mask == 0xFF &&
                     img->byte_order == LSBFirst;
        for (int r = 0; r < h; r++) {
            uint8_t *o = out + (size_t)r * w * 4;
            if (direct) memcpy(o, img->data + (size_t)r * img->bytes_per_line, (size_t)w * 4);
            for (int c = 0; c < w; c++, o += 4) {
                if (!direct) {
                    unsigned long px = XGetPixel(img, c, r);
                    unsigned long m[3] = {img->blue_mask, img->green_mask, img->red_mask};
                    for (int k = 0; k < 3; k++) {
                        unsigned long mask = m[k], v = px & mask;
                        while (mask && !(mask & 1)) mask >>= 1, v >>= 1;
                        o[k] = (uint8_t)(mask ? v * 255 / mask : 0);
                    }
                }
                o[3] = 255;
            }
        }
    }
    XDestroyImage(img);
    return out;
}

/* Hides (or shows again) our panels among the excluded windows, for a one-shot grab. */
static int hide_excluded(const uint32_t *excluded, int count, int hide)
{
    int hidden = 0;
    for (int i = 0; i < panel_count; i++) {
        panel *p = panels[i];
        int listed = 0;
        for (int k = 0; excluded && k < count; k++) listed |= excluded[k] == (uint32_t)p->win;
        if (!listed || (hide && !p->visible) || (!hide && !p->hidden_for_grab)) continue;
        p->hidden_for_grab = hide;
        panel_map(p);
        hidden++;
    }
    if (hidden) {
        XSync(dpy, False);
        if (hide) usleep(60000); /* what lay under them repaints */
    }
    return hidden;
}

/* A region of a display in points; the pixels (tight BGRA) go to callback before this returns. 1 ok. */
GT_API int gt_screen_grab(uint32_t display_id, double x, double y, double w, double h, const uint32_t *excluded, int count,
                          pixels_callback callback, intptr_t context)
{
    uint8_t *pixels = NULL;
    int gx = 0, gy = 0, gw = 0, gh = 0;
    if (xbegin() && display_id == DISPLAY_ID) {
        gx = (int)fmax(0, floor(x)), gy = (int)fmax(0, floor(y));
        gw = (int)fmin(DisplayWidth(dpy, screen), ceil(x + w)) - gx, gh = (int)fmin(DisplayHeight(dpy, screen), ceil(y + h)) - gy;
        if (gw > 0 && gh > 0) {
            hide_excluded(excluded, count, 1);
            pixels = grab(root, gx, gy, gw, gh);
            hide_excluded(excluded, count, 0);
        }
    }
    xend();
    if (!pixels) return 0;
    if (callback) callback(context, pixels, gw, gh);
    free(pixels);
    return 1;
}

/* The target's whole picture: kind 0 the display, else the window with that number. */
static uint8_t *grab_target(int kind, uint32_t id, int *w, int *h)
{
    if (kind == 0) {
        if (id != DISPLAY_ID) return NULL;
        *w = DisplayWidth(dpy, screen), *h = DisplayHeight(dpy, screen);
        return grab(root, 0, 0, *w, *h);
    }
    XWindowAttributes wa;
    trap();
    if (!id || !XGetWindowAttributes(dpy, id, &wa) || trapped_error() || wa.map_state != IsViewable) return NULL;
    *w = wa.width, *h = wa.height;
    return grab(id, 0, 0, *w, *h);
}

/* Fits w x h inside max_w x max_h without enlarging. */
static void fit_inside(int w, int h, int max_w, int max_h, int *fw, int *fh)
{
    double s = 1;
    if (max_w > 0 && w > max_w) s = (double)max_w / w;
    if (max_h > 0 && h * s > max_h) s = (double)max_h / h;
    *fw = (int)fmax(1, lround(w * s)), *fh = (int)fmax(1, lround(h * s));
}

GT_API int gt_screen_thumbnail(int kind, uint32_t id, int max_w, int max_h, pixels_callback callback, intptr_t context)
{
    int w = 0, h = 0, tw, th;
    uint8_t *pixels = xbegin() ? grab_target(kind, id, &w, &h) : NULL;
    xend();
    if (!pixels) return 0;
    fit_inside(w, h, max_w, max_h, &tw, &th);
    uint8_t *small = malloc((size_t)tw * th * 4);
    if (small) {
        gt_scale_bgra(pixels, w, h, w * 4, small, tw, th, tw * 4);
        if (callback) callback(context, small, tw, th);
    }
    free(pixels);
    free(small);
    return small != NULL;
}

/* ---------------------------------------------------------------- screen: picture stream */

typedef struct {
    pthread_t thread;
    volatile int stop;
    int kind;
    uint32_t id;
    picture_callback callback;
    intptr_t context;
} pictures;

static void *pictures_run(void *arg)
{
    pictures *s = arg;
    while (!s->stop) {
        double started = gt_now();
        int w = 0, h = 0, pw, ph;
        uint8_t *pixels = xbegin() ? grab_target(s->kind, s->id, &w, &h) : NULL;
        xend();
        if (pixels) {
            fit_inside(w, h, PICTURE_WIDTH, 0, &pw, &ph);
            uint8_t *small = pw == w ? pixels : malloc((size_t)pw * ph * 4);
            if (small && small != pixels) gt_scale_bgra(pixels, w, h, w * 4, small, pw, ph, pw * 4);
            if (small && !s->stop) s->callback(s->context, small, pw, ph, pw * 4, w, h);
            if (small != pixels) free(small);
            free(pixels);
        }
        for (double wait = 0.1 - (gt_now() - started); wait > 0 && !s->stop; wait -= 0.02) usleep(20000);
    }
    return NULL;
}

/* Pictures of a display (kind 0) or window, about ten a second, at most 1280 wide, to callback until
 * stopped. 0 with the reason in *error (freed by gt_screen_free). */
GT_API intptr_t gt_screen_pictures_start(int kind, uint32_t id, const uint32_t *excluded, int count, picture_callback callback,
                                         intptr_t context, char **error)
{
    (void)excluded, (void)count; /* a stream cannot hide our panels without making them flicker */
    if (error) *error = NULL;
    int w, h, ok = 0;
    uint8_t *probe = NULL;
    if (xbegin()) ok = (probe = grab_target(kind, id, &w, &h)) != NULL;
    xend();
    free(probe);
    pictures *s = ok && callback ? calloc(1, sizeof *s) : NULL;
    if (s) {
        *s = (pictures){.kind = kind, .id = id, .callback = callback, .context = context};
        if (pthread_create(&s->thread, NULL, pictures_run, s) != 0) free(s), s = NULL;
    }
    if (!s && error)
        *error = gt_strdupf(!dpy ? "There is no X display to take pictures of." : kind == 0 ? "There is no display %u." : "The window %u is not shown.", id);
    return (intptr_t)s;
}

GT_API void gt_screen_pictures_stop(intptr_t handle)
{
    pictures *s = (pictures *)handle;
    if (!s) return;
    s->stop = 1;
    pthread_join(s->thread, NULL);
    free(s);
}

/* ---------------------------------------------------------------- screen: recording */

typedef struct {
    pthread_t thread;
    volatile int stop;
    int kind, part_x, part_y, part_w, part_h, out_w, out_h, sound;
    uint32_t id;
    double fps;
    intptr_t mic;
    gt_y4m_writer *writer;
    event_callback callback;
    intptr_t context;
    char error[512];
    uint8_t *scaled, *planes;
} recording;

static void *recording_run(void *arg)
{
    recording *rec = arg;
    double start = gt_now();
    int told_sound = 0;
    size_t luma = (size_t)rec->out_w * rec->out_h, chroma = (size_t)((rec->out_w + 1) / 2) * ((rec->out_h + 1) / 2);
    for (int64_t frame = 0; !rec->stop;) {
        int w = 0, h = 0;
        uint8_t *pixels = xbegin() ? grab_target(rec->kind, rec->id, &w, &h) : NULL;
        xend();
        if (!pixels) {
            if (rec->callback) rec->callback(rec->context, 0, 0, rec->kind == 0 ? "The display can no longer be read." : "The recorded window was closed.");
            break;
        }
        int px = 0, py = 0, pw = w, ph = h;
        if (rec->part_w > 0 && rec->part_h > 0) {
            px = rec->part_x < 0 ? 0 : rec->part_x > w - 1 ? w - 1 : rec->part_x;
            py = rec->part_y < 0 ? 0 : rec->part_y > h - 1 ? h - 1 : rec->part_y;
            pw = rec->part_w < w - px ? rec->part_w : w - px;
            ph = rec->part_h < h - py ? rec->part_h : h - py;
        }
        gt_scale_bgra(pixels + ((size_t)py * w + px) * 4, pw, ph, w * 4, rec->scaled, rec->out_w, rec->out_h, rec->out_w * 4);
        free(pixels);
        gt_bgra_to_i420(rec->scaled, rec->out_w * 4, rec->out_w, rec->out_h, rec->planes, rec->planes + luma, rec->planes + luma + chroma);
        /* The frame for the time now: a slow grab repeats the last frame over the time it took. */
        int64_t index = (int64_t)((gt_now() - start) * rec->fps);
        if (index < frame) index = frame;
        if (!gt_y4m_put_i420(rec->writer, rec->planes, rec->planes + luma, rec->planes + luma + chroma, index, rec->error, sizeof rec->error)) {
            if (rec->callback) rec->callback(rec->context, 0, 0, rec->error);
            break;
        }
        frame = index + 1;
        if (rec->sound && !told_sound && gt_now() - start >= 1) {
            told_sound = 1;
            if (rec->callback) rec->callback(rec->context, 1, 0, "This system records no sound: the recording carries pictures only.");
        }
        double next = start + frame / rec->fps;
        while (!rec->stop && gt_now() < next) usleep((useconds_t)fmin(20000, fmax(1000, (next - gt_now()) * 1e6)));
    }
    return NULL;
}

/* Records a display (kind 0) or window (a part of it when part_w, part_h > 0), scaled to out_w x
 * out_h, at fps, into a YUV4MPEG2 file at path. Sound is not recorded. Events to callback: 0 stopped
 * by itself (message), 1 a sound source is missing, 2 with a microphone its level (as its level meter
 * hears it, host.c). 0 when it cannot start: the reason in *message
 * (freed by gt_screen_free); *denied is 2 when the microphone is asked for and GENIETAKE_MICROPHONE_ACCESS=denied
 * (the Microphone permission turned off), else 0. */
GT_API intptr_t gt_screen_record_start(int kind, uint32_t id, int part_x, int part_y, int part_w, int part_h, int out_w, int out_h,
                                       int fps, int bitrate, int mic, const char *mic_id, int system_sound, const char *path,
                                       const uint32_t *excluded, int excluded_count, event_callback callback, intptr_t context,
                                       int *denied, char **message)
{
    (void)bitrate, (void)excluded, (void)excluded_count;
    char err[512] = "";
    if (denied) *denied = 0;
    if (message) *message = NULL;
    const char *mic_access = getenv("GENIETAKE_MICROPHONE_ACCESS");
    if (mic && mic_access && !strcmp(mic_access, "denied")) {
        if (denied) *denied = 2;
        return 0;
    }
    int w, h, ok = 0;
    uint8_t *probe = NULL;
    if (xbegin()) ok = (probe = grab_target(kind, id, &w, &h)) != NULL;
    xend();
    free(probe);
    recording *rec = NULL;
    if (!ok) snprintf(err, sizeof err, "%s", !dpy ? "There is no X display to record." : kind == 0 ? "That display is not there." : "That window is not shown.");
    else if (out_w < 2 || out_h < 2 || fps <= 0 || !path) snprintf(err, sizeof err, "Cannot record %dx%d at %d frames a second.", out_w, out_h, fps);
    else if ((rec = calloc(1, sizeof *rec))) {
        *rec = (recording){.kind = kind, .id = id, .part_x = part_x, .part_y = part_y, .part_w = part_w, .part_h = part_h,
                           .out_w = out_w, .out_h = out_h, .fps = fps, .sound = mic || system_sound, .callback = callback, .context = context};
        rec->scaled = malloc((size_t)out_w * out_h * 4);
        rec->planes = malloc((size_t)out_w * out_h + 2 * (size_t)((out_w + 1) / 2) * ((out_h + 1) / 2));
        if (rec->scaled && rec->planes && (rec->writer = gt_y4m_create(path, out_w, out_h, fps, err, sizeof err)) &&
            pthread_create(&rec->thread, NULL, recording_run, rec) == 0) {
            if (mic) rec->mic = gt_screen_mic_watch(mic_id, callback, context);
            return (intptr_t)rec;
        }
        if (rec->writer) gt_y4m_close(rec->writer, 1, NULL, 0);
        if (!err[0]) snprintf(err, sizeof err, "Out of memory.");
        free(rec->scaled), free(rec->planes), free(rec);
    }
    if (message) *message = strdup(err[0] ? err : "Could not start the recording.");
    return 0;
}

/* Stops and finishes the file: 1 saved (its length in *seconds), else 0 with *error (gt_screen_free). */
GT_API int gt_screen_record_stop(intptr_t handle, double *seconds, char **error)
{
    recording *rec = (recording *)handle;
    if (seconds) *seconds = 0;
    if (error) *error = NULL;
    if (!rec) return 0;
    gt_screen_mic_unwatch(rec->mic);
    rec->stop = 1;
    pthread_join(rec->thread, NULL);
    int64_t frames = gt_y4m_frames(rec->writer);
    char err[512] = "";
    int ok = gt_y4m_close(rec->writer, frames == 0, err, sizeof err) && frames > 0 && !rec->error[0];
    if (seconds) *seconds = frames / rec->fps;
    if (!ok && error) *error = strdup(rec->error[0] ? rec->error : err[0] ? err : "No frames were recorded.");
    free(rec->scaled);
    free(rec->planes);
    free(rec);
    return ok;
}
