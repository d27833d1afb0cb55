/*
 * Parameterless request asking whether experiences are enabled; unlike the other configuration
 * requests shown, it is not marked ISystemScoped.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Experiences.MessageContracts;

[MessageContract]
public class GetExperiencesConfigurationBffRequest : IRequest<GetExperiencesConfigurationBffRequest, GetExperiencesConfigurationBffResponse>
{
}
