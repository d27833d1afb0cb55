/*
 * Returns release notes for a comma-separated packageIds query value, where each entry is
 * feedId:packageId:version with URL-encoded parts. Entries are split, decoded and looked up
 * through the notes retriever, with up to five lookups running in parallel. Each outcome, success
 * or failure, is wrapped into a single list resource.
 */
using System;
using System.Linq;
using System.Web;
using Nancy;
using Octopus.Core.Features;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Api.Services;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class PackageListNotesAction : CustomActionResponder<PackageListNotesAction>
    {
        readonly IPackageNotesRetriever packageNotesRetriever;
        readonly PackageRoutes packageRoutes;

        public PackageListNotesAction(IPackageNotesRetriever packageNotesRetriever, PackageRoutes packageRoutes)
        {
            this.packageNotesRetriever = packageNotesRetriever;
            this.packageRoutes = packageRoutes;
        }

        /// <summary>
        /// No permission is checked at the action level.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // A missing query parameter leaves packageIds null, and the response then carries an
            // empty package array.
            string packageIds = Request.Query.packageIds.HasValue ? (string)Request.Query.packageIds.Value : null;

            // Splitting on ',' and ':' happens before URL-decoding, so encoded separators stay
            // inside their part. Entries without exactly three parts are dropped: "f1:MyApp:1.0"
            // is kept, while "f1:MyApp" is skipped. Without AsOrdered, PLINQ does not guarantee
            // that results keep the request order.
            ParallelQuery<PackageNote> result = packageIds?.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => id
                    .Split(':')
                    .Select(HttpUtility.UrlDecode)
                    .ToArray())
                .Where(idSplit => idSplit.Length == 3)
                .AsParallel()
                .WithDegreeOfParallelism(5)
                .Select(GetPackageNote);

            return ResultRegistration.ReturnOctopusJson(this,
                new PackageNoteListResource { Packages = result?.ToArray() ?? new PackageNote[0], Links = LinkCollection.Self(packageRoutes.NotesList)});
        }

        PackageNote GetPackageNote(string[] idSplit)
        {
            // A failed lookup does not throw; it is reported with Succeeded false, its error
            // string and null notes.
            var result = packageNotesRetriever.TryGetReleaseNotes(idSplit[0], idSplit[1], idSplit[2]);
            return new PackageNote
            {
                FeedId = idSplit[0],
                PackageId = idSplit[1],
                Version = idSplit[2],
                Notes = new PackageNotesResult
                {
                    Notes = result.WasSuccessful ? result.Value : null,
                    FailureReason = result.WasFailure ? result.ErrorString : null,
                    Succeeded = result.WasSuccessful
                }
            };
        }

        static readonly OctopusJsonRegistration<PackageNoteListResource> ResultRegistration = RegisterReturnedResponse<PackageNoteListResource>(HttpStatusCode.OK);
    }
}
