/*
 * gt.h - shared declarations of the libGenieTakeMac stand-in.
 *
 * libGenieTakeMac is the macOS host bridge that GenieTake/Mac/Native.cs loads. This folder
 * holds a stand-in for it, for running and testing the program on Linux with X11: the same C entry
 * points (gt_*), doing the host's part plainly. host.c: camera, clipboard, keychain, login item,
 * menu bar; x11.c: the X display (floating panels, screens and windows, grabs, recording, hotkeys);
 * media.c: frames in YUV4MPEG2 files (clips, edit player, export, blur), PNG, JPEG and JSON.
 *
 * Conventions (as Native.cs and its callers use them): strings are NUL-terminated UTF-8; memory
 * handed to the caller is malloc'd and freed by the group's gt_*_free; message buffers are
 * caller-owned with a capacity.
 */
#ifndef GT_H
#define GT_H

#define _GNU_SOURCE 1
#define _FILE_OFFSET_BITS 64

#include <stddef.h>
#include <stdint.h>
#include <stdio.h>

#define GT_API __attribute__((visibility("default")))

/* The caller's message buffer length where a call passes none (Native.EditMessageLength). */
#define GT_MESSAGE_LENGTH 1024

/* Copies a formatted message into a caller buffer (nothing when buf is NULL or cap < 1). */
void gt_message(char *buf, int cap, const char *format, ...) __attribute__((format(printf, 3, 4)));
/* A malloc'd formatted string. */
char *gt_strdupf(const char *format, ...) __attribute__((format(printf, 1, 2)));
/* Monotonic seconds. */
double gt_now(void);

/* ---- in-process clipboard (host.c), served to X clients by x11.c ---- */
/* Copies what the clipboard holds for an X target: 1 text, 2 png, 3 file URLs. NULL when none. */
uint8_t *gt_clip_copy(int what, int *length);
/* Another X client took the clipboard: what was held is gone. */
void gt_clip_foreign(void);

/* ---- microphone (host.c): its level meter, which a recording with it also sends (x11.c) ---- */
GT_API intptr_t gt_screen_mic_watch(const char *microphone_id, void (*callback)(intptr_t, int, float, const char *), intptr_t context);
GT_API void gt_screen_mic_unwatch(intptr_t handle);

/* ---- X display (x11.c) ---- */
/* Takes ownership of the X CLIPBOARD selection when a display is reachable. */
void gt_x_own_clipboard(void);
/* Shows (or brings up to date) the menu bar item's window: title, then count entries; command 0 shows
 * an entry greyed. A click on an entry calls chosen(command) from the event thread. count 0 removes it. */
void gt_x_menubar(const char *title, int count, const char *const *texts, const int *commands, void (*chosen)(int));

/* ---- pictures (media.c) ---- */
/* Nearest-neighbour scale of 32-bit pixels. */
void gt_scale_bgra(const uint8_t *src, int sw, int sh, int sstride, uint8_t *dst, int dw, int dh, int dstride);
/* BGRA or BGRX rows to I420 planes (BT.601, video range). */
void gt_bgra_to_i420(const uint8_t *bgra, int stride, int w, int h, uint8_t *y, uint8_t *u, uint8_t *v);

/* A YUV4MPEG2 (Y4M) writer of 4:2:0 frames. */
typedef struct gt_y4m_writer gt_y4m_writer;
gt_y4m_writer *gt_y4m_create(const char *path, int w, int h, double fps, char *err, int cap);
/* Writes I420 planes as frame number index; a gap repeats the last frame, an old index is dropped.
 * 1 ok, 0 failed (message in err). */
int gt_y4m_put_i420(gt_y4m_writer *wr, const uint8_t *y, const uint8_t *u, const uint8_t *v, int64_t index, char *err, int cap);
/* Frames written so far. */
int64_t gt_y4m_frames(gt_y4m_writer *wr);
/* Closes the file: 1 ok, 0 failed. remove deletes it. */
int gt_y4m_close(gt_y4m_writer *wr, int remove_file, char *err, int cap);

#endif
