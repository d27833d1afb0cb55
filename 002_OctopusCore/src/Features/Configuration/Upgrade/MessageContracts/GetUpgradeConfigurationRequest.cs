/*
 * Empty, system-scoped request for the upgrade settings, answered by
 * GetUpgradeConfigurationRequestHandler.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Upgrade.MessageContracts;

[MessageContract]
public class GetUpgradeConfigurationRequest : IRequest<GetUpgradeConfigurationRequest, GetUpgradeConfigurationResponse>, IRequestMessageContract, ISystemScoped
{
}
