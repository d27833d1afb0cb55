/*
 * Message contract for a system-scoped request asking whether database maintenance is needed, for
 * the chosen kinds of index.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class IsDatabaseMaintenanceRequiredRequest : IRequest<IsDatabaseMaintenanceRequiredRequest, IsDatabaseMaintenanceRequiredResponse>, ISystemScoped
{
    /// <summary>
    /// Both flags are optional and default to false when omitted.
    /// </summary>
    [Optional]
    public bool IncludeClusteredIndexes { get; set; }

    [Optional]
    public bool IncludeNonClusteredIndexes { get; set; }
}
