using Alexa.Logging;
using Autofac;
using Autofac.Core;
using Autofac.Integration.Mef;
using Microsoft.Win32;
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;


namespace Alexa.DesktopExtension
{
    /// <summary>
    /// Autofac module to allow the loading of priprietary assemblies from an IXVEVO driver without actual
    /// dependencies upon them in the main app. 
    /// 
    /// This class knows how to inspect the HKEY_LOCAL_MACHINE OEM extension entry, and will attempt to load the
    /// assembly within the path defined by that registry entry if it can find it. 
    /// </summary>
    public class HPLedModule : Autofac.Module
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Registry entry that this module searches for an OEM extension within.
        /// </summary>
        private const string ALEXA_REGISTRY_ENTRY = @"SOFTWARE\Amazon\Alexa";

        /// <summary>
        /// Registry string that this module searches the Alexa.APP entry above for. This string contains the path of
        /// the assembly.
        /// </summary>
        private const string EXTENSION_PATH = "Extension";

        /// <summary>
        /// Slot for the autofac builder to load our extension into.
        /// </summary>
        /// <param name="builder">Autofac container builder.</param>
        protected override void Load(ContainerBuilder builder)
        {
            try
            {
                LOG.Info("Looking for extension dll");
                // Opens the default registry view, which for a 32-bit process on 64-bit Windows is
                // the 32-bit view.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (var subKey = key.OpenSubKey(ALEXA_REGISTRY_ENTRY))
                {
                    // A missing key or value leaves the path null, and no extension is registered.
                    var extensionPath = subKey?.GetValue(EXTENSION_PATH)?.ToString();
                    // Only an existing path ending in ".dll" (any case) is loaded; anything else
                    // is skipped without a log entry.
                    if (!string.IsNullOrWhiteSpace(extensionPath) 
                        && extensionPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(extensionPath))
                    {
                        LOG.Info("Registering extension dll: " + extensionPath);
                        // MEF parts exported by that assembly become resolvable through the
                        // Autofac container.
                        builder.RegisterComposablePartCatalog(new AssemblyCatalog(extensionPath));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure only logs a warning, so the container still builds without the
                // extension.
                LOG.Warn(ex, "Unable to load Extensions DLL StackTrace: {0}", AlexaLogger.Args(ex.StackTrace));
            }
        }
    }
}
