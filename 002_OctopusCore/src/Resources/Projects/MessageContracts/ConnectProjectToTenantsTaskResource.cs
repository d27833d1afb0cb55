/*
 * Reports progress of a task that connects a project to tenants: counts, business-process state
 * and last modification time. All setters are private, so every value is fixed when the
 * constructor runs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Model;

namespace Octopus.Core.Resources.Projects.MessageContracts;

public class ConnectProjectToTenantsTaskResource
{
    public ConnectProjectToTenantsTaskResource(
        ConnectProjectToTenantsTaskId id,
        int connectionsCompleted,
        int connectionsRequested,
        int connectionsFailed,
        BusinessProcessState state,
        DateTimeOffset lastModified)
    {
        Id = id;
        ConnectionsCompleted = connectionsCompleted;
        ConnectionsRequested = connectionsRequested;
        ConnectionsFailed = connectionsFailed;
        // Remaining is derived, not passed in: requested 10 and completed 7 gives 3. Failures are
        // not subtracted, so 10 requested, 7 completed and 2 failed still reports 3.
        ConnectionsRemaining = connectionsRequested - connectionsCompleted;
        State = state;
        LastModified = lastModified;
    }

    [Required]
    public ConnectProjectToTenantsTaskId Id { get; private set; }

    [Required]
    public int ConnectionsCompleted { get; private set; }

    [Required]
    public int ConnectionsRequested { get; private set; }

    [Required]
    public int ConnectionsFailed { get; private set; }

    [Required]
    public int ConnectionsRemaining { get; private set; }

    [Required]
    public BusinessProcessState State { get; private set; }

    [Required]
    public DateTimeOffset LastModified { get; private set; }
}
