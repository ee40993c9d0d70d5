/*
 * Stand-in for the Windows calls of src/RawInput (user32.dll raw input, kernel32.dll files and
 * counter, hid.dll), so that RawMouse's own code runs on Linux under the tests. It is not
 * Windows: the devices are a table that a test fills with StubAddDevice, and a raw input
 * packet's lParam is the address of a RAWINPUT that the test laid out.
 * One shared library; the test build links the five DLL names to it, so they share one table.
 */
#include <stdint.h>
#include <string.h>
#include <time.h>

#define RIDEV_INPUTSINK 0x00000100
#define MAX_DEVICES 16
#define MAX_HANDLES 16

typedef struct
{
    void *hDevice;
    uint32_t type;
    char path[260];
    char product[128];
    uint16_t vid;
    uint16_t pid;
    int16_t featurelength;
} Device;

typedef struct
{
    uint16_t usUsagePage;
    uint16_t usUsage;
    uint32_t dwFlags;
    void *hwndTarget;
} RAWINPUTDEVICE;

typedef struct
{
    void *hDevice;
    uint32_t dwType;
} RAWINPUTDEVICELIST;

typedef struct
{
    uint32_t dwType;
    uint32_t dwSize;
    void *hDevice;
    uintptr_t wParam;
} RAWINPUTHEADER;

#pragma pack(push, 1)
typedef struct
{
    int32_t Size;
    uint16_t VendorID;
    uint16_t ProductID;
    uint16_t VersionNumber;
} HIDD_ATTRIBUTES;
#pragma pack(pop)

typedef struct
{
    int16_t Usage;
    int16_t UsagePage;
    int16_t InputReportByteLength;
    int16_t OutputReportByteLength;
    int16_t FeatureReportByteLength;
    int16_t Reserved[17];
    int16_t Counts[10];
} HIDP_CAPS;

static Device devices[MAX_DEVICES];
static int devicecount = 0;
/* Open file handles: the device index + 1, or 0 for a free slot. */
static int handles[MAX_HANDLES];

void StubAddDevice(void *hDevice, uint32_t type, const char *path, const char *product, uint16_t vid, uint16_t pid, int16_t featurelength)
{
    Device *d = &devices[devicecount++];
    d->hDevice = hDevice;
    d->type = type;
    strncpy(d->path, path, sizeof d->path - 1);
    strncpy(d->product, product, sizeof d->product - 1);
    d->vid = vid;
    d->pid = pid;
    d->featurelength = featurelength;
}

void StubClearDevices(void)
{
    memset(devices, 0, sizeof devices);
    memset(handles, 0, sizeof handles);
    devicecount = 0;
}

static Device *FindDevice(void *hDevice)
{
    for (int i = 0; i < devicecount; i++)
    {
        if (devices[i].hDevice == hDevice)
        {
            return &devices[i];
        }
    }
    return NULL;
}

static Device *FromHandle(intptr_t h)
{
    return &devices[handles[h - 1] - 1];
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *rid, uint32_t count, uint32_t size)
{
    for (uint32_t i = 0; i < count; i++)
    {
        /* Background capture needs a window to deliver to. */
        if ((rid[i].dwFlags & RIDEV_INPUTSINK) && rid[i].hwndTarget == NULL)
        {
            return 0;
        }
    }
    return 1;
}

uint32_t GetRawInputDeviceList(RAWINPUTDEVICELIST *list, uint32_t *count, uint32_t size)
{
    if (list == NULL)
    {
        *count = devicecount;
        return 0;
    }
    for (int i = 0; i < devicecount; i++)
    {
        list[i].hDevice = devices[i].hDevice;
        list[i].dwType = devices[i].type;
    }
    return devicecount;
}

uint32_t GetRawInputDeviceInfo(void *hDevice, uint32_t command, void *data, uint32_t *size)
{
    Device *d = FindDevice(hDevice);
    uint32_t need = strlen(d->path) + 1;
    if (data == NULL)
    {
        *size = need;
        return 0;
    }
    memcpy(data, d->path, need);
    return need;
}

/* Copies the whole packet (RID_INPUT). */
uint32_t GetRawInputData(void *rawinput, uint32_t command, void *data, uint32_t *size, uint32_t headersize)
{
    const RAWINPUTHEADER *header = rawinput;
    memcpy(data, rawinput, header->dwSize);
    return header->dwSize;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t attributes, void *templatefile)
{
    for (int i = 0; i < devicecount; i++)
    {
        if (strcmp(devices[i].path, name) == 0)
        {
            for (int h = 0; h < MAX_HANDLES; h++)
            {
                if (handles[h] == 0)
                {
                    handles[h] = i + 1;
                    return h + 1;
                }
            }
        }
    }
    return -1;
}

int CloseHandle(intptr_t h)
{
    handles[h - 1] = 0;
    return 1;
}

int HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *attributes)
{
    Device *d = FromHandle(h);
    attributes->Size = sizeof *attributes;
    attributes->VendorID = d->vid;
    attributes->ProductID = d->pid;
    attributes->VersionNumber = 0;
    return 1;
}

/* The preparsed data is the device's table entry; there is nothing to free. */
int HidD_GetPreparsedData(intptr_t h, void **preparsed)
{
    *preparsed = FromHandle(h);
    return 1;
}

int HidD_FreePreparsedData(void *preparsed)
{
    return 1;
}

int32_t HidP_GetCaps(const Device *preparsed, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->FeatureReportByteLength = preparsed->featurelength;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

/* Writes the product string as UTF-16; length is the buffer size in bytes. */
int HidD_GetProductString(intptr_t h, uint16_t *buffer, int length)
{
    Device *d = FromHandle(h);
    int max = length / 2 - 1;
    int i = 0;
    for (; d->product[i] != '\0' && i < max; i++)
    {
        buffer[i] = (unsigned char)d->product[i];
    }
    buffer[i] = 0;
    return 1;
}

/* Counts nanoseconds. */
int QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
    return 1;
}
