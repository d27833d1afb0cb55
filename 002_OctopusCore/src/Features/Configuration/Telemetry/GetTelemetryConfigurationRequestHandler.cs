/*
 * Returns the stored telemetry settings. The document with the fixed id "telemetry" is read and
 * mapped to a resource, and the license checker is handed to the mapping, as the modify handler
 * does for its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Telemetry.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Mapping.Mappings.TelemetryConfigurationMappings;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Telemetry;

public class GetTelemetryConfigurationRequestHandler(
    IReadOnlyDocumentStore<TelemetryConfiguration, string> telemetryConfigurationStore,
    ILicenseChecker licenseChecker) : IHandleRequest<GetTelemetryConfigurationRequest, GetTelemetryConfigurationResponse>
{
    public async Task<GetTelemetryConfigurationResponse> Handle(GetTelemetryConfigurationRequest request, CancellationToken cancellationToken)
    {
        // This is a plain read: no permission or license check runs before the mapping.
        return new GetTelemetryConfigurationResponse((await telemetryConfigurationStore.GetAsync("telemetry", cancellationToken)).ToTelemetryConfigurationResource(licenseChecker));
    }
}
