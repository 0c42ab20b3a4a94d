/* Stand-in for the Windows powrprof.dll function the extension calls:
 * CallNtPowerInformation(SystemPowerCapabilities). AoAc (connected standby) is set
 * while $STANDIN_HOME/device/aoac exists; every other capability reads as absent. */
#include "standin.h"
#include <stdint.h>
#include <stddef.h>

#define STATUS_SUCCESS 0x00000000u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u
#define STATUS_NOT_IMPLEMENTED 0xC0000002u
#define SystemPowerCapabilities 4

typedef uint8_t BOOLEAN;

typedef struct {
    uint32_t Granularity;
    uint32_t Capacity;
} BATTERY_REPORTING_SCALE;

/* Windows' layout (76 bytes). */
typedef struct {
    BOOLEAN PowerButtonPresent, SleepButtonPresent, LidPresent;
    BOOLEAN SystemS1, SystemS2, SystemS3, SystemS4, SystemS5;
    BOOLEAN HiberFilePresent, FullWake, VideoDimPresent, ApmPresent, UpsPresent;
    BOOLEAN ThermalControl, ProcessorThrottle;
    uint8_t ProcessorMinThrottle, ProcessorMaxThrottle;
    BOOLEAN FastSystemS4, Hiberboot, WakeAlarmPresent, AoAc, DiskSpinDown;
    uint8_t HiberFileType;
    BOOLEAN AoAcConnectivitySupported;
    uint8_t spare3[6];
    BOOLEAN SystemBatteriesPresent, BatteriesAreShortTerm;
    BATTERY_REPORTING_SCALE BatteryScale[3];
    int32_t AcOnLineWake, SoftLidWake, RtcWake, MinDeviceWakeState, DefaultLowLatencyWake;
} SYSTEM_POWER_CAPABILITIES;

_Static_assert(sizeof(SYSTEM_POWER_CAPABILITIES) == 76, "SYSTEM_POWER_CAPABILITIES layout");
_Static_assert(offsetof(SYSTEM_POWER_CAPABILITIES, AoAc) == 20, "AoAc offset");

uint32_t CallNtPowerInformation(int informationLevel, void *inputBuffer, uint32_t inputBufferLength,
                                void *outputBuffer, uint32_t outputBufferLength)
{
    (void)inputBuffer;
    (void)inputBufferLength;
    if (informationLevel != SystemPowerCapabilities)
        return STATUS_NOT_IMPLEMENTED;
    if (!outputBuffer)
        return STATUS_INVALID_PARAMETER;
    if (outputBufferLength < sizeof(SYSTEM_POWER_CAPABILITIES))
        return STATUS_BUFFER_TOO_SMALL;
    SYSTEM_POWER_CAPABILITIES caps;
    memset(&caps, 0, sizeof caps);
    caps.AoAc = standin_exists("aoac") ? 1 : 0;
    memset(outputBuffer, 0, outputBufferLength);
    memcpy(outputBuffer, &caps, sizeof caps);
    return STATUS_SUCCESS;
}
