/*
 * Resolves the latest defect on the release whose id is in the route; no request body is read. It
 * loads the release and its project and checks DefectResolve permission on that project. It then
 * resolves the defect, writes a ReleaseUnblocked audit event quoting the defect's description, and
 * updates and commits the release. The two domain exceptions from resolving are turned into
 * bad-request responses without a commit. The reply is a DefectResource that holds only a link
 * back to the release.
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
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DefectResolvedResponder : CustomActionWithIdResponder<DefectResolvedResponder>
    {
        private static readonly OctopusJsonRegistration<DefectResource> defectResponse = RegisterReturnedResponse<DefectResource>(HttpStatusCode.OK);
        private static readonly BadRequestRegistration invalidIndexResponse = RegisterBadRequest("Index refers to an invalid defect.");
        private static readonly BadRequestRegistration defectAlreadyResolvedResponse = RegisterBadRequest("Defect has already been resolved.");
        
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly DeploymentRoutes deploymentRoutes;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public DefectResolvedResponder(IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            DeploymentRoutes deploymentRoutes,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.deploymentRoutes = deploymentRoutes;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No action-level permission is required; the per-project DefectResolve check below does
        /// the authorization.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var release = transaction.Load<Release>(id);

            var project = transaction.Load<Project>(release.ProjectId);
            
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.DefectResolve, release.ProjectId);

            // The latest defect is read before ResolveDefect so its description can go into the
            // event text.
            var defect = release.GetLatestDefect();
           
            try
            {
                // ResolveDefect may throw InvalidDefectIndexException or
                // DefectAlreadyResolvedException; either catch returns before Update and Commit,
                // leaving the stored release unchanged.
                release.ResolveDefect();
                // The event is tied to the project's space and names the defect, project and
                // release.
                eventStore.Store(transaction.AsSystemRunner(),
                    Event.Build(EventCategory.ReleaseUnblocked, project.SpaceId)
                        .Append("Unblocked issue: ")
                        .Append(defect.Description)
                        .Append(" for project ")
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append("."),
                    release);
            }
            catch (InvalidDefectIndexException)
            {
                return invalidIndexResponse.Response();
            }
            catch (DefectAlreadyResolvedException)
            {
                return defectAlreadyResolvedResponse.Response();
            }

            // Update uses an all-permissions context, relying on the DefectResolve check above.
            transaction.AsUserWithAllPermissions().Update(release);
            transaction.Commit();

            // The returned resource is newly built and carries no defect details, only the Release
            // link.
            var result = new DefectResource
            {
                Links = new LinkCollection()
                    .Add("Release", UrlTemplate.Resolve(deploymentRoutes.Get, new {id = release.Id})),
            };

            return defectResponse.ReturnOctopusJson(this, result);
        }
    }
}
