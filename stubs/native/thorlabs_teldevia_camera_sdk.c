/* Stand-in for the SDK2 camera driver thorlabs_teldevia_camera_sdk, written for this project so
   its callers (FenmeNexDLLImports, FenmeNex2, FenmeNexSDKInternal) can run here. It simulates three
   attached cameras (monochrome, Bayer colour, polarized) that render frames from a fixed scene on a
   driver thread. One global mutex guards all state; callbacks are called with it released. */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { ERR_SDK = 1, ERR_HANDLE, ERR_RANGE, ERR_UNSUPPORTED, ERR_BUSY, ERR_BUFFER, ERR_STATE, ERR_SYSTEM };

/* Numbering of the 004 enums the callers cast these ints to. */
enum { Monochrome, Bayer, MonochromePolarized };                 /* CameraSensorType */
enum { USB1_0, USB2_0, USB3_0 };                                   /* CameraUSBPortType */
enum { CommunicationInterfaceUSB = 2 };                            /* CommunicationInterface */
enum { SoftwareTriggered, HardwareTriggered, Bulb };               /* OperationMode */
enum { EEPDisabled, EEPEnabledActive, EEPEnabledInactive, EEPEnabledBulb }; /* EEPStatus */
enum { SingleTap, DualTap, QuadTap };                              /* Taps */
enum { DATA_RATE_COUNT = 4 };                                      /* DataRate has four members */
enum { R, G, B };

enum { HAS_EEP = 1, HAS_LED = 2, HAS_NIR = 4, HAS_COOLING = 8 };

#define MAX_PIXELS (80 * 60)
#define MIN_ROI 8
#define EXPOSURE_MIN_US 20
#define EXPOSURE_MAX_US 10000000
#define GAIN_MAX 480              /* gain index, 0.1 dB per step */
#define BLACK_LEVEL_MAX 200
#define HOT_PIXEL_MAX 65535
#define FRAMES_PER_TRIGGER_MAX 1000000
#define READOUT_US 1000
#define FPS_MIN 1.0
#define FPS_MAX 100.0
#define NAME_MAX_LENGTH 32

typedef void (*frame_cb)(void *handle, unsigned short *image, unsigned int frame_count,
                         unsigned char *metadata, int metadata_size, void *context);
typedef void (*connect_cb)(const char *serial_number, int usb_port_type, void *context);
typedef void (*disconnect_cb)(const char *serial_number, void *context);

typedef struct {
    const char *serial, *model, *name, *firmware;
    int sensor_type, width, height, bit_depth, bin_max, phase, usb_port, flags, data_rates;
    double pixel_um;
} model_t;

/* phase: ColorFilterArrayPhase for the Bayer camera, PolarPhase for the polarized one.
   data_rates: bit n set when DataRate n is supported. */
static const model_t models[] = {
    { "200101", "SIM-M80", "Mono camera", "2.1.0 stand-in", Monochrome, 80, 60, 10, 4, 0, USB3_0,
      HAS_EEP | HAS_LED | HAS_NIR, 0xC, 5.04 },
    { "200202", "SIM-C64", "Colour camera", "2.1.0 stand-in", Bayer, 64, 48, 12, 1, 1, USB3_0,
      HAS_LED, 0x4, 3.45 },
    { "200303", "SIM-P64", "Polarization camera", "2.0.7 stand-in", MonochromePolarized, 64, 48, 12, 1, 2,
      USB2_0, HAS_EEP | HAS_LED | HAS_COOLING, 0xC, 3.45 },
};
#define CAMERA_COUNT 3

/* Colour (Bayer) and polarizer angle (polarized) of sensor pixel (x, y) per phase, indexed by
   (y & 1) * 2 + (x & 1). */
static const int cfa[4][4] = { { R, G, G, B }, { G, R, B, G }, { G, B, R, G }, { B, G, G, R } };
static const int polar_angle[4][4] = { { 0, 135, 45, 90 }, { 45, 90, 0, 135 }, { 90, 45, 135, 0 }, { 135, 0, 90, 45 } };
static const float color_correction[9] = { 1.62f, -0.41f, -0.21f, -0.28f, 1.49f, -0.21f, -0.05f, -0.52f, 1.57f };
static const float white_balance[9] = { 1.45f, 0, 0, 0, 1, 0, 0, 0, 1.85f };

typedef struct {
    const model_t *m;
    int connected, open;
    uintptr_t handle, lost_handle;   /* lost_handle: the handle of an open camera that was pulled out */
    char name[NAME_MAX_LENGTH + 1];
    long long exposure_us;
    int gain, black_level, binx, biny, roi[4], override_w, override_h, op_mode, polarity;
    int frames_per_trigger, hot_pixel_on, hot_pixel_threshold, led_on, eep_on, data_rate, poll_ms, frc_on;
    double frc_fps;
    /* acquisition */
    int armed, to_deliver, pending;  /* to_deliver: frames left from triggers, -1 unlimited */
    unsigned int gen, count;
    double next_due, t_first, t_last;
    frame_cb cb;
    void *cb_context;
    pthread_cond_t cv;
    unsigned short buf[MAX_PIXELS];
} cam_t;

static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;
static cam_t cams[CAMERA_COUNT];
static int sdk_open, initialized;
static uintptr_t next_handle = 0x1000;
static connect_cb on_connect;
static disconnect_cb on_disconnect;
static void *connect_context, *disconnect_context;
static char last_error[256] = "";

static int fail(int code, const char *message)
{
    snprintf(last_error, sizeof last_error, "%s", message);
    return code;
}

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void wait_until(cam_t *c, double t)
{
    struct timespec ts;
    ts.tv_sec = (time_t)t;
    ts.tv_nsec = (long)((t - ts.tv_sec) * 1e9);
    pthread_cond_timedwait(&c->cv, &mx, &ts);
}

static cam_t *find(void *h)
{
    if (!sdk_open) {
        fail(ERR_SDK, "the SDK is not open");
        return NULL;
    }
    for (int i = 0; i < CAMERA_COUNT; i++) {
        if (cams[i].open && cams[i].handle == (uintptr_t)h)
            return &cams[i];
        if (cams[i].lost_handle && cams[i].lost_handle == (uintptr_t)h) {
            fail(ERR_HANDLE, "the camera was disconnected");
            return NULL;
        }
    }
    fail(ERR_HANDLE, "unknown or closed camera handle");
    return NULL;
}

static cam_t *by_serial(const char *serial)
{
    for (int i = 0; serial && i < CAMERA_COUNT; i++)
        if (strcmp(cams[i].m->serial, serial) == 0)
            return &cams[i];
    return NULL;
}

/* Runs expr (an int status that may use c) under the lock for an open camera handle h. */
#define CAM_CALL(h, expr) \
    { \
        int r_; \
        cam_t *c; \
        pthread_mutex_lock(&mx); \
        r_ = (c = find(h)) ? (expr) : ERR_HANDLE; \
        pthread_mutex_unlock(&mx); \
        return r_; \
    }
#define SET_IN(field, v, lo, hi, what) \
    ((v) < (lo) || (v) > (hi) ? fail(ERR_RANGE, what " is out of range") : ((field) = (v), 0))
#define PAIR(a, b, x, y) (*(a) = (x), *(b) = (y), 0)
#define NEEDS(flag, what) (c->m->flags & (flag) ? 0 : fail(ERR_UNSUPPORTED, what " is not supported"))
#define IDLE (c->armed ? fail(ERR_STATE, "not allowed while the camera is armed") : 0)

static int put_str(char *dst, int length, const char *src)
{
    if (!dst || length <= (int)strlen(src))
        return fail(ERR_BUFFER, "the string buffer is too small");
    strcpy(dst, src);
    return 0;
}

static void reset(cam_t *c)
{
    const model_t *m = c->m;
    c->exposure_us = 10000;
    c->gain = c->black_level = 0;
    c->binx = c->biny = 1;
    c->roi[0] = c->roi[1] = 0;
    c->roi[2] = m->width - 1;
    c->roi[3] = m->height - 1;
    c->override_w = c->override_h = 0;
    c->op_mode = SoftwareTriggered;
    c->polarity = 0;
    c->frames_per_trigger = 1;
    c->hot_pixel_on = 0;
    c->hot_pixel_threshold = 655;
    c->led_on = (m->flags & HAS_LED) != 0;
    c->eep_on = 0;
    for (c->data_rate = 0; !(m->data_rates >> c->data_rate & 1); c->data_rate++)
        ;
    c->poll_ms = 0;
    c->frc_on = 0;
    c->frc_fps = 30;
    c->cb = NULL;
    c->cb_context = NULL;
}

static void stop(cam_t *c)
{
    c->armed = 0;
    c->to_deliver = 0;
    c->gen++;
    pthread_cond_broadcast(&c->cv);
}

static int close_cam(cam_t *c)
{
    stop(c);
    c->open = 0;
    c->handle = 0;
    return 0;
}

static int image_width(cam_t *c) { return c->override_w ? c->override_w : (c->roi[2] - c->roi[0] + 1) / c->binx; }
static int image_height(cam_t *c) { return c->override_h ? c->override_h : (c->roi[3] - c->roi[1] + 1) / c->biny; }

static double frame_time_us(cam_t *c)
{
    double t = (double)c->exposure_us + READOUT_US;
    return c->frc_on && 1e6 / c->frc_fps > t ? 1e6 / c->frc_fps : t;
}

/* Light reaching sensor pixel (x, y), in counts per millisecond of exposure at gain 0. */
static double scene(const model_t *m, int x, int y)
{
    static const double level[3] = { 24, 40, 16 };
    int q = (y & 1) * 2 + (x & 1);
    switch (m->sensor_type) {
    case Bayer:
        return level[cfa[m->phase][q]];
    case MonochromePolarized: /* Malus' law: intensity 80, degree 0.6, angle 30 degrees */
        return 40 * (1 + 0.6 * cos(2 * (polar_angle[m->phase][q] - 30) * M_PI / 180));
    default:
        return 10 + 30.0 * (x + y) / (m->width + m->height - 2);
    }
}

/* Each image pixel is the mean of its binned sensor pixels, starting at the ROI origin. */
static void render(cam_t *c)
{
    int w = image_width(c), h = image_height(c), max = (1 << c->m->bit_depth) - 1;
    double scale = c->exposure_us / 1000.0 * pow(10, c->gain * 0.1 / 20) / (c->binx * c->biny);
    for (int j = 0; j < h; j++) {
        for (int i = 0; i < w; i++) {
            double sum = 0, v;
            for (int by = 0; by < c->biny; by++)
                for (int bx = 0; bx < c->binx; bx++)
                    sum += scene(c->m, c->roi[0] + i * c->binx + bx, c->roi[1] + j * c->biny + by);
            v = c->black_level + sum * scale + 0.5;
            c->buf[j * w + i] = (unsigned short)(v > max ? max : v);
        }
    }
}

typedef struct {
    cam_t *c;
    unsigned int gen;
} run_t;

/* Driver thread of one arm: delivers frames while triggers are owed, paced by the frame time. */
static void *run(void *arg)
{
    run_t r = *(run_t *)arg;
    cam_t *c = r.c;
    free(arg);
    pthread_mutex_lock(&mx);
    while (c->gen == r.gen) {
        if (c->to_deliver == 0) {
            pthread_cond_wait(&c->cv, &mx);
            continue;
        }
        double t = now();
        if (t < c->next_due) {
            wait_until(c, c->next_due);
            continue;
        }
        render(c);
        c->count++;
        if (c->to_deliver > 0)
            c->to_deliver--;
        if (c->count == 1)
            c->t_first = t;
        c->t_last = t;
        c->next_due += frame_time_us(c) / 1e6;
        if (c->next_due < t)
            c->next_due = t;
        c->pending = 1;
        pthread_cond_broadcast(&c->cv);
        frame_cb cb = c->cb;
        void *context = c->cb_context, *handle = (void *)c->handle;
        unsigned int count = c->count;
        pthread_mutex_unlock(&mx);
        if (cb)
            cb(handle, c->buf, count, NULL, 0, context);
        pthread_mutex_lock(&mx);
    }
    pthread_mutex_unlock(&mx);
    return NULL;
}

/* ---- SDK ---- */

int tl_camera_open_sdk(void)
{
    int r = 0;
    pthread_mutex_lock(&mx);
    if (sdk_open) {
        r = fail(ERR_SDK, "the SDK is already open");
    } else {
        if (!initialized) {
            pthread_condattr_t attr;
            pthread_condattr_init(&attr);
            pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
            for (int i = 0; i < CAMERA_COUNT; i++) {
                cams[i].m = &models[i];
                strcpy(cams[i].name, models[i].name);
                pthread_cond_init(&cams[i].cv, &attr);
            }
            initialized = 1;
        }
        for (int i = 0; i < CAMERA_COUNT; i++) {
            cams[i].connected = 1;
            cams[i].lost_handle = 0;
        }
        sdk_open = 1;
    }
    pthread_mutex_unlock(&mx);
    return r;
}

int tl_camera_close_sdk(void)
{
    int r = 0;
    pthread_mutex_lock(&mx);
    if (!sdk_open) {
        r = fail(ERR_SDK, "the SDK is not open");
    } else {
        for (int i = 0; i < CAMERA_COUNT; i++)
            if (cams[i].open)
                close_cam(&cams[i]);
        on_connect = NULL;
        on_disconnect = NULL;
        sdk_open = 0;
    }
    pthread_mutex_unlock(&mx);
    return r;
}

const char *tl_camera_get_last_error(void) { return last_error; }

int tl_camera_discover_available_cameras(char *serial_numbers, int length)
{
    char list[CAMERA_COUNT * 20] = "";
    int r;
    pthread_mutex_lock(&mx);
    if (!sdk_open) {
        r = fail(ERR_SDK, "the SDK is not open");
    } else {
        for (int i = 0; i < CAMERA_COUNT; i++) {
            if (!cams[i].connected)
                continue;
            if (list[0])
                strcat(list, " ");
            strcat(list, cams[i].m->serial);
        }
        r = put_str(serial_numbers, length, list);
    }
    pthread_mutex_unlock(&mx);
    return r;
}

static int set_callback(void **slot, void *cb, void **context_slot, void *context)
{
    pthread_mutex_lock(&mx);
    int r = sdk_open ? 0 : fail(ERR_SDK, "the SDK is not open");
    if (!r) {
        *slot = cb;
        *context_slot = context;
    }
    pthread_mutex_unlock(&mx);
    return r;
}

int tl_camera_set_camera_connect_callback(connect_cb cb, void *context)
{
    return set_callback((void **)&on_connect, (void *)cb, &connect_context, context);
}

int tl_camera_set_camera_disconnect_callback(disconnect_cb cb, void *context)
{
    return set_callback((void **)&on_disconnect, (void *)cb, &disconnect_context, context);
}

/* Test hook of the stand-in: plays the camera plugged in (1) or pulled out (0). The callbacks run
   on the calling thread after the lock is released. */
int tl_camera_stub_set_camera_connected(const char *serial_number, int is_connected)
{
    connect_cb ccb = NULL;
    disconnect_cb dcb = NULL;
    void *context = NULL;
    cam_t *c = NULL;
    int r = 0;
    pthread_mutex_lock(&mx);
    if (!sdk_open) {
        r = fail(ERR_SDK, "the SDK is not open");
    } else if (!(c = by_serial(serial_number))) {
        r = fail(ERR_HANDLE, "unknown serial number");
    } else if (c->connected != (is_connected != 0)) {
        c->connected = is_connected != 0;
        if (c->connected) {
            ccb = on_connect;
            context = connect_context;
        } else {
            if (c->open) {
                c->lost_handle = c->handle;
                close_cam(c);
            }
            dcb = on_disconnect;
            context = disconnect_context;
        }
    }
    pthread_mutex_unlock(&mx);
    if (ccb)
        ccb(c->m->serial, c->m->usb_port, context);
    if (dcb)
        dcb(c->m->serial, context);
    return r;
}

int tl_camera_open_camera(const char *serial_number, void **handle)
{
    cam_t *c;
    int r = 0;
    pthread_mutex_lock(&mx);
    if (!sdk_open)
        r = fail(ERR_SDK, "the SDK is not open");
    else if (!handle || !(c = by_serial(serial_number)) || !c->connected)
        r = fail(ERR_HANDLE, "no camera with this serial number is connected");
    else if (c->open)
        r = fail(ERR_BUSY, "the camera is already open");
    else {
        reset(c);
        c->open = 1;
        c->handle = next_handle++;
        *handle = (void *)c->handle;
    }
    pthread_mutex_unlock(&mx);
    return r;
}

int tl_camera_close_camera(void *h)
{
    int r = ERR_HANDLE;
    pthread_mutex_lock(&mx);
    for (int i = 0; sdk_open && h && i < CAMERA_COUNT; i++) {
        if (cams[i].open && cams[i].handle == (uintptr_t)h)
            r = close_cam(&cams[i]);
        else if (cams[i].lost_handle == (uintptr_t)h) {
            cams[i].lost_handle = 0; /* releases the handle of a camera that was pulled out */
            r = 0;
        }
    }
    if (r)
        fail(r, sdk_open ? "unknown or closed camera handle" : "the SDK is not open");
    pthread_mutex_unlock(&mx);
    return r;
}

/* ---- acquisition ---- */

static int arm(cam_t *c, int frames_in_buffer)
{
    pthread_t thread;
    run_t *r;
    if (frames_in_buffer < 1)
        return fail(ERR_RANGE, "the number of frames in the buffer must be at least 1");
    if (c->armed)
        return fail(ERR_STATE, "the camera is already armed");
    stop(c);
    c->armed = 1;
    c->count = 0;
    c->pending = 0;
    if (!(r = malloc(sizeof *r)))
        return c->armed = 0, fail(ERR_SYSTEM, "out of memory");
    r->c = c;
    r->gen = c->gen;
    if (pthread_create(&thread, NULL, run, r)) {
        free(r);
        c->armed = 0;
        return fail(ERR_SYSTEM, "cannot start the acquisition thread");
    }
    pthread_detach(thread);
    return 0;
}

static int trigger(cam_t *c)
{
    if (!c->armed)
        return fail(ERR_STATE, "the camera is not armed");
    if (c->op_mode != SoftwareTriggered)
        return fail(ERR_STATE, "the camera is not in software-triggered mode");
    if (c->to_deliver == 0)
        c->next_due = now() + frame_time_us(c) / 1e6;
    if (c->to_deliver >= 0)
        c->to_deliver = c->frames_per_trigger ? c->to_deliver + c->frames_per_trigger : -1;
    pthread_cond_broadcast(&c->cv);
    return 0;
}

/* Waits up to the image poll timeout for a frame not yet fetched. */
static int pending_frame(cam_t *c, unsigned short **image, int *count, unsigned char **metadata, int *size)
{
    double deadline = now() + c->poll_ms / 1000.0;
    unsigned int gen = c->gen;
    *image = NULL;
    *count = 0;
    *metadata = NULL;
    *size = 0;
    while (c->armed && c->gen == gen && !c->pending && now() < deadline)
        wait_until(c, deadline);
    if (c->armed && c->gen == gen && c->pending) {
        c->pending = 0;
        *image = c->buf;
        *count = (int)c->count;
    }
    return 0;
}

static double measured_fps(cam_t *c)
{
    return c->count > 1 && c->t_last > c->t_first ? (c->count - 1) / (c->t_last - c->t_first) : 0;
}

int tl_camera_arm(void *h, int n) CAM_CALL(h, arm(c, n))
int tl_camera_disarm(void *h) CAM_CALL(h, (stop(c), 0))
int tl_camera_issue_software_trigger(void *h) CAM_CALL(h, trigger(c))
int tl_camera_set_frame_available_callback(void *h, frame_cb cb, void *context)
    CAM_CALL(h, (c->cb = cb, c->cb_context = context, 0))
int tl_camera_get_pending_frame_or_null(void *h, unsigned short **image, int *count, unsigned char **metadata, int *size)
    CAM_CALL(h, pending_frame(c, image, count, metadata, size))
int tl_camera_get_image_poll_timeout(void *h, int *ms) CAM_CALL(h, (*ms = c->poll_ms, 0))
int tl_camera_set_image_poll_timeout(void *h, int ms) CAM_CALL(h, SET_IN(c->poll_ms, ms, 0, 3600000, "image poll timeout"))
int tl_camera_get_measured_frame_rate(void *h, double *fps) CAM_CALL(h, (*fps = measured_fps(c), 0))
int tl_camera_get_calculated_frame_rate(void *h, double *fps) CAM_CALL(h, (*fps = 1e6 / frame_time_us(c), 0))
int tl_camera_get_frame_time(void *h, int *us) CAM_CALL(h, (*us = (int)(frame_time_us(c) + 0.5), 0))

int tl_camera_get_operation_mode(void *h, int *mode) CAM_CALL(h, (*mode = c->op_mode, 0))
int tl_camera_set_operation_mode(void *h, int mode)
    CAM_CALL(h, IDLE ? ERR_STATE : SET_IN(c->op_mode, mode, SoftwareTriggered, Bulb, "operation mode"))
int tl_camera_get_trigger_polarity(void *h, int *polarity) CAM_CALL(h, (*polarity = c->polarity, 0))
int tl_camera_set_trigger_polarity(void *h, int polarity) CAM_CALL(h, SET_IN(c->polarity, polarity, 0, 1, "trigger polarity"))
int tl_camera_get_frames_per_trigger_zero_for_unlimited(void *h, unsigned int *n) CAM_CALL(h, (*n = c->frames_per_trigger, 0))
int tl_camera_set_frames_per_trigger_zero_for_unlimited(void *h, unsigned int n)
    CAM_CALL(h, SET_IN(c->frames_per_trigger, (int)n, 0, FRAMES_PER_TRIGGER_MAX, "frames per trigger"))
int tl_camera_get_frames_per_trigger_range(void *h, unsigned int *min, unsigned int *max)
    CAM_CALL(h, PAIR(min, max, 0, FRAMES_PER_TRIGGER_MAX))

/* ---- exposure, gain, black level, frame rate control ---- */

int tl_camera_get_exposure_time(void *h, long long *us) CAM_CALL(h, (*us = c->exposure_us, 0))
int tl_camera_set_exposure_time(void *h, long long us)
    CAM_CALL(h, SET_IN(c->exposure_us, us, EXPOSURE_MIN_US, EXPOSURE_MAX_US, "exposure time"))
int tl_camera_get_exposure_time_range(void *h, long long *min, long long *max)
    CAM_CALL(h, PAIR(min, max, EXPOSURE_MIN_US, EXPOSURE_MAX_US))
int tl_camera_get_gain(void *h, int *gain) CAM_CALL(h, (*gain = c->gain, 0))
int tl_camera_set_gain(void *h, int gain) CAM_CALL(h, SET_IN(c->gain, gain, 0, GAIN_MAX, "gain"))
int tl_camera_get_gain_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 0, GAIN_MAX))
int tl_camera_convert_gain_to_decibels(void *h, int gain, double *dB)
    CAM_CALL(h, gain < 0 || gain > GAIN_MAX ? fail(ERR_RANGE, "gain is out of range") : (*dB = gain * 0.1, 0))
int tl_camera_get_black_level(void *h, int *level) CAM_CALL(h, (*level = c->black_level, 0))
int tl_camera_set_black_level(void *h, int level) CAM_CALL(h, SET_IN(c->black_level, level, 0, BLACK_LEVEL_MAX, "black level"))
int tl_camera_get_black_level_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 0, BLACK_LEVEL_MAX))
int tl_camera_get_is_frame_rate_control_enabled(void *h, int *enabled) CAM_CALL(h, (*enabled = c->frc_on, 0))
int tl_camera_set_is_frame_rate_control_enabled(void *h, int enabled) CAM_CALL(h, (c->frc_on = enabled != 0, 0))
int tl_camera_get_frame_rate_control_value(void *h, double *fps) CAM_CALL(h, (*fps = c->frc_fps, 0))
int tl_camera_set_frame_rate_control_value(void *h, double fps)
    CAM_CALL(h, SET_IN(c->frc_fps, fps, FPS_MIN, FPS_MAX, "frame rate control value"))
int tl_camera_get_frame_rate_control_value_range(void *h, double *min, double *max) CAM_CALL(h, PAIR(min, max, FPS_MIN, FPS_MAX))

/* ---- ROI, binning, image size ---- */

static int set_roi(cam_t *c, int ulx, int uly, int lrx, int lry)
{
    const model_t *m = c->m;
    if (c->armed)
        return fail(ERR_STATE, "not allowed while the camera is armed");
    if (ulx < 0 || uly < 0 || lrx >= m->width || lry >= m->height || lrx - ulx + 1 < MIN_ROI || lry - uly + 1 < MIN_ROI)
        return fail(ERR_RANGE, "ROI is out of range");
    c->roi[0] = ulx;
    c->roi[1] = uly;
    c->roi[2] = lrx;
    c->roi[3] = lry;
    return 0;
}

static int roi_range(cam_t *c, int *v[8])
{
    int w = c->m->width, h = c->m->height;
    int values[8] = { 0, 0, MIN_ROI - 1, MIN_ROI - 1, w - MIN_ROI, h - MIN_ROI, w - 1, h - 1 };
    for (int i = 0; i < 8; i++)
        *v[i] = values[i];
    return 0;
}

int tl_camera_get_roi(void *h, int *ulx, int *uly, int *lrx, int *lry)
    CAM_CALL(h, (*ulx = c->roi[0], *uly = c->roi[1], *lrx = c->roi[2], *lry = c->roi[3], 0))
int tl_camera_set_roi(void *h, int ulx, int uly, int lrx, int lry) CAM_CALL(h, set_roi(c, ulx, uly, lrx, lry))
int tl_camera_get_roi_range(void *h, int *ulx_min, int *uly_min, int *lrx_min, int *lry_min,
                            int *ulx_max, int *uly_max, int *lrx_max, int *lry_max)
    CAM_CALL(h, roi_range(c, (int *[8]){ ulx_min, uly_min, lrx_min, lry_min, ulx_max, uly_max, lrx_max, lry_max }))
int tl_camera_get_binx(void *h, int *bin) CAM_CALL(h, (*bin = c->binx, 0))
int tl_camera_set_binx(void *h, int bin) CAM_CALL(h, IDLE ? ERR_STATE : SET_IN(c->binx, bin, 1, c->m->bin_max, "horizontal binning"))
int tl_camera_get_binx_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 1, c->m->bin_max))
int tl_camera_get_biny(void *h, int *bin) CAM_CALL(h, (*bin = c->biny, 0))
int tl_camera_set_biny(void *h, int bin) CAM_CALL(h, IDLE ? ERR_STATE : SET_IN(c->biny, bin, 1, c->m->bin_max, "vertical binning"))
int tl_camera_get_biny_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 1, c->m->bin_max))
int tl_camera_get_image_width(void *h, int *w) CAM_CALL(h, (*w = image_width(c), 0))
int tl_camera_get_image_height(void *h, int *ht) CAM_CALL(h, (*ht = image_height(c), 0))

/* Overrides the image size of the frames (0, 0 clears it); the ROI origin and binning still apply. */
int _set_image_size_overrides(void *h, int w, int ht)
    CAM_CALL(h, IDLE ? ERR_STATE
                : (w || ht) && (w < 1 || ht < 1 || w > c->m->width || ht > c->m->height) ? fail(ERR_RANGE, "image size is out of range")
                : (c->override_w = w, c->override_h = ht, 0))

/* ---- sensor and identity ---- */

int tl_camera_get_sensor_width(void *h, int *w) CAM_CALL(h, (*w = c->m->width, 0))
int tl_camera_get_sensor_height(void *h, int *ht) CAM_CALL(h, (*ht = c->m->height, 0))
int tl_camera_get_sensor_pixel_width(void *h, double *um) CAM_CALL(h, (*um = c->m->pixel_um, 0))
int tl_camera_get_pixel_height(void *h, double *um) CAM_CALL(h, (*um = c->m->pixel_um, 0))
int tl_camera_get_sensor_pixel_size_bytes(void *h, int *bytes) CAM_CALL(h, (*bytes = 2, 0))
int tl_camera_get_sensor_readout_time(void *h, int *ns) CAM_CALL(h, (*ns = READOUT_US * 1000, 0))
int tl_camera_get_bit_depth(void *h, int *bits) CAM_CALL(h, (*bits = c->m->bit_depth, 0))
int tl_camera_get_camera_sensor_type(void *h, int *type) CAM_CALL(h, (*type = c->m->sensor_type, 0))
int tl_camera_get_color_filter_array_phase(void *h, int *phase)
    CAM_CALL(h, c->m->sensor_type == Bayer ? (*phase = c->m->phase, 0) : fail(ERR_UNSUPPORTED, "not a colour camera"))
int tl_camera_get_polar_phase(void *h, int *phase)
    CAM_CALL(h, c->m->sensor_type == MonochromePolarized ? (*phase = c->m->phase, 0) : fail(ERR_UNSUPPORTED, "not a polarized camera"))

static int matrix(cam_t *c, float *out, const float *m)
{
    if (c->m->sensor_type != Bayer)
        return fail(ERR_UNSUPPORTED, "not a colour camera");
    if (!out)
        return fail(ERR_BUFFER, "no matrix buffer");
    memcpy(out, m, 9 * sizeof *m);
    return 0;
}

int tl_camera_get_color_correction_matrix(void *h, float *m) CAM_CALL(h, matrix(c, m, color_correction))
int tl_camera_get_default_white_balance_matrix(void *h, float *m) CAM_CALL(h, matrix(c, m, white_balance))
int tl_camera_get_camera_color_correction_matrix_output_color_space(void *h, char *name)
    CAM_CALL(h, c->m->sensor_type == Bayer ? put_str(name, 5, "sRGB") : fail(ERR_UNSUPPORTED, "not a colour camera"))

int tl_camera_get_serial_number(void *h, char *s, int length) CAM_CALL(h, put_str(s, length, c->m->serial))
int tl_camera_get_serial_number_string_length_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 1, 16))
int tl_camera_get_model(void *h, char *s, int length) CAM_CALL(h, put_str(s, length, c->m->model))
int tl_camera_get_model_string_length_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 1, 32))
int tl_camera_get_name(void *h, char *s, int length) CAM_CALL(h, put_str(s, length, c->name))
int tl_camera_get_name_string_length_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 0, NAME_MAX_LENGTH))
int tl_camera_set_name(void *h, const char *name)
    CAM_CALL(h, !name || strlen(name) > NAME_MAX_LENGTH ? fail(ERR_RANGE, "name is too long") : (strcpy(c->name, name), 0))
int tl_camera_get_firmware_version(void *h, char *s, int length) CAM_CALL(h, put_str(s, length, c->m->firmware))
int tl_camera_get_usb_port_type(void *h, int *type) CAM_CALL(h, (*type = c->m->usb_port, 0))
int tl_camera_get_communication_interface(void *h, int *i) CAM_CALL(h, (*i = CommunicationInterfaceUSB, 0))

/* ---- features ---- */

int tl_camera_get_data_rate(void *h, int *rate) CAM_CALL(h, (*rate = c->data_rate, 0))
int tl_camera_set_data_rate(void *h, int rate)
    CAM_CALL(h, rate < 0 || rate >= DATA_RATE_COUNT || !(c->m->data_rates >> rate & 1) ? fail(ERR_UNSUPPORTED, "data rate is not supported")
                : (c->data_rate = rate, 0))
int tl_camera_get_is_data_rate_supported(void *h, int rate, int *supported)
    CAM_CALL(h, rate < 0 || rate >= DATA_RATE_COUNT ? fail(ERR_RANGE, "unknown data rate") : (*supported = c->m->data_rates >> rate & 1, 0))
int tl_camera_get_is_taps_supported(void *h, int *supported, int tap)
    CAM_CALL(h, tap < SingleTap || tap > QuadTap ? fail(ERR_RANGE, "unknown taps value") : (*supported = tap == SingleTap, 0))
int tl_camera_get_is_cooling_supported(void *h, int *supported) CAM_CALL(h, (*supported = (c->m->flags & HAS_COOLING) != 0, 0))
int tl_camera_get_is_nir_boost_supported(void *h, int *supported) CAM_CALL(h, (*supported = (c->m->flags & HAS_NIR) != 0, 0))
int tl_camera_get_is_led_supported(void *h, int *supported) CAM_CALL(h, (*supported = (c->m->flags & HAS_LED) != 0, 0))
int tl_camera_get_is_led_on(void *h, int *on) CAM_CALL(h, NEEDS(HAS_LED, "LED") ? ERR_UNSUPPORTED : (*on = c->led_on, 0))
int tl_camera_set_is_led_on(void *h, int on) CAM_CALL(h, NEEDS(HAS_LED, "LED") ? ERR_UNSUPPORTED : (c->led_on = on != 0, 0))
int tl_camera_get_is_eep_supported(void *h, int *supported) CAM_CALL(h, (*supported = (c->m->flags & HAS_EEP) != 0, 0))
int tl_camera_set_is_eep_enabled(void *h, int on) CAM_CALL(h, NEEDS(HAS_EEP, "EEP") ? ERR_UNSUPPORTED : (c->eep_on = on != 0, 0))
int tl_camera_get_eep_status(void *h, int *status)
    CAM_CALL(h, (*status = !c->eep_on ? EEPDisabled : c->op_mode == Bulb ? EEPEnabledBulb : EEPEnabledActive, 0))
int tl_camera_get_is_hot_pixel_correction_enabled(void *h, int *on) CAM_CALL(h, (*on = c->hot_pixel_on, 0))
int tl_camera_set_is_hot_pixel_correction_enabled(void *h, int on) CAM_CALL(h, (c->hot_pixel_on = on != 0, 0))
int tl_camera_get_hot_pixel_correction_threshold(void *h, int *t) CAM_CALL(h, (*t = c->hot_pixel_threshold, 0))
int tl_camera_set_hot_pixel_correction_threshold(void *h, int t)
    CAM_CALL(h, SET_IN(c->hot_pixel_threshold, t, 0, HOT_PIXEL_MAX, "hot pixel correction threshold"))
int tl_camera_get_hot_pixel_correction_threshold_range(void *h, int *min, int *max) CAM_CALL(h, PAIR(min, max, 0, HOT_PIXEL_MAX))

/* Answers each text command with "OK <command>". */
int _internal_command(void *h, const char *command, char *response, int size)
{
    char text[512];
    if (!command)
        return fail(ERR_RANGE, "no command");
    snprintf(text, sizeof text, "OK %s", command);
    CAM_CALL(h, put_str(response, size, text))
}
