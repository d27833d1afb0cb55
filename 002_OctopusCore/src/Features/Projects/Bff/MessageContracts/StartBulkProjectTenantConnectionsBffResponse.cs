/*
 * Empty response for the bulk connection command; callers can return the shared Complete instance.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class StartBulkProjectTenantConnectionsBffResponse()
{
    public static readonly StartBulkProjectTenantConnectionsBffResponse Complete = new();
}
