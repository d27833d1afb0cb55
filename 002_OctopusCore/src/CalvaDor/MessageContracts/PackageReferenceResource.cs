using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A package that an action uses, as the API carries it: which package, from which feed, where it
/// is acquired, the version chosen for it (when one is) and its properties. The action's primary
/// package has an empty name.
/// </summary>
public class PackageReferenceResource
{
    public PackageReferenceResource() : this(string.Empty)
    {
    }

    /// <summary>
    /// The primary package under the given id.
    /// </summary>
    public PackageReferenceResource(string id) : this(id, string.Empty, string.Empty, null!, string.Empty)
    {
    }

    public PackageReferenceResource(string id, string name, string packageId, FeedIdOrName feedIdOrName, string acquisitionLocation)
    {
        Id = id;
        Name = name ?? string.Empty;
        PackageId = packageId;
        FeedIdOrName = feedIdOrName;
        AcquisitionLocation = acquisitionLocation;
    }

    public string Id { get; set; }

    /// <summary>
    /// Empty for the action's primary package.
    /// </summary>
    public string Name { get; set; }

    public string PackageId { get; set; }

    public FeedIdOrName FeedIdOrName { get; set; }

    public string AcquisitionLocation { get; set; }

    public string? Version { get; set; }

    public string? StepPackageInputsReferenceId { get; set; }

    public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

    public bool IsPrimaryPackage => string.IsNullOrEmpty(Name);
}
