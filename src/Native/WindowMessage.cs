/*
 * Window message codes for power broadcasts and hotkeys, with parameter values; the hotkey id
 * comes from HotKeyManager.
 */
using Alexa.DesktopExtension.Forms;

namespace Alexa.DesktopExtension.Native
{
    public enum WindowMessage
    {
        WM_POWERBROADCAST = 0x0218,
        WM_HOTKEY = 0x0312
    }

    public enum WindowMessageParameter
    {
        HOTKEY_ID = HotKeyManager.HOTKEY_ID,
        PBT_POWERSETTINGCHANGE = 0x8013
    }
}
