/*
 * Supplies the start delay for the event retention business process, reading the configuration
 * store each time the delay is requested.
 */
using Octopus.Core.Configuration;
using Octopus.Core.EventRetention.MessageContracts;
using Octopus.Core.Infrastructure.BusinessProcesses;

namespace Octopus.Core.Model.EventRetentionRun;

public class EventRetentionBusinessProcessAnimatorConfiguration : IBusinessProcessAnimatorConfiguration<EventRetentionRun, EventRetentionRunId>
{
    private readonly IEventRetentionConfigurationStore configurationStore;

    public EventRetentionBusinessProcessAnimatorConfiguration(IEventRetentionConfigurationStore configurationStore)
    {
        this.configurationStore = configurationStore;
    }

    /// <summary>
    /// When retention is disabled the delay is Timeout.InfiniteTimeSpan; otherwise it is the
    /// configured delay.
    /// </summary>
    public TimeSpan StartDelay => configurationStore.IsDisabled ? Timeout.InfiniteTimeSpan : configurationStore.StartDelay;
}
