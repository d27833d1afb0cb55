/*
 * Pairs a project id with the environments referenced for it, as a message contract.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

[MessageContract]
public class TenantProjectEnvironmentMappingResource : Resource
{
    public string ProjectId { get; set; }

    public ReferenceCollection Environments { get; set; }
}
