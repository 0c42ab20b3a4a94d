/* Stand-in for Reaver.SuperResolution.dll (the device DLL that switches the display's
 * super resolution): IsSuperResolutionEnabled / EnableSuperResolution, returning HRESULTs.
 * State in $STANDIN_HOME/device/super_resolution: "<enabled 0|1> <mode>"; no file = disabled.
 * Super resolution is active whenever it is enabled. */
#include "standin.h"
#include <stdint.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_POINTER ((int32_t)0x80004003)
#define E_FAIL ((int32_t)0x80004005)
#define STATE_FILE "super_resolution"

int32_t IsSuperResolutionEnabled(int32_t *isEnabled, int32_t *isActive)
{
    if (!isEnabled || !isActive)
        return E_POINTER;
    int enabled = 0, mode = 0;
    char text[64];
    if (standin_read(STATE_FILE, text, sizeof text) >= 0) {
        if (sscanf(text, "%d %d", &enabled, &mode) < 1)
            return E_FAIL;
    } else if (errno != ENOENT) {
        return E_FAIL;
    }
    *isEnabled = enabled != 0;
    *isActive = enabled != 0;
    return S_OK;
}

int32_t EnableSuperResolution(int32_t isEnabled, int32_t mode)
{
    if (mode < 0)
        return E_INVALIDARG;
    char text[64];
    snprintf(text, sizeof text, "%d %d\n", isEnabled != 0, mode);
    return standin_write(STATE_FILE, text) == 0 ? S_OK : E_FAIL;
}
