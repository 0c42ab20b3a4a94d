/*
 * Autofac module that registers each core message handler as one more ICoreMessageHandler, so the
 * facade, which resolves the whole collection, receives all of them. Each handler is a single
 * instance and takes from the container only the services it needs, such as the core client, hot
 * key manager and app launcher registered in CoreModule. The lambdas run at resolve time, so the
 * order of registration between the two modules does not matter.
 */
using Alexa.DesktopExtension.AppLaunch;
using Alexa.DesktopExtension.Forms;
using Alexa.DesktopExtension.Handlers;
using Alexa.Extensions;
using Autofac;
using Reaver.Core.Interface;

namespace Alexa.DesktopExtension
{
    class HandlersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Handlers are exposed only as ICoreMessageHandler, not as their own types, so they
            // are reached through the collection rather than one by one.
            builder.Register(c => new PushToTalkMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            // ResolveOptional passes null instead of throwing when no IAlexaStateHandler is
            // registered.
            builder.Register(c => new LEDAlexaStateMessageHandler(c.ResolveOptional<IAlexaStateHandler>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new DeviceSerialNumberMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            // Receives the singleton hot key manager, the same one CoreModule builds with the
            // background form and the core client.
            builder.Register(c => new RegisterHotKeyMessageHandler(c.Resolve<IHotKeyManager>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new DeviceInfoHandler()).As<ICoreMessageHandler>().SingleInstance();
            // This handler takes the concrete ReconnectingCoreClient, which is the same singleton
            // the facade wraps, rather than the ICoreClient interface.
            builder.Register(c => new ShutDownMessageHandler(c.Resolve<ReconnectingCoreClient>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new CheckLockScreenStatusMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new SetBrightnessMessageHandler(c.Resolve<ICoreClient>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new GetBrightnessMessageHandler(c.Resolve<ICoreClient>())).As<ICoreMessageHandler>().SingleInstance();
            // The launch and installed-check handlers below share one IAppLauncher instance, which
            // is itself built on the shared Win32AppInfoExtractor.
            builder.Register(c => new Win32AppLaunchMessageHandler(c.Resolve<IAppLauncher>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new UwpAppLaunchMessageHandler(c.Resolve<IAppLauncher>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new AppLaunchAndActivateMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new LaunchDefaultWebBrowserHandler(c.Resolve<IAppLauncher>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new CheckUWPAppInstalledMessageHandler(c.Resolve<IAppLauncher>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new CheckWin32AppInstalledMessageHandler(c.Resolve<IAppLauncher>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new CheckVoiceActivationSettingsMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new CheckMicrophonesForMVABurstPinSupportMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new SetSuperResolutionMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new GetSuperResolutionMessageHandler()).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new LockScreenMessageHandler(c.Resolve<ICoreClient>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new ShowModeMessageHandler(c.Resolve<IDesktopExtensionManager>())).As<ICoreMessageHandler>().SingleInstance();
            builder.Register(c => new ShowModeIdleMessageHandler()).As<ICoreMessageHandler>().SingleInstance();

            base.Load(builder);
        }
    }
}
