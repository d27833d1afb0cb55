namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

/// <summary>
/// The input control a template parameter is shown with, named by the text stored under
/// <see cref="ControlTypeKey"/> in the parameter's display settings. Two control types are equal
/// when their names are equal (ordinal, case-sensitive).
/// </summary>
public sealed class ControlType : IEquatable<ControlType>
{
    /// <summary>The display settings key whose value names the control type.</summary>
    public const string ControlTypeKey = "Octopus.ControlType";

    public static readonly ControlType SingleLineText = new("SingleLineText");
    public static readonly ControlType MultiLineText = new("MultiLineText");
    public static readonly ControlType Select = new("Select");
    public static readonly ControlType Checkbox = new("Checkbox");
    public static readonly ControlType Sensitive = new("Sensitive");
    public static readonly ControlType StepName = new("StepName");
    public static readonly ControlType Package = new("Package");
    public static readonly ControlType Certificate = new("Certificate");
    public static readonly ControlType WorkerPool = new("WorkerPool");
    public static readonly ControlType UsernamePasswordAccount = new("UsernamePasswordAccount");
    public static readonly ControlType GenericOidcAccount = new("GenericOidcAccount");
    public static readonly ControlType TargetTags = new("TargetTags");
    public static readonly ControlType Feed = new("Feed");
    public static readonly ControlType Environments = new("Environments");
    public static readonly ControlType TenantTags = new("TenantTags");
    public static readonly ControlType Teams = new("Teams");
    public static readonly ControlType Channels = new("Channels");
    public static readonly ControlType Project = new("Project");

    /// <param name="value">The control type's name; null or blank is rejected.</param>
    public ControlType(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A control type needs a name.", nameof(value));
        Value = value;
    }

    public string Value { get; }

    /// <summary>A new display settings dictionary naming <paramref name="controlType"/> alone.</summary>
    public static IDictionary<string, string> AsDisplaySettings(ControlType controlType)
        => new Dictionary<string, string> { { ControlTypeKey, controlType.Value } };

    public bool Equals(ControlType? other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is ControlType other && Equals(other);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public static bool operator ==(ControlType? left, ControlType? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(ControlType? left, ControlType? right) => !(left == right);

    public override string ToString() => Value;
}
