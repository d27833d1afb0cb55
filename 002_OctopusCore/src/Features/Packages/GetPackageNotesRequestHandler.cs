/*
 * Looks up the notes for a package version in a given feed by combining the three into a key. It
 * returns the release notes, or the package description when there are none.
 */
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Packages;

public class GetPackageNotesRequestHandler(IPackageNotesRetriever packageNotesRetriever) : IHandleRequest<GetPackageNotesRequest, GetPackageNotesResponse>
{
    public async Task<GetPackageNotesResponse> Handle(GetPackageNotesRequest request, CancellationToken cancellationToken)
    {
        var key = new PackageKey(request.FeedId, request.PackageId, request.Version);
        var notes = await packageNotesRetriever.GetReleaseNotes(key, cancellationToken);

        return new GetPackageNotesResponse
        {
            PackageNotes = notes.ReleaseNotes ?? notes.Description
        };
    }
}
