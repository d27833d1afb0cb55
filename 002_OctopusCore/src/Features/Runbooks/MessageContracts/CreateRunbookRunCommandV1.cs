/*
 * Defines the name-based command for starting a runbook run. It reuses the shared base for the
 * space, project, runbook and environment names and adds only an optional snapshot given as a
 * string.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [Description(CommandDescription)]
    [Experimental]
    public class CreateRunbookRunCommandV1 : CreateRunbookRunCommandV1Base<CreateRunbookRunCommandV1,
        CreateRunbookRunResponseV1>, ISpaceScoped
    {
        /// <summary>
        /// Feeds the Description attribute on the class above.
        /// </summary>
        public const string CommandDescription = "Create a new runbook run";

        protected CreateRunbookRunCommandV1()
        {
        }

        /// <summary>
        /// Passes every argument to the base; Snapshot stays null unless set afterward.
        /// </summary>
        public CreateRunbookRunCommandV1(SpaceIdOrName spaceIdOrName, SpaceId spaceId, ProjectName projectName, RunbookName runbookName, DeploymentEnvironmentName[] environmentNames)
        : base(spaceIdOrName, spaceId, projectName, runbookName, environmentNames)
        {
        }

        [Optional]
        public string? Snapshot { get; set; }
    }
}
