/*
 * Holds the one audit stream settings document, stored under the fixed id "audit-stream".
 * StreamConfiguration, Description and Active are not mapped as columns. Each of them reads and
 * writes the nested JsonData object, and the generated clone and equality code handle that object
 * as one value.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Auditing.AuditStream;

public partial class AuditStreamConfiguration : ConfigurationDocument
{
    public const string SingletonId = "audit-stream";

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData : IDeepCloneable<JsonData>, IEquatable<JsonData>
    {
        public IAuditStreamConfiguration? StreamConfiguration { get; set; }
        public string? Description { get; set; } = null;
        public bool Active { get; set; } = false;
    }

    JsonData Json { get; } = new();

    public AuditStreamConfiguration() : base(SingletonId)
    {
    }

    [NotMapped]
    public IAuditStreamConfiguration StreamConfiguration
    {
        // StreamConfiguration is null until a value is set, because JsonData starts with none, and
        // this getter returns it without a check.
        get => Json.StreamConfiguration!;
        set => Json.StreamConfiguration = value!;
    }

    [NotMapped]
    public string? Description
    {
        get => Json.Description;
        set => Json.Description = value;
    }

    [NotMapped]
    public bool Active
    {
        get => Json.Active;
        set => Json.Active = value;
    }
}
