/*
 * Package identity for containers that reuses the base record's Id, Version and FeedId; ToString
 * defers to the base.
 */
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public record ExecutionsContainerPackageIdentity(
        string Id,
        IVersion Version,
        string FeedId) : ExecutionsPackageIdentity(Id, Version, FeedId)
{
    public override string ToString() => base.ToString();

    /// <summary>
    /// Declared new to hide the base Deconstruct, giving the same three values.
    /// </summary>
    public new void Deconstruct(out string Id, out IVersion Version, out string FeedId)
    {
        Id = this.Id;
        Version = this.Version;
        FeedId = this.FeedId;
    }
}
