/* Stand-in for the native library thorlabs_teldevia_demosaic, written for this project so its
   callers (003 Demosaicker) can run here: bilinear demosaic of a Bayer mosaic to B,G,R triples. */
#include <stddef.h>

#define ERR_NOT_INITIALIZED 1
#define ERR_PHASE 2
#define ERR_OUTPUT_FORMAT 3
#define ERR_FILTER_TYPE 4
#define ERR_BIT_DEPTH 5
#define ERR_SIZE_OR_BUFFER 6

enum { BayerRedPhase, BayerGreenLeftRedPhase, BayerGreenRightBluePhase, BayerBluePhase }; /* ColorFilterArrayPhase */
enum { BGRPixel = 0 };  /* ColorFormat */
enum { Bayer = 0 };     /* ColorSensorType */
enum { BLUE, GREEN, RED }; /* also the channel's place in an output triple */

/* Each Demosaicker instance initializes and terminates once, so the module counts its users. */
static int initCount;

int tl_demosaic_module_initialize(void)
{
    initCount++;
    return 0;
}

int tl_demosaic_module_terminate(void)
{
    if (initCount == 0)
        return ERR_NOT_INITIALIZED;
    initCount--;
    return 0;
}

/* Colour of image pixel (x, y). phase is already that of the image's top-left pixel; one column
   step swaps phases 0<->1 and 2<->3 (xor 1), one row step swaps 0<->2 and 1<->3 (xor 2). */
static int color_at(int phase, int x, int y)
{
    int q = phase ^ (x & 1) ^ ((y & 1) << 1);
    return q == BayerRedPhase ? RED : q == BayerBluePhase ? BLUE : GREEN;
}

int tl_demosaic_transform_16_to_48(int width, int height, int xOrigin, int yOrigin, int colorPhase,
                                   int output_color_format, int color_filter_type, int bitDepth,
                                   unsigned short *inputBuffer, unsigned short *outputBuffer)
{
    if (initCount == 0)
        return ERR_NOT_INITIALIZED;
    if (colorPhase < BayerRedPhase || colorPhase > BayerBluePhase)
        return ERR_PHASE;
    if (output_color_format != BGRPixel)
        return ERR_OUTPUT_FORMAT;
    if (color_filter_type != Bayer)
        return ERR_FILTER_TYPE;
    if (bitDepth < 1 || bitDepth > 16)
        return ERR_BIT_DEPTH;
    if (width < 2 || height < 2 || inputBuffer == NULL || outputBuffer == NULL)
        return ERR_SIZE_OR_BUFFER;

    int phase = colorPhase ^ (xOrigin & 1) ^ ((yOrigin & 1) << 1);
    for (int y = 0; y < height; y++) {
        for (int x = 0; x < width; x++) {
            /* Every missing colour is the mean of the pixels of that colour in the 3x3
               neighbourhood inside the image (the bilinear kernel); since width and height are
               at least 2, the neighbourhood always holds a full 2x2 block, so each colour exists. */
            unsigned long sum[3] = { 0, 0, 0 };
            int count[3] = { 0, 0, 0 };
            int own = color_at(phase, x, y);
            for (int ny = y - 1; ny <= y + 1; ny++) {
                for (int nx = x - 1; nx <= x + 1; nx++) {
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height || (nx == x && ny == y))
                        continue;
                    int c = color_at(phase, nx, ny);
                    sum[c] += inputBuffer[(size_t)ny * width + nx];
                    count[c]++;
                }
            }
            unsigned short *out = outputBuffer + 3 * ((size_t)y * width + x);
            for (int c = 0; c < 3; c++)
                out[c] = c == own ? inputBuffer[(size_t)y * width + x]
                                  : (unsigned short)((sum[c] + count[c] / 2) / count[c]);
        }
    }
    return 0;
}
