/*
 * Handles the in-process project-deleted domain event by asking the tenant variable remover to
 * delete the library-owned tenant variables tied to the deleted project.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects.Events;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Rules.WhenAProjectIsDeleted
{
    public class RemoveRelatedLibraryOwnedTenantVariables : IHandleDomainEvent<ProjectDeletedDomainEvent>
    {
        readonly ITenantVariableRemover tenantVariableRemover;

        public RemoveRelatedLibraryOwnedTenantVariables(ITenantVariableRemover tenantVariableRemover)
        {
            this.tenantVariableRemover = tenantVariableRemover;
        }

        public async Task Handle(ProjectDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var project = domainEvent.Project;
            // The domain event carries the whole project, and its Id is converted to the ProjectId
            // type that the remover takes.
            await tenantVariableRemover.RemoveLibraryOwnedTenantVariablesForDeletedProject(project.Id.ToProjectId(), cancellationToken);
        }
    }
}
