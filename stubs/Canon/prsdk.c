/*
 * Stands in for Canon's PowerShot Remote Capture SDK library (PS-ReC, PRSDK.dll) with the
 * functions camCanonPSRec calls. No PS-ReC camera is attached here: the device list is empty, so
 * no camera object is ever made, and every call on a camera handle fails as an invalid handle.
 * Calls made while the SDK is not started fail as invalid calls.
 */
#include <stdint.h>

#define prOK                  0x00
#define prINVALID_PARAMETER   0x60
#define prINVALID_HANDLE      0x61
#define prINVALID_FN_CALL     0x81
#define prINSUFFICIENT_BUFFER 0x83

static int started;

uint32_t PR_StartSDK(void)
{
    started++;
    return prOK;
}

uint32_t PR_FinishSDK(void)
{
    if (!started)
        return prINVALID_FN_CALL;
    started--;
    return prOK;
}

/* The list holds its count (a 32-bit number) and then no entries. */
uint32_t PR_GetDeviceList(uint32_t *bufferSize, void *deviceList)
{
    if (!started)
        return prINVALID_FN_CALL;
    if (!bufferSize)
        return prINVALID_PARAMETER;
    if (*bufferSize < 4 || !deviceList)
    {
        *bufferSize = 4;
        return prINSUFFICIENT_BUFFER;
    }
    *(uint32_t *)deviceList = 0;
    *bufferSize = 4;
    return prOK;
}

uint32_t PR_CreateCameraObject(void *deviceInfo, uint32_t *cameraHandle)
{
    return started ? prINVALID_PARAMETER : prINVALID_FN_CALL;
}

#define CAMERA_CALL(name, ...) uint32_t name(uint32_t cameraHandle, ##__VA_ARGS__) \
    { return started ? prINVALID_HANDLE : prINVALID_FN_CALL; }

CAMERA_CALL(PR_DestroyCameraObject)
CAMERA_CALL(PR_ConnectCamera)
CAMERA_CALL(PR_DisconnectCamera)
CAMERA_CALL(PR_SetEventCallBack, uint32_t context, void *callback)
CAMERA_CALL(PR_ClearEventCallBack)
CAMERA_CALL(PR_InitiateReleaseControl)
CAMERA_CALL(PR_TerminateReleaseControl)
CAMERA_CALL(PR_RC_Release)
CAMERA_CALL(PR_RC_GetReleasedData, uint32_t objectHandle, uint16_t eventCode, uint32_t transSize, uint32_t context, void *callback)
CAMERA_CALL(PR_RC_StartViewFinder, uint32_t context, void *callback)
CAMERA_CALL(PR_RC_TermViewFinder)
CAMERA_CALL(PR_GetDevicePropDesc, uint16_t propCode, uint32_t *bufferSize, void *desc)
CAMERA_CALL(PR_SetDevicePropValue, uint16_t propCode, uint32_t dataSize, void *value)
