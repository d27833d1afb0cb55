/*
 * Lists, for one tenant, the variables it is missing, together with the tenant's links.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources;

public class TenantsMissingVariablesResource
{
    public TenantsMissingVariablesResource(TenantId tenantId)
    {
        TenantId = tenantId;
        Links = new LinkCollection();
    }

    public TenantId TenantId { get; }
    public LinkCollection Links { get; }

    /// <summary>
    /// The constructor leaves this null, so the field is left out of the JSON unless it is
    /// assigned.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public IEnumerable<MissingVariableResource> MissingVariables { get; set; }
}
