/* Stand-in for Reaver.SystemControlWin32.dll (the device DLL that drives the brightness of
 * external monitors over DDC/CI): GetExternalMonitorBrightness / SetExternalMonitorBrightness.
 * The external monitor is present while $STANDIN_HOME/device/external_monitor exists; the
 * file holds its brightness as text, from 0 to 1. */
#include "standin.h"
#include <math.h>

#define MONITOR_FILE "external_monitor"

/* The brightness, 0 to 1; 0 when no external monitor is present. */
double GetExternalMonitorBrightness(void)
{
    char text[64];
    if (standin_read(MONITOR_FILE, text, sizeof text) < 0)
        return 0;
    double value = strtod_l(text, NULL, standin_c_locale());
    if (!isfinite(value) || value < 0)
        return 0;
    return value > 1 ? 1 : value;
}

/* Sets the brightness (0 to 1); fails when no external monitor is present or the value
 * is out of range. */
BOOL SetExternalMonitorBrightness(double value)
{
    if (!standin_exists(MONITOR_FILE) || !(value >= 0 && value <= 1))
        return FALSE;
    char text[64];
    locale_t old = uselocale(standin_c_locale());
    snprintf(text, sizeof text, "%.15g", value);
    if (strtod(text, NULL) != value)
        snprintf(text, sizeof text, "%.17g", value);
    uselocale(old);
    strcat(text, "\n");
    return standin_write(MONITOR_FILE, text) == 0;
}
