/*
 * Message contract for a system-scoped command that starts database maintenance, choosing which
 * kinds of index to include.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MaintenanceOperations.MessageContracts;

[MessageContract]
public class StartDatabaseMaintenanceCommand : ICommand<StartDatabaseMaintenanceCommand, StartDatabaseMaintenanceResponse>, ISystemScoped
{
    /// <summary>
    /// Both flags are optional and default to false when omitted.
    /// </summary>
    [Optional]
    public bool IncludeClusteredIndexes { get; set; }

    [Optional]
    public bool IncludeNonClusteredIndexes { get; set; }
}
