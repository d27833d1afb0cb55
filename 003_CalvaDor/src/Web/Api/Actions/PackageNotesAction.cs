/*
 * Serves a package's release notes as HTML text. It reads the id parameter and the optional
 * packageId and version query values, then passes all three to the notes retriever. On success it
 * returns the retriever's text with an OK status; a failed lookup becomes a thrown exception
 * instead of an error response.
 */
using System;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Services;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class PackageNotesAction : CustomActionResponder<PackageNotesAction>
    {
        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>(
            "id",
            "ID of the package",
            false);

        static readonly StatusCodeRegistration textResponse = RegisterResponse(Nancy.HttpStatusCode.OK);

        readonly IPackageNotesRetriever packageNotesRetriever;
        readonly IOctopusRelationalStore store;

        public PackageNotesAction(IPackageNotesRetriever packageNotesRetriever,
            IOctopusRelationalStore store)
        {
            this.packageNotesRetriever = packageNotesRetriever;
            this.store = store;
        }

        /// <summary>
        /// No action-level permission is demanded before this action runs.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var id = idParameter.GetValue(this);
            // A missing query value becomes null rather than an empty string and is passed to the
            // retriever unchanged, as is version.
            var packageId = Request.Query.packageId.HasValue ? (string) Request.Query.packageId.Value : null;
            var version = Request.Query.version.HasValue ? (string) Request.Query.version.Value : null;
            var result = packageNotesRetriever.TryGetReleaseNotes(id, packageId, version);
            if (result.WasFailure)
            {
                // Only the retriever's error text is carried into the exception; this method picks
                // no status code for the failure.
                throw new Exception(result.ErrorString);
            }

            // The body is the retriever's notes string, sent with an HTML content type and UTF-8
            // charset.
            return textResponse.ResponseAsText(this, result.Value, "text/html; charset=utf-8");
        }
    }
}
