/* Stand-in for mf.dll (Media Foundation) off Windows: built as libmf.so beside Ponte.exe.
   MFEnumDeviceSources finds the video capture devices: one camera when the environment variable
   PONTE_CAMERA names a readable file, none otherwise. Its IMFActivate makes the camera's media
   source (IMFMediaSource, of which only Shutdown is called), which reads that file as a PPM (P6)
   image and holds it as RGB32 rows, top-down. The source reader of mfreadwrite.c yields frames of
   it from the source's fields until Shutdown. The device array is malloc'd (CoTaskMemFree is free). */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
/* The device's activation object and its media source; mfreadwrite.c reads a source's fields. */
typedef struct { void **vt; int refs; volatile int shut; int width, height; uint8_t *pixels; } Camera;
#define INVALIDDATA ((HRESULT)0x8007000D)

static const GUID SourceType = { 0xc60ac5fe, 0x252a, 0x478f, { 0xa0, 0xef, 0xbc, 0x8f, 0xa5, 0xf7, 0xca, 0xd3 } };
static const GUID VideoCapture = { 0x8ac3587a, 0x4ae7, 0x42d8, { 0x99, 0xe0, 0x0a, 0x60, 0x13, 0xee, 0xf9, 0x0f } };
static const GUID IMFMediaSource = { 0x279a808d, 0xaec7, 0x40c8, { 0x9c, 0x6b, 0xa6, 0xb4, 0x92, 0xc7, 0x8a, 0x66 } };

static HRESULT NotImpl(void) { return (HRESULT)0x80004001; }
static uint32_t AddRef(Camera *self) { return ++self->refs; }
static uint32_t Release(Camera *self)
{
    int refs = --self->refs;
    if (refs == 0) { free(self->pixels); free(self); }
    return refs;
}
static HRESULT Shutdown(Camera *self) { self->shut = 1; return 0; }

/* A number of the PPM header, after white space and # comments; the one white space character
   after it is read too. */
static int Number(FILE *file)
{
    int c = getc(file), n = 0;
    while (c == '#' || isspace(c)) { if (c == '#') while (c != '\n' && c != EOF) c = getc(file); c = getc(file); }
    if (!isdigit(c)) return -1;
    for (; isdigit(c) && n < 100000; c = getc(file)) n = n * 10 + c - '0';
    return n;
}
/* RGB32 is blue, green, red and an unused byte per pixel. */
static HRESULT Load(Camera *source, const char *path)
{
    FILE *file = path ? fopen(path, "rb") : NULL;
    int width, height, max;
    HRESULT hr = INVALIDDATA;
    if (!file) return (HRESULT)0x80070002;
    if (getc(file) == 'P' && getc(file) == '6' && (width = Number(file)) > 0 && width <= 16384 && (height = Number(file)) > 0 && height <= 16384 && (max = Number(file)) > 0 && max < 65536)
    {
        /* Samples above a maximum of 255 take two bytes, most significant first. */
        size_t count = (size_t)width * height, bytes = max < 256 ? 1 : 2;
        uint8_t *rgb = malloc(count * 3 * bytes);
        if (fread(rgb, 3 * bytes, count, file) == count)
        {
            source->pixels = calloc(count, 4); source->width = width; source->height = height;
            for (size_t i = 0; i < count; i++) for (int c = 0; c < 3; c++)
            {
                uint8_t *sample = rgb + (i * 3 + 2 - c) * bytes;
                source->pixels[i * 4 + c] = (bytes == 1 ? *sample : sample[0] << 8 | sample[1]) * 255 / max;
            }
            hr = 0;
        }
        free(rgb);
    }
    fclose(file);
    return hr;
}

/* IUnknown 0-2, IMFAttributes 3-32, IMFActivate ActivateObject 33; IMFMediaSource Shutdown 12. */
static void *activateVt[36], *sourceVt[13];
static Camera *Make(void **vt) { Camera *made = calloc(1, sizeof(Camera)); made->vt = vt; made->refs = 1; return made; }
static HRESULT ActivateObject(Camera *self, const GUID *iid, Camera **source)
{
    *source = NULL;
    if (memcmp(iid, &IMFMediaSource, sizeof(GUID))) return (HRESULT)0x80004002;
    Camera *made = Make(sourceVt);
    HRESULT hr = Load(made, getenv("PONTE_CAMERA"));
    if (hr < 0) Release(made); else *source = made;
    return hr;
}

HRESULT MFEnumDeviceSources(void **attributes, Camera ***devices, uint32_t *count)
{
    GUID type;
    const char *path = getenv("PONTE_CAMERA");
    FILE *file;
    /* The kind of device asked for is the attributes' source type (IMFAttributes GetGUID, 10). */
    HRESULT hr = ((HRESULT (*)(void *, const GUID *, GUID *))(*(void ***)attributes)[10])(attributes, &SourceType, &type);
    if (hr < 0) return hr;
    if (!activateVt[1])
    {
        for (int i = 0; i < 36; i++) activateVt[i] = (void *)NotImpl;
        for (int i = 0; i < 13; i++) sourceVt[i] = (void *)NotImpl;
        activateVt[1] = sourceVt[1] = (void *)AddRef; activateVt[2] = sourceVt[2] = (void *)Release;
        activateVt[33] = (void *)ActivateObject; sourceVt[12] = (void *)Shutdown;
    }
    *devices = malloc(sizeof(Camera *)); *count = 0;
    if (!memcmp(&type, &VideoCapture, sizeof type) && path && (file = fopen(path, "rb"))) { fclose(file); (*devices)[0] = Make(activateVt); *count = 1; }
    return 0;
}
