/* Stand-in for mfplat.dll (Media Foundation) off Windows: built as libmfplat.so beside Ponte.exe.
   MFStartup/MFShutdown, and the plain objects: attributes/media types (IMFAttributes with GUID,
   UINT32 and UINT64 values), samples (IMFSample: time, duration, buffers) and memory buffers
   (IMFMediaBuffer). Other stand-ins (the sink writer, the camera's source reader) reach these
   objects only through their vtables and make them with the same functions. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { GUID key; int type; uint64_t value; GUID guid; } Item;
typedef int32_t HRESULT;
#define NOTIMPL ((HRESULT)0x80004001)
#define NOTFOUND ((HRESULT)0xC00D36E6) /* MF_E_ATTRIBUTENOTFOUND */
#define INVALIDTYPE ((HRESULT)0xC00D36BB) /* MF_E_INVALIDTYPE */
#define INVALIDARG ((HRESULT)0x80070057)

/* Every object starts with its vtable, its reference count and what frees it. */
typedef struct Object { void **vt; int refs; void (*done)(struct Object *); } Object;
typedef struct { Object base; Item items[32]; int count; } Attributes;
typedef struct { Attributes attributes; int64_t time, duration; Object *buffers[8]; int count; } Sample;
typedef struct { Object base; uint8_t *data; int32_t max, length; } Buffer;

static HRESULT NotImpl(void) { return NOTIMPL; }
static uint32_t AddRef(Object *self) { return ++self->refs; }
static uint32_t Release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0) { if (self->done) self->done(self); free(self); }
    return refs;
}
static void *Make(size_t size, void **vt, void (*done)(Object *))
{
    Object *object = calloc(1, size);
    object->vt = vt; object->refs = 1; object->done = done;
    return object;
}

static Item *Find(Attributes *self, const GUID *key)
{
    for (int i = 0; i < self->count; i++) if (!memcmp(&self->items[i].key, key, sizeof(GUID))) return &self->items[i];
    return NULL;
}
static HRESULT Get(Attributes *self, const GUID *key, int type, Item **item)
{
    *item = Find(self, key);
    return !*item ? NOTFOUND : (*item)->type != type ? INVALIDTYPE : 0;
}
static HRESULT Set(Attributes *self, const GUID *key, int type, uint64_t value, const GUID *guid)
{
    Item *item = Find(self, key);
    if (!item) { if (self->count == 32) return (HRESULT)0x8007000E; item = &self->items[self->count++]; item->key = *key; }
    item->type = type; item->value = value;
    if (guid) item->guid = *guid;
    return 0;
}
/* Types as in MF_ATTRIBUTE_TYPE: UINT32 19, UINT64 21, GUID 72. */
static HRESULT GetUINT32(Attributes *self, const GUID *key, uint32_t *value) { Item *item; HRESULT hr = Get(self, key, 19, &item); if (!hr) *value = (uint32_t)item->value; return hr; }
static HRESULT GetUINT64(Attributes *self, const GUID *key, uint64_t *value) { Item *item; HRESULT hr = Get(self, key, 21, &item); if (!hr) *value = item->value; return hr; }
static HRESULT GetGUID(Attributes *self, const GUID *key, GUID *value) { Item *item; HRESULT hr = Get(self, key, 72, &item); if (!hr) *value = item->guid; return hr; }
static HRESULT SetUINT32(Attributes *self, const GUID *key, uint32_t value) { return Set(self, key, 19, value, NULL); }
static HRESULT SetUINT64(Attributes *self, const GUID *key, uint64_t value) { return Set(self, key, 21, value, NULL); }
static HRESULT SetGUID(Attributes *self, const GUID *key, const GUID *value) { return Set(self, key, 72, 0, value); }

/* IUnknown 0-2, IMFAttributes 3-32 (GetUINT32 7, GetUINT64 8, GetGUID 10, SetUINT32 21, SetUINT64 22,
   SetGUID 24), then the object's own slots: IMFMediaType 33-37, IMFSample 33-46. */
static void Fill(void **vt, int size)
{
    for (int i = 0; i < size; i++) vt[i] = (void *)NotImpl;
    vt[1] = (void *)AddRef; vt[2] = (void *)Release;
    vt[7] = (void *)GetUINT32; vt[8] = (void *)GetUINT64; vt[10] = (void *)GetGUID;
    vt[21] = (void *)SetUINT32; vt[22] = (void *)SetUINT64; vt[24] = (void *)SetGUID;
}

static HRESULT GetSampleTime(Sample *self, int64_t *time) { *time = self->time; return 0; }
static HRESULT SetSampleTime(Sample *self, int64_t time) { self->time = time; return 0; }
static HRESULT GetSampleDuration(Sample *self, int64_t *duration) { *duration = self->duration; return 0; }
static HRESULT SetSampleDuration(Sample *self, int64_t duration) { self->duration = duration; return 0; }
static HRESULT AddBuffer(Sample *self, Object *buffer)
{
    if (!buffer) return INVALIDARG;
    if (self->count == 8) return (HRESULT)0x8007000E;
    AddRef(buffer); self->buffers[self->count++] = buffer;
    return 0;
}
static HRESULT GetTotalLength(Sample *self, uint32_t *length)
{
    *length = 0;
    for (int i = 0; i < self->count; i++) *length += ((Buffer *)self->buffers[i])->length;
    return 0;
}
/* Every sample here holds one buffer, so it is already contiguous; joining several is left out. */
static HRESULT ConvertToContiguousBuffer(Sample *self, Object **buffer)
{
    if (self->count != 1) return NOTIMPL;
    AddRef(self->buffers[0]); *buffer = self->buffers[0];
    return 0;
}
static void SampleDone(Object *self)
{
    Sample *sample = (Sample *)self;
    for (int i = 0; i < sample->count; i++) Release(sample->buffers[i]);
}

static HRESULT Lock(Buffer *self, uint8_t **data, int32_t *max, int32_t *length)
{
    *data = self->data;
    if (max) *max = self->max;
    if (length) *length = self->length;
    return 0;
}
static HRESULT Unlock(Buffer *self) { return 0; }
static HRESULT GetCurrentLength(Buffer *self, int32_t *length) { *length = self->length; return 0; }
static HRESULT SetCurrentLength(Buffer *self, int32_t length) { if (length < 0 || length > self->max) return INVALIDARG; self->length = length; return 0; }
static HRESULT GetMaxLength(Buffer *self, int32_t *max) { *max = self->max; return 0; }
static void BufferDone(Object *self) { free(((Buffer *)self)->data); }

static void *typeVt[38], *sampleVt[47], *bufferVt[8];
static void Tables(void)
{
    if (typeVt[1]) return;
    Fill(typeVt, 38);
    Fill(sampleVt, 47);
    sampleVt[35] = (void *)GetSampleTime; sampleVt[36] = (void *)SetSampleTime;
    sampleVt[37] = (void *)GetSampleDuration; sampleVt[38] = (void *)SetSampleDuration;
    sampleVt[41] = (void *)ConvertToContiguousBuffer; sampleVt[42] = (void *)AddBuffer; sampleVt[45] = (void *)GetTotalLength;
    void *buffer[8] = { (void *)NotImpl, (void *)AddRef, (void *)Release, (void *)Lock, (void *)Unlock,
        (void *)GetCurrentLength, (void *)SetCurrentLength, (void *)GetMaxLength };
    memcpy(bufferVt, buffer, sizeof buffer);
}

/* MF_VERSION of the Windows 7 SDK and later. */
HRESULT MFStartup(int32_t version, int32_t flags) { Tables(); return version == 0x20070 ? 0 : (HRESULT)0xC00D36E3; }
HRESULT MFShutdown(void) { return 0; }
HRESULT MFCreateMediaType(Object **type) { Tables(); *type = Make(sizeof(Attributes), typeVt, NULL); return 0; }
/* An attribute store is a media type's attributes part. */
HRESULT MFCreateAttributes(Object **attributes, uint32_t size) { return MFCreateMediaType(attributes); }
HRESULT MFCreateSample(Object **sample) { Tables(); *sample = Make(sizeof(Sample), sampleVt, SampleDone); return 0; }
HRESULT MFCreateMemoryBuffer(int32_t size, Object **buffer)
{
    if (size < 0) return INVALIDARG;
    Tables();
    Buffer *made = Make(sizeof(Buffer), bufferVt, BufferDone);
    made->data = malloc(size ? size : 1); made->max = size;
    *buffer = &made->base;
    return 0;
}
