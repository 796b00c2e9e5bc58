/*
 * media.c - libGenieTakeMac stand-in: video files, pictures and the edit plan.
 *
 * A stand-in for the macOS host bridge, for running and testing on Linux/X11. Where the host
 * encodes and decodes with its media frameworks, this file writes and reads frames in one plain
 * uncompressed container, YUV4MPEG2 (Y4M, 4:2:0), whatever the file's name; other files are refused
 * with a message the callers show. Sound is neither read nor written.
 * - clips: gt_encode_* (NV12 in) and gt_decode_* (1920x1080 NV12 out);
 * - the edit plan (EditPlan JSON: base pieces, layer lanes; sound lanes are ignored) composed per
 *   frame for the player (BGRA pictures to a callback on its own thread), the export (at the size
 *   asked for; bit rates mean nothing uncompressed, so only a smaller size makes a smaller copy) and
 *   the blur (NV12 frames to the caller's callback, which may change them, then written);
 * - probe and thumbnail (PNG), JPEG for screen pictures (libjpeg).
 */
#include "gt.h"

#include <ctype.h>
#include <errno.h>
#include <jpeglib.h>
#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define CLIP_W 1920
#define CLIP_H 1080

static const char *base_name(const char *path)
{
    const char *s = path ? strrchr(path, '/') : NULL;
    return s ? s + 1 : path ? path : "";
}

/* ---------------------------------------------------------------- I420 frames */

typedef struct {
    int w, h, cw, ch;
    uint8_t *y, *u, *v; /* one block: y, then u, then v */
} i420;

static int i420_alloc(i420 *f, int w, int h)
{
    f->w = w;
    f->h = h;
    f->cw = (w + 1) / 2;
    f->ch = (h + 1) / 2;
    f->y = malloc((size_t)w * h + 2 * (size_t)f->cw * f->ch);
    if (!f->y) return 0;
    f->u = f->y + (size_t)w * h;
    f->v = f->u + (size_t)f->cw * f->ch;
    return 1;
}

static void i420_free(i420 *f)
{
    free(f->y);
    f->y = f->u = f->v = NULL;
}

static void i420_black(i420 *f)
{
    memset(f->y, 16, (size_t)f->w * f->h);
    memset(f->u, 128, 2 * (size_t)f->cw * f->ch);
}

static uint8_t clamp255(int x) { return (uint8_t)(x < 0 ? 0 : x > 255 ? 255 : x); }

void gt_bgra_to_i420(const uint8_t *bgra, int stride, int w, int h, uint8_t *y, uint8_t *u, uint8_t *v)
{
    int cw = (w + 1) / 2;
    for (int r = 0; r < h; r++) {
        const uint8_t *p = bgra + (size_t)r * stride;
        for (int c = 0; c < w; c++, p += 4)
            y[(size_t)r * w + c] = (uint8_t)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16);
    }
    for (int r = 0; r < (h + 1) / 2; r++) {
        for (int c = 0; c < cw; c++) {
            /* The average of the (up to) four pixels the chroma sample covers. */
            int sr = 0, sg = 0, sb = 0, n = 0;
            for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++) {
                    int py = 2 * r + dy, px = 2 * c + dx;
                    if (py >= h || px >= w) continue;
                    const uint8_t *p = bgra + (size_t)py * stride + (size_t)px * 4;
                    sb += p[0], sg += p[1], sr += p[2], n++;
                }
            sr /= n, sg /= n, sb /= n;
            u[(size_t)r * cw + c] = clamp255(((-38 * sr - 74 * sg + 112 * sb + 128) >> 8) + 128);
            v[(size_t)r * cw + c] = clamp255(((112 * sr - 94 * sg - 18 * sb + 128) >> 8) + 128);
        }
    }
}

static void i420_to_bgra(const i420 *f, uint8_t *bgra, int stride)
{
    for (int r = 0; r < f->h; r++) {
        uint8_t *p = bgra + (size_t)r * stride;
        const uint8_t *ys = f->y + (size_t)r * f->w;
        const uint8_t *us = f->u + (size_t)(r / 2) * f->cw, *vs = f->v + (size_t)(r / 2) * f->cw;
        for (int c = 0; c < f->w; c++, p += 4) {
            int C = ys[c] - 16, D = us[c / 2] - 128, E = vs[c / 2] - 128;
            p[2] = clamp255((298 * C + 409 * E + 128) >> 8);
            p[1] = clamp255((298 * C - 100 * D - 208 * E + 128) >> 8);
            p[0] = clamp255((298 * C + 516 * D + 128) >> 8);
            p[3] = 255;
        }
    }
}

/* NV12 out (tight planes of an even-sized frame) and back. */
static void i420_to_nv12(const i420 *f, uint8_t *y, int ys, uint8_t *uv, int uvs)
{
    for (int r = 0; r < f->h; r++) memcpy(y + (size_t)r * ys, f->y + (size_t)r * f->w, (size_t)f->w);
    for (int r = 0; r < f->ch; r++) {
        uint8_t *d = uv + (size_t)r * uvs;
        for (int c = 0; c < f->cw; c++) {
            d[2 * c] = f->u[(size_t)r * f->cw + c];
            d[2 * c + 1] = f->v[(size_t)r * f->cw + c];
        }
    }
}

static void nv12_to_i420(const uint8_t *y, int ys, const uint8_t *uv, int uvs, i420 *f)
{
    for (int r = 0; r < f->h; r++) memcpy(f->y + (size_t)r * f->w, y + (size_t)r * ys, (size_t)f->w);
    for (int r = 0; r < f->ch; r++) {
        const uint8_t *s = uv + (size_t)r * uvs;
        for (int c = 0; c < f->cw; c++) {
            f->u[(size_t)r * f->cw + c] = s[2 * c];
            f->v[(size_t)r * f->cw + c] = s[2 * c + 1];
        }
    }
}

void gt_scale_bgra(const uint8_t *src, int sw, int sh, int sstride, uint8_t *dst, int dw, int dh, int dstride)
{
    for (int r = 0; r < dh; r++) {
        const uint32_t *s = (const uint32_t *)(src + (size_t)((int64_t)r * sh / dh) * sstride);
        uint32_t *d = (uint32_t *)(dst + (size_t)r * dstride);
        for (int c = 0; c < dw; c++) d[c] = s[(int64_t)c * sw / dw];
    }
}

/* One plane of src scaled into the rectangle (x, y, w, h) of dst, blended by alpha (0..256). */
static void plane_draw(uint8_t *dst, int dw, int dh, const uint8_t *src, int sw, int sh, int x, int y, int w, int h, int alpha)
{
    if (w <= 0 || h <= 0) return;
    for (int r = y < 0 ? 0 : y; r < y + h && r < dh; r++) {
        const uint8_t *s = src + (size_t)((int64_t)(r - y) * sh / h) * sw;
        uint8_t *d = dst + (size_t)r * dw;
        for (int c = x < 0 ? 0 : x; c < x + w && c < dw; c++) {
            int v = s[(int64_t)(c - x) * sw / w];
            d[c] = alpha >= 256 ? (uint8_t)v : (uint8_t)(d[c] + (((v - d[c]) * alpha) >> 8));
        }
    }
}

static void i420_draw(i420 *dst, const i420 *src, int x, int y, int w, int h, double opacity)
{
    int alpha = (int)lround((opacity < 0 ? 0 : opacity > 1 ? 1 : opacity) * 256);
    if (alpha <= 0) return;
    plane_draw(dst->y, dst->w, dst->h, src->y, src->w, src->h, x, y, w, h, alpha);
    int cx = x >> 1, cy = y >> 1, cw = (x + w + 1) / 2 - cx, ch = (y + h + 1) / 2 - cy;
    plane_draw(dst->u, dst->cw, dst->ch, src->u, src->cw, src->ch, cx, cy, cw, ch, alpha);
    plane_draw(dst->v, dst->cw, dst->ch, src->v, src->cw, src->ch, cx, cy, cw, ch, alpha);
}

/* src fitted whole into (x, y, w, h), centred, keeping its aspect. */
static void i420_fit(i420 *dst, const i420 *src, int x, int y, int w, int h, double opacity)
{
    if (src->w <= 0 || src->h <= 0) return;
    double s = fmin((double)w / src->w, (double)h / src->h);
    int fw = (int)lround(src->w * s), fh = (int)lround(src->h * s);
    i420_draw(dst, src, x + (w - fw) / 2, y + (h - fh) / 2, fw, fh, opacity);
}

/* ---------------------------------------------------------------- Y4M */

struct gt_y4m_writer {
    FILE *f;
    char *path;
    int w, h;
    size_t frame_bytes;
    uint8_t *last; /* the last frame written, repeated into gaps */
    int64_t frames;
    int failed;
};

gt_y4m_writer *gt_y4m_create(const char *path, int w, int h, double fps, char *err, int cap)
{
    if (!path || w <= 0 || h <= 0 || !(fps > 0)) {
        gt_message(err, cap, "Cannot write a %dx%d video at %g frames a second.", w, h, fps);
        return NULL;
    }
    gt_y4m_writer *wr = calloc(1, sizeof *wr);
    if (!wr) return NULL;
    wr->w = w;
    wr->h = h;
    wr->frame_bytes = (size_t)w * h + 2 * (size_t)((w + 1) / 2) * ((h + 1) / 2);
    wr->path = strdup(path);
    wr->last = malloc(wr->frame_bytes);
    wr->f = fopen(path, "wb");
    if (!wr->f || !wr->path || !wr->last) {
        gt_message(err, cap, "Cannot write %s: %s", base_name(path), strerror(errno));
        if (wr->f) fclose(wr->f), unlink(path);
        free(wr->path), free(wr->last), free(wr);
        return NULL;
    }
    long long num = llround(fps), den = 1;
    if (fabs(fps - (double)num) > 1e-6) num = llround(fps * 1000), den = 1000;
    fprintf(wr->f, "YUV4MPEG2 W%d H%d F%lld:%lld Ip A1:1 C420jpeg\n", w, h, num, den);
    return wr;
}

static int y4m_write_frame(gt_y4m_writer *wr, const uint8_t *data, char *err, int cap)
{
    if (fputs("FRAME\n", wr->f) < 0 || fwrite(data, 1, wr->frame_bytes, wr->f) != wr->frame_bytes) {
        wr->failed = 1;
        gt_message(err, cap, "Writing %s failed: %s", base_name(wr->path), strerror(errno));
        return 0;
    }
    wr->frames++;
    return 1;
}

int gt_y4m_put_i420(gt_y4m_writer *wr, const uint8_t *y, const uint8_t *u, const uint8_t *v, int64_t index, char *err, int cap)
{
    if (!wr || wr->failed) {
        gt_message(err, cap, "The video is no longer being written.");
        return 0;
    }
    if (index < wr->frames) return 1; /* late: that frame's time is already written */
    size_t ys = (size_t)wr->w * wr->h, cs = (size_t)((wr->w + 1) / 2) * ((wr->h + 1) / 2);
    if (wr->frames > 0)
        while (wr->frames < index)
            if (!y4m_write_frame(wr, wr->last, err, cap)) return 0;
    memcpy(wr->last, y, ys);
    memcpy(wr->last + ys, u, cs);
    memcpy(wr->last + ys + cs, v, cs);
    /* The first frame also stands for any frames before it. */
    while (wr->frames < index)
        if (!y4m_write_frame(wr, wr->last, err, cap)) return 0;
    return y4m_write_frame(wr, wr->last, err, cap);
}

int64_t gt_y4m_frames(gt_y4m_writer *wr) { return wr ? wr->frames : 0; }

int gt_y4m_close(gt_y4m_writer *wr, int remove_file, char *err, int cap)
{
    if (!wr) return 0;
    int ok = !wr->failed;
    if (fclose(wr->f) != 0 && ok) {
        ok = 0;
        gt_message(err, cap, "Writing %s failed: %s", base_name(wr->path), strerror(errno));
    }
    if (remove_file) unlink(wr->path);
    free(wr->path);
    free(wr->last);
    free(wr);
    return ok;
}

typedef struct {
    FILE *f;
    int w, h;
    double fps;
    size_t frame_bytes;
    off_t *offsets;
    int64_t count, next;
} y4m_reader;

static void y4m_close(y4m_reader *rd)
{
    if (!rd) return;
    if (rd->f) fclose(rd->f);
    free(rd->offsets);
    free(rd);
}

/* Opens a Y4M file and finds its frames. */
static y4m_reader *y4m_open(const char *path, char *err, int cap)
{
    char line[4096];
    const char *name = base_name(path);
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) {
        gt_message(err, cap, "%s cannot be opened: %s", name, path ? strerror(errno) : "no file");
        return NULL;
    }
    if (!fgets(line, sizeof line, f) || strncmp(line, "YUV4MPEG2 ", 10) != 0 || !strchr(line, '\n')) {
        fclose(f);
        gt_message(err, cap, "%s is not in a format this build reads: only uncompressed YUV4MPEG2 video.", name);
        return NULL;
    }
    y4m_reader *rd = calloc(1, sizeof *rd);
    if (!rd) { fclose(f); return NULL; }
    rd->f = f;
    rd->fps = 30;
    const char *chroma = "420jpeg";
    char cbuf[32] = "";
    for (char *tok = strtok(line + 10, " \n"); tok; tok = strtok(NULL, " \n")) {
        long n, d;
        if (tok[0] == 'W') rd->w = atoi(tok + 1);
        else if (tok[0] == 'H') rd->h = atoi(tok + 1);
        else if (tok[0] == 'F' && sscanf(tok + 1, "%ld:%ld", &n, &d) == 2 && n > 0 && d > 0) rd->fps = (double)n / d;
        else if (tok[0] == 'C') snprintf(cbuf, sizeof cbuf, "%s", tok + 1), chroma = cbuf;
    }
    if (rd->w <= 0 || rd->h <= 0 || strncmp(chroma, "420", 3) != 0) {
        gt_message(err, cap, "%s is YUV4MPEG2 this build does not read (%dx%d, C%s): only 4:2:0 video.", name, rd->w, rd->h, chroma);
        y4m_close(rd);
        return NULL;
    }
    rd->frame_bytes = (size_t)rd->w * rd->h + 2 * (size_t)((rd->w + 1) / 2) * ((rd->h + 1) / 2);
    struct stat st;
    fstat(fileno(f), &st);
    int64_t cap_frames = 0;
    for (;;) {
        if (!fgets(line, sizeof line, f) || strncmp(line, "FRAME", 5) != 0) break;
        while (!strchr(line, '\n'))
            if (!fgets(line, sizeof line, f)) break;
        off_t at = ftello(f);
        if (at < 0 || at + (off_t)rd->frame_bytes > st.st_size) break; /* a cut-off last frame */
        if (rd->count == cap_frames) {
            off_t *grown = realloc(rd->offsets, (size_t)(cap_frames = cap_frames ? cap_frames * 2 : 256) * sizeof(off_t));
            if (!grown) break;
            rd->offsets = grown;
        }
        rd->offsets[rd->count++] = at;
        if (fseeko(f, (off_t)rd->frame_bytes, SEEK_CUR) != 0) break;
    }
    return rd;
}

/* Reads frame index into f (sized w x h). */
static int y4m_read(y4m_reader *rd, int64_t index, i420 *f, char *err, int cap)
{
    if (index < 0 || index >= rd->count) return 0;
    if (fseeko(rd->f, rd->offsets[index], SEEK_SET) != 0 || fread(f->y, 1, rd->frame_bytes, rd->f) != rd->frame_bytes) {
        gt_message(err, cap, "Reading frame %lld failed: %s", (long long)index, strerror(errno));
        return -1;
    }
    rd->next = index + 1;
    return 1;
}

/* ---------------------------------------------------------------- clips: encode */

typedef struct {
    gt_y4m_writer *wr;
    i420 frame;
} encoder;

/* A clip writer: w x h NV12 frames at fps. 0 = failed (message in error). */
GT_API intptr_t gt_encode_open(const char *path, int width, int height, double fps, int bitrate, char *error, int capacity)
{
    (void)bitrate; /* uncompressed */
    if (width <= 0 || height <= 0 || (width | height) & 1) {
        gt_message(error, capacity, "Cannot record a %dx%d clip.", width, height);
        return 0;
    }
    encoder *e = calloc(1, sizeof *e);
    if (!e) return 0;
    if (!i420_alloc(&e->frame, width, height) || !(e->wr = gt_y4m_create(path, width, height, fps, error, capacity))) {
        i420_free(&e->frame);
        free(e);
        return 0;
    }
    return (intptr_t)e;
}

/* Appends NV12 frame number index: 1 ok, 0 failed. */
GT_API int gt_encode_append(intptr_t handle, const uint8_t *y, int y_stride, const uint8_t *uv, int uv_stride, int64_t index, char *error, int capacity)
{
    encoder *e = (encoder *)handle;
    if (!e || !y || !uv || index < 0) {
        gt_message(error, capacity, "No clip is being written.");
        return 0;
    }
    nv12_to_i420(y, y_stride, uv, uv_stride, &e->frame);
    return gt_y4m_put_i420(e->wr, e->frame.y, e->frame.u, e->frame.v, index, error, capacity);
}

/* Finishes the file: 1 written, 0 failed. */
GT_API int gt_encode_finish(intptr_t handle, char *error, int capacity)
{
    encoder *e = (encoder *)handle;
    if (!e) return 0;
    int64_t frames = gt_y4m_frames(e->wr);
    int ok = gt_y4m_close(e->wr, frames == 0, error, capacity);
    if (ok && frames == 0) {
        ok = 0;
        gt_message(error, capacity, "No frames were recorded.");
    }
    i420_free(&e->frame);
    free(e);
    return ok;
}

GT_API void gt_encode_cancel(intptr_t handle)
{
    encoder *e = (encoder *)handle;
    if (!e) return;
    gt_y4m_close(e->wr, 1, NULL, 0);
    i420_free(&e->frame);
    free(e);
}

/* ---------------------------------------------------------------- clips: decode */

typedef struct {
    y4m_reader *rd;
    i420 src, out;
} decoder;

GT_API intptr_t gt_decode_open(const char *path, char *error, int capacity)
{
    decoder *d = calloc(1, sizeof *d);
    if (!d) return 0;
    if (!(d->rd = y4m_open(path, error, capacity)) || !i420_alloc(&d->src, d->rd->w, d->rd->h) || !i420_alloc(&d->out, CLIP_W, CLIP_H)) {
        y4m_close(d->rd);
        i420_free(&d->src);
        free(d);
        return 0;
    }
    return (intptr_t)d;
}

/* The next frame as 1920x1080 NV12 (tight) in destination: 1 a frame, 0 the end, -1 failed. */
GT_API int gt_decode_read(intptr_t handle, uint8_t *destination, char *error, int capacity)
{
    decoder *d = (decoder *)handle;
    if (!d || !destination) {
        gt_message(error, capacity, "No clip is open.");
        return -1;
    }
    if (d->rd->next >= d->rd->count) return 0;
    int r = y4m_read(d->rd, d->rd->next, &d->src, error, capacity);
    if (r <= 0) return r < 0 ? -1 : 0;
    if (d->src.w == CLIP_W && d->src.h == CLIP_H) {
        i420_to_nv12(&d->src, destination, CLIP_W, destination + CLIP_W * CLIP_H, CLIP_W);
    } else {
        i420_black(&d->out);
        i420_fit(&d->out, &d->src, 0, 0, CLIP_W, CLIP_H, 1);
        i420_to_nv12(&d->out, destination, CLIP_W, destination + CLIP_W * CLIP_H, CLIP_W);
    }
    return 1;
}

GT_API void gt_decode_close(intptr_t handle)
{
    decoder *d = (decoder *)handle;
    if (!d) return;
    y4m_close(d->rd);
    i420_free(&d->src);
    i420_free(&d->out);
    free(d);
}

/* ---------------------------------------------------------------- PNG and JPEG */

static uint32_t crc_table[256];

static uint32_t crc32_of(uint32_t crc, const uint8_t *p, size_t n)
{
    if (!crc_table[1])
        for (uint32_t i = 0; i < 256; i++) {
            uint32_t c = i;
            for (int k = 0; k < 8; k++) c = c & 1 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            crc_table[i] = c;
        }
    crc ^= 0xFFFFFFFFu;
    while (n--) crc = crc_table[(crc ^ *p++) & 0xFF] ^ (crc >> 8);
    return crc ^ 0xFFFFFFFFu;
}

static uint8_t *be32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)(v >> 24), p[1] = (uint8_t)(v >> 16), p[2] = (uint8_t)(v >> 8), p[3] = (uint8_t)v;
    return p + 4;
}

static uint8_t *png_chunk(uint8_t *p, const char *type, const uint8_t *data, size_t n)
{
    p = be32(p, (uint32_t)n);
    uint8_t *start = p;
    memcpy(p, type, 4);
    if (n) memcpy(p + 4, data, n);
    p += 4 + n;
    return be32(p, crc32_of(0, start, n + 4));
}

/* BGRA rows as an RGB PNG (stored, uncompressed deflate blocks). */
static uint8_t *png_encode(const uint8_t *bgra, int w, int h, int stride, int *length)
{
    size_t raw = (size_t)h * (1 + 3 * (size_t)w), blocks = raw / 65535 + 1;
    size_t z = 2 + raw + 5 * blocks + 4;
    uint8_t *data = malloc(raw), *zl = malloc(z), *out = malloc(8 + 25 + 12 + z + 12);
    if (!data || !zl || !out) { free(data), free(zl), free(out); return NULL; }
    uint8_t *q = data;
    for (int r = 0; r < h; r++) {
        const uint8_t *s = bgra + (size_t)r * stride;
        *q++ = 0;
        for (int c = 0; c < w; c++, s += 4) *q++ = s[2], *q++ = s[1], *q++ = s[0];
    }
    uint8_t *p = zl;
    *p++ = 0x78, *p++ = 0x01;
    uint32_t a = 1, b = 0;
    for (size_t i = 0; i < raw; i++) a = (a + data[i]) % 65521, b = (b + a) % 65521;
    for (size_t off = 0; off < raw || off == 0; off += 65535) {
        size_t n = raw - off < 65535 ? raw - off : 65535;
        *p++ = off + n >= raw ? 1 : 0;
        *p++ = (uint8_t)n, *p++ = (uint8_t)(n >> 8), *p++ = (uint8_t)~n, *p++ = (uint8_t)(~n >> 8);
        memcpy(p, data + off, n);
        p += n;
        if (raw == 0) break;
    }
    p = be32(p, (b << 16) | a);
    uint8_t ihdr[13];
    be32(ihdr, (uint32_t)w), be32(ihdr + 4, (uint32_t)h);
    ihdr[8] = 8, ihdr[9] = 2, ihdr[10] = ihdr[11] = ihdr[12] = 0;
    uint8_t *o = out;
    memcpy(o, "\x89PNG\r\n\x1a\n", 8);
    o = png_chunk(o + 8, "IHDR", ihdr, 13);
    o = png_chunk(o, "IDAT", zl, (size_t)(p - zl));
    o = png_chunk(o, "IEND", NULL, 0);
    *length = (int)(o - out);
    free(data);
    free(zl);
    return out;
}

/* BGRA to JPEG at quality 0..1 (freed by gt_screen_free); NULL when it cannot be made. */
GT_API uint8_t *gt_screen_jpeg(const uint8_t *bgra, int width, int height, int stride, double quality, int *length)
{
    if (!bgra || width <= 0 || height <= 0 || stride < width * 4 || !length) return NULL;
    struct jpeg_compress_struct cinfo;
    struct jpeg_error_mgr jerr;
    unsigned char *mem = NULL;
    unsigned long size = 0;
    uint8_t *row = malloc((size_t)width * 3);
    if (!row) return NULL;
    cinfo.err = jpeg_std_error(&jerr);
    jpeg_create_compress(&cinfo);
    jpeg_mem_dest(&cinfo, &mem, &size);
    cinfo.image_width = (JDIMENSION)width;
    cinfo.image_height = (JDIMENSION)height;
    cinfo.input_components = 3;
    cinfo.in_color_space = JCS_RGB;
    jpeg_set_defaults(&cinfo);
    jpeg_set_quality(&cinfo, (int)lround(fmax(0, fmin(1, quality)) * 100), TRUE);
    jpeg_start_compress(&cinfo, TRUE);
    while (cinfo.next_scanline < cinfo.image_height) {
        const uint8_t *s = bgra + (size_t)cinfo.next_scanline * stride;
        for (int c = 0; c < width; c++) row[3 * c] = s[4 * c + 2], row[3 * c + 1] = s[4 * c + 1], row[3 * c + 2] = s[4 * c];
        JSAMPROW rows[1] = {row};
        jpeg_write_scanlines(&cinfo, rows, 1);
    }
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    free(row);
    uint8_t *out = malloc(size ? size : 1);
    if (out && size) memcpy(out, mem, size);
    free(mem);
    if (out) *length = (int)size;
    return out;
}

/* ---------------------------------------------------------------- JSON */

enum { J_NULL, J_BOOL, J_NUM, J_STR, J_ARR, J_OBJ };

typedef struct jv {
    int type, count;
    double num;
    char *str;
    struct jv *items; /* array items or object values */
    char **keys;
} jv;

typedef struct {
    const char *p;
    int depth;
} jparser;

static void jv_free(jv *v)
{
    for (int i = 0; i < v->count; i++) {
        jv_free(&v->items[i]);
        if (v->keys) free(v->keys[i]);
    }
    free(v->items);
    free(v->keys);
    free(v->str);
}

static void jskip(jparser *j)
{
    while (*j->p == ' ' || *j->p == '\t' || *j->p == '\n' || *j->p == '\r') j->p++;
}

static char *jstring(jparser *j)
{
    if (*j->p != '"') return NULL;
    j->p++;
    size_t cap = 32, n = 0;
    char *s = malloc(cap);
    while (s && *j->p && *j->p != '"') {
        if (n + 8 > cap) {
            char *grown = realloc(s, cap *= 2);
            if (!grown) { free(s); return NULL; }
            s = grown;
        }
        unsigned c = (unsigned char)*j->p++;
        if (c != '\\') { s[n++] = (char)c; continue; }
        c = (unsigned char)*j->p++;
        switch (c) {
        case 'b': s[n++] = '\b'; break;
        case 'f': s[n++] = '\f'; break;
        case 'n': s[n++] = '\n'; break;
        case 'r': s[n++] = '\r'; break;
        case 't': s[n++] = '\t'; break;
        case 'u': {
            unsigned cp = 0;
            for (int k = 0; k < 4; k++, j->p++) {
                if (!isxdigit((unsigned char)*j->p)) { free(s); return NULL; }
                cp = cp * 16 + (unsigned)(isdigit((unsigned char)*j->p) ? *j->p - '0' : (tolower((unsigned char)*j->p) - 'a' + 10));
            }
            if (cp >= 0xD800 && cp < 0xDC00 && j->p[0] == '\\' && j->p[1] == 'u' && isxdigit((unsigned char)j->p[2]) &&
                isxdigit((unsigned char)j->p[3]) && isxdigit((unsigned char)j->p[4]) && isxdigit((unsigned char)j->p[5])) {
                unsigned lo = (unsigned)strtoul((char[]){j->p[2], j->p[3], j->p[4], j->p[5], 0}, NULL, 16);
                if (lo >= 0xDC00 && lo < 0xE000) cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00), j->p += 6;
            }
            if (cp < 0x80) s[n++] = (char)cp;
            else if (cp < 0x800) s[n++] = (char)(0xC0 | cp >> 6), s[n++] = (char)(0x80 | (cp & 0x3F));
            else if (cp < 0x10000) s[n++] = (char)(0xE0 | cp >> 12), s[n++] = (char)(0x80 | ((cp >> 6) & 0x3F)), s[n++] = (char)(0x80 | (cp & 0x3F));
            else s[n++] = (char)(0xF0 | cp >> 18), s[n++] = (char)(0x80 | ((cp >> 12) & 0x3F)), s[n++] = (char)(0x80 | ((cp >> 6) & 0x3F)), s[n++] = (char)(0x80 | (cp & 0x3F));
            break;
        }
        default:
            if (!c) { free(s); return NULL; }
            s[n++] = (char)c; /* \" \\ \/ */
        }
    }
    if (!s || *j->p != '"') { free(s); return NULL; }
    j->p++;
    s[n] = 0;
    return s;
}

static int jvalue(jparser *j, jv *v)
{
    memset(v, 0, sizeof *v);
    jskip(j);
    if (++j->depth > 64) return 0;
    int ok = 1;
    if (*j->p == '{' || *j->p == '[') {
        int obj = *j->p++ == '{';
        v->type = obj ? J_OBJ : J_ARR;
        int cap = 0;
        jskip(j);
        if (*j->p == (obj ? '}' : ']')) j->p++;
        else
            for (;;) {
                if (v->count == cap) {
                    cap = cap ? cap * 2 : 8;
                    jv *items = realloc(v->items, (size_t)cap * sizeof *items);
                    char **keys = obj ? realloc(v->keys, (size_t)cap * sizeof *keys) : NULL;
                    if (items) v->items = items;
                    if (keys) v->keys = keys;
                    if (!items || (obj && !keys)) { ok = 0; break; }
                }
                char *key = NULL;
                if (obj) {
                    jskip(j);
                    if (!(key = jstring(j))) { ok = 0; break; }
                    jskip(j);
                    if (*j->p++ != ':') { free(key); ok = 0; break; }
                    v->keys[v->count] = key;
                }
                if (!jvalue(j, &v->items[v->count])) { jv_free(&v->items[v->count]); free(key); ok = 0; break; }
                v->count++;
                jskip(j);
                if (*j->p == ',') { j->p++; continue; }
                if (*j->p++ != (obj ? '}' : ']')) ok = 0;
                break;
            }
    } else if (*j->p == '"') {
        v->type = J_STR;
        ok = (v->str = jstring(j)) != NULL;
    } else if (!strncmp(j->p, "true", 4) || !strncmp(j->p, "false", 5)) {
        v->type = J_BOOL;
        v->num = *j->p == 't';
        j->p += *j->p == 't' ? 4 : 5;
    } else if (!strncmp(j->p, "null", 4)) {
        j->p += 4;
    } else {
        char *end;
        v->type = J_NUM;
        v->num = strtod(j->p, &end);
        ok = end != j->p;
        j->p = end;
    }
    j->depth--;
    return ok;
}

static const jv *jget(const jv *o, const char *key)
{
    if (!o || o->type != J_OBJ) return NULL;
    for (int i = 0; i < o->count; i++)
        if (!strcasecmp(o->keys[i], key)) return &o->items[i];
    return NULL;
}

static double jnum(const jv *o, const char *key, double fallback)
{
    const jv *v = jget(o, key);
    return v && v->type == J_NUM ? v->num : fallback;
}

/* ---------------------------------------------------------------- the edit plan */

typedef struct {
    double start, in, length, x, y, w, h, opacity;
    int source; /* index into plan sources, -1 for no picture (a gap or text) */
} piece;

typedef struct {
    piece *pieces;
    int count;
} lane;

typedef struct {
    y4m_reader *rd;
    i420 frame;
    int64_t held; /* the frame index in frame, -1 for none */
    char *path;
} source;

typedef struct {
    int w, h;
    double length;
    lane base;
    lane *layers;
    int layer_count;
    source *sources;
    int source_count;
} plan;

static void plan_free(plan *p)
{
    if (!p) return;
    free(p->base.pieces);
    for (int i = 0; i < p->layer_count; i++) free(p->layers[i].pieces);
    free(p->layers);
    for (int i = 0; i < p->source_count; i++) {
        y4m_close(p->sources[i].rd);
        i420_free(&p->sources[i].frame);
        free(p->sources[i].path);
    }
    free(p->sources);
    free(p);
}

/* The source for path, opened once per plan; -1 with the message when it cannot be read. */
static int plan_source(plan *p, const char *path, char *err, int cap)
{
    for (int i = 0; i < p->source_count; i++)
        if (!strcmp(p->sources[i].path, path)) return i;
    source *grown = realloc(p->sources, (size_t)(p->source_count + 1) * sizeof *grown);
    if (!grown) return -1;
    p->sources = grown;
    source *s = &p->sources[p->source_count];
    memset(s, 0, sizeof *s);
    s->held = -1;
    if (!(s->rd = y4m_open(path, err, cap))) return -1;
    if (!i420_alloc(&s->frame, s->rd->w, s->rd->h) || !(s->path = strdup(path))) {
        y4m_close(s->rd);
        i420_free(&s->frame);
        return -1;
    }
    return p->source_count++;
}

static int plan_lane(plan *p, const jv *arr, lane *out, int layer, char *err, int cap)
{
    memset(out, 0, sizeof *out);
    if (!arr || arr->type != J_ARR) return 1;
    out->pieces = calloc((size_t)arr->count + 1, sizeof(piece));
    if (!out->pieces) return 0;
    for (int i = 0; i < arr->count; i++) {
        const jv *o = &arr->items[i];
        piece *pc = &out->pieces[out->count++];
        pc->start = jnum(o, "start", 0);
        pc->in = jnum(o, "in", 0);
        pc->length = jnum(o, "length", 0);
        pc->x = jnum(o, "x", 0), pc->y = jnum(o, "y", 0), pc->w = jnum(o, "width", 0), pc->h = jnum(o, "height", 0);
        pc->opacity = jnum(o, "opacity", 1);
        pc->source = -1;
        const jv *path = jget(o, "path");
        if (!path || path->type != J_STR) continue; /* a gap: black */
        struct stat st;
        /* A layer piece whose path names no file carries text, which is not drawn here. */
        if (layer && stat(path->str, &st) != 0) continue;
        if ((pc->source = plan_source(p, path->str, err, cap)) < 0) return 0;
    }
    return 1;
}

static plan *plan_load(const char *json, char *err, int cap)
{
    jparser j = {json ? json : "", 0};
    jv root;
    if (!jvalue(&j, &root) || root.type != J_OBJ) {
        jv_free(&root);
        gt_message(err, cap, "The edit plan could not be read.");
        return NULL;
    }
    plan *p = calloc(1, sizeof *p);
    int ok = p != NULL;
    if (ok) {
        p->w = (int)jnum(&root, "width", 0);
        p->h = (int)jnum(&root, "height", 0);
        p->length = jnum(&root, "length", 0);
        ok = plan_lane(p, jget(&root, "base"), &p->base, 0, err, cap);
        const jv *layers = jget(&root, "layers");
        if (ok && layers && layers->type == J_ARR && layers->count > 0) {
            ok = (p->layers = calloc((size_t)layers->count, sizeof(lane))) != NULL;
            for (int i = 0; ok && i < layers->count; i++, p->layer_count++)
                ok = plan_lane(p, &layers->items[i], &p->layers[i], 1, err, cap);
        }
        if (ok && (p->w <= 0 || p->h <= 0)) {
            /* No frame size: the first picture's. */
            p->w = p->source_count ? p->sources[0].rd->w : CLIP_W;
            p->h = p->source_count ? p->sources[0].rd->h : CLIP_H;
        }
    }
    jv_free(&root);
    if (!ok) {
        plan_free(p);
        return NULL;
    }
    return p;
}

static const i420 *source_frame(plan *p, const piece *pc, double t)
{
    source *s = &p->sources[pc->source];
    if (s->rd->count == 0) return NULL;
    int64_t index = (int64_t)floor((pc->in + (t - pc->start)) * s->rd->fps + 1e-6);
    if (index < 0) index = 0;
    if (index >= s->rd->count) index = s->rd->count - 1;
    if (index != s->held) {
        if (y4m_read(s->rd, index, &s->frame, NULL, 0) != 1) return NULL;
        s->held = index;
    }
    return &s->frame;
}

static const piece *piece_at(const lane *l, double t, int last_wins_at_end, double length)
{
    const piece *found = NULL;
    for (int i = 0; i < l->count; i++) {
        const piece *pc = &l->pieces[i];
        if (t >= pc->start && t < pc->start + pc->length) found = pc;
        else if (last_wins_at_end && t >= length && t <= pc->start + pc->length + 1e-9) found = pc;
    }
    return found;
}

/* The plan's picture at time t, drawn into canvas (any size: the plan is scaled to it). */
static void plan_compose(plan *p, double t, i420 *canvas)
{
    i420_black(canvas);
    const piece *b = piece_at(&p->base, t, 1, p->length);
    const i420 *f;
    if (b && b->source >= 0 && (f = source_frame(p, b, t))) i420_fit(canvas, f, 0, 0, canvas->w, canvas->h, 1);
    double sx = (double)canvas->w / p->w, sy = (double)canvas->h / p->h;
    for (int i = 0; i < p->layer_count; i++) {
        const piece *pc = piece_at(&p->layers[i], t, 0, p->length);
        if (!pc || pc->source < 0 || !(f = source_frame(p, pc, t))) continue;
        if (pc->w > 0 && pc->h > 0)
            i420_draw(canvas, f, (int)lround(pc->x * sx), (int)lround(pc->y * sy), (int)lround(pc->w * sx), (int)lround(pc->h * sy), pc->opacity);
        else
            i420_fit(canvas, f, 0, 0, canvas->w, canvas->h, pc->opacity);
    }
}

GT_API void gt_edit_free(void *pointer) { free(pointer); }

/* ---------------------------------------------------------------- probe and thumbnail */

/* Measures a file: 1 accepted, else 0 with the reason in message. has_sound is always 0 here. */
GT_API int gt_edit_probe(const char *path, double *seconds, int *width, int *height, int *has_sound,
                         double *fps, int *rotation, char *message, int capacity)
{
    y4m_reader *rd = y4m_open(path, message, capacity);
    if (seconds) *seconds = 0;
    if (width) *width = 0;
    if (height) *height = 0;
    if (has_sound) *has_sound = 0;
    if (fps) *fps = 0;
    if (rotation) *rotation = 0;
    if (!rd) return 0;
    if (rd->count == 0) {
        gt_message(message, capacity, "%s holds no frames.", base_name(path));
        y4m_close(rd);
        return 0;
    }
    if (seconds) *seconds = rd->count / rd->fps;
    if (width) *width = rd->w;
    if (height) *height = rd->h;
    if (fps) *fps = rd->fps;
    y4m_close(rd);
    return 1;
}

/* The picture at seconds as PNG bytes (freed by gt_edit_free), fitted inside width x height. */
GT_API uint8_t *gt_edit_thumbnail(const char *path, double seconds, int width, int height, int *length, char *message, int capacity)
{
    y4m_reader *rd = y4m_open(path, message, capacity);
    if (length) *length = 0;
    if (!rd) return NULL;
    i420 f = {0};
    uint8_t *bgra = NULL, *scaled = NULL, *png = NULL;
    if (rd->count == 0) gt_message(message, capacity, "%s holds no frames.", base_name(path));
    else if (i420_alloc(&f, rd->w, rd->h) && (bgra = malloc((size_t)rd->w * rd->h * 4))) {
        int64_t index = (int64_t)floor(fmax(0, seconds) * rd->fps + 1e-6);
        if (index >= rd->count) index = rd->count - 1;
        if (y4m_read(rd, index, &f, message, capacity) == 1) {
            i420_to_bgra(&f, bgra, rd->w * 4);
            double s = 1;
            if (width > 0 && height > 0) s = fmin((double)width / rd->w, (double)height / rd->h);
            else if (width > 0) s = (double)width / rd->w;
            else if (height > 0) s = (double)height / rd->h;
            int tw = (int)fmax(1, lround(rd->w * s)), th = (int)fmax(1, lround(rd->h * s));
            if ((scaled = malloc((size_t)tw * th * 4))) {
                gt_scale_bgra(bgra, rd->w, rd->h, rd->w * 4, scaled, tw, th, tw * 4);
                int n = 0;
                if ((png = png_encode(scaled, tw, th, tw * 4, &n)) && length) *length = n;
            }
        }
    }
    if (!png && message && capacity > 0 && !message[0]) gt_message(message, capacity, "Out of memory.");
    free(bgra);
    free(scaled);
    i420_free(&f);
    y4m_close(rd);
    return png;
}

/* ---------------------------------------------------------------- edit player */

typedef void (*picture_callback)(uint8_t *bgra, int stride, int w, int h, void *context);

typedef struct {
    pthread_mutex_t lock, render_lock;
    pthread_cond_t wake;
    pthread_t thread;
    int quit, playing, muted;
    double position, origin, started;
    plan *plan;
    picture_callback on_picture;
    void *context;
    i420 canvas;
    uint8_t *bgra;
} player;

#define PLAYER_FPS 30.0

/* Draws the picture at t and hands it over. */
static void player_render(player *pl, double t)
{
    pthread_mutex_lock(&pl->render_lock);
    plan *p = pl->plan;
    if (p && pl->on_picture) {
        if (pl->canvas.w != p->w || pl->canvas.h != p->h) {
            i420_free(&pl->canvas);
            free(pl->bgra);
            pl->bgra = NULL;
            if (i420_alloc(&pl->canvas, p->w, p->h)) pl->bgra = malloc((size_t)p->w * p->h * 4);
            if (!pl->bgra) i420_free(&pl->canvas), pl->canvas.w = pl->canvas.h = 0;
        }
        if (pl->bgra) {
            plan_compose(p, t, &pl->canvas);
            i420_to_bgra(&pl->canvas, pl->bgra, p->w * 4);
            pl->on_picture(pl->bgra, p->w * 4, p->w, p->h, pl->context);
        }
    }
    pthread_mutex_unlock(&pl->render_lock);
}

static double player_clock(player *pl)
{
    if (!pl->playing) return pl->position;
    double t = pl->origin + (gt_now() - pl->started);
    return pl->plan && t > pl->plan->length ? pl->plan->length : t;
}

static void *player_run(void *arg)
{
    player *pl = arg;
    pthread_mutex_lock(&pl->lock);
    while (!pl->quit) {
        if (!pl->playing || !pl->plan) {
            pthread_cond_wait(&pl->wake, &pl->lock);
            continue;
        }
        double t = player_clock(pl);
        if (t >= pl->plan->length) {
            pl->position = pl->plan->length;
            pl->playing = 0;
        } else {
            pl->position = t;
        }
        pthread_mutex_unlock(&pl->lock);
        player_render(pl, t);
        pthread_mutex_lock(&pl->lock);
        /* Until the next frame's time, or sooner when paused, sought or freed. */
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_nsec += (long)(1e9 / PLAYER_FPS);
        if (until.tv_nsec >= 1000000000L) until.tv_sec++, until.tv_nsec -= 1000000000L;
        if (pl->playing && !pl->quit) pthread_cond_timedwait(&pl->wake, &pl->lock, &until);
    }
    pthread_mutex_unlock(&pl->lock);
    return NULL;
}

/* A player handing BGRA pictures to on_picture (from its own thread, and from seek and load). */
GT_API intptr_t gt_edit_player_new(picture_callback on_picture, void *context)
{
    player *pl = calloc(1, sizeof *pl);
    if (!pl) return 0;
    pthread_mutex_init(&pl->lock, NULL);
    pthread_mutex_init(&pl->render_lock, NULL);
    pthread_cond_init(&pl->wake, NULL);
    pl->on_picture = on_picture;
    pl->context = context;
    if (pthread_create(&pl->thread, NULL, player_run, pl) != 0) {
        free(pl);
        return 0;
    }
    return (intptr_t)pl;
}

/* Loads an EditPlan (NULL unloads): 1 loaded, else 0 with the reason in message. */
GT_API int gt_edit_player_load(intptr_t handle, const char *json, char *message, int capacity)
{
    player *pl = (player *)handle;
    if (message && capacity > 0) message[0] = 0;
    if (!pl) return 0;
    plan *p = NULL;
    if (json && !(p = plan_load(json, message, capacity))) return 0;
    pthread_mutex_lock(&pl->render_lock);
    pthread_mutex_lock(&pl->lock);
    plan *old = pl->plan;
    pl->plan = p;
    pl->playing = 0;
    pl->position = 0;
    pthread_mutex_unlock(&pl->lock);
    pthread_mutex_unlock(&pl->render_lock);
    plan_free(old);
    if (p) player_render(pl, 0);
    gt_message(message, capacity, "%s", p ? "loaded" : "nothing to play");
    return 1;
}

GT_API void gt_edit_player_play(intptr_t handle)
{
    player *pl = (player *)handle;
    if (!pl) return;
    pthread_mutex_lock(&pl->lock);
    if (pl->plan && pl->plan->length > 0 && !pl->playing) {
        if (pl->position >= pl->plan->length) pl->position = 0;
        pl->origin = pl->position;
        pl->started = gt_now();
        pl->playing = 1;
        pthread_cond_signal(&pl->wake);
    }
    pthread_mutex_unlock(&pl->lock);
}

GT_API void gt_edit_player_pause(intptr_t handle)
{
    player *pl = (player *)handle;
    if (!pl) return;
    pthread_mutex_lock(&pl->lock);
    if (pl->playing) {
        pl->position = player_clock(pl);
        pl->playing = 0;
        pthread_cond_signal(&pl->wake);
    }
    pthread_mutex_unlock(&pl->lock);
}

/* There is no sound to mute; the state is kept. */
GT_API void gt_edit_player_mute(intptr_t handle, int muted)
{
    player *pl = (player *)handle;
    if (pl) pl->muted = muted != 0;
}

/* Moves to seconds and shows that picture: 1 done, 0 nothing loaded. */
GT_API int gt_edit_player_seek(intptr_t handle, double seconds)
{
    player *pl = (player *)handle;
    if (!pl) return 0;
    pthread_mutex_lock(&pl->lock);
    if (!pl->plan) {
        pthread_mutex_unlock(&pl->lock);
        return 0;
    }
    double t = fmax(0, fmin(seconds, pl->plan->length));
    pl->position = t;
    if (pl->playing) pl->origin = t, pl->started = gt_now();
    pthread_cond_signal(&pl->wake);
    pthread_mutex_unlock(&pl->lock);
    player_render(pl, t);
    return 1;
}

GT_API void gt_edit_player_state(intptr_t handle, double *seconds, int *playing)
{
    player *pl = (player *)handle;
    double t = 0;
    int on = 0;
    if (pl) {
        pthread_mutex_lock(&pl->lock);
        t = player_clock(pl);
        on = pl->playing;
        pthread_mutex_unlock(&pl->lock);
    }
    if (seconds) *seconds = t;
    if (playing) *playing = on;
}

GT_API void gt_edit_player_free(intptr_t handle)
{
    player *pl = (player *)handle;
    if (!pl) return;
    pthread_mutex_lock(&pl->lock);
    pl->quit = 1;
    pthread_cond_signal(&pl->wake);
    pthread_mutex_unlock(&pl->lock);
    pthread_join(pl->thread, NULL);
    plan_free(pl->plan);
    i420_free(&pl->canvas);
    free(pl->bgra);
    pthread_mutex_destroy(&pl->lock);
    pthread_mutex_destroy(&pl->render_lock);
    pthread_cond_destroy(&pl->wake);
    free(pl);
}

/* ---------------------------------------------------------------- export and blur */

typedef int (*progress_callback)(double done, void *context);
typedef void (*frame_callback)(uint8_t *y, int y_stride, uint8_t *uv, int uv_stride, int w, int h, void *context);

/* Writes frames produced by next(i) to path, each through on_frame: 0 ok, 1 cancelled, 2 failed. */
typedef int (*frame_source)(void *state, int64_t index, i420 *out, char *err, int cap);

static int write_frames(const char *path, int w, int h, double fps, int64_t count, frame_source next, void *state,
                        progress_callback on_progress, frame_callback on_frame, void *context, char *message)
{
    int cap = GT_MESSAGE_LENGTH;
    i420 f = {0};
    uint8_t *nv12 = malloc((size_t)w * h * 3 / 2);
    if (!nv12 || !i420_alloc(&f, w, h)) {
        free(nv12);
        gt_message(message, cap, "Out of memory.");
        return 2;
    }
    gt_y4m_writer *wr = gt_y4m_create(path, w, h, fps, message, cap);
    int code = wr ? 0 : 2;
    for (int64_t i = 0; code == 0 && i < count; i++) {
        if (on_progress && on_progress((double)i / count, context) != 0) { code = 1; break; }
        if (next(state, i, &f, message, cap) != 1) { code = 2; break; }
        if (on_frame) {
            i420_to_nv12(&f, nv12, w, nv12 + (size_t)w * h, w);
            on_frame(nv12, w, nv12 + (size_t)w * h, w, w, h, context);
            nv12_to_i420(nv12, w, nv12 + (size_t)w * h, w, &f);
        }
        if (!gt_y4m_put_i420(wr, f.y, f.u, f.v, i, message, cap)) code = 2;
    }
    if (wr && !gt_y4m_close(wr, code != 0, message, cap) && code == 0) code = 2;
    free(nv12);
    i420_free(&f);
    return code;
}

typedef struct {
    plan *p;
    double fps;
} export_state;

static int export_next(void *state, int64_t index, i420 *out, char *err, int cap)
{
    (void)err, (void)cap;
    export_state *s = state;
    plan_compose(s->p, index / s->fps, out);
    return 1;
}

/* Builds the video of an EditPlan at width x height, fps: 0 ok, 1 cancelled, 2 failed (message, 1024 bytes). */
GT_API int gt_edit_project_make(const char *json, int width, int height, double fps, const char *out_path,
                                uint32_t video_bitrate, uint32_t audio_bitrate, progress_callback on_progress,
                                frame_callback on_frame, void *context, char *message)
{
    (void)video_bitrate, (void)audio_bitrate; /* uncompressed, without sound */
    if (message) message[0] = 0;
    plan *p = plan_load(json, message, GT_MESSAGE_LENGTH);
    if (!p) return 2;
    if (width <= 0 || height <= 0) width = p->w, height = p->h;
    width &= ~1, height &= ~1;
    if (!(fps > 0)) fps = 30;
    int64_t count = (int64_t)ceil(p->length * fps - 1e-9);
    int code;
    if (width < 2 || height < 2 || count < 1) {
        gt_message(message, GT_MESSAGE_LENGTH, "There is nothing to export (%dx%d, %.3f s).", width, height, p->length);
        code = 2;
    } else {
        export_state s = {p, fps};
        code = write_frames(out_path, width, height, fps, count, export_next, &s, on_progress, on_frame, context, message);
    }
    plan_free(p);
    return code;
}

typedef struct {
    y4m_reader *rd;
    i420 src;
} blur_state;

static int blur_next(void *state, int64_t index, i420 *out, char *err, int cap)
{
    blur_state *s = state;
    int r = y4m_read(s->rd, index, out->w == s->src.w && out->h == s->src.h ? out : &s->src, err, cap);
    if (r == 1 && (out->w != s->src.w || out->h != s->src.h)) i420_draw(out, &s->src, 0, 0, out->w, out->h, 1);
    return r;
}

/* Rewrites a video frame by frame through on_frame: 0 ok, 1 cancelled, 2 failed (message, 1024 bytes). */
GT_API int gt_edit_footage_blur(const char *from, const char *to, uint32_t bitrate, progress_callback on_progress,
                                frame_callback on_frame, void *context, char *message)
{
    (void)bitrate;
    if (message) message[0] = 0;
    blur_state s = {y4m_open(from, message, GT_MESSAGE_LENGTH), {0}};
    if (!s.rd) return 2;
    int code = 2;
    if (s.rd->count == 0) gt_message(message, GT_MESSAGE_LENGTH, "%s holds no frames.", base_name(from));
    else if (!i420_alloc(&s.src, s.rd->w, s.rd->h)) gt_message(message, GT_MESSAGE_LENGTH, "Out of memory.");
    else if ((s.rd->w & ~1) < 2 || (s.rd->h & ~1) < 2) gt_message(message, GT_MESSAGE_LENGTH, "%s is too small.", base_name(from));
    else code = write_frames(to, s.rd->w & ~1, s.rd->h & ~1, s.rd->fps, s.rd->count, blur_next, &s, on_progress, on_frame, context, message);
    i420_free(&s.src);
    y4m_close(s.rd);
    return code;
}
