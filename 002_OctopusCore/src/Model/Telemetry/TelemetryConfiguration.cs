/*
 * Holds the single telemetry settings document, whose fixed SingletonId gives every instance the
 * same id. Enabled and ShowAsNewUntil are marked NotMapped and only read and write the nested
 * JsonColumn object, so their values are stored through that column and not as their own fields.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Telemetry;

[DisplayName("Telemetry Configuration")]
public partial class TelemetryConfiguration : ConfigurationDocument
{
    public const string SingletonId = "telemetry";

    public TelemetryConfiguration() : base(SingletonId)
    {
    }

    JsonColumn Json { get; set; } = new JsonColumn();

    [NotMapped]
    public bool Enabled
    {
        get => Json.Enabled;
        set => Json.Enabled = value;
    }

    [NotMapped]
    public DateTimeOffset ShowAsNewUntil
    {
        get => Json.ShowAsNewUntil;
        set => Json.ShowAsNewUntil = value;
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonColumn
    {
        /// <summary>
        /// Telemetry is on by default when nothing sets the value.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public DateTimeOffset ShowAsNewUntil { get; set; }
    }
}
