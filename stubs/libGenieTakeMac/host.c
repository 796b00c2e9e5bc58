/*
 * host.c - libGenieTakeMac stand-in: the host's plain parts.
 *
 * A stand-in for the macOS host bridge, for running and testing on Linux/X11. This file answers
 * for the devices and services this machine does not have, and keeps the state the program needs:
 * - camera: access granted, no cameras attached, no virtual camera to hand frames to;
 * - clipboard: one in-process clipboard (text, PNG, file URLs) with a change count, shared by the
 *   input and photo groups (x11.c also serves it to other X clients);
 * - keychain: one file per item under $GENIETAKE_KEYCHAIN_DIR, else
 *   $HOME/.local/share/GenieTake/keychain (mode 0600), with the Keychain's status codes;
 * - login item: not available; menu bar item: a small X window of its own (x11.c) whose entries call
 *   the program's command callback, and Quit its quit hook;
 * - microphones: none; text recognition: finds no text.
 */
#include "gt.h"

#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <pwd.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define KEYCHAIN_NOT_FOUND (-25300) /* errSecItemNotFound */
#define KEYCHAIN_PARAM (-50)        /* errSecParam */
#define KEYCHAIN_IO (-36)           /* errSecIO */

/* ---------------------------------------------------------------- helpers */

void gt_message(char *buf, int cap, const char *format, ...)
{
    if (!buf || cap < 1) return;
    va_list ap;
    va_start(ap, format);
    vsnprintf(buf, (size_t)cap, format, ap);
    va_end(ap);
}

char *gt_strdupf(const char *format, ...)
{
    va_list ap;
    va_start(ap, format);
    char *s = NULL;
    if (vasprintf(&s, format, ap) < 0) s = NULL;
    va_end(ap);
    return s;
}

double gt_now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void *copy_bytes(const void *data, int length)
{
    /* One byte more, so even empty data comes back as a non-NULL block. */
    uint8_t *p = malloc((size_t)length + 1);
    if (!p) return NULL;
    if (length > 0) memcpy(p, data, (size_t)length);
    p[length] = 0;
    return p;
}

/* ---------------------------------------------------------------- camera */

static void (*capture_on_frame)(uint8_t *, int, uint8_t *, int, int, int, int64_t);
static void (*capture_on_failed)(const char *);
static void (*capture_on_log)(const char *);
static int tick_active;

GT_API void gt_camera_install(void)
{
    /* There is no camera extension to install on this host. */
    if (capture_on_log) capture_on_log("camera install: this host has no camera extension to install");
}

/* AVAuthorizationStatus as the caller reads it: 3 is authorized (there is no camera permission here). */
GT_API int gt_camera_permission(void) { return 3; }

GT_API void gt_camera_request_access(void (*on_access)(int allowed))
{
    if (on_access) on_access(1);
}

/* The attached cameras, one name per line: none. Returns the length the text needs. */
GT_API int gt_capture_list(uint8_t *buffer, int capacity)
{
    if (buffer && capacity > 0) buffer[0] = 0;
    return 0;
}

GT_API void gt_capture_attach(void (*on_frame)(uint8_t *, int, uint8_t *, int, int, int, int64_t),
                              void (*on_failed)(const char *), void (*on_log)(const char *))
{
    capture_on_frame = on_frame;
    capture_on_failed = on_failed;
    capture_on_log = on_log;
}

/* Starts the named camera: 1 started, 0 refused with the reason in message. */
GT_API int gt_capture_start(const char *name, char *message, int capacity)
{
    gt_message(message, capacity, "No camera named \"%s\" is attached to this machine.", name ? name : "");
    if (capture_on_log) capture_on_log("capture: no camera devices on this host");
    return 0;
}

GT_API void gt_capture_stop(void) { /* Nothing runs. */ }

GT_API void gt_tick_activity(int on) { tick_active = on != 0; }

/* The Mach time-constraint policy does not exist here: -1, not made real time. */
GT_API int gt_tick_thread_realtime(double period_ms, double computation_ms)
{
    (void)period_ms;
    (void)computation_ms;
    return -1;
}

/* No virtual camera takes frames here: 0 = nobody took it, -1 = not a frame. */
GT_API int gt_push_frame(const uint8_t *y, int y_stride, const uint8_t *uv, int uv_stride, int width, int height)
{
    if (!y || !uv || width <= 0 || height <= 0 || y_stride < width || uv_stride < width) return -1;
    return 0;
}

/* ---------------------------------------------------------------- clipboard */

static pthread_mutex_t clip_lock = PTHREAD_MUTEX_INITIALIZER;
static struct {
    int64_t count;
    char *text;
    uint8_t *png;
    int png_length;
    char *urls;
    int foreign; /* another X client holds the clipboard; its contents are not read here */
    int transient;
} clip;

static void clip_clear(void)
{
    free(clip.text);
    free(clip.png);
    free(clip.urls);
    clip.text = NULL;
    clip.png = NULL;
    clip.urls = NULL;
    clip.png_length = 0;
    clip.foreign = 0;
    clip.transient = 0;
}

uint8_t *gt_clip_copy(int what, int *length)
{
    uint8_t *out = NULL;
    pthread_mutex_lock(&clip_lock);
    if (what == 1 && clip.text) { *length = (int)strlen(clip.text); out = copy_bytes(clip.text, *length); }
    if (what == 2 && clip.png) { *length = clip.png_length; out = copy_bytes(clip.png, *length); }
    if (what == 3 && clip.urls) { *length = (int)strlen(clip.urls); out = copy_bytes(clip.urls, *length); }
    pthread_mutex_unlock(&clip_lock);
    return out;
}

void gt_clip_foreign(void)
{
    pthread_mutex_lock(&clip_lock);
    clip_clear();
    clip.foreign = 1;
    clip.count++;
    pthread_mutex_unlock(&clip_lock);
}

GT_API int64_t gt_input_clipboard_count(void)
{
    pthread_mutex_lock(&clip_lock);
    int64_t n = clip.count;
    pthread_mutex_unlock(&clip_lock);
    return n;
}

/* The clipboard's text or NULL; *read_ok is 0 when what it holds could not be read (another X
 * client holds it: its contents are not read here). */
GT_API char *gt_input_clipboard_read(int *read_ok)
{
    pthread_mutex_lock(&clip_lock);
    char *text = clip.text ? strdup(clip.text) : NULL;
    if (read_ok) *read_ok = clip.foreign ? 0 : 1;
    pthread_mutex_unlock(&clip_lock);
    return text;
}

/* Replaces the clipboard with text (NULL empties it). transient marks text put there only for a
 * paste. Returns the change count after the write, or -1. */
GT_API int64_t gt_input_clipboard_write(const char *text, int transient)
{
    char *copy = NULL;
    if (text && !(copy = strdup(text))) return -1;
    pthread_mutex_lock(&clip_lock);
    clip_clear();
    clip.text = copy;
    clip.transient = transient != 0;
    int64_t n = ++clip.count;
    pthread_mutex_unlock(&clip_lock);
    if (copy) gt_x_own_clipboard();
    return n;
}

GT_API void gt_input_free(void *pointer) { free(pointer); }

GT_API int gt_input_hotkey_taken_status(void) { return -9878; }

/* No system-wide setting here; the interval toolkits use by default. */
GT_API int gt_input_double_click_ms(void) { return 400; }

/* No accessibility permission exists on X11: access is granted. */
GT_API int gt_input_accessibility(int prompt)
{
    (void)prompt;
    return 1;
}

GT_API int64_t gt_photo_clipboard_version(void) { return gt_input_clipboard_count(); }

GT_API int64_t gt_photo_clipboard_write_png(const uint8_t *png, int length)
{
    static const uint8_t signature[8] = {0x89, 'P', 'N', 'G', '\r', '\n', 0x1a, '\n'};
    if (!png || length < 8 || memcmp(png, signature, 8) != 0) return -1;
    uint8_t *copy = copy_bytes(png, length);
    if (!copy) return -1;
    pthread_mutex_lock(&clip_lock);
    clip_clear();
    clip.png = copy;
    clip.png_length = length;
    int64_t n = ++clip.count;
    pthread_mutex_unlock(&clip_lock);
    gt_x_own_clipboard();
    return n;
}

/* kind 0: PNG bytes, 1: file URLs (one per line), 2: plain text. NULL when the clipboard has none. */
GT_API uint8_t *gt_photo_clipboard_read(int kind, int *length)
{
    int n = 0;
    uint8_t *p = kind == 0 ? gt_clip_copy(2, &n) : kind == 1 ? gt_clip_copy(3, &n) : kind == 2 ? gt_clip_copy(1, &n) : NULL;
    if (length) *length = p ? n : 0;
    return p;
}

GT_API void gt_photo_free(uint8_t *buffer) { free(buffer); }

/* Puts recognised text on the clipboard: 1 ok. */
GT_API int gt_screen_copy_text(const char *text)
{
    return text && gt_input_clipboard_write(text, 0) >= 0 ? 1 : 0;
}

/* ---------------------------------------------------------------- keychain */

static int keychain_path(const char *service, const char *account, char *path, size_t cap, int make)
{
    const char *dir = getenv("GENIETAKE_KEYCHAIN_DIR");
    char base[4096];
    if (dir && *dir) {
        snprintf(base, sizeof base, "%s", dir);
    } else {
        const char *home = getenv("HOME");
        struct passwd *pw;
        if ((!home || !*home) && (pw = getpwuid(getuid()))) home = pw->pw_dir;
        if (!home) return 0;
        snprintf(base, sizeof base, "%s/.local/share/GenieTake/keychain", home);
    }
    if (make) {
        /* mkdir -p, private. */
        for (char *p = base + 1; *p; p++)
            if (*p == '/') { *p = 0; mkdir(base, 0700); *p = '/'; }
        if (mkdir(base, 0700) != 0 && errno != EEXIST) return 0;
    }
    /* Service and account, percent-encoded so any text makes one safe file name. */
    size_t n = (size_t)snprintf(path, cap, "%s/", base);
    const char *parts[2] = {service, account};
    for (int i = 0; i < 2; i++) {
        for (const unsigned char *s = (const unsigned char *)parts[i]; *s && n + 4 < cap; s++) {
            if ((*s >= 'a' && *s <= 'z') || (*s >= 'A' && *s <= 'Z') || (*s >= '0' && *s <= '9') || *s == '.' || *s == '_' || *s == '-')
                path[n++] = (char)*s;
            else
                n += (size_t)snprintf(path + n, cap - n, "%%%02X", *s);
        }
        if (n + 8 >= cap) return 0;
        n += (size_t)snprintf(path + n, cap - n, i == 0 ? "@" : ".secret");
    }
    return 1;
}

/* Stores bytes under service and account: 0 ok, else an OSStatus. */
GT_API int gt_keychain_save(const char *service, const char *account, const uint8_t *data, int length)
{
    char path[8192], temp[8300];
    if (!service || !account || length < 0 || (length > 0 && !data)) return KEYCHAIN_PARAM;
    if (!keychain_path(service, account, path, sizeof path, 1)) return KEYCHAIN_IO;
    snprintf(temp, sizeof temp, "%s.%d.tmp", path, (int)getpid());
    int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    if (fd < 0) return KEYCHAIN_IO;
    ssize_t done = 0;
    while (done < length) {
        ssize_t w = write(fd, data + done, (size_t)(length - done));
        if (w <= 0) { close(fd); unlink(temp); return KEYCHAIN_IO; }
        done += w;
    }
    if (fsync(fd) != 0 || close(fd) != 0 || rename(temp, path) != 0) { unlink(temp); return KEYCHAIN_IO; }
    return 0;
}

/* The stored bytes (freed by gt_keychain_free): 0 ok, -25300 when there is no such item. */
GT_API int gt_keychain_load(const char *service, const char *account, uint8_t **data, int *length)
{
    char path[8192];
    if (data) *data = NULL;
    if (length) *length = 0;
    if (!service || !account || !data || !length) return KEYCHAIN_PARAM;
    if (!keychain_path(service, account, path, sizeof path, 0)) return KEYCHAIN_IO;
    FILE *f = fopen(path, "rb");
    if (!f) return errno == ENOENT ? KEYCHAIN_NOT_FOUND : KEYCHAIN_IO;
    uint8_t *buf = NULL;
    size_t n = 0, cap = 0;
    for (;;) {
        if (n == cap) {
            uint8_t *grown = realloc(buf, cap = cap ? cap * 2 : 4096);
            if (!grown) { free(buf); fclose(f); return KEYCHAIN_IO; }
            buf = grown;
        }
        size_t r = fread(buf + n, 1, cap - n, f);
        if (r == 0) break;
        n += r;
    }
    int failed = ferror(f);
    fclose(f);
    if (failed || n > INT32_MAX) { free(buf); return KEYCHAIN_IO; }
    *data = copy_bytes(buf, (int)n);
    free(buf);
    if (!*data) return KEYCHAIN_IO;
    *length = (int)n;
    return 0;
}

/* 0 removed, -25300 when there was no such item. */
GT_API int gt_keychain_delete(const char *service, const char *account)
{
    char path[8192];
    if (!service || !account) return KEYCHAIN_PARAM;
    if (!keychain_path(service, account, path, sizeof path, 0)) return KEYCHAIN_IO;
    if (unlink(path) == 0) return 0;
    return errno == ENOENT ? KEYCHAIN_NOT_FOUND : KEYCHAIN_IO;
}

GT_API void gt_keychain_free(uint8_t *data) { free(data); }

/* ---------------------------------------------------------------- screen group, no device */

GT_API void gt_screen_free(void *pointer) { free(pointer); }

/* Text recognition: no engine here, so a readable picture holds no text (""); NULL for no picture. */
GT_API char *gt_screen_read_text(const uint8_t *bgra, int width, int height, int stride)
{
    if (!bgra || width <= 0 || height <= 0 || stride < width * 4) return NULL;
    return strdup("");
}

GT_API char *gt_screen_microphones(void) { return strdup("[]"); }

/* No microphones, so no default one. */
GT_API char *gt_screen_default_microphone(void) { return NULL; }

/* A level meter for the microphone: none is attached, so 0 (not started). */
GT_API intptr_t gt_screen_mic_watch(const char *microphone_id, void (*callback)(intptr_t, int, float, const char *), intptr_t context)
{
    (void)microphone_id;
    (void)callback;
    (void)context;
    return 0;
}

GT_API void gt_screen_mic_unwatch(intptr_t handle) { (void)handle; }

GT_API char *gt_screen_mixer_selftest(void)
{
    return gt_strdupf("mixer: no audio here (0 microphones, no system sound); recordings carry pictures only");
}

/* ---------------------------------------------------------------- system */

static void (*quit_hook)(int);
static void (*menubar_command)(int);
static struct {
    int shown, indicator, can_switch;
    char *tooltip, *switch_text, *draw, *update;
} menubar;
static int quitting;

GT_API void gt_system_quit_hook(void (*on_terminate)(int system_ending)) { quit_hook = on_terminate; }

GT_API void gt_system_quitting(void) { quitting = 1; }

GT_API int gt_system_launched_at_login(void) { return 0; }

static char *dup_or_null(const char *s) { return s ? strdup(s) : NULL; }

/* An entry chosen in the menu bar item's window (x11.c, from its event thread). Quit ends the program as
 * the Mac's Quit does, through the quit hook; the other entries go to the program's command callback. */
static void menubar_chosen(int command)
{
    void (*on_command)(int) = menubar_command;
    if (command == 3 && quit_hook) {
        if (!quitting) quit_hook(0);
    } else if (on_command) {
        on_command(command);
    }
}

/* The menu bar item: kept, and shown as a small X window (x11.c) whose entries are Show, Switch (greyed
 * when it cannot be chosen), the draw and update items when given, and Quit. */
GT_API void gt_system_menubar_show(int indicator, const char *tooltip, const char *switch_text, int can_switch,
                                   const char *draw, const char *update, void (*on_command)(int))
{
    free(menubar.tooltip);
    free(menubar.switch_text);
    free(menubar.draw);
    free(menubar.update);
    menubar.shown = 1;
    menubar.indicator = indicator;
    menubar.can_switch = can_switch;
    menubar.tooltip = dup_or_null(tooltip);
    menubar.switch_text = dup_or_null(switch_text);
    menubar.draw = dup_or_null(draw);
    menubar.update = dup_or_null(update);
    menubar_command = on_command;
    const char *texts[5] = {"Show GenieTake", menubar.switch_text};
    int commands[5] = {1, can_switch ? 2 : 0}, n = 2;
    if (menubar.draw) texts[n] = menubar.draw, commands[n++] = 4;
    if (menubar.update) texts[n] = menubar.update, commands[n++] = 5;
    texts[n] = "Quit GenieTake", commands[n++] = 3;
    gt_x_menubar(menubar.tooltip, n, texts, commands, menubar_chosen);
}

GT_API void gt_system_menubar_remove(void)
{
    menubar.shown = 0;
    menubar_command = NULL;
    gt_x_menubar(NULL, 0, NULL, NULL, NULL);
}

/* SMAppService status 3: NotFound (there are no login items here). */
GT_API int gt_system_login_status(void) { return 3; }

/* 0 done; else 1 with the reason (freed by gt_input_free). */
GT_API int gt_system_login_set(int enabled, char **reason)
{
    if (reason) *reason = NULL;
    if (!enabled) return 0; /* nothing is registered, so nothing is left to remove */
    if (reason) *reason = strdup("Opening at login is not available on this system.");
    return 1;
}
