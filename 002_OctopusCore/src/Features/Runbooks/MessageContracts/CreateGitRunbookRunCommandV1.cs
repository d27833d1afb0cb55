/*
 * Describes the command for starting a run of a runbook kept in Git. It reuses the shared base for
 * the space, project, runbook and environment names and adds a Git ref plus optional package and
 * Git resource overrides. The response carries only the server tasks handed back to the caller.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.CreateGitRunbooks;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [Description(CommandDescription)]
    [Experimental]
    public class CreateGitRunbookRunCommandV1 : CreateRunbookRunCommandV1Base<CreateGitRunbookRunCommandV1,
        CreateGitRunbookRunResponseV1>, ISpaceScoped
    {
        public const string CommandDescription = "Create a new runbook run for a runbook stored in Git";

        protected CreateGitRunbookRunCommandV1() {}

        /// <summary>
        /// Forwards the name-based identifiers to the base and keeps only the Git ref here; the
        /// optional overrides are filled afterward through their setters.
        /// </summary>
        public CreateGitRunbookRunCommandV1(SpaceIdOrName spaceIdOrName, SpaceId spaceId, ProjectName projectName,
            RunbookName runbookName, DeploymentEnvironmentName[] environmentNames, GitUnknownRef gitRef)
            : base(spaceIdOrName, spaceId, projectName, runbookName, environmentNames)
        {
            GitRef = gitRef;
        }
        
        /// <summary>
        /// Required, so a command built through the protected constructor fails validation until a
        /// ref is supplied.
        /// </summary>
        [Required]
        public GitUnknownRef GitRef { get; set; }

        [Optional] public string? PackageVersion { get; set; }

        [Optional] public ReferenceCollection? Packages { get; set; }

        [Optional] public ReferenceCollection? GitResources { get; set; }
    }

    // Only including what a user is going to be interested from the call
    public class CreateGitRunbookRunResponseV1
    {
        protected CreateGitRunbookRunResponseV1()
        {
        }

        public CreateGitRunbookRunResponseV1(RunRunbookServerTask[] runbookRunServerTasks)
        {
            RunbookRunServerTasks = runbookRunServerTasks;
        }

        /// <summary>
        /// Required, so a response whose task array is null fails validation; an empty array still
        /// passes.
        /// </summary>
        [Required] public RunRunbookServerTask[] RunbookRunServerTasks { get; set; }
    }
}
