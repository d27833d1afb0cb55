/*
 * Handles the command that resolves a defect on a release. It loads the release and then its
 * project, asks the access checker whether the caller may act on that project, and tells the
 * release to resolve its defect. It stores an audit event when a defect comes back, saves the
 * release and replies with a link to it. The access check runs before the release is changed, and
 * the audit event is stored before the release update.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases
{
    public class ResolveReleaseDefectCommandHandler : IHandleCommand<ResolveReleaseDefectCommand, ResolveReleaseDefectResponse>
    {
        readonly IEventStore eventStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
        /// <summary>
        /// Checks access against a DefectResolveRequest built from the release's space and project.
        /// </summary>
        private readonly IAccessChecker<DefectResolveRequest> defectResolveRequestAccessChecker;

        public ResolveReleaseDefectCommandHandler(
            IEventStore eventStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore, 
            IDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IAccessChecker<DefectResolveRequest> defectResolveRequestAccessChecker)
        {
            this.eventStore = eventStore;
            this.projectDocumentStore = projectDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.defectResolveRequestAccessChecker = defectResolveRequestAccessChecker;
        }

        public async Task<ResolveReleaseDefectResponse> Handle(ResolveReleaseDefectCommand command, CancellationToken cancellationToken)
        {
            var release = await releaseDocumentStore.GetAsync(command.ReleaseId, cancellationToken);
            // The project can only be looked up after the release is loaded, because its id comes
            // from the release's ProjectId.
            var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken);
            
            // ToProjectId can yield null; that case becomes a DomainException, so no null project
            // id reaches the access check.
            var projectId = project.Id.ToProjectId() ?? throw new DomainException("Could not get project id");
            defectResolveRequestAccessChecker.AssertCanCreate(
                new DefectResolveRequest()
                {
                    SpaceId = release.SpaceId,
                    ProjectId = projectId,
                });
            
            try
            {
                // ResolveDefect changes the release in memory. A null result writes no audit
                // event, but the release is still saved below.
                var defect = release.ResolveDefect();
                if (defect != null)
                {
                    await eventStore.StoreAsync<Release, ReleaseId>(
                        Event.Build(EventCategory.Modified, project.SpaceId)
                            .Append("Unblocked issue: ")
                            .Append(defect.Description)
                            .Append(" for project ")
                            .AppendReference(project.Name, project.Id)
                            .Append(" release ")
                            .AppendReference(release.Version, release.Id)
                            .Append(".")
                            .ForModel(release),
                        cancellationToken);
                }
            }
            catch (InvalidDefectIndexException)
            {
                // The release's own defect exceptions are turned into DomainException with
                // user-facing messages.
                throw new DomainException("Index refers to an invalid defect.");
            }
            catch (DefectAlreadyResolvedException)
            {
                throw new DomainException("Defect has already been resolved.");
            }

            // The update runs with all permissions; the caller-specific check in this method is
            // the access checker call above.
            await releaseDocumentStore.AsUserWithAllPermissions().Update(release, cancellationToken);

            // The returned DefectResource carries only a Release link built from the command's
            // SpaceId and the release id, with no defect details.
            return new ResolveReleaseDefectResponse(new DefectResource
            {
                Links = new LinkCollection()
                    .Add("Release",
                        UrlTemplate.Resolve(Route.Api.ForSpace(command.SpaceId).Releases.Get, new { id = release.Id }))
            });
        }
    }
}
