/*
 * host.c - libGenieTakeMac stand-in: the host's plain parts.
 *
 * A stand-in for the macOS host bridge, for running and testing on Linux/X11. This file answers
 * for the devices and services this machine does not have, and keeps the state the program needs:
 * - camera: access granted; one camera, "Stand-in Camera", whose thread makes 1920x1080 NV12 frames
 *   of a moving picture of its own every 33 ms; the virtual camera keeps the latest frame pushed to
 *   it as a one-frame YUV4MPEG2 file at $GENIETAKE_VIRTUAL_CAMERA_FILE;
 * - clipboard: one in-process clipboard (text, PNG, file URLs) with a change count, shared by the
 *   input and photo groups (x11.c also serves it to other X clients);
 * - keychain: one file per item under $GENIETAKE_KEYCHAIN_DIR, else
 *   $HOME/.local/share/GenieTake/keychain (mode 0600), with the Keychain's status codes;
 * - login item: an XDG autostart entry ($XDG_CONFIG_HOME, else ~/.config, /autostart/GenieTake.desktop)
 *   whose start sets GENIETAKE_OPENED_AT_LOGIN=1, by which a start tells it was opened at login;
 * - menu bar item: a small X window of its own (x11.c) whose entries call the program's command
 *   callback, and Quit its quit hook;
 * - microphones: one, the default, whose level meter hears a tone of its own (no sound is recorded);
 * - text recognition: Tesseract (libtesseract, English).
 */
#include "gt.h"

#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <omp.h>
#include <pthread.h>
#include <pwd.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <tesseract/capi.h>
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

#define CAMERA_NAME "Stand-in Camera"
#define CAMERA_W 1920
#define CAMERA_H 1080

static pthread_mutex_t camera_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t camera_thread;
static volatile int camera_running;

/* The attached cameras, one name per line: the stand-in camera. Returns the length the text needs. */
GT_API int gt_capture_list(uint8_t *buffer, int capacity)
{
    gt_message((char *)buffer, capacity, "%s", CAMERA_NAME);
    return (int)strlen(CAMERA_NAME);
}

GT_API void gt_capture_attach(void (*on_frame)(uint8_t *, int, uint8_t *, int, int, int, int64_t),
                              void (*on_failed)(const char *), void (*on_log)(const char *))
{
    capture_on_frame = on_frame;
    capture_on_failed = on_failed;
    capture_on_log = on_log;
}

/* The stand-in camera's picture, 30 times a second: 1920x1080 NV12 frames of a grey ramp with an
 * orange square crossing it, to the frame callback until stopped. */
static void *camera_run(void *unused)
{
    uint8_t *y = malloc(CAMERA_W * CAMERA_H), *uv = malloc(CAMERA_W * CAMERA_H / 2);
    if (!y || !uv) {
        free(y);
        free(uv);
        if (capture_on_failed) capture_on_failed("The camera stopped: no memory for its frames.");
        return NULL;
    }
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (int64_t n = 0; camera_running; n++) {
        int box = (int)(n * 16 % (CAMERA_W - 240));
        for (int c = 0; c < CAMERA_W; c++) y[c] = (uint8_t)(16 + c * 219 / CAMERA_W);
        for (int r = 1; r < CAMERA_H; r++) memcpy(y + r * CAMERA_W, y, CAMERA_W);
        memset(uv, 128, CAMERA_W * CAMERA_H / 2);
        for (int r = 420; r < 660; r++) memset(y + r * CAMERA_W + box, 170, 240);
        for (int r = 210; r < 330; r++)
            for (int c = box; c < box + 240; c += 2) uv[r * CAMERA_W + c] = 60, uv[r * CAMERA_W + c + 1] = 200;
        if (capture_on_frame)
            capture_on_frame(y, CAMERA_W, uv, CAMERA_W, CAMERA_W, CAMERA_H, (int64_t)next.tv_sec * 1000000000 + next.tv_nsec);
        next.tv_nsec += 33333333;
        if (next.tv_nsec >= 1000000000) next.tv_sec++, next.tv_nsec -= 1000000000;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    free(y);
    free(uv);
    return NULL;
}

/* Stops the running camera and waits for its thread; camera_lock is held. */
static void camera_stop(void)
{
    if (!camera_running) return;
    camera_running = 0;
    pthread_join(camera_thread, NULL);
}

/* Starts the named camera: 1 started, 0 refused with the reason in message. */
GT_API int gt_capture_start(const char *name, char *message, int capacity)
{
    if (!name || strcmp(name, CAMERA_NAME) != 0) {
        gt_message(message, capacity, "No camera named \"%s\" is attached to this machine.", name ? name : "");
        return 0;
    }
    pthread_mutex_lock(&camera_lock);
    camera_stop();
    camera_running = 1;
    int failed = pthread_create(&camera_thread, NULL, camera_run, NULL);
    if (failed) {
        camera_running = 0;
        gt_message(message, capacity, "The camera \"%s\" could not start: %s", name, strerror(failed));
    }
    pthread_mutex_unlock(&camera_lock);
    if (!failed && capture_on_log) capture_on_log("capture: " CAMERA_NAME " started, 1920x1080 NV12 at 30 frames a second");
    return !failed;
}

GT_API void gt_capture_stop(void)
{
    pthread_mutex_lock(&camera_lock);
    camera_stop();
    pthread_mutex_unlock(&camera_lock);
}

GT_API void gt_tick_activity(int on) { tick_active = on != 0; }

/* The Mach time-constraint policy does not exist here: -1, not made real time. */
GT_API int gt_tick_thread_realtime(double period_ms, double computation_ms)
{
    (void)period_ms;
    (void)computation_ms;
    return -1;
}

/* The virtual camera: the latest NV12 frame replaces a one-frame YUV4MPEG2 file at
 * $GENIETAKE_VIRTUAL_CAMERA_FILE. 1 taken, 0 nobody took it (no file named, or it cannot be
 * written), -1 not a frame. */
GT_API int gt_push_frame(const uint8_t *y, int y_stride, const uint8_t *uv, int uv_stride, int width, int height)
{
    if (!y || !uv || width <= 0 || height <= 0 || y_stride < width || uv_stride < width) return -1;
    const char *path = getenv("GENIETAKE_VIRTUAL_CAMERA_FILE");
    if (!path || !*path) return 0;
    char *temp = gt_strdupf("%s.%d.tmp", path, (int)getpid());
    FILE *f = temp ? fopen(temp, "wb") : NULL;
    if (!f) { free(temp); return 0; }
    /* Y4M's 4:2:0 keeps the chroma planes apart: U, then V. */
    int cw = (width + 1) / 2, ch = (height + 1) / 2;
    uint8_t *row = malloc((size_t)cw);
    fprintf(f, "YUV4MPEG2 W%d H%d F30:1 Ip A1:1 C420jpeg\nFRAME\n", width, height);
    for (int r = 0; r < height; r++) fwrite(y + (size_t)r * y_stride, 1, (size_t)width, f);
    for (int plane = 0; row && plane < 2; plane++)
        for (int r = 0; r < ch; r++) {
            for (int c = 0; c < cw; c++) row[c] = uv[(size_t)r * uv_stride + 2 * c + plane];
            fwrite(row, 1, (size_t)cw, f);
        }
    int ok = row && !ferror(f);
    ok = fclose(f) == 0 && ok && rename(temp, path) == 0;
    if (!ok) unlink(temp);
    free(row);
    free(temp);
    return ok;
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

/* Text recognition by Tesseract (English): the text's lines joined by '\n', "" when it finds none,
 * NULL for no picture or when Tesseract cannot start. Screen text is small for Tesseract, so the
 * picture is read in grey at three times its size (less when that would pass 6000 pixels). */
GT_API char *gt_screen_read_text(const uint8_t *bgra, int width, int height, int stride)
{
    if (!bgra || width <= 0 || height <= 0 || stride < width * 4) return NULL;
    int scale = 3;
    while (scale > 1 && (width * scale > 6000 || height * scale > 6000)) scale--;
    int w = width * scale, h = height * scale;
    uint8_t *grey = malloc((size_t)w * h);
    TessBaseAPI *api = TessBaseAPICreate();
    if (!grey || !api || TessBaseAPIInit3(api, NULL, "eng") != 0) {
        free(grey);
        if (api) TessBaseAPIDelete(api);
        return NULL;
    }
    /* Bilinear scaling, in 1/256ths of a source pixel. */
    for (int r = 0; r < h; r++) {
        int sy = (r * 256 + 128) / scale - 128, y0 = sy < 0 ? 0 : sy >> 8, fy = sy < 0 ? 0 : sy & 255;
        int y1 = y0 + 1 < height ? y0 + 1 : y0;
        for (int c = 0; c < w; c++) {
            int sx = (c * 256 + 128) / scale - 128, x0 = sx < 0 ? 0 : sx >> 8, fx = sx < 0 ? 0 : sx & 255;
            int x1 = x0 + 1 < width ? x0 + 1 : x0, v[4];
            const uint8_t *p[4] = {bgra + (size_t)y0 * stride + x0 * 4, bgra + (size_t)y0 * stride + x1 * 4,
                                   bgra + (size_t)y1 * stride + x0 * 4, bgra + (size_t)y1 * stride + x1 * 4};
            for (int i = 0; i < 4; i++) v[i] = (p[i][2] * 77 + p[i][1] * 150 + p[i][0] * 29) >> 8;
            int top = v[0] * 256 + (v[1] - v[0]) * fx, bottom = v[2] * 256 + (v[3] - v[2]) * fx;
            grey[(size_t)r * w + c] = (uint8_t)((top * 256 + (bottom - top) * fy) >> 16);
        }
    }
    /* On a busy machine Tesseract's OpenMP threads wait on each other for seconds: OpenMP may give
     * it fewer threads there. */
    omp_set_dynamic(1);
    TessBaseAPISetImage(api, grey, w, h, 1, w);
    TessBaseAPISetSourceResolution(api, 96 * scale);
    char *found = TessBaseAPIGetUTF8Text(api);
    /* Tesseract ends lines with '\n' and parts with an empty line: the lines with text are kept. */
    char *text = found ? malloc(strlen(found) + 1) : NULL;
    if (text) {
        size_t n = 0;
        for (char *line = found, *end; *line; line = *end ? end + 1 : end) {
            end = strchrnul(line, '\n');
            size_t length = (size_t)(end - line);
            while (length > 0 && (line[length - 1] == ' ' || line[length - 1] == '\t')) length--;
            if (length == 0) continue;
            if (n > 0) text[n++] = '\n';
            memcpy(text + n, line, length);
            n += length;
        }
        text[n] = 0;
    }
    if (found) TessDeleteText(found);
    TessBaseAPIEnd(api);
    TessBaseAPIDelete(api);
    free(grey);
    return text;
}

#define MIC_ID "stand-in-microphone"
#define MIC_NAME "Stand-in Microphone"

GT_API char *gt_screen_microphones(void) { return strdup("[{\"id\":\"" MIC_ID "\",\"name\":\"" MIC_NAME "\"}]"); }

GT_API char *gt_screen_default_microphone(void) { return strdup(MIC_ID); }

typedef struct {
    pthread_t thread;
    volatile int running;
    void (*callback)(intptr_t, int, float, const char *);
    intptr_t context;
} mic_watch;

/* The stand-in microphone hears a 440 Hz tone that swells and fades every 1.4 s; every
 * 50 ms the level (RMS, 0 to 1) of that 50 ms at 48 kHz goes to the callback as event 2. */
static void *mic_run(void *arg)
{
    mic_watch *m = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (int64_t sample = 0; m->running;) {
        double sum = 0;
        for (int i = 0; i < 2400; i++, sample++) {
            double t = sample / 48000.0, v = (0.5 + 0.45 * sin(2 * M_PI * 0.7 * t)) * sin(2 * M_PI * 440 * t);
            sum += v * v;
        }
        m->callback(m->context, 2, (float)sqrt(sum / 2400), NULL);
        next.tv_nsec += 50000000;
        if (next.tv_nsec >= 1000000000) next.tv_sec++, next.tv_nsec -= 1000000000;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    return NULL;
}

/* A level meter for the microphone until unwatched: its handle, or 0 (not started). */
GT_API intptr_t gt_screen_mic_watch(const char *microphone_id, void (*callback)(intptr_t, int, float, const char *), intptr_t context)
{
    if (!microphone_id || strcmp(microphone_id, MIC_ID) != 0 || !callback) return 0;
    mic_watch *m = calloc(1, sizeof *m);
    if (!m) return 0;
    m->running = 1;
    m->callback = callback;
    m->context = context;
    if (pthread_create(&m->thread, NULL, mic_run, m) != 0) {
        free(m);
        return 0;
    }
    return (intptr_t)m;
}

/* Stops the meter and waits for its thread: no level comes after this. */
GT_API void gt_screen_mic_unwatch(intptr_t handle)
{
    mic_watch *m = (mic_watch *)handle;
    if (!m) return;
    m->running = 0;
    pthread_join(m->thread, NULL);
    free(m);
}

GT_API char *gt_screen_mixer_selftest(void)
{
    return gt_strdupf("mixer: no audio here (the stand-in microphone gives levels only, no system sound); recordings carry pictures only");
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

/* Opened at login: started by the login item's entry, which sets GENIETAKE_OPENED_AT_LOGIN=1 (gt_system_login_set). */
GT_API int gt_system_launched_at_login(void)
{
    const char *mark = getenv("GENIETAKE_OPENED_AT_LOGIN");
    return mark && !strcmp(mark, "1");
}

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

/* The login item is an XDG autostart entry, $XDG_CONFIG_HOME (else ~/.config)/autostart/GenieTake.desktop.
 * Its path (malloc'd), or NULL when there is no home folder. */
static char *login_item_path(void)
{
    const char *config = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    if (config && *config == '/') return gt_strdupf("%s/autostart/GenieTake.desktop", config);
    return home && *home ? gt_strdupf("%s/.config/autostart/GenieTake.desktop", home) : NULL;
}

/* SMAppService status: 1 Enabled (the entry is there and not hidden), 0 NotRegistered, 3 NotFound
 * (no home folder to keep it in). */
GT_API int gt_system_login_status(void)
{
    char *path = login_item_path(), line[8192];
    if (!path) return 3;
    FILE *f = fopen(path, "r");
    free(path);
    if (!f) return 0;
    int enabled = 1;
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, "Hidden=true", 11) || !strncmp(line, "X-GNOME-Autostart-enabled=false", 31)) enabled = 0;
    fclose(f);
    return enabled;
}

/* Appends one argument to an Exec line: quoted, with the Desktop Entry escapes. */
static void exec_argument(FILE *f, const char *arg)
{
    fputc('"', f);
    for (; *arg; arg++) {
        if (*arg == '\\') fputs("\\\\\\\\", f);
        else if (*arg == '"' || *arg == '`' || *arg == '$') fprintf(f, "\\\\%c", *arg);
        else if (*arg == '%') fputs("%%", f);
        else if (*arg != '\n') fputc(*arg, f);
    }
    fputc('"', f);
}

/* Writes (enabled) or removes the entry; the entry starts this program's command line again, with
 * its paths made absolute and GENIETAKE_OPENED_AT_LOGIN=1 set. 0 done; else 1 with the reason (freed by gt_input_free). */
GT_API int gt_system_login_set(int enabled, char **reason)
{
    if (reason) *reason = NULL;
    char *path = login_item_path(), *slash = path ? strrchr(path, '/') : NULL;
    if (!path) {
        if (reason) *reason = strdup("There is no home folder to keep the login item in.");
        return 1;
    }
    int failed = 0;
    if (!enabled) {
        failed = unlink(path) != 0 && errno != ENOENT;
    } else {
        /* mkdir -p of the autostart folder. */
        for (char *p = path + 1; p <= slash; p++)
            if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
        char args[65536], absolute[4096];
        int fd = open("/proc/self/cmdline", O_RDONLY);
        ssize_t n = fd < 0 ? -1 : read(fd, args, sizeof args - 1);
        if (fd >= 0) close(fd);
        FILE *f = n > 0 ? fopen(path, "w") : NULL;
        if (f) {
            args[n] = 0;
            fputs("[Desktop Entry]\nType=Application\nName=GenieTake\nExec=env GENIETAKE_OPENED_AT_LOGIN=1 ", f);
            ssize_t at = 0;
            for (int i = 0; at < n; i++, at += (ssize_t)strlen(args + at) + 1) {
                const char *arg = i == 0 && realpath("/proc/self/exe", absolute) ? absolute
                                : i > 0 && access(args + at, F_OK) == 0 && realpath(args + at, absolute) ? absolute : args + at;
                if (i > 0) fputc(' ', f);
                exec_argument(f, arg);
            }
            fputs("\nX-GNOME-Autostart-enabled=true\n", f);
            failed = fclose(f) != 0;
        } else {
            failed = 1;
        }
    }
    if (failed && reason) *reason = gt_strdupf("Could not %s %s: %s", enabled ? "write" : "remove", path, strerror(errno));
    free(path);
    return failed;
}
