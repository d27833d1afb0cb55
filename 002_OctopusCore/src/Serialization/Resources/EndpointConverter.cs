/*
 * Maps each endpoint communication style to its concrete API resource class for the shared
 * inherited-class converter, which reads the style from the "CommunicationStyle" property. The map
 * comes from the deployment target type registry and is built lazily, once, the first time it is
 * needed.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.Endpoints;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.Serialization.Resources;

public class EndpointConverter : InheritedClassConverter<EndpointResource, CommunicationStyle>
{
    readonly Lazy<IDictionary<CommunicationStyle, Type>> mappings;

    public EndpointConverter(IDeploymentTargetTypeRegistry registry)
    {
        // Lazy delays querying the registry until the first conversion, and in its default
        // thread-safe mode builds the dictionary only once, even when first accessed concurrently.
        mappings = new Lazy<IDictionary<CommunicationStyle, Type>>(() =>
        {
            // ToDictionary throws ArgumentException if two remaining providers map to the same
            // communication style.
            var converterMappings = registry
                .GetAllTypeProviders()
                .Where(x => x.ApiType != typeof(StepPackageEndpointResource))
                .ToDictionary(t => t.DeploymentTargetType.ToCommunicationStyle(), t => t.ApiType);

            // Add throws if the StepPackage key is already present from another provider.
            converterMappings.Add(CommunicationStyle.StepPackage, typeof(StepPackageEndpointResource));

            return converterMappings;
        });
    }

    protected override IDictionary<CommunicationStyle, Type> DerivedTypeMappings => mappings.Value;
    protected override string TypeDesignatingPropertyName => "CommunicationStyle";
}
