/* Stand-in for mfreadwrite.dll (Media Foundation) off Windows: built as libmfreadwrite.so beside
   Ponte.exe. MFCreateSinkWriterFromURL gives a sink writer (IMFSinkWriter: AddStream,
   SetInputMediaType, BeginWriting, WriteSample, Finalize) that writes plain text into the target
   file instead of MP4: one line per stream with its type, one line per sample with its stream,
   time, duration and bytes. Media types and samples are read through their vtables.
   MFCreateSourceReaderFromMediaSource gives the camera's source reader (IMFSourceReader:
   SetStreamSelection, GetCurrentMediaType, SetCurrentMediaType, ReadSample) over the media source
   of mf.c: one RGB32 video stream of the source's image, a frame every 1/30 s, made with mfplat's
   media types, samples and buffers (libmfplat.so, loaded by the program's MFStartup before). Once
   the source is shut down, ReadSample fails with MF_E_SHUTDOWN. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { void **vt; } Unknown;
typedef struct { void **vt; int refs; FILE *file; int streams, writing; } Writer;
#define INVALIDARG ((HRESULT)0x80070057)
#define INVALIDREQUEST ((HRESULT)0xC00D36B2) /* MF_E_INVALIDREQUEST */

static HRESULT NotImpl(void) { return (HRESULT)0x80004001; }
static uint32_t AddRef(Writer *self) { return ++self->refs; }
static uint32_t Release(Writer *self)
{
    int refs = --self->refs;
    if (refs == 0) { if (self->file) fclose(self->file); free(self); }
    return refs;
}

static const GUID MajorType = { 0x48eba18e, 0xf8c9, 0x4687, { 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f } };
static const GUID Subtype = { 0xf7e34c9a, 0x42e8, 0x4714, { 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5 } };
static const GUID FrameSize = { 0x1652c33d, 0xd6b2, 0x4012, { 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d } };
static const GUID FrameRate = { 0xc459a2e8, 0x3d2c, 0x4e44, { 0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0 } };
static const GUID Channels = { 0x37e48bf5, 0x645e, 0x4c5b, { 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a } };
static const GUID SampleRate = { 0x5faeeae7, 0x0290, 0x4c31, { 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba } };
static const GUID Stride = { 0x644b4e48, 0x1e02, 0x4516, { 0xb0, 0xeb, 0xc0, 0x1c, 0xa9, 0xd4, 0x9a, 0xc6 } };
static const GUID Video = { 0x73646976, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } };
static const GUID Rgb32 = { 0x00000016, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } };

/* IMFAttributes slots: GetUINT32 7, GetUINT64 8, GetGUID 10. */
static HRESULT GetGuid(Unknown *type, const GUID *key, GUID *value) { return ((HRESULT (*)(Unknown *, const GUID *, GUID *))type->vt[10])(type, key, value); }
static uint64_t Wide(Unknown *type, const GUID *key) { uint64_t value = 0; ((HRESULT (*)(Unknown *, const GUID *, uint64_t *))type->vt[8])(type, key, &value); return value; }
static uint32_t Narrow(Unknown *type, const GUID *key) { uint32_t value = 0; ((HRESULT (*)(Unknown *, const GUID *, uint32_t *))type->vt[7])(type, key, &value); return value; }

static HRESULT AddStream(Writer *self, Unknown *type, int32_t *stream)
{
    GUID major, subtype;
    HRESULT hr;
    if (self->writing || !self->file) return INVALIDREQUEST;
    if (!type) return INVALIDARG;
    if ((hr = GetGuid(type, &MajorType, &major)) < 0 || (hr = GetGuid(type, &Subtype, &subtype)) < 0) return hr;
    /* The subtype shows as its four characters (H264) or as its number (0x1610 for AAC). */
    char name[16];
    int printable = 1;
    for (int i = 0; i < 4; i++) { int c = (subtype.a >> (8 * i)) & 0xff; printable &= c >= 32 && c < 127; name[i] = c; }
    if (printable) name[4] = 0; else snprintf(name, sizeof name, "0x%x", subtype.a);
    *stream = self->streams++;
    if (major.a == Video.a)
    {
        uint64_t size = Wide(type, &FrameSize), rate = Wide(type, &FrameRate);
        fprintf(self->file, "stream %d video %s %ux%u %u/%u\n", *stream, name, (unsigned)(size >> 32), (unsigned)size, (unsigned)(rate >> 32), (unsigned)rate);
    }
    else fprintf(self->file, "stream %d audio %s %u channels %u Hz\n", *stream, name, Narrow(type, &Channels), Narrow(type, &SampleRate));
    return 0;
}
static HRESULT SetInputMediaType(Writer *self, int32_t stream, Unknown *type, Unknown *attributes)
{
    return stream < 0 || stream >= self->streams ? (HRESULT)0xC00D36B3 : !type ? INVALIDARG : 0;
}
static HRESULT BeginWriting(Writer *self)
{
    if (self->writing || !self->file || !self->streams) return INVALIDREQUEST;
    self->writing = 1;
    return 0;
}
/* IMFSample slots: GetSampleTime 35, GetSampleDuration 37, GetTotalLength 45. */
static HRESULT WriteSample(Writer *self, int32_t stream, Unknown *sample)
{
    int64_t time = 0, duration = 0;
    uint32_t bytes = 0;
    if (!self->writing) return INVALIDREQUEST;
    if (stream < 0 || stream >= self->streams) return (HRESULT)0xC00D36B3; /* MF_E_INVALIDSTREAMNUMBER */
    if (!sample) return INVALIDARG;
    ((HRESULT (*)(Unknown *, int64_t *))sample->vt[35])(sample, &time);
    ((HRESULT (*)(Unknown *, int64_t *))sample->vt[37])(sample, &duration);
    ((HRESULT (*)(Unknown *, uint32_t *))sample->vt[45])(sample, &bytes);
    fprintf(self->file, "sample %d %lld %lld %u\n", stream, (long long)time, (long long)duration, bytes);
    return 0;
}
static HRESULT Finalize(Writer *self)
{
    if (!self->writing) return INVALIDREQUEST;
    self->writing = 0;
    int failed = fclose(self->file);
    self->file = NULL;
    return failed ? (HRESULT)0x80004005 : 0;
}

/* IUnknown 0-2, then IMFSinkWriter: AddStream 3, SetInputMediaType 4, BeginWriting 5, WriteSample 6, Finalize 11. */
static void *writerVt[14];

/* The path comes as UTF-16 (Mono's LPWStr) and is opened as UTF-8. */
HRESULT MFCreateSinkWriterFromURL(const uint16_t *url, void *stream, void *attributes, Writer **writer)
{
    char path[4096];
    size_t n = 0;
    if (!url || !writer) return INVALIDARG;
    for (; *url && n < sizeof path - 4; url++)
    {
        uint32_t c = *url;
        if (c >= 0xd800 && c < 0xdc00 && url[1] >= 0xdc00 && url[1] < 0xe000) { c = 0x10000 + ((c - 0xd800) << 10) + (url[1] - 0xdc00); url++; }
        if (c < 0x80) path[n++] = c;
        else if (c < 0x800) { path[n++] = 0xc0 | c >> 6; path[n++] = 0x80 | (c & 0x3f); }
        else if (c < 0x10000) { path[n++] = 0xe0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 0x3f); path[n++] = 0x80 | (c & 0x3f); }
        else { path[n++] = 0xf0 | c >> 18; path[n++] = 0x80 | (c >> 12 & 0x3f); path[n++] = 0x80 | (c >> 6 & 0x3f); path[n++] = 0x80 | (c & 0x3f); }
    }
    path[n] = 0;
    FILE *file = fopen(path, "w");
    if (!file) return errno == ENOENT ? (HRESULT)0x80070003 : (HRESULT)0x80070005;
    if (!writerVt[1])
    {
        for (int i = 0; i < 14; i++) writerVt[i] = (void *)NotImpl;
        writerVt[1] = (void *)AddRef; writerVt[2] = (void *)Release; writerVt[3] = (void *)AddStream;
        writerVt[4] = (void *)SetInputMediaType; writerVt[5] = (void *)BeginWriting; writerVt[6] = (void *)WriteSample; writerVt[11] = (void *)Finalize;
    }
    *writer = calloc(1, sizeof(Writer));
    (*writer)->vt = writerVt; (*writer)->refs = 1; (*writer)->file = file;
    return 0;
}

/* mf.c's camera source (same layout there) and the reader over it. */
typedef struct { void **vt; int refs; volatile int shut; int width, height; uint8_t *pixels; } Camera;
typedef struct { void **vt; int refs; Camera *source; int selected; int64_t start, next; } Reader;
HRESULT MFCreateMediaType(Unknown **type);
HRESULT MFCreateSample(Unknown **sample);
HRESULT MFCreateMemoryBuffer(int32_t size, Unknown **buffer);
#define SLOT(object, slot, type) ((type)((Unknown *)(object))->vt[slot])
#define FRAME 333333 /* 1/30 s in 100 ns units */

static uint32_t ReaderRelease(Reader *self)
{
    int refs = --self->refs;
    if (refs == 0) { SLOT(self->source, 2, uint32_t (*)(Camera *))(self->source); free(self); }
    return refs;
}
/* The one stream is 0, or MF_SOURCE_READER_FIRST_VIDEO_STREAM (-4); -2 selects all streams. */
static int Stream(int32_t stream) { return stream == 0 || stream == -4; }
static HRESULT SetStreamSelection(Reader *self, int32_t stream, int32_t selected)
{
    if (!Stream(stream) && stream != -2) return (HRESULT)0xC00D36B3;
    self->selected = selected != 0;
    return 0;
}
/* IMFAttributes slots: SetUINT32 21, SetUINT64 22, SetGUID 24. */
static HRESULT GetCurrentMediaType(Reader *self, int32_t stream, Unknown **type)
{
    if (!Stream(stream)) return (HRESULT)0xC00D36B3;
    MFCreateMediaType(type);
    SLOT(*type, 24, HRESULT (*)(Unknown *, const GUID *, const GUID *))(*type, &MajorType, &Video);
    SLOT(*type, 24, HRESULT (*)(Unknown *, const GUID *, const GUID *))(*type, &Subtype, &Rgb32);
    SLOT(*type, 22, HRESULT (*)(Unknown *, const GUID *, uint64_t))(*type, &FrameSize, (uint64_t)self->source->width << 32 | self->source->height);
    SLOT(*type, 21, HRESULT (*)(Unknown *, const GUID *, uint32_t))(*type, &Stride, self->source->width * 4);
    return 0;
}
/* The camera gives RGB32 video only. */
static HRESULT SetCurrentMediaType(Reader *self, int32_t stream, void *reserved, Unknown *type)
{
    GUID major, subtype;
    if (!Stream(stream)) return (HRESULT)0xC00D36B3;
    if (!type || GetGuid(type, &MajorType, &major) < 0 || GetGuid(type, &Subtype, &subtype) < 0 || memcmp(&major, &Video, sizeof major) || memcmp(&subtype, &Rgb32, sizeof subtype)) return (HRESULT)0xC00D36B4; /* MF_E_INVALIDMEDIATYPE */
    return 0;
}
/* Waits for the next frame time, then gives a sample with one buffer holding the image. */
static HRESULT ReadSample(Reader *self, int32_t stream, int32_t control, int32_t *actual, int32_t *flags, int64_t *time, Unknown **sample)
{
    struct timespec clock;
    Unknown *buffer;
    uint8_t *data;
    int32_t size = self->source->width * self->source->height * 4;
    if (!Stream(stream)) return (HRESULT)0xC00D36B3;
    if (!self->selected) return INVALIDREQUEST;
    clock_gettime(CLOCK_MONOTONIC, &clock);
    int64_t now = ((int64_t)clock.tv_sec * 1000000000 + clock.tv_nsec) / 100;
    if (!self->start) self->start = self->next = now;
    if (self->next > now) { struct timespec pause = { 0, (self->next - now) * 100 }; nanosleep(&pause, NULL); now = self->next; }
    if (self->source->shut) return (HRESULT)0xC00D3E85; /* MF_E_SHUTDOWN */
    self->next = now + FRAME;
    *actual = 0; *flags = 0; *time = now - self->start;
    /* IMFMediaBuffer Lock 3, Unlock 4, SetCurrentLength 6; IMFSample SetSampleTime 36, SetSampleDuration 38, AddBuffer 42. */
    MFCreateMemoryBuffer(size, &buffer);
    SLOT(buffer, 3, HRESULT (*)(Unknown *, uint8_t **, int32_t *, int32_t *))(buffer, &data, NULL, NULL);
    memcpy(data, self->source->pixels, size);
    SLOT(buffer, 4, HRESULT (*)(Unknown *))(buffer);
    SLOT(buffer, 6, HRESULT (*)(Unknown *, int32_t))(buffer, size);
    MFCreateSample(sample);
    SLOT(*sample, 36, HRESULT (*)(Unknown *, int64_t))(*sample, *time);
    SLOT(*sample, 38, HRESULT (*)(Unknown *, int64_t))(*sample, FRAME);
    SLOT(*sample, 42, HRESULT (*)(Unknown *, Unknown *))(*sample, buffer);
    SLOT(buffer, 2, uint32_t (*)(Unknown *))(buffer);
    return 0;
}

/* IUnknown 0-2, then IMFSourceReader: SetStreamSelection 4, GetCurrentMediaType 6, SetCurrentMediaType 7, ReadSample 9. */
static void *readerVt[13];

HRESULT MFCreateSourceReaderFromMediaSource(Camera *source, void *attributes, Reader **reader)
{
    if (!source || !reader) return INVALIDARG;
    if (!readerVt[1])
    {
        for (int i = 0; i < 13; i++) readerVt[i] = (void *)NotImpl;
        readerVt[1] = (void *)AddRef; readerVt[2] = (void *)ReaderRelease; readerVt[4] = (void *)SetStreamSelection;
        readerVt[6] = (void *)GetCurrentMediaType; readerVt[7] = (void *)SetCurrentMediaType; readerVt[9] = (void *)ReadSample;
    }
    SLOT(source, 1, uint32_t (*)(Camera *))(source);
    *reader = calloc(1, sizeof(Reader));
    (*reader)->vt = readerVt; (*reader)->refs = 1; (*reader)->source = source; (*reader)->selected = 1;
    return 0;
}
