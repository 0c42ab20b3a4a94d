// Stands in for Autofac.Mef's RegistrationExtensions.RegisterComposablePartCatalog: makes the exports of a MEF
// catalog resolvable from Autofac as services of their exported contract type, the instances created by MEF.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.ReflectionModel;
using System.Linq;
using Autofac.Builder;

namespace Autofac.Integration.Mef
{
    public static class RegistrationExtensions
    {
        /// <summary>
        /// Registers every export of the catalog's (attributed) parts as a service of its contract type, or, for a
        /// contract named apart from its type, as that type keyed by the contract name. MEF creates the instances
        /// (honouring the parts' creation policy and their imports from the catalog) and owns them.
        /// </summary>
        public static void RegisterComposablePartCatalog(this ContainerBuilder builder, ComposablePartCatalog catalog)
        {
            var container = new CompositionContainer(catalog, CompositionOptions.IsThreadSafe);
            builder.RegisterBuildCallback(c => c.Disposer.AddInstanceForDisposal(container));

            foreach (var part in catalog.Parts)
            {
                var partType = ReflectionModelServices.GetPartType(part).Value;
                foreach (var export in part.ExportDefinitions)
                {
                    var contractType = FindContractType(partType, export);
                    if (contractType == null)
                    {
                        continue;
                    }

                    builder.RegisterComponent(RegistrationBuilder
                        .ForDelegate(partType, (context, parameters) => GetExportedValue(container, export))
                        .As(contractType)
                        .ExternallyOwned()
                        .CreateRegistration());
                }
            }
        }

        /// <summary>The part type itself, a base type or an interface of it whose type identity the export names.</summary>
        private static Type FindContractType(Type partType, ExportDefinition export)
        {
            var identity = export.Metadata.TryGetValue(CompositionConstants.ExportTypeIdentityMetadataName, out var value)
                ? value as string
                : export.ContractName;

            var candidates = new List<Type>(partType.GetInterfaces());
            for (var type = partType; type != null; type = type.BaseType)
            {
                candidates.Add(type);
            }

            return candidates.FirstOrDefault(type => AttributedModelServices.GetTypeIdentity(type) == identity);
        }

        /// <summary>This very export's value, from the MEF container.</summary>
        private static object GetExportedValue(CompositionContainer container, ExportDefinition export)
        {
            var import = new ImportDefinition(
                definition => definition == export, export.ContractName, ImportCardinality.ExactlyOne, false, false);
            return container.GetExports(import).Single().Value;
        }
    }
}
