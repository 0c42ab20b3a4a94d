/*
 * Autofac module that wires up the desktop extension. It pulls in the message handler
 * registrations, then registers the core client, the facade, and the managers and launcher they
 * depend on, each as one shared instance per container.
 */
using Alexa.DesktopExtension.AppLaunch;
using Alexa.DesktopExtension.Forms;
using Alexa.DesktopExtension.Handlers;
using Alexa.Extensions;
using Autofac;
using Reaver.Core.Interface;
using System.Collections.Generic;

namespace Alexa.DesktopExtension
{
    class CoreModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule(new HandlersModule());

            // One registration exposes both the concrete type and ICoreClient, so with
            // SingleInstance the facade and everything asking for ICoreClient get the same client
            // object.
            builder.Register(c => new ReconnectingCoreClient()).As<ReconnectingCoreClient>().As<ICoreClient>().SingleInstance();

            // Resolving IEnumerable yields every ICoreMessageHandler registration, including all
            // those added by HandlersModule.
            builder.Register(c => new Facade(c.Resolve<ReconnectingCoreClient>(), c.Resolve<IEnumerable<ICoreMessageHandler>>())).As<Facade>().SingleInstance();
            
            builder.Register(c => new HotKeyManager(c.Resolve<IBackgroundForm>(), c.Resolve<ICoreClient>())).As<IHotKeyManager>().SingleInstance();
            builder.Register(c => new SystemEventManager(c.Resolve<IBackgroundForm>(), c.Resolve<ICoreClient>())).As<SystemEventManager>().SingleInstance();
            builder.Register(c => new PowerEventManager(c.Resolve<IBackgroundForm>(), c.Resolve<ICoreClient>())).As<PowerEventManager>().SingleInstance();
            builder.Register(c => new CortanaManager(c.Resolve<ICoreClient>())).As<CortanaManager>().SingleInstance();
            builder.Register(c => new Win32AppInfoExtractor()).As<Win32AppInfoExtractor>().SingleInstance();
            builder.Register(c => new AppLauncher(c.Resolve<Win32AppInfoExtractor>())).As<IAppLauncher>().SingleInstance();

            base.Load(builder);
        }
    }
}
