/*
 * Stands in for Canon's CD-SDK library (CDSDK.dll) with the functions camCanonCD calls. The
 * camera it shows is the JPEG file named by the environment variable CDSDK_IMAGE: while that
 * names a readable JPEG there is one camera, otherwise none. The camera has one memory card (the
 * disk of the working folder), remote release, a zoom range, flash modes, exposure compensation
 * steps and a contrast setting, and checks every value it is given against what it offers. Its
 * viewfinder sends the image, scaled to 320x240, as an in-memory 24-bit bitmap every 100 ms from a
 * thread of its own; a release takes one picture, and the released data is a copy of the file.
 * Structures are laid out as camCanonCD's declarations marshal them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <setjmp.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/statvfs.h>
#include <jpeglib.h>

#define cdOK                  0x00
#define cdFILE_OPEN_ERROR     0x23
#define cdFILE_WRITE_ERROR    0x28
#define cdINVALID_PARAMETER   0x60
#define cdINVALID_HANDLE      0x61
#define cdINVALID_LENGTH      0x64
#define cdDEVICE_NOT_FOUND    0x80
#define cdENUM_NA             0xF0
#define cdINVALID_FN_CALL     0xF1
#define cdNOT_SUPPORTED       0x07

#define SOURCE_HANDLE         0x100
#define VF_WIDTH              320
#define VF_HEIGHT             240
#define MAX_ZOOM              40

typedef uint32_t (*ViewfinderCallback)(void *buffer, uint32_t size, uint32_t format, uint32_t context);
typedef uint32_t (*ProgressCallback)(uint32_t percent, uint32_t status, uint32_t context);

typedef struct { uint16_t Size, MajorVersion, MinorVersion, ReleaseVersion; char chVersion[32]; } cdVersionInfo;
typedef struct { uint16_t HWtype, isRemoveable; uint64_t TotalSpace, FreeSpace; char Name[64]; } cdVolumeInfo;
typedef struct { uint32_t ModelID; char szLaunchedDeviceName[128]; } cdPortDescrip;
typedef struct { uint32_t SourceType, rsrvd; char Name[64], NameInOS[64]; uint32_t PortType; cdPortDescrip u; } cdSourceInfo;
typedef struct { uint32_t Type; const char *FileName; } cdStgMedium;
typedef struct { uint32_t SettingID, Access, rsrvd; } cdRelCamSettingStruct;
typedef struct { uint32_t SequenceID, DataType; uint8_t Format; uint32_t DataSize; char FileName[2]; } cdReleaseImageInfo;

/* Enumerations: one cursor for each kind, so a handle is its kind plus 0x10. */
enum { ENUM_DEVICE, ENUM_VOLUME, ENUM_PROPERTY, ENUM_RELCAM, ENUM_EXPOCOMP, ENUM_FLASH, ENUM_KINDS };
static int cursor[ENUM_KINDS];

static const uint16_t flashModes[] = { 0, 1, 2, 3, 5 };   /* off, auto, on, red eye, auto + red eye */
static const uint16_t expoComps[] = { 0x08, 0x0b, 0x0d, 0x10, 0x13, 0x15, 0x18, 0x1b, 0x1d, 0x20, 0x23, 0x25, 0x28 };
static const cdRelCamSettingStruct relCamSettings[] = { { 0x00000007, 3, 0 }, { 0x08000008, 3, 0 } };
#define COUNT(a) ((int)(sizeof(a) / sizeof((a)[0])))

static int started, opened, releaseControl, releasedCount, sequence;
static char image[512];
static uint16_t flashMode = 1, expoComp = 0x18;
static uint32_t zoomPos;
static uint8_t contrast;

static ViewfinderCallback vfCallback;
static uint32_t vfFormat, vfContext;
static volatile int vfRunning;
static pthread_t vfThread;
/* Frames handed to the viewfinder callback stay readable after it returns, so the bitmap is a
   static buffer that is never freed. */
static unsigned char frame[54 + VF_WIDTH * VF_HEIGHT * 3];

static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* The file the camera sees, or NULL when there is none or it is not a JPEG. */
static const char *seenImage(void)
{
    const char *path = getenv("CDSDK_IMAGE");
    unsigned char magic[2] = { 0, 0 };
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    if (!f)
        return NULL;
    size_t n = fread(magic, 1, 2, f);
    fclose(f);
    return n == 2 && magic[0] == 0xFF && magic[1] == 0xD8 ? path : NULL;
}

static int sourceOk(uint32_t h) { return started && opened && h == SOURCE_HANDLE; }

static uint32_t enumReset(int kind, uint32_t *phEnum)
{
    cursor[kind] = 0;
    *phEnum = 0x10 + kind;
    return cdOK;
}

static int enumNext(int kind, uint32_t hEnum, int count)
{
    if (hEnum != (uint32_t)(0x10 + kind) || cursor[kind] >= count)
        return -1;
    return cursor[kind]++;
}

struct jpegError { struct jpeg_error_mgr pub; jmp_buf jump; };
static void jpegFail(j_common_ptr cinfo) { longjmp(((struct jpegError *)cinfo->err)->jump, 1); }

/* Decodes the seen JPEG into the frame bitmap: bottom-up BGR rows, scaled to 320x240. */
static int buildFrame(void)
{
    struct jpeg_decompress_struct cinfo;
    struct jpegError err;
    unsigned char *pixels = NULL;
    FILE *f = fopen(image, "rb");
    if (!f)
        return 0;
    cinfo.err = jpeg_std_error(&err.pub);
    err.pub.error_exit = jpegFail;
    if (setjmp(err.jump))
    {
        jpeg_destroy_decompress(&cinfo);
        fclose(f);
        free(pixels);
        return 0;
    }
    jpeg_create_decompress(&cinfo);
    jpeg_stdio_src(&cinfo, f);
    jpeg_read_header(&cinfo, TRUE);
    cinfo.out_color_space = JCS_RGB;
    jpeg_start_decompress(&cinfo);
    size_t stride = (size_t)cinfo.output_width * 3;
    pixels = malloc(stride * cinfo.output_height);
    while (cinfo.output_scanline < cinfo.output_height)
    {
        JSAMPROW row = pixels + stride * cinfo.output_scanline;
        jpeg_read_scanlines(&cinfo, &row, 1);
    }
    for (int y = 0; y < VF_HEIGHT; y++)
    {
        unsigned char *src = pixels + stride * ((size_t)y * cinfo.output_height / VF_HEIGHT);
        unsigned char *dst = frame + 54 + (size_t)(VF_HEIGHT - 1 - y) * VF_WIDTH * 3;
        for (int x = 0; x < VF_WIDTH; x++)
        {
            unsigned char *p = src + (size_t)x * cinfo.output_width / VF_WIDTH * 3;
            dst[x * 3] = p[2];
            dst[x * 3 + 1] = p[1];
            dst[x * 3 + 2] = p[0];
        }
    }
    jpeg_finish_decompress(&cinfo);
    jpeg_destroy_decompress(&cinfo);
    fclose(f);
    free(pixels);
    memset(frame, 0, 54);
    frame[0] = 'B';
    frame[1] = 'M';
    put32(frame + 2, sizeof(frame));
    put32(frame + 10, 54);
    put32(frame + 14, 40);
    put32(frame + 18, VF_WIDTH);
    put32(frame + 22, VF_HEIGHT);
    frame[26] = 1;
    frame[28] = 24;
    put32(frame + 34, VF_WIDTH * VF_HEIGHT * 3);
    return 1;
}

static void *viewfinderLoop(void *arg)
{
    while (vfRunning)
    {
        vfCallback(frame, sizeof(frame), vfFormat, vfContext);
        usleep(100000);
    }
    return NULL;
}

static void stopViewfinder(void)
{
    if (vfRunning)
    {
        vfRunning = 0;
        pthread_join(vfThread, NULL);
    }
}

uint32_t CDStartSDK(cdVersionInfo *version, uint32_t option)
{
    if (!version)
        return cdINVALID_PARAMETER;
    started++;
    return cdOK;
}

uint32_t CDFinishSDK(void)
{
    if (!started)
        return cdINVALID_FN_CALL;
    if (--started == 0)
    {
        stopViewfinder();
        opened = releaseControl = releasedCount = 0;
    }
    return cdOK;
}

uint32_t CDEnumDeviceReset(uint32_t kind, uint32_t *phEnum)
{
    return started ? enumReset(ENUM_DEVICE, phEnum) : cdINVALID_FN_CALL;
}

uint32_t CDGetDeviceCount(uint32_t hEnum, uint32_t *count)
{
    if (hEnum != 0x10 + ENUM_DEVICE)
        return cdINVALID_HANDLE;
    *count = seenImage() ? 1 : 0;
    return cdOK;
}

uint32_t CDEnumDeviceNext(uint32_t hEnum, cdSourceInfo *info)
{
    const char *path = seenImage();
    if (enumNext(ENUM_DEVICE, hEnum, path ? 1 : 0) < 0)
        return cdENUM_NA;
    memset(info, 0, sizeof(*info));
    info->SourceType = 2;
    info->PortType = 4;
    strcpy(info->Name, "Canon PowerShot");
    snprintf(info->NameInOS, sizeof(info->NameInOS), "%s", path);
    return cdOK;
}

uint32_t CDEnumDeviceRelease(uint32_t hEnum)
{
    return hEnum == 0x10 + ENUM_DEVICE ? cdOK : cdINVALID_HANDLE;
}

uint32_t CDOpenSource(cdSourceInfo *info, uint32_t *phSource)
{
    const char *path = seenImage();
    if (!started)
        return cdINVALID_FN_CALL;
    if (info->SourceType != 2 || !path)
        return cdDEVICE_NOT_FOUND;
    snprintf(image, sizeof(image), "%s", path);
    opened = 1;
    *phSource = SOURCE_HANDLE;
    return cdOK;
}

uint32_t CDCloseSource(uint32_t h)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    stopViewfinder();
    opened = releaseControl = releasedCount = 0;
    return cdOK;
}

/* The camera has no buttons of its own to lock. */
uint32_t CDLockUI(uint32_t h)
{
    return sourceOk(h) ? cdOK : cdINVALID_HANDLE;
}

uint32_t CDUnlockUI(uint32_t h)
{
    return sourceOk(h) ? cdOK : cdINVALID_HANDLE;
}

uint32_t CDEnumVolumeReset(uint32_t h, uint32_t *phEnum)
{
    return sourceOk(h) ? enumReset(ENUM_VOLUME, phEnum) : cdINVALID_HANDLE;
}

uint32_t CDEnumVolumeNext(uint32_t hEnum, uint32_t *phVolume)
{
    if (enumNext(ENUM_VOLUME, hEnum, 1) < 0)
        return cdENUM_NA;
    *phVolume = 0x200;
    return cdOK;
}

uint32_t CDEnumVolumeRelease(uint32_t hEnum)
{
    return hEnum == 0x10 + ENUM_VOLUME ? cdOK : cdINVALID_HANDLE;
}

uint32_t CDGetVolumeInfo(uint32_t hVolume, cdVolumeInfo *info)
{
    struct statvfs disk;
    if (!opened || hVolume != 0x200)
        return cdINVALID_HANDLE;
    if (statvfs(".", &disk) != 0)
        return cdNOT_SUPPORTED;
    memset(info, 0, sizeof(*info));
    info->HWtype = 1;
    info->isRemoveable = 1;
    info->TotalSpace = (uint64_t)disk.f_blocks * disk.f_frsize;
    info->FreeSpace = (uint64_t)disk.f_bavail * disk.f_frsize;
    strcpy(info->Name, "CF");
    return cdOK;
}

uint32_t CDEnumDevicePropertyReset(uint32_t h, uint32_t option, uint32_t *phEnum)
{
    return sourceOk(h) ? enumReset(ENUM_PROPERTY, phEnum) : cdINVALID_HANDLE;
}

uint32_t CDEnumDevicePropertyRelease(uint32_t hEnum)
{
    return hEnum == 0x10 + ENUM_PROPERTY ? cdOK : cdINVALID_HANDLE;
}

uint32_t CDGetDevicePropertyData(uint32_t h, uint32_t id, uint32_t *size, void *buf, uint32_t option)
{
    const char *model = "Canon PowerShot";
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (id == 0x00000008)          /* release control capabilities: remote release supported */
    {
        if (*size < 4)
            return cdINVALID_LENGTH;
        put32(buf, 0x40000000);
        *size = 4;
        return cdOK;
    }
    if (id == 0x00000002)          /* model name */
    {
        if (*size < strlen(model) + 1)
            return cdINVALID_LENGTH;
        strcpy(buf, model);
        *size = strlen(model) + 1;
        return cdOK;
    }
    return cdNOT_SUPPORTED;
}

uint32_t CDEnterReleaseControl(uint32_t h, void *eventFunc, uint32_t context)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (releaseControl)
        return cdINVALID_FN_CALL;
    releaseControl = 1;
    return cdOK;
}

uint32_t CDExitReleaseControl(uint32_t h)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (!releaseControl)
        return cdINVALID_FN_CALL;
    stopViewfinder();
    releaseControl = 0;
    return cdOK;
}

uint32_t CDSelectReleaseDataKind(uint32_t h, uint16_t kind)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (!releaseControl)
        return cdINVALID_FN_CALL;
    return kind == 2 ? cdOK : cdNOT_SUPPORTED;   /* pictures go to the PC */
}

uint32_t CDGetMaximumZoomPos(uint32_t h, uint32_t *maxZoom, uint32_t *maxOpticalZoom)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    *maxZoom = MAX_ZOOM;
    *maxOpticalZoom = MAX_ZOOM;
    return cdOK;
}

uint32_t CDSetZoomPos(uint32_t h, uint32_t pos)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (pos > MAX_ZOOM)
        return cdINVALID_PARAMETER;
    zoomPos = pos;
    return cdOK;
}

uint32_t CDEnumRelCamSettingReset(uint32_t h, uint32_t *phEnum)
{
    return sourceOk(h) ? enumReset(ENUM_RELCAM, phEnum) : cdINVALID_HANDLE;
}

uint32_t CDEnumRelCamSettingNext(uint32_t hEnum, cdRelCamSettingStruct *setting)
{
    int i = enumNext(ENUM_RELCAM, hEnum, COUNT(relCamSettings));
    if (i < 0)
        return cdENUM_NA;
    *setting = relCamSettings[i];
    return cdOK;
}

uint32_t CDEnumRelCamSettingRelease(uint32_t hEnum)
{
    return hEnum == 0x10 + ENUM_RELCAM ? cdOK : cdINVALID_HANDLE;
}

uint32_t CDSetRelCamSettingData(uint32_t h, uint32_t id, uint32_t size, void *buf)
{
    uint8_t value;
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (id != 0x08000008)
        return cdNOT_SUPPORTED;
    value = *(uint8_t *)buf;
    if (size != 1 || (value != 0xFF && value != 0 && value != 1))
        return cdINVALID_PARAMETER;
    contrast = value;
    return cdOK;
}

uint32_t CDEnumExposureCompReset(uint32_t h, uint32_t *phEnum)
{
    return sourceOk(h) ? enumReset(ENUM_EXPOCOMP, phEnum) : cdINVALID_HANDLE;
}

uint32_t CDEnumExposureCompNext(uint32_t hEnum, uint16_t *comp)
{
    int i = enumNext(ENUM_EXPOCOMP, hEnum, COUNT(expoComps));
    if (i < 0)
        return cdENUM_NA;
    *comp = expoComps[i];
    return cdOK;
}

uint32_t CDEnumExposureCompRelease(uint32_t hEnum)
{
    return hEnum == 0x10 + ENUM_EXPOCOMP ? cdOK : cdINVALID_HANDLE;
}

uint32_t CDSetExposureComp(uint32_t h, uint16_t comp)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    for (int i = 0; i < COUNT(expoComps); i++)
        if (expoComps[i] == comp)
        {
            expoComp = comp;
            return cdOK;
        }
    return cdINVALID_PARAMETER;
}

uint32_t CDEnumFlashSettingReset(uint32_t h, uint32_t *phEnum)
{
    return sourceOk(h) ? enumReset(ENUM_FLASH, phEnum) : cdINVALID_HANDLE;
}

uint32_t CDEnumFlashSettingNext(uint32_t hEnum, uint16_t *mode)
{
    int i = enumNext(ENUM_FLASH, hEnum, COUNT(flashModes));
    if (i < 0)
        return cdENUM_NA;
    *mode = flashModes[i];
    return cdOK;
}

uint32_t CDEnumFlashSettingRelease(uint32_t hEnum)
{
    return hEnum == 0x10 + ENUM_FLASH ? cdOK : cdINVALID_HANDLE;
}

/* A compensation of 0xFF leaves the flash compensation as it is; the camera has none other. */
uint32_t CDSetFlashSetting(uint32_t h, uint16_t mode, uint16_t compensation)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    for (int i = 0; i < COUNT(flashModes); i++)
        if (flashModes[i] == mode && compensation == 0xFF)
        {
            flashMode = mode;
            return cdOK;
        }
    return cdINVALID_PARAMETER;
}

uint32_t CDStartViewfinder(uint32_t h, uint32_t format, ViewfinderCallback callback, uint32_t context)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (!releaseControl || vfRunning)
        return cdINVALID_FN_CALL;
    if (!callback || !buildFrame())
        return cdINVALID_PARAMETER;
    vfCallback = callback;
    vfFormat = format;
    vfContext = context;
    vfRunning = 1;
    if (pthread_create(&vfThread, NULL, viewfinderLoop, NULL) != 0)
    {
        vfRunning = 0;
        return cdNOT_SUPPORTED;
    }
    return cdOK;
}

uint32_t CDTermViewfinder(uint32_t h)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (!vfRunning)
        return cdINVALID_FN_CALL;
    stopViewfinder();
    return cdOK;
}

/* Takes one picture; its data waits for CDGetReleasedData. */
uint32_t CDRelease(uint32_t h, int32_t sync, ProgressCallback callback, uint32_t context, uint32_t option, uint32_t *numData)
{
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (!releaseControl)
        return cdINVALID_FN_CALL;
    if (callback)
        callback(100, 1, context);
    releasedCount = 1;
    *numData = 1;
    return cdOK;
}

/* Writes the released picture, a copy of the seen file, to the file the medium names. */
uint32_t CDGetReleasedData(uint32_t h, ProgressCallback callback, uint32_t context, uint32_t option,
    cdReleaseImageInfo *info, cdStgMedium *medium)
{
    char buffer[65536];
    size_t n, done = 0;
    long total;
    FILE *in, *out;
    if (!sourceOk(h))
        return cdINVALID_HANDLE;
    if (!releasedCount)
        return cdINVALID_FN_CALL;
    if (medium->Type != 0 || !medium->FileName)
        return cdNOT_SUPPORTED;
    if (!(in = fopen(image, "rb")))
        return cdFILE_OPEN_ERROR;
    if (!(out = fopen(medium->FileName, "wb")))
    {
        fclose(in);
        return cdFILE_OPEN_ERROR;
    }
    fseek(in, 0, SEEK_END);
    total = ftell(in);
    fseek(in, 0, SEEK_SET);
    while ((n = fread(buffer, 1, sizeof(buffer), in)) > 0)
    {
        if (fwrite(buffer, 1, n, out) != n)
        {
            fclose(in);
            fclose(out);
            return cdFILE_WRITE_ERROR;
        }
        done += n;
        if (callback)
            callback((uint32_t)(done * 100 / (total > 0 ? total : 1)), 1, context);
    }
    fclose(in);
    fclose(out);
    memset(info, 0, sizeof(*info));
    info->SequenceID = ++sequence;
    info->DataType = 0x20;         /* picture */
    info->DataSize = (uint32_t)total;
    releasedCount--;
    return cdOK;
}
