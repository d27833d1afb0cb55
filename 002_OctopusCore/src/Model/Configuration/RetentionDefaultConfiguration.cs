/*
 * Singleton configuration document holding an optional default retention period in days, kept in a
 * nested JsonData object. ChangeRetentionDays checks the value against zero and the license's
 * effective retention limit before storing it. The plain RetentionDays setter writes without any
 * checks.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Configuration;

public partial class RetentionDefaultConfiguration : ConfigurationDocument, INamed
{
    public const string SingletonId = "retention-default";

    public RetentionDefaultConfiguration() : base(SingletonId)
    {
    }

    [JsonIgnore]
    public string Name => "RetentionDefaultConfiguration";

    JsonData Json { get; } = new();

    [NotMapped]
    public int? RetentionDays
    {
        get => Json.RetentionDays;
        set => Json.RetentionDays = value;
    }

    public void ChangeRetentionDays(int? retentionDays, LicenseKey licenseKey)
    {
        // Comparisons with a null int? are false, so null passes both checks and clears the
        // default; zero is allowed.
        if (retentionDays < 0)
            throw new DomainException("Default retention days can not be set negative.");
        // Example: with an effective limit of 90, a value of 90 is stored and a value of 91
        // throws.
        if (retentionDays > licenseKey.RetentionLimit.EffectiveLimit)
            throw new DomainException($"Default retention days can not be greater than the current allowed license value ({licenseKey.RetentionLimit.EffectiveLimit})");
        RetentionDays = retentionDays;
    }

    [GenerateIEquatable]
    [GenerateIDeepCloneable]
    public sealed partial class JsonData
    {
        public int? RetentionDays { get; set; }
    }
}
