/*
 * Blocks a release by reporting a defect against it. The handler loads the release by id and then
 * its project, and asserts that the caller may create a defect report for that release's space and
 * project. It then marks the release with an unresolved defect, records a creation event, and
 * saves the release. The response is a defect resource carrying links to the release and to the
 * defect-resolution route.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using ModelRestrictionMap = Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Releases
{
    public class CreateReleaseDefectCommandHandler : IHandleCommand<CreateReleaseDefectCommand, CreateReleaseDefectResponse>
    {
        private readonly IEventStore eventStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore;
        private readonly IAccessChecker<ModelRestrictionMap.DefectReportRequest> defectReportRequestAccessChecker;

        public CreateReleaseDefectCommandHandler(IEventStore eventStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore,
            IAccessChecker<ModelRestrictionMap.DefectReportRequest> defectReportRequestAccessChecker)
        {
            this.eventStore = eventStore;
            this.projectDocumentStore = projectDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.defectReportRequestAccessChecker = defectReportRequestAccessChecker;
        }

        public async Task<CreateReleaseDefectResponse> Handle(CreateReleaseDefectCommand command, CancellationToken cancellationToken)
        {
            // N.B. We don't use the SpaceId in the command as this should only contain the release the defects are
            // being reported against which contains the space.
            var release = await releaseDocumentStore.GetAsync(command.ReleaseId, cancellationToken).ConfigureAwait(false);
            // The project comes from the release's own ProjectId rather than from the command, so
            // the permission check below targets the project the release actually belongs to.
            var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken).ConfigureAwait(false);
            var projectId = project.Id.ToProjectId();

            var modelRestrictionMap = new ModelRestrictionMap.DefectReportRequest
            {
                SpaceId = release.SpaceId,
                ProjectId = projectId
            };
            // The access check runs before the release is modified or any event is stored.
            defectReportRequestAccessChecker.AssertCanCreate(modelRestrictionMap);

            try
            {
                // ReportDefect throws when an unresolved defect already exists. In that case the
                // event below is not stored, and the error surfaces as a DomainException.
                release.ReportDefect(command.Description, DefectStatus.Unresolved);
                await eventStore.StoreAsync(Event.Build(EventCategory.Created, release.SpaceId)
                    .Append("Release ").AppendReference(release.Version, release.Id)
                    .Append(" for project ").AppendReference(project.Name, project.Id)
                    .Append(" blocked with reason: ").Append(command.Description)
                    .ForModel(release), cancellationToken);
            }
            catch (AlreadyHasUnresolvedDefectException)
            {
                throw new DomainException("An unresolved defect already exists for this release.");
            }

            // The update uses an all-permissions view of the store. For this path, the
            // defect-report access check above is the permission gate.
            await releaseDocumentStore.AsUserWithAllPermissions().Update(release, cancellationToken).ConfigureAwait(false);

            var routes = Route.Api.ForSpace(command.SpaceId);
            // Both links are resolved from the release id, one to fetch the release and one to
            // resolve the defect.
            var resource = new DefectResource(command.Description)
            {
                Links = new CalvaDor.MessageContracts.LinkCollection()
                            .Add("Release", UrlTemplate.Resolve(routes.Releases.Get, new { id = release.Id }, false))
                            .Add("ResolveDefect", UrlTemplate.Resolve(routes.Defects.Resolve, new { id = release.Id }, false))
            };

            return new CreateReleaseDefectResponse(resource);
        }
    }
}
