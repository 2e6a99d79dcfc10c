/* Stand-in for ole32.dll off Windows: built as libole32.so beside Ponte.exe. COM needs no set-up here.
   CoCreateInstance makes the one class the code asks for, the audio device enumerator of WASAPI
   (IMMDeviceEnumerator, IMMDeviceCollection, IMMDevice, IPropertyStore, IAudioClient,
   IAudioCaptureClient), with two devices: the default output, captured in loopback, and one
   microphone. Each gives a quiet sine tone as 32-bit float samples, paced by the real time since
   Start. Strings and formats it hands out are malloc'd (the caller's CoTaskMemFree is free). */
#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define NOINTERFACE ((HRESULT)0x80004002)
#define INVALIDARG ((HRESULT)0x80070057)
#define NOTINITIALIZED ((HRESULT)0x88890001) /* AUDCLNT_E_NOT_INITIALIZED */

int CoInitializeEx(void *reserved, int flags) { return 0; }
void CoUninitialize(void) { }

static const GUID MMDeviceEnumerator = { 0xbcde0395, 0xe52f, 0x467c, { 0x8e, 0x3d, 0xc4, 0x57, 0x92, 0x91, 0x69, 0x2e } };
static const GUID IMMDeviceEnumerator = { 0xa95664d2, 0x9614, 0x4f35, { 0xa7, 0x46, 0xde, 0x8d, 0xb6, 0x36, 0x17, 0xe6 } };
static const GUID IAudioClient = { 0x1cb9ad4c, 0xdbfa, 0x4c32, { 0xb1, 0x78, 0xc2, 0xf5, 0x68, 0xa7, 0x03, 0xb2 } };
static const GUID IAudioCaptureClient = { 0xc8adbd64, 0xe71e, 0x48a0, { 0xa4, 0xde, 0x18, 0x5c, 0x39, 0x5c, 0xd3, 0x17 } };
static const GUID FriendlyName = { 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 } }; /* PKEY_Device_FriendlyName, 14 */
static const GUID FloatFormat = { 3, 0, 0x10, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } }; /* KSDATAFORMAT_SUBTYPE_IEEE_FLOAT */
static int Same(const GUID *a, const GUID *b) { return a && !memcmp(a, b, sizeof(GUID)); }

/* Devices are static; every other object starts with its vtable, its reference count, the object it
   keeps alive, the memory it owns and the device it speaks for. */
typedef struct { void **vt; int flow, rate, channels; double tone; const uint16_t *id, *name; } Device;
typedef struct Object { void **vt; int refs; struct Object *owner; void *data; Device *device; } Object;
typedef struct { Object base; int initialized, started, pending; double start; uint64_t delivered; } Client;

static HRESULT NotImpl(void) { return (HRESULT)0x80004001; }
static uint32_t AddRef(Object *self) { return ++self->refs; }
static uint32_t Release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0) { if (self->owner) Release(self->owner); free(self->data); free(self); }
    return refs;
}
static uint32_t Static(void *self) { return 1; }
static Object *Make(size_t size, void **vt, Object *owner)
{
    Object *object = calloc(1, size);
    object->vt = vt; object->refs = 1; object->owner = owner;
    if (owner) AddRef(owner);
    return object;
}
static uint16_t *Copy(const uint16_t *text)
{
    size_t n = 0;
    while (text[n]) n++;
    return memcpy(malloc(2 * n + 2), text, 2 * n + 2);
}
static double Now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec + now.tv_nsec / 1e9;
}

static void *deviceVt[7], *enumeratorVt[8], *collectionVt[5], *storeVt[8], *clientVt[15], *captureVt[6];
/* eRender 0 at 48 kHz stereo, eCapture 1 at 44.1 kHz mono (as microphones often are). */
static Device devices[2] = {
    { deviceVt, 0, 48000, 2, 440, u"{0.0.0.00000000}.{ponte-speakers}", u"Speakers (Stand-in Audio)" },
    { deviceVt, 1, 44100, 1, 330, u"{0.0.1.00000000}.{ponte-microphone}", u"Microphone (Stand-in Audio)" } };

/* IMMDeviceEnumerator: EnumAudioEndpoints 3, GetDefaultAudioEndpoint 4, GetDevice 5. */
static HRESULT EnumAudioEndpoints(Object *self, int flow, int mask, Object **collection)
{
    if (flow < 0 || flow > 2) return INVALIDARG;
    *collection = Make(sizeof(Object), collectionVt, NULL);
    (*collection)->data = calloc(3, sizeof(Device *));
    /* Both devices are active (DEVICE_STATE_ACTIVE, 1). */
    for (int i = 0, n = 0; i < 2; i++) if ((mask & 1) && (flow == 2 || devices[i].flow == flow)) ((Device **)(*collection)->data)[n++] = &devices[i];
    return 0;
}
static HRESULT GetDefaultAudioEndpoint(Object *self, int flow, int role, Device **device)
{
    if (flow < 0 || flow > 1) return INVALIDARG;
    *device = &devices[flow];
    return 0;
}
static HRESULT GetDevice(Object *self, const uint16_t *id, Device **device)
{
    for (int i = 0; i < 2; i++)
    {
        size_t n = 0;
        while (id && devices[i].id[n] == id[n] && id[n]) n++;
        if (id && devices[i].id[n] == id[n]) { *device = &devices[i]; return 0; }
    }
    return (HRESULT)0x80070490; /* E_NOTFOUND */
}

/* IMMDeviceCollection: GetCount 3, Item 4. */
static HRESULT GetCount(Object *self, uint32_t *count)
{
    *count = 0;
    while (((Device **)self->data)[*count]) ++*count;
    return 0;
}
static HRESULT Item(Object *self, uint32_t index, Device **device)
{
    uint32_t count;
    GetCount(self, &count);
    if (index >= count) return INVALIDARG;
    *device = ((Device **)self->data)[index];
    return 0;
}

/* IMMDevice: Activate 3, OpenPropertyStore 4, GetId 5. */
static HRESULT Activate(Device *self, const GUID *iid, int context, void *parameters, Object **client)
{
    if (!Same(iid, &IAudioClient)) return NOINTERFACE;
    *client = Make(sizeof(Client), clientVt, NULL);
    (*client)->device = self;
    return 0;
}
static HRESULT OpenPropertyStore(Device *self, int access, Object **store)
{
    *store = Make(sizeof(Object), storeVt, NULL);
    (*store)->device = self;
    return 0;
}
static HRESULT GetId(Device *self, uint16_t **id) { *id = Copy(self->id); return 0; }

/* IPropertyStore: GetValue 5; the friendly name comes as a VT_LPWSTR (31) PROPVARIANT. */
typedef struct { uint16_t type, reserved[3]; void *value; void *more; } Variant;
typedef struct { GUID id; uint32_t pid; } Key;
static HRESULT GetValue(Object *self, const Key *key, Variant *value)
{
    memset(value, 0, sizeof *value);
    if (Same(&key->id, &FriendlyName) && key->pid == 14) { value->type = 31; value->value = Copy(self->device->name); }
    return 0;
}

/* IAudioClient: Initialize 3, GetMixFormat 8, Start 10, Stop 11, GetService 14. The mix format is a
   WAVEFORMATEXTENSIBLE of 32-bit floats. */
typedef struct __attribute__((packed)) { uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, size, valid; uint32_t mask; GUID format; } Format;
static HRESULT GetMixFormat(Client *self, Format **format)
{
    Device *device = self->base.device;
    *format = calloc(1, sizeof(Format));
    **format = (Format) { 0xfffe, device->channels, device->rate, device->rate * device->channels * 4, device->channels * 4, 32, 22, 32, device->channels == 2 ? 3 : 4, FloatFormat };
    return 0;
}
/* Shared mode only; loopback (AUDCLNT_STREAMFLAGS_LOOPBACK) is for the output and only for it, and the
   format must be the mix format. */
static HRESULT Initialize(Client *self, int mode, uint32_t flags, int64_t duration, int64_t period, const Format *format, const GUID *session)
{
    Device *device = self->base.device;
    if (self->initialized) return (HRESULT)0x88890002;
    if (mode != 0) return (HRESULT)0x88890019; /* AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED */
    if (!(flags & 0x20000) != (device->flow == 1)) return (HRESULT)0x88890003; /* AUDCLNT_E_WRONG_ENDPOINT_TYPE */
    if (!format || format->rate != device->rate || format->channels != device->channels || format->bits != 32) return (HRESULT)0x88890008;
    self->initialized = 1;
    return 0;
}
static HRESULT Start(Client *self)
{
    if (!self->initialized) return NOTINITIALIZED;
    if (self->started) return (HRESULT)0x8889000A; /* AUDCLNT_E_NOT_STOPPED */
    self->started = 1; self->start = Now() - (double)self->delivered / self->base.device->rate;
    return 0;
}
static HRESULT Stop(Client *self) { if (!self->initialized) return NOTINITIALIZED; self->started = 0; return 0; }
static HRESULT GetService(Client *self, const GUID *iid, Object **service)
{
    if (!self->initialized) return NOTINITIALIZED;
    if (!Same(iid, &IAudioCaptureClient)) return NOINTERFACE;
    *service = Make(sizeof(Object), captureVt, &self->base);
    return 0;
}

/* IAudioCaptureClient: GetBuffer 3, ReleaseBuffer 4. Packets are 10 ms; a packet is there once the
   real time since Start has reached its end. */
static HRESULT GetBuffer(Object *self, float **data, uint32_t *frames, uint32_t *flags, uint64_t *position, uint64_t *counter)
{
    Client *client = (Client *)self->owner;
    Device *device = client->base.device;
    uint32_t packet = device->rate / 100;
    *data = NULL; *frames = 0; *flags = 0;
    if (position) *position = client->delivered;
    if (counter) *counter = 0;
    if (client->pending) return (HRESULT)0x88890006; /* AUDCLNT_E_OUT_OF_ORDER */
    if (!client->started || (Now() - client->start) * device->rate < client->delivered + packet) return 0x08890001; /* AUDCLNT_S_BUFFER_EMPTY */
    free(self->data);
    self->data = *data = malloc(packet * device->channels * sizeof(float));
    for (uint32_t i = 0; i < packet; i++)
        for (int c = 0; c < device->channels; c++)
            (*data)[i * device->channels + c] = 0.1 * sin(2 * M_PI * device->tone * (client->delivered + i) / device->rate);
    *frames = client->pending = packet;
    return 0;
}
static HRESULT ReleaseBuffer(Object *self, uint32_t frames)
{
    Client *client = (Client *)self->owner;
    if (frames > (uint32_t)client->pending) return (HRESULT)0x88890011; /* AUDCLNT_E_INVALID_SIZE */
    client->delivered += frames; client->pending = 0;
    return 0;
}

/* Fills a vtable: the given slots first, every other slot answers E_NOTIMPL. */
static void Table(void **vt, int size, int count, ...)
{
    va_list slots;
    va_start(slots, count);
    for (int i = 0; i < size; i++) vt[i] = i < count ? va_arg(slots, void *) : (void *)NotImpl;
    va_end(slots);
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, int context, const GUID *iid, Object **instance)
{
    *instance = NULL;
    if (!Same(clsid, &MMDeviceEnumerator)) return (HRESULT)0x80040154; /* REGDB_E_CLASSNOTREG */
    if (!Same(iid, &IMMDeviceEnumerator)) return NOINTERFACE;
    if (!deviceVt[0])
    {
        Table(deviceVt, 7, 6, NotImpl, Static, Static, Activate, OpenPropertyStore, GetId);
        Table(enumeratorVt, 8, 6, NotImpl, AddRef, Release, EnumAudioEndpoints, GetDefaultAudioEndpoint, GetDevice);
        Table(collectionVt, 5, 5, NotImpl, AddRef, Release, GetCount, Item);
        Table(storeVt, 8, 6, NotImpl, AddRef, Release, NotImpl, NotImpl, GetValue);
        Table(clientVt, 15, 4, NotImpl, AddRef, Release, Initialize);
        clientVt[8] = (void *)GetMixFormat; clientVt[10] = (void *)Start; clientVt[11] = (void *)Stop; clientVt[14] = (void *)GetService;
        Table(captureVt, 6, 5, NotImpl, AddRef, Release, GetBuffer, ReleaseBuffer);
    }
    *instance = Make(sizeof(Object), enumeratorVt, NULL);
    return 0;
}

