/*
 * Stand-in for Windows' device tree (cfgmgr32) and a headset's KS audio driver (kernel32's
 * CreateFile and DeviceIoControl with IOCTL_KS_PROPERTY), for KsSidetoneControl on a machine
 * without Windows. Built by WindowsAudio.csproj with gcc; the stand-in loads it in place of
 * cfgmgr32.dll and kernel32.dll. Only the `ks` headset's endpoint has a device node here. Its
 * parent, the headset's adapter, lists one KS filter whose topology holds a sidetone path:
 *   ADC -> Volume -> filter pin                   (capture)
 *   ADC -> Mute -> Volume -> Sum -> filter pin    (sidetone)
 *   DAC -> Sum
 * The sidetone's mute and level live in this process only.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <string.h>

#define CR_SUCCESS 0x00
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NOT_FOUND 1168

#define IOCTL_KS_PROPERTY 0x002F0003u
#define KSPROPERTY_TYPE_GET 0x1u
#define KSPROPERTY_TYPE_SET 0x2u
#define KSPROPERTY_TYPE_BASICSUPPORT 0x200u
#define KSPROPERTY_TYPE_TOPOLOGY 0x10000000u
#define KSFILTER_NODE 0xFFFFFFFFu
#define KSPROPERTY_TOPOLOGY_NODES 1
#define KSPROPERTY_TOPOLOGY_CONNECTIONS 2
#define KSPROPERTY_AUDIO_VOLUMELEVEL 4
#define KSPROPERTY_AUDIO_MUTE 13

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid;
typedef struct { guid set; uint32_t id, flags; uint32_t node, reserved, channel, reserved2; } ks_node_property;
typedef struct { uint32_t from_node, from_pin, to_node, to_pin; } ks_connection;

static const guid KSPROPSETID_Topology = {0x720D4AC0, 0x7533, 0x11D0, {0xA5, 0xD6, 0x28, 0xDB, 0x04, 0xC1, 0x00, 0x00}};
static const guid KSPROPSETID_Audio = {0x45FFAAA0, 0x6E1B, 0x11D0, {0xBC, 0xF2, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00}};
static const guid KSCATEGORY_AUDIO = {0x6994AD04, 0x93EF, 0x11D0, {0xA3, 0xCC, 0x00, 0xA0, 0xC9, 0x22, 0x31, 0x96}};

enum { ADC, CAPTURE_VOLUME, SIDETONE_MUTE, SIDETONE_VOLUME, SUM, DAC, NODE_COUNT };
static const guid nodes[NODE_COUNT] = {
    [ADC] = {0x4D837FE0, 0xC555, 0x11D0, {0x8A, 0x2B, 0x00, 0xA0, 0xC9, 0x25, 0x5A, 0xC1}},
    [CAPTURE_VOLUME] = {0x3A5ACC00, 0xC557, 0x11D0, {0x8A, 0x2B, 0x00, 0xA0, 0xC9, 0x25, 0x5A, 0xC1}},
    [SIDETONE_MUTE] = {0x02B223C0, 0xC557, 0x11D0, {0x8A, 0x2B, 0x00, 0xA0, 0xC9, 0x25, 0x5A, 0xC1}},
    [SIDETONE_VOLUME] = {0x3A5ACC00, 0xC557, 0x11D0, {0x8A, 0x2B, 0x00, 0xA0, 0xC9, 0x25, 0x5A, 0xC1}},
    [SUM] = {0xDA441A60, 0xC556, 0x11D0, {0x8A, 0x2B, 0x00, 0xA0, 0xC9, 0x25, 0x5A, 0xC1}},
    [DAC] = {0x507AE360, 0xC554, 0x11D0, {0x8A, 0x2B, 0x00, 0xA0, 0xC9, 0x25, 0x5A, 0xC1}},
};
/* Filter pins: 0 microphone in, 1 capture out, 2 render stream in, 3 speaker out. */
static const ks_connection connections[] = {
    {KSFILTER_NODE, 0, ADC, 1},
    {ADC, 0, CAPTURE_VOLUME, 1},
    {CAPTURE_VOLUME, 0, KSFILTER_NODE, 1},
    {ADC, 0, SIDETONE_MUTE, 1},
    {SIDETONE_MUTE, 0, SIDETONE_VOLUME, 1},
    {SIDETONE_VOLUME, 0, SUM, 1},
    {KSFILTER_NODE, 2, DAC, 1},
    {DAC, 0, SUM, 2},
    {SUM, 0, KSFILTER_NODE, 3},
};

/* The volume nodes take -40..0 dB in 1/65536 dB steps. Exported for the tests to read. */
#define MIN_LEVEL (-40 * 65536)
#define MAX_LEVEL 0
int32_t sidetone_mute = 1;
int32_t sidetone_level = -20 * 65536;
/* Set by the tests to have the driver refuse every write, as a device that is busy does. */
int32_t rejects_sets = 0;
static int32_t capture_level = 0;

static const char *const endpoint = "SWD\\MMDEVAPI\\{0.0.0.00000000}.{ks}";
static const char *const adapter = "USB\\VID_0000&PID_0000&MI_00\\OBLERIO-KS";
static const char *const filter = "\\\\?\\USB#VID_0000&PID_0000&MI_00#OBLERIO-KS#{6994ad04-93ef-11d0-a3cc-00a0c9223196}\\global";
enum { NO_DEVNODE, ENDPOINT_DEVNODE, ADAPTER_DEVNODE };

/* Windows' wide strings are UTF-16; the names here are ASCII. */
static int equals16(const uint16_t *wide, const char *ascii)
{
    if (!wide) return 0;
    while (*ascii && *wide == (uint8_t)*ascii) wide++, ascii++;
    return *wide == 0 && *ascii == 0;
}

/* Writes the text and one null, then an extra null when the text is a list. */
static int put16(uint16_t *buffer, int length, const char *ascii, int list)
{
    int text = (int)strlen(ascii), need = text + 1 + list;
    if (length < need) return CR_BUFFER_SMALL;
    for (int i = 0; i < need; i++) buffer[i] = i < text ? (uint8_t)ascii[i] : 0;
    return CR_SUCCESS;
}

int CM_Locate_DevNodeW(uint32_t *devinst, const uint16_t *device_id, uint32_t flags)
{
    *devinst = equals16(device_id, endpoint) ? ENDPOINT_DEVNODE : NO_DEVNODE;
    return *devinst ? CR_SUCCESS : CR_NO_SUCH_DEVNODE;
}

int CM_Get_Parent(uint32_t *parent, uint32_t devinst, uint32_t flags)
{
    *parent = devinst == ENDPOINT_DEVNODE ? ADAPTER_DEVNODE : NO_DEVNODE;
    return *parent ? CR_SUCCESS : CR_NO_SUCH_DEVNODE;
}

int CM_Get_Device_IDW(uint32_t devinst, uint16_t *buffer, int length, uint32_t flags)
{
    if (devinst != ENDPOINT_DEVNODE && devinst != ADAPTER_DEVNODE) return CR_NO_SUCH_DEVNODE;
    return put16(buffer, length, devinst == ENDPOINT_DEVNODE ? endpoint : adapter, 0);
}

/* The adapter holds one filter, in KSCATEGORY_AUDIO; every other list is empty. */
static const char *filter_list(const guid *category, const uint16_t *device_id)
{
    return memcmp(category, &KSCATEGORY_AUDIO, sizeof(guid)) == 0 && equals16(device_id, adapter) ? filter : "";
}

int CM_Get_Device_Interface_List_SizeW(int *length, const guid *category, const uint16_t *device_id, uint32_t flags)
{
    const char *list = filter_list(category, device_id);
    *length = *list ? (int)strlen(list) + 2 : 1;
    return CR_SUCCESS;
}

int CM_Get_Device_Interface_ListW(const guid *category, const uint16_t *device_id, uint16_t *buffer, int length, uint32_t flags)
{
    const char *list = filter_list(category, device_id);
    return put16(buffer, length, list, *list != 0);
}

/* The filter opens as the null device, so that the caller's handle is real and closes. */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    if (!equals16(name, filter)) {
        errno = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    return open("/dev/null", O_RDWR | O_CLOEXEC);
}

/* Copies an answer of the given size, or fails, as a driver does, when it doesn't fit. */
static int answer(const void *data, uint32_t size, void *out, int out_length, int *returned, int error)
{
    *returned = (int)size;
    if (out_length < (int)size) {
        errno = error;
        return 0;
    }
    memcpy(out, data, size);
    return 1;
}

static int32_t *node_value(uint32_t id, uint32_t node)
{
    if (id == KSPROPERTY_AUDIO_MUTE && node == SIDETONE_MUTE) return &sidetone_mute;
    if (id == KSPROPERTY_AUDIO_VOLUMELEVEL && node == SIDETONE_VOLUME) return &sidetone_level;
    if (id == KSPROPERTY_AUDIO_VOLUMELEVEL && node == CAPTURE_VOLUME) return &capture_level;
    return 0;
}

static int topology_property(uint32_t id, void *out, int out_length, int *returned)
{
    uint8_t item[8 + sizeof nodes + sizeof connections];
    uint32_t count = id == KSPROPERTY_TOPOLOGY_NODES ? NODE_COUNT : sizeof connections / sizeof *connections;
    uint32_t size = 8 + (id == KSPROPERTY_TOPOLOGY_NODES ? sizeof nodes : sizeof connections);
    /* A KSMULTIPLE_ITEM: its size and count, then the items. */
    memcpy(item, &size, 4);
    memcpy(item + 4, &count, 4);
    memcpy(item + 8, id == KSPROPERTY_TOPOLOGY_NODES ? (const void *)nodes : (const void *)connections, size - 8);
    return answer(item, size, out, out_length, returned, ERROR_MORE_DATA);
}

static int audio_property(const ks_node_property *request, void *out, int out_length, int *returned)
{
    int32_t *value = node_value(request->id, request->node);
    uint32_t type = request->flags & ~KSPROPERTY_TYPE_TOPOLOGY;
    if (!value || !(request->flags & KSPROPERTY_TYPE_TOPOLOGY)) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    if (type == KSPROPERTY_TYPE_GET) return answer(value, 4, out, out_length, returned, ERROR_MORE_DATA);
    if (type == KSPROPERTY_TYPE_SET) {
        if (rejects_sets) {
            errno = ERROR_ACCESS_DENIED;
            return 0;
        }
        if (out_length < 4) {
            errno = ERROR_INSUFFICIENT_BUFFER;
            return 0;
        }
        memcpy(value, out, 4);
        *returned = 0;
        return 1;
    }
    if (type == KSPROPERTY_TYPE_BASICSUPPORT && request->id == KSPROPERTY_AUDIO_VOLUMELEVEL) {
        /* KSPROPERTY_DESCRIPTION (access, size, VT_I4, one members list), then its
           KSPROPERTY_MEMBERSHEADER (stepped ranges, one of 16 bytes), then the
           KSPROPERTY_STEPPING_LONG (delta, reserved, minimum, maximum). */
        uint32_t support[18] = {KSPROPERTY_TYPE_GET | KSPROPERTY_TYPE_SET | KSPROPERTY_TYPE_BASICSUPPORT, 72,
                                0, 0, 0, 0, 3, 0, 1, 0,
                                2, 16, 1, 0,
                                65536 / 2, 0, (uint32_t)MIN_LEVEL, MAX_LEVEL};
        return answer(support, sizeof support, out, out_length, returned, ERROR_MORE_DATA);
    }
    errno = ERROR_NOT_FOUND;
    return 0;
}

int DeviceIoControl(intptr_t handle, uint32_t code, const void *in, int in_length, void *out,
                    int out_length, int *returned, void *overlapped)
{
    const ks_node_property *request = in;
    *returned = 0;
    if (code == IOCTL_KS_PROPERTY && in_length >= 24) {
        int topology = memcmp(&request->set, &KSPROPSETID_Topology, sizeof(guid)) == 0;
        if (topology && request->flags == KSPROPERTY_TYPE_GET
            && (request->id == KSPROPERTY_TOPOLOGY_NODES || request->id == KSPROPERTY_TOPOLOGY_CONNECTIONS))
            return topology_property(request->id, out, out_length, returned);
        if (memcmp(&request->set, &KSPROPSETID_Audio, sizeof(guid)) == 0 && in_length >= (int)sizeof *request)
            return audio_property(request, out, out_length, returned);
    }
    errno = ERROR_NOT_FOUND;
    return 0;
}
