/*
 * Reads or replaces the stored content of an artifact identified by the "id" parameter.
 * ExecuteRegistered rejects a blank id, loads the artifact record, then branches on the HTTP
 * method. Each branch first verifies a permission scoped to the artifact's project, environment
 * and tenant before touching the attachment store. GET streams the content with a MIME type taken
 * from the file name, shown inline for HTML and otherwise offered as a download. PUT writes the
 * request body under the artifact's content key and answers 204; any other method gets 405.
 */
using System;
using System.IO;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ArtifactContentAction : FileResponder<ArtifactContentAction>
    {
        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the artifact");
        static readonly FileRegistration resultRegistration = RegisterFileResponse();
        static readonly StatusCodeRegistration noContentRegistration = RegisterResponse(HttpStatusCode.NoContent);
        static readonly NotFoundRegistration notFoundRegistration = RegisterNotFound();
        /// <summary>
        /// Although registered as a bad request, this response carries status 405.
        /// </summary>
        static readonly BadRequestRegistration methodNotAllowedRegistration = RegisterBadRequest(HttpStatusCode.MethodNotAllowed, "Artifact content supports GET and PUT methods only.");

        readonly IRelationalTransaction transaction;
        readonly IAttachmentStore attachmentStore;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public ArtifactContentAction(IRelationalTransaction transaction, IAttachmentStore attachmentStore, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.attachmentStore = attachmentStore;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var id = idParameter.GetValue(this);
            // Whitespace-only ids are rejected here, before any database access.
            if (string.IsNullOrWhiteSpace(id))
            {
                return idParameter.BadRequestRegistration().Response();
            }

            // The record is loaded before the method switch, so even an unsupported method
            // performs this load first.
            var artifact = transaction.LoadRequired<Artifact>(id);

            switch (Context.Request.Method)
            {
                case "GET":
                    return this.GetContent(artifact);
                case "PUT":
                    return this.PutContent(artifact);
                default:
                    return methodNotAllowedRegistration.Response();
            }
        }

        IResponseProvider PutContent(Artifact artifact)
        {
            singlePartitionPrincipal.VerifyAuthorizedFor(
                Permission.ArtifactEdit,
                artifact.ProjectId,
                artifact.EnvironmentId,
                artifact.TenantId);

            // The body is stored under the artifact's own ContentAttachmentKey, the same key
            // GetContent reads from.
            attachmentStore.Put(artifact.ContentAttachmentKey, Context.Request.Body);

            return noContentRegistration.Response();
        }

        IResponseProvider GetContent(Artifact artifact)
        {
            singlePartitionPrincipal.VerifyAuthorizedFor(
                Permission.ArtifactView,
                artifact.ProjectId,
                artifact.EnvironmentId,
                artifact.TenantId);

            var result = attachmentStore.Get(artifact.ContentAttachmentKey);

            // An artifact record can exist without stored content; that case answers not found
            // instead of an empty file.
            if (result == null)
            {
                return notFoundRegistration.Response();
            }

            var nancyResponse = Response.FromStream(result, Nancy.MimeTypes.GetMimeType(artifact.Filename));

            // For example, "Report.HTML" becomes ".html" and is displayed in the browser, while
            // "build.log" is sent with a save-as header.
            var isDisplayInline = ShouldDisplayInline(artifact.Filename);
            return resultRegistration.Response(
                isDisplayInline ? nancyResponse : nancyResponse.RequestFileToBeSavedAs(artifact.Filename)
            );
        }
        
        static readonly string[] displayExtensionList = {".html", ".htm"};
        static bool ShouldDisplayInline(string fileName)
        {
            // A null extension becomes an empty string, which matches no entry and so forces a
            // download; lowercasing makes the match case-insensitive.
            var extension = (Path.GetExtension(fileName) ?? string.Empty).ToLowerInvariant();
            return displayExtensionList.Contains(extension);
        }
    }
}
