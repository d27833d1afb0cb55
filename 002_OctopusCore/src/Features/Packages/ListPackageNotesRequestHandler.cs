/*
 * Builds release-note entries for a list of package keys, one entry per key in request order. Each
 * key string is URL-decoded into a PackageKey. Notes are then fetched one key at a time through
 * the notes retriever. An exception for any key becomes a failed entry carrying the exception's
 * message, so one bad package does not fail the whole request. The finished list is converted to a
 * resource list for the request's space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Mapping.Mappings.PackageMappings;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Packages
{
    public class ListPackageNotesRequestHandler : IHandleRequest<ListPackageNotesRequest, ListPackageNotesResponse>
    {
        readonly IPackageNotesRetriever packageNotesRetriever;

        public ListPackageNotesRequestHandler(IPackageNotesRetriever packageNotesRetriever)
        {
            this.packageNotesRetriever = packageNotesRetriever;
        }

        public async Task<ListPackageNotesResponse> Handle(ListPackageNotesRequest request, CancellationToken cancellationToken)
        {
            var packageIds = request.PackageIds.Select(id => id.ToUrlDecodedPackageIdentifier()).ToArray();

            var packageNotes = new List<PackageNote>();
            foreach (var packageIdentifier in packageIds)
            {
                try
                {
                    var packageNote = await GetPackageNote(packageIdentifier, cancellationToken);
                    packageNotes.Add(packageNote);
                }
                catch (Exception ex)
                {
                    var packageNote = GetErrorPackageNote(packageIdentifier, ex);
                    packageNotes.Add(packageNote);
                }
            }

            return new ListPackageNotesResponse(packageNotes.ToPackageNoteListResource(request.SpaceId));
        }

        async Task<PackageNote> GetPackageNote(PackageKey packageKey, CancellationToken cancellationToken)
        {
            var releaseNotesResult = await packageNotesRetriever.GetReleaseNotes(packageKey, cancellationToken);
            
            // Release notes take precedence over the description. When both are null the notes are
            // an empty string, and the entry is still marked as succeeded.
            var releaseNotes = releaseNotesResult.ReleaseNotes ?? releaseNotesResult.Description ?? "";
            return new PackageNote
            {
                FeedId = packageKey.FeedId,
                PackageId = packageKey.PackageId,
                Version = packageKey.Version,
                Notes = new PackageNotesResult
                {
                    Notes = releaseNotes,
                    Succeeded = true,
                    Published = releaseNotesResult.Published,
                }
            };
        }

        static PackageNote GetErrorPackageNote(PackageKey packageKey, Exception ex)
        {
            // A failed entry keeps the feed, package and version so the caller can match it to its
            // request. It has empty notes, no published date and the exception message as its
            // reason.
            return new PackageNote
            {
                FeedId = packageKey.FeedId,
                PackageId = packageKey.PackageId,
                Version = packageKey.Version,
                Notes = new PackageNotesResult
                {
                    Notes = "",
                    Succeeded = false,
                    Published = null,
                    FailureReason = ex.Message
                }
            };
        }
    }
}
