/*
 * Exposes a process-exit event and a heartbeat reporting whether show mode is active.
 */
using System;

namespace Alexa.DesktopExtension
{
	public interface IDesktopExtensionManager
	{
		event Action ProcessExited;

		void ShowModeHeartBeat(bool isInShowMode);
	}
}
