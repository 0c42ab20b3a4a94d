/*
 * Registers a hotkey from a key code, reporting success, and unregisters it.
 */
namespace Alexa.DesktopExtension.Forms
{
	interface IHotKeyManager
	{
		bool RegisterHotKey(uint key);

		void UnregisterHotKey();
	}
}
