/*
 * Message contract for a system-scoped request that reads the maintenance configuration; it
 * carries no fields.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Maintenance.MessageContracts;

[MessageContract]
public class GetMaintenanceConfigurationRequest : IRequest<GetMaintenanceConfigurationRequest, GetMaintenanceConfigurationResponse>, ISystemScoped
{
}
