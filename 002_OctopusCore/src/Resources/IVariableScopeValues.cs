/*
 * Holds settable lists of reference data items for the environments, machines, actions, roles and
 * channels that a variable can be scoped to.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features;

namespace Octopus.Core.Resources
{
    internal interface IVariableScopeValues
    {
        List<ReferenceDataItem> Environments { get; set; }
        List<ReferenceDataItem> Machines { get; set; }
        List<ReferenceDataItem> Actions { get; set; }
        List<ReferenceDataItem> Roles { get; set; }
        List<ReferenceDataItem> Channels { get; set; }
    }
}
