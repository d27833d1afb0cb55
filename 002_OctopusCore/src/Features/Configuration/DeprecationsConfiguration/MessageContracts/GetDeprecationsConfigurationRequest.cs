/*
 * System-scoped request for the deprecations configuration; it carries no parameters because the
 * document is a singleton.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;

[MessageContract]
public class GetDeprecationsConfigurationRequest : IRequest<GetDeprecationsConfigurationRequest, GetDeprecationsConfigurationResponse>, ISystemScoped
{
}
