/*
 * A field-less, system-scoped request whose type parameters bind it to
 * GetPerformanceConfigurationResponse.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Performance.MessageContracts
{
    [MessageContract]
    public class GetPerformanceConfigurationRequest : IRequest<GetPerformanceConfigurationRequest, GetPerformanceConfigurationResponse>, ISystemScoped
    {
    }
}
