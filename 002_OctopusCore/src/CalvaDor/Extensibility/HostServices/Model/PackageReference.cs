using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Extensibility.HostServices.Model;

/// <summary>
/// A package that an action uses: which package, from which feed, where it is acquired, the version
/// chosen for it (when one is) and its properties. The action's primary package has an empty name.
/// </summary>
public class PackageReference : Octopus.Data.Model.IId, Octopus.Data.Model.INamed
{
    /// <summary>
    /// The primary package, under a new id.
    /// </summary>
    public PackageReference(string packageId, FeedIdOrName feedIdOrName, string acquisitionLocation)
        : this(Guid.NewGuid().ToString(), string.Empty, packageId, feedIdOrName, acquisitionLocation)
    {
    }

    /// <summary>
    /// The primary package under the given reference id (a new id when none is given), with no
    /// package or feed chosen yet.
    /// </summary>
    public PackageReference(string id)
        : this(string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id, string.Empty, string.Empty, null!, string.Empty)
    {
    }

    public PackageReference(string id, string name, string packageId, FeedIdOrName feedIdOrName, string acquisitionLocation)
    {
        Id = id;
        Name = name ?? string.Empty;
        PackageId = packageId;
        FeedIdOrName = feedIdOrName;
        AcquisitionLocation = acquisitionLocation;
        Properties = new Dictionary<string, string>();
    }

    public string Id { get; }

    /// <summary>
    /// Empty for the action's primary package.
    /// </summary>
    public string Name { get; }

    public string PackageId { get; set; }

    public FeedIdOrName FeedIdOrName { get; set; }

    public string AcquisitionLocation { get; set; }

    public string? Version { get; set; }

    public string? StepPackageInputsReferenceId { get; set; }

    public IDictionary<string, string> Properties { get; }

    public bool IsPrimaryPackage => Name == string.Empty;

    /// <summary>
    /// Sets a property and gives the reference back, so several can be set in a row.
    /// </summary>
    public PackageReference WithProperty(string name, string value)
    {
        Properties[name] = value;
        return this;
    }

    public override string ToString() => IsPrimaryPackage ? PackageId : $"{Name} ({PackageId})";
}
