/* Stand-in for the native library thorlabs_teldevia_polarization_processor, written for this
   project so its callers (002 PolarizationProcessor) can run here: linear Stokes values from a
   sensor with a repeating 2x2 block of 0/45/90/135 degree polarizers. */
#include <math.h>
#include <stddef.h>
#include <stdlib.h>

#define PI 3.14159265358979323846
#define ERR_NOT_INITIALIZED 1
#define ERR_BAD_HANDLE 2
#define ERR_PHASE 3
#define ERR_BIT_DEPTH 4
#define ERR_SIZE 5
#define ERR_NULL_INPUT 6
#define ERR_NOT_SUPPORTED 7

enum { PolarPhase0, PolarPhase45, PolarPhase90, PolarPhase135 }; /* polarizer angle / 45 */

typedef struct processor { struct processor *next; } processor;

/* Module state: how many callers initialized it, and the live handles (so a bad one is told). */
static int initCount;
static processor *processors;

int tl_polarization_processor_module_initialize(void)
{
    initCount++;
    return 0;
}

int tl_polarization_processor_module_terminate(void)
{
    if (initCount == 0)
        return ERR_NOT_INITIALIZED;
    initCount--;
    return 0;
}

int tl_polarization_processor_create_polarization_processor(void **handle)
{
    if (initCount == 0)
        return ERR_NOT_INITIALIZED;
    processor *p = handle ? malloc(sizeof *p) : NULL;
    if (p == NULL)
        return ERR_BAD_HANDLE;
    p->next = processors;
    processors = p;
    *handle = p;
    return 0;
}

/* Works after terminate too: the SDK does not track its processors, so one may outlive it. */
int tl_polarization_processor_destroy_polarization_processor(void *handle)
{
    for (processor **p = &processors; *p; p = &(*p)->next) {
        if (*p == handle) {
            *p = (*p)->next;
            free(handle);
            return 0;
        }
    }
    return ERR_BAD_HANDLE;
}

static int is_processor(void *handle)
{
    for (processor *p = processors; p; p = p->next)
        if (p == handle)
            return 1;
    return 0;
}

/* Polarizer angle index (angle / 45) of image pixel (x, y); phase is already that of the image's
   top-left pixel. Phase 0's block is [[0,135],[45,90]]; a column step maps 0<->135 and 45<->90
   (xor 3), a row step 0<->45 and 90<->135 (xor 1). */
static int angle_at(int phase, int x, int y)
{
    return phase ^ (3 * (x & 1)) ^ (y & 1);
}

static unsigned short scale(double value, unsigned short maxValue)
{
    value = floor(value + 0.5);
    return value <= 0 ? 0 : value >= maxValue ? maxValue : (unsigned short)value;
}

int tl_polarization_processor_transform(void *handle, int polarPhase, unsigned short *input,
                                        int xOrigin, int yOrigin, int width, int height, int bitDepth,
                                        unsigned short maxValue, float *stokesVectorx2Output,
                                        unsigned short *totalOpticalPower,
                                        unsigned short *horizontalVerticalLinearPolarization,
                                        unsigned short *diagonalLinearPolarization,
                                        unsigned short *azimuth, unsigned short *DoLP)
{
    if (initCount == 0)
        return ERR_NOT_INITIALIZED;
    if (handle == NULL || !is_processor(handle))
        return ERR_BAD_HANDLE;
    if (polarPhase < PolarPhase0 || polarPhase > PolarPhase135)
        return ERR_PHASE;
    if (bitDepth < 1 || bitDepth > 16)
        return ERR_BIT_DEPTH;
    if (width < 2 || height < 2)
        return ERR_SIZE;
    if (input == NULL)
        return ERR_NULL_INPUT;
    /* No caller asks for these; their layout is not known here. */
    if (stokesVectorx2Output || horizontalVerticalLinearPolarization || diagonalLinearPolarization)
        return ERR_NOT_SUPPORTED;

    int phase = polarPhase ^ (3 * (xOrigin & 1)) ^ (yOrigin & 1);
    double fullScale = 2.0 * ((1 << bitDepth) - 1); /* S0 of saturated unpolarized light */
    for (int y = 0; y < height; y++) {
        for (int x = 0; x < width; x++) {
            int bx = x < width - 2 ? x : width - 2, by = y < height - 2 ? y : height - 2;
            double I[4]; /* intensity behind the 0, 45, 90 and 135 degree polarizers */
            for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++)
                    I[angle_at(phase, bx + dx, by + dy)] = input[(size_t)(by + dy) * width + bx + dx];
            double s0 = (I[0] + I[1] + I[2] + I[3]) / 2, s1 = I[0] - I[2], s2 = I[1] - I[3];
            size_t i = (size_t)y * width + x;
            if (totalOpticalPower)
                totalOpticalPower[i] = scale(s0 * maxValue / fullScale, maxValue);
            if (DoLP)
                DoLP[i] = s0 > 0 ? scale(sqrt(s1 * s1 + s2 * s2) / s0 * maxValue, maxValue) : 0;
            if (azimuth) {
                double angle = 0.5 * atan2(s2, s1) * 180 / PI;
                if (angle < 0)
                    angle += 180;
                /* [0,180) maps to [0,maxValue); a value rounding up to maxValue is 180 == 0 degrees, so it wraps to 0. */
                unsigned short a = scale(angle / 180 * maxValue, maxValue);
                azimuth[i] = a == maxValue ? 0 : a;
            }
        }
    }
    return 0;
}
