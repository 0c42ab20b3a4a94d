/*
 * Exposes a window handle, events for a hotkey, session switches, console display state and lid
 * switch state, and Run/RunAsync actions.
 */
using System;
using Microsoft.Win32;

namespace Alexa.DesktopExtension.Forms
{
	public interface IBackgroundForm
	{
		IntPtr Handle { get; }
		event Action OnHotKeyPressed;
		event Action<SessionSwitchReason> SessionSwitched;
		event Action<byte> ConsoleDisplayStateChanged;
		event Action<byte> LidSwitchStateChanged;

		void Run(Action action);
		void RunAsync(Action action);
	}
}
