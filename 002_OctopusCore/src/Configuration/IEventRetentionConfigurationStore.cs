/*
 * Configuration store for event retention. It holds a disabled flag, start and idle delays
 * (including the delay after an unexpected error), and export and delete batch sizes, each with a
 * delay between batches. It also holds an outpacing alert look-back window and the number of days
 * to retain events.
 */
using System;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration
{
    public interface IEventRetentionConfigurationStore : IConfigurationDocumentStore<EventRetentionConfiguration>
    {
        bool IsDisabled { get; }
        TimeSpan StartDelay { get; }
        TimeSpan IdleDelay { get; }
        TimeSpan IdleDelayAfterUnexpectedError { get; }
        int ExportBatchSize { get; }
        TimeSpan BetweenExportBatchDelay { get; }
        int DeleteBatchSize { get; }
        TimeSpan BetweenDeleteBatchDelay { get; }
        TimeSpan OutpacingAlertLookBackWindow { get; }

        int GetEventRetentionDays();
    }
}
