/*
 * System-scoped request for configured feature toggles. An optional Name narrows the reply to
 * toggles with that name, ignoring case.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;
    
[MessageContract]
public class GetFeatureToggleConfigurationRequest : IRequest<GetFeatureToggleConfigurationRequest, GetFeatureToggleConfigurationResponse>,
    ISystemScoped
{
    [Optional]
    public string? Name { get; set; }
}
