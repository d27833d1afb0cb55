/*
 * Records a defect against the release whose id is in the route. The request body is bound to a
 * DefectResource, and a missing body or a blank description is rejected. The caller must hold
 * DefectReport permission on the release's project. The defect is then added to the release, a
 * ReleaseBlocked audit event is written through the same transaction, and the change is committed.
 * The defect is sent back with links to the release and to its resolve route. If the release
 * already has an unresolved defect, nothing is committed and a bad request is returned.
 */
using System;
using Nancy;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.CoreUtilities;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DefectReportedResponder : CustomActionWithIdResponder<DefectReportedResponder>
    {
        /// <summary>
        /// These static registrations declare every response this action can return; the three
        /// bad-request ones are used by the early exits in ExecuteRegistered.
        /// </summary>
        private static readonly OctopusJsonRegistration<DefectResource> defectResponse = RegisterReturnedResponse<DefectResource>(HttpStatusCode.OK);
        private static readonly BadRequestRegistration descriptionMissingResponse = RegisterBadRequest("You must provide a description.");
        private static readonly BadRequestRegistration unresolvedDefectResponse = RegisterBadRequest("An unresolved defect already exists for this release.");
        private static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly DeploymentRoutes deploymentRoutes;
        private readonly DefectRoutes defectRoutes;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public DefectReportedResponder(IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            DeploymentRoutes deploymentRoutes,
            DefectRoutes defectRoutes,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.deploymentRoutes = deploymentRoutes;
            this.defectRoutes = defectRoutes;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No action-level permission is required; access is checked per project inside
        /// ExecuteRegistered once the release gives its project id.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;
        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var resource = BindAndValidate<DefectResource>();
            // An absent body returns before any storage access.
            if (resource.None())
                return noRequestBody.Response();

            var defect = resource.Value;

            if (String.IsNullOrWhiteSpace(defect.Description))
                return descriptionMissingResponse.Response();

            var release = transaction.Load<Release>(id);

            var project = transaction.Load<Project>(release.ProjectId);
            
            // The check uses the project id from the stored release, not anything the client sent,
            // so it must follow the loads.
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.DefectReport, release.ProjectId);

            try
            {
                // ReportDefect throws AlreadyHasUnresolvedDefectException when an open defect
                // exists; the event is stored only after it succeeds, and the catch returns before
                // Commit, so a rejected report persists neither defect nor event.
                release.ReportDefect(defect.Description, DefectStatus.New);
                eventStore.Store(transaction.AsSystemRunner(),
                    Event.Build(EventCategory.ReleaseBlocked, release.SpaceId)
                        .Append("Release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" for project ")
                        .AppendReference(project.Name, project.Id)
                        .Append(" blocked with reason: ")
                        .Append(defect.Description), 
                    release);
            }
            catch (AlreadyHasUnresolvedDefectException)
            {
                return unresolvedDefectResponse.Response();
            }

            // Update runs with all permissions, relying on the DefectReport check above; Commit
            // then persists it with the event written through the same transaction.
            transaction.AsUserWithAllPermissions().Update(release);
            transaction.Commit();

            // Links are added to the bound request object itself, so the response echoes the
            // client's description plus Release and ResolveDefect URLs, both built from the
            // release id.
            defect.Links = new LinkCollection()
                .Add("Release", UrlTemplate.Resolve(deploymentRoutes.Get, new {id = release.Id}))
                .Add("ResolveDefect",
                    UrlTemplate.Resolve(defectRoutes.Resolve, new {id = release.Id}));

            return defectResponse.ReturnOctopusJson(this, defect);
        }
    }
}
