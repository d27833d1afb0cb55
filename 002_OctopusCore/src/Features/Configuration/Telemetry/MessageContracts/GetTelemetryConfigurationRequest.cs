using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Telemetry.MessageContracts;

/// <summary>
/// Empty, system-scoped request for the telemetry settings, handled by
/// GetTelemetryConfigurationRequestHandler.
/// </summary>
[MessageContract]
public class GetTelemetryConfigurationRequest : IRequest<GetTelemetryConfigurationRequest, GetTelemetryConfigurationResponse>, IRequestMessageContract, ISystemScoped
{
}
