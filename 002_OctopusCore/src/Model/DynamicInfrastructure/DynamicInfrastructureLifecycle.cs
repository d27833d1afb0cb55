/*
 * Tracks the health of one dynamically provisioned deployment target as a long-running process and
 * decides when it is checked or ended. TimePasses raises a time-passed event once the current
 * check interval has elapsed. TargetHealthy and TargetUnhealthy record check outcomes in
 * UnhealthyCheckCount, which picks the healthy or unhealthy interval and, on reaching the limit,
 * completes the process and raises a terminated event. Each null settings field falls back to
 * Default on its own.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.DynamicInfrastructure
{
    public class DynamicInfrastructureLifecycleId : CaseInsensitiveStringTinyType
    {
        public DynamicInfrastructureLifecycleId(string value) : base(value)
        {
        }
    }

    public class DynamicInfrastructureLifecycleSettings
    {
        /// <summary>
        /// Each field falls back separately, so settings with only MaxUnhealthyCount = 3 still get
        /// the 1 hour and 1 minute intervals.
        /// </summary>
        public static readonly DynamicInfrastructureLifecycleSettings Default =
            new DynamicInfrastructureLifecycleSettings
            {
                HealthyCheckInterval = TimeSpan.FromHours(1),
                UnhealthyCheckInterval = TimeSpan.FromMinutes(1),
                MaxUnhealthyCount = 5
            };

        public TimeSpan? HealthyCheckInterval { get; set; }
        public TimeSpan? UnhealthyCheckInterval { get; set; }
        public int? MaxUnhealthyCount { get; set; }
    }

    [SkipAutomaticAuditing]
    public class DynamicInfrastructureLifecycle : Aggregate, IBusinessProcess, ICanChangeSpace, IId<DynamicInfrastructureLifecycleId>
    {
        DynamicInfrastructureLifecycle()
        {
        }

        protected DynamicInfrastructureLifecycle(
            SpaceId spaceId,
            DynamicInfrastructureLifecycleId id,
            string deploymentTargetId,
            string name,
            DynamicInfrastructureLifecycleSettings settings)
        {
            SpaceId = spaceId;
            Id = id;
            DeploymentTargetId = deploymentTargetId;
            Name = name;
            Settings = settings;
        }

        public DynamicInfrastructureLifecycleId Id { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public string DeploymentTargetId { get; private set; }
        public string Name { get; private set; }

        public BusinessProcessState BusinessProcessState { get; private set; }
        public DateTimeOffset? LastCheckQueuedTime { get; private set; }
        public int UnhealthyCheckCount { get; private set; }
        public DynamicInfrastructureLifecycleSettings Settings { get; private set; }

        public int? MaxUnhealthyCheckCount => Settings.MaxUnhealthyCount ??
                                              DynamicInfrastructureLifecycleSettings.Default
                                                  .MaxUnhealthyCount;

        /// <summary>
        /// Any unhealthy result since the last healthy one selects the unhealthy interval. With
        /// defaults, one failed check shortens the wait from 1 hour to 1 minute.
        /// </summary>
        public TimeSpan? CheckInterval =>
            IsHealthy
                ? Settings.HealthyCheckInterval ?? DynamicInfrastructureLifecycleSettings.Default.HealthyCheckInterval
                : Settings.UnhealthyCheckInterval ??
                  DynamicInfrastructureLifecycleSettings.Default.UnhealthyCheckInterval;

        public bool IsHealthy => UnhealthyCheckCount == 0;


        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void TimePasses(DateTimeOffset now)
        {
            // The first call always fires. After that the elapsed time must strictly exceed the
            // interval: with the last check queued at T and a 1 hour interval, a call at T+1h does
            // nothing, and one at T+1h+1s fires and moves the mark.
            if (LastCheckQueuedTime == null || now.Subtract(LastCheckQueuedTime.Value) > CheckInterval)
            {
                LastCheckQueuedTime = now;
                DomainEvents.Raise(new DynamicInfrastructureLifecycleTimePassedDomainEvent(this));
            }
        }

        public void TargetHealthy()
        {
            UnhealthyCheckCount = 0;
        }

        public void TargetUnhealthy()
        {
            UnhealthyCheckCount++;
            // A null limit makes this comparison false. With the default of 5, the fifth unhealthy
            // result in a row completes the process.
            if (UnhealthyCheckCount >= MaxUnhealthyCheckCount)
            {
                BusinessProcessState = BusinessProcessState.Completed;
                DomainEvents.Raise(new DynamicInfrastructureLifecycleTerminatedDomainEvent(this));
            }
        }

        public void TargetRemoved()
        {
            // Completes the process without raising the terminated event.
            BusinessProcessState = BusinessProcessState.Completed;
        }

        public CorrelationId GetCorrelationId()
        {
            return Id.Value.ToCorrelationId();
        }

        /// <summary>
        /// The lifecycle's id reuses the target's id value, so it can be derived from the target
        /// alone.
        /// </summary>
        public static DynamicInfrastructureLifecycle Create(DeploymentTarget target,
            DynamicInfrastructureLifecycleSettings settings) =>
            new DynamicInfrastructureLifecycle(target.SpaceId, new DynamicInfrastructureLifecycleId(target.Id),
                target.Id, target.Name, settings);
    }

    public class DynamicInfrastructureLifecycleEntityTypeConfiguration : IEntityTypeConfiguration<DynamicInfrastructureLifecycle>
    {
        public void Configure(EntityTypeBuilder<DynamicInfrastructureLifecycle> builder)
        {
            // Settings become an owned type stored with the lifecycle. The row version on
            // DataVersion makes a save based on stale data fail with a concurrency error.
            builder.OwnsOne(x => x.Settings);
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
