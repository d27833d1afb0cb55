/*
 * Event retention setting stored as a configuration document, with its value kept inside a JSON
 * payload. The number of days can only be changed through a validating setter.
 */
using System.ComponentModel.DataAnnotations.Schema;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Configuration;

public partial class EventRetentionConfiguration : ConfigurationDocument
{
    /// <summary>
    /// Read once when the type is initialised, with 3650 days as the fallback when the variable is
    /// not set.
    /// </summary>
    private static readonly int MaximumEventRetentionDays = Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__EventRetention__MaximumEventRetentionDays", 3650);

    /// <summary>
    /// Value a new JsonData starts with, so documents that have never been set report 90 days.
    /// </summary>
    internal const int DefaultEventRetentionDays = 90;

    private const int MinimumEventRetentionDays = 30;
    
    public EventRetentionConfiguration()
        : base(EventRetentionConfigurationStore.SingletonId)
    {
    }

    private JsonData Json { get; } = new();

    [NotMapped]
    public int EventRetentionDays
    {
        get => Json.EventRetentionDays;
        // The setter is private so that outside code has to go through SetEventRetentionDays and
        // its range check.
        private set => Json.EventRetentionDays = value;
    }

    public void SetEventRetentionDays(int eventRetentionDays)
    {
        // The bounds are inclusive. With the default maximum, 29 and 3651 throw, while 30 and 3650
        // are accepted.
        if (eventRetentionDays < MinimumEventRetentionDays || eventRetentionDays > MaximumEventRetentionDays)
        {
            var validationFailures = new ValidationFailure("EventRetentionDays", $"Event retention days must be between {MinimumEventRetentionDays} and {MaximumEventRetentionDays}.");
            // The single failure is keyed to "EventRetentionDays", so callers can report the error
            // against that field.
            throw new DomainValidationException(new ValidationResult(new[] { validationFailures }));
        }

        EventRetentionDays = eventRetentionDays;
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData : IDeepCloneable<JsonData>
    {
        public int EventRetentionDays { get; set; } = DefaultEventRetentionDays;
    }
}
