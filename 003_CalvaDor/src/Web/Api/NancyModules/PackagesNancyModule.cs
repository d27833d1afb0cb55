/*
 * Maps feed and package HTTP routes in the space scope onto action classes; each lambda hands the
 * request to CustomAction with the action type fixed for that route. Feed routes take the feed id
 * from the path. The /packages routes are typed to the built-in feed package resource and cover
 * listing, fetching, raw download and upload, deletion, delta signatures and delta upload.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Actions.PackageRepository;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class PackagesNancyModule : OctopusNancyModule
    {
        public PackagesNancyModule() : base(RouteScoping.Space)
        {
            Get["/feeds/{id}/packages/{packageId}/versions"] = () => this.CustomAction<PackageVersionSearchAction>();
            Get["/feeds/{id}/packages"] = () => this.CustomAction<PackageResource, PackageSearchActionOld>();
            Get["/feeds/{id}/packages/notes"] = () => this.CustomAction<PackageResource, PackageNotesAction>();
            Get["/packages/notes"] = () => this.CustomAction<PackageNoteListResource, PackageListNotesAction>();

            Get["/packages"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryListAction>();
            Get["/packages/{id}"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryGetAction>();
            // Bulk and single deletes share one delete action and differ only in whether the path
            // supplies an {id}.
            Delete["/packages/bulk"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryDeleteAction>();
            Delete["/packages/{id}"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryDeleteAction>();
            Get["/packages/{id}/raw"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryGetRawAction>();
            Post["/packages/raw"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryUploadAction>();
            // The delta-signature GET takes an exact {version}, while the delta POST below takes a
            // {baseVersion}; both address the package by {packageId} rather than by a feed {id}.
            Get["/packages/{packageId}/{version}/delta-signature"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryDeltaSignatureAction>();
            Post["/packages/{packageId}/{baseVersion}/delta"] = () => this.CustomAction<PackageFromBuiltInFeedResource, PackageRepositoryDeltaUploadAction>();
        }
    }

}
