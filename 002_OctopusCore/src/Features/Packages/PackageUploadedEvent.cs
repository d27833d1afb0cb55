/*
 * Carries an immutable record that a package version was uploaded into a space; all three values
 * are set once through the constructor and each is marked [Required].
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace Octopus.Core.Features.Packages;

[MessageContract]
public class PackageUploadedEvent : IEvent
{
    public PackageUploadedEvent(SpaceId spaceId, string packageId, IVersion version)
    {
        SpaceId = spaceId;
        PackageId = packageId;
        Version = version;
    }

    [Required] public SpaceId SpaceId { get; }

    [Required] public string PackageId { get; }

    [Required] public IVersion Version { get; }
}
