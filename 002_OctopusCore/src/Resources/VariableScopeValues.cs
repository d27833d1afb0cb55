/*
 * Gathers the values a variable can be scoped to. These are environments, machines, actions,
 * roles, channels, tenant tags and processes, held in separate lists.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features;

namespace Octopus.Core.Resources;

public class VariableScopeValues : IVariableScopeValues
{
    public VariableScopeValues()
    {
        Environments = new List<ReferenceDataItem>();
        Machines = new List<ReferenceDataItem>();
        Actions = new List<ReferenceDataItem>();
        Roles = new List<ReferenceDataItem>();
        Channels = new List<ReferenceDataItem>();
        TenantTags = new List<ReferenceDataItem>();
        // Every list starts empty, so callers can add to any of them without a null check.
        // Processes alone uses ProcessReferenceDataItem.
        Processes = new List<ProcessReferenceDataItem>();
    }

    public List<ReferenceDataItem> Environments { get; set; }
    public List<ReferenceDataItem> Machines { get; set; }
    public List<ReferenceDataItem> Actions { get; set; }
    public List<ReferenceDataItem> Roles { get; set; }
    public List<ReferenceDataItem> Channels { get; set; }
    public List<ReferenceDataItem> TenantTags { get; set; }
    public List<ProcessReferenceDataItem> Processes { get; set; }
}
