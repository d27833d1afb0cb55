/*
 * Gives access to the stored event retention document under a fixed id. It also exposes the
 * operational knobs of the retention process, such as delays, batch sizes and a disable switch.
 * Each knob is read from an OCTOPUS__EventRetention__ environment variable and has its own
 * default.
 */
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration;

public class EventRetentionConfigurationStore : ConfigurationDocumentStore<EventRetentionConfiguration>, IEventRetentionConfigurationStore
{
    /// <summary>
    /// EventRetentionConfiguration passes this id to its base constructor, so the document and this
    /// store refer to the same record.
    /// </summary>
    public static string SingletonId = "eventretention";
    public static string ConfigurationSetName = "Event Retention";
    public static string ConfigurationSetDescription = "Event retention settings";

    public EventRetentionConfigurationStore(IConfigurationStore configurationStore)
        : base(configurationStore)
    {
    }

    public override string Id => SingletonId;

    /// <summary>
    /// This property and the ones below call the environment helper on every access instead of
    /// caching the value.
    /// </summary>
    public bool IsDisabled => Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__EventRetention__Disabled", false);

    /// <summary>
    /// Defaults are one hour before starting, two hours when idle, and six hours after an
    /// unexpected error.
    /// </summary>
    public TimeSpan StartDelay => Properties.EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__EventRetention__StartDelay", TimeSpan.FromHours(1));

    public TimeSpan IdleDelay => Properties.EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__EventRetention__IdleDelay", TimeSpan.FromHours(2));

    public TimeSpan IdleDelayAfterUnexpectedError => Properties.EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__EventRetention__IdleDelayAfterUnexpectedError", TimeSpan.FromHours(6));

    /// <summary>
    /// Export runs in batches of 200 with five minutes between them, and deletion runs in batches
    /// of 100 with ten milliseconds between them.
    /// </summary>
    public int ExportBatchSize => Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__EventRetention__ExportBatchSize", 200);

    public TimeSpan BetweenExportBatchDelay => Properties.EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__EventRetention__BetweenExportBatchDelay", TimeSpan.FromMinutes(5));

    public int DeleteBatchSize => Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__EventRetention__DeleteBatchSize", 100);

    public TimeSpan BetweenDeleteBatchDelay => Properties.EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__EventRetention__BetweenDeleteBatchDelay", TimeSpan.FromMilliseconds(10));

    public TimeSpan OutpacingAlertLookBackWindow => Properties.EnvironmentVariables.TryGetTimeSpanOrDefault("OCTOPUS__EventRetention__OutpacingAlertLookBackWindow", TimeSpan.FromDays(7));

    /// <summary>
    /// Reads the day count through the base document store, which only the validating setter on the
    /// document can change.
    /// </summary>
    public int GetEventRetentionDays() => GetProperty(c => c.EventRetentionDays);
}
