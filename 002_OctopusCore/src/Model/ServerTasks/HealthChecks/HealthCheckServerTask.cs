/*
 * Server task of kind "Health" that records which machines to check as serialized task arguments.
 * The static factories build a task with a description and set its arguments for a single machine,
 * a set of machines, a machine policy or cloud targets. Building through the public constructor
 * raises a queued domain event, while the JSON constructor used when loading does not. Completing
 * raises a completed event, and the Entity Framework configuration maps the class as a subtype of
 * ServerTask.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence.Auditing;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Extensions;

namespace Octopus.Core.Model.ServerTasks.HealthChecks;

[SkipAutomaticAuditing]
public class HealthCheckServerTask : ServerTask
{
    /// <summary>
    /// New tasks use normal task weight and raise HealthCheckQueuedDomainEvent at construction,
    /// before any arguments are set.
    /// </summary>
    public HealthCheckServerTask(ServerTaskId id, SpaceId spaceId, string description, DateTimeOffset queueTime) : 
        base(spaceId, id, "Health", description, queueTime, TaskWeights.Normal)
    { 
        DomainEvents.Raise(new HealthCheckQueuedDomainEvent(this));
    }

    /// <summary>
    /// Used for deserialization; it takes the stored server node id instead of a weight and raises
    /// no event.
    /// </summary>
    [JsonConstructor]
    protected HealthCheckServerTask(SpaceId spaceId, string id, string description, DateTimeOffset queueTime, string serverNodeId) 
        : base(spaceId, id, "Health", description, queueTime, serverNodeId)
    { 
        
    }
    
    /// <summary>
    /// Deserializes the arguments on every read; null when the arguments hold no machine policy id.
    /// </summary>
    [JsonIgnore]
    public MachinePolicyId MachinePolicyId => GetArguments<HealthCheckTaskArguments>(new ServerTaskArgumentsJsonSerializer()).MachinePolicyId?.ToMachinePolicyId();
    
    /// <summary>
    /// Builds a new collection from the deserialized arguments on each access.
    /// </summary>
    [JsonIgnore]
    public ReferenceCollection<MachineId> MachineIds => GetArguments<HealthCheckTaskArguments>(new ServerTaskArgumentsJsonSerializer()).MachineIds.ToReferenceCollection<MachineId>();
    
    public static HealthCheckServerTask QueueInitialHealthCheck(ServerTaskId id, SpaceId spaceId, Machine machine, DateTimeOffset queueTime)
    {
        // A null space id throws ArgumentOutOfRangeException here, before any task or event is
        // created.
        if (spaceId == null)
            throw new ArgumentOutOfRangeException(nameof(spaceId), "spaceId cannot be null");

        var task = new HealthCheckServerTask(id, spaceId, $"Initial Health Check for {machine.Name}", queueTime);
        task.ChangeArguments(HealthCheckTaskArguments.ForMachine(machine), new ServerTaskArgumentsJsonSerializer());
        
        return task;
    }
    
    public static HealthCheckServerTask QueueHealthCheckForMachines(ServerTaskId id, SpaceId spaceId, string description, IEnumerable<Machine> machines, DateTimeOffset queueTime)
    {
        if (spaceId == null)
            throw new ArgumentOutOfRangeException(nameof(spaceId), "spaceId cannot be null");

        var task = new HealthCheckServerTask(id, spaceId, description, queueTime);
        task.ChangeArguments(HealthCheckTaskArguments.ForMachines(machines), new ServerTaskArgumentsJsonSerializer());
        
        return task;
    }
    
    public static HealthCheckServerTask QueueHealthCheckForMachinePolicy(ServerTaskId id, SpaceId spaceId, MachinePolicy machinePolicy, DateTimeOffset queueTime)
    {
        // This factory and the cloud-target one throw ArgumentNullException for a null space id.
        if (spaceId == null)
            throw new ArgumentNullException(nameof(spaceId), "spaceId cannot be null");

        var task = new HealthCheckServerTask(id, spaceId, $"Check target health for {machinePolicy.Name}", queueTime);
        task.ChangeArguments(HealthCheckTaskArguments.ForMachinePolicy(machinePolicy), new ServerTaskArgumentsJsonSerializer());
        
        return task;
    }

    public static HealthCheckServerTask QueueHealthCheckForCloudTargets(ServerTaskId id, SpaceId spaceId, DateTimeOffset queueTime)
    {
        if (spaceId == null)
            throw new ArgumentNullException(nameof(spaceId), "spaceId cannot be null");

        var task = new HealthCheckServerTask(id, spaceId, "Check target health for cloud targets", queueTime);
        // The cloud-target arguments take no machine or policy input.
        task.ChangeArguments(HealthCheckTaskArguments.ForCloudTargets(), new ServerTaskArgumentsJsonSerializer());
        
        return task;
    }

    public override void Complete(DateTimeOffset completedTime)
    {
        // The base completion runs first, so handlers of HealthCheckCompletedDomainEvent see the
        // task already completed.
        base.Complete(completedTime);
        DomainEvents.Raise(new HealthCheckCompletedDomainEvent(this));
    }
}

public class HealthCheckServerTaskEntityTypeConfiguration : Microsoft.EntityFrameworkCore.IEntityTypeConfiguration<HealthCheckServerTask>
{
    public void Configure(EntityTypeBuilder<HealthCheckServerTask> builder)
    {
        // Registers the task as a derived type of ServerTask, sharing its mapping.
        builder.HasBaseType<ServerTask>();
    }
}
