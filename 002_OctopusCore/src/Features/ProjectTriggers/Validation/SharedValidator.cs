/*
 * Checks, for every trigger command, that the project it names exists, reading the project with
 * all permissions and throwing a DomainException that names the project id and trigger when the
 * lookup returns null. It is the first validator that TriggerCommandValidationRunner runs.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public class SharedValidator : TriggerCommandValidator
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;

        public SharedValidator(
            IReadOnlyDocumentStore<Project, string> projectStore
        )
        {
            this.projectStore = projectStore;
        }

        public override async Task Validate(IProjectTriggerCommand command, CancellationToken ct)
        {
            await CheckProjectExists(command, ct);
        }

        async Task CheckProjectExists(IProjectTriggerCommand command, CancellationToken ct)
        {
            // GetOrNullAsync returns null for a missing project, and the check below turns that
            // null into a domain error with a readable message.
            var project = await projectStore.AsUserWithAllPermissions().GetOrNullAsync(command.ProjectId.Value, ct);
            if (project == null)
            {
                throw new DomainException($"Project Id ({command.ProjectId}) of trigger ({command.Name}) does not exist.");
            }
        }
    }
}
