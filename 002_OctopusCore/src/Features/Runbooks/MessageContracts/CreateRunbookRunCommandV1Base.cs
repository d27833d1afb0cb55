/*
 * Abstract base for commands that start a runbook run by name. The space and project go to the
 * execution-command base, and this class adds the runbook name, the target environment names, and
 * optional tenant filters. Subclasses supply the concrete command and response types through the
 * generic parameters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    public abstract class CreateRunbookRunCommandV1Base<TCommand, TResponse> : CreateExecutionCommandBaseV1<TCommand, TResponse>
        where TCommand : ICommand<TCommand, TResponse>
    {
        /// <summary>
        /// Leaves RunbookName and EnvironmentNames null, so only the Required attributes catch a
        /// command built this way without them.
        /// </summary>
        protected CreateRunbookRunCommandV1Base()
        {
        }

        public CreateRunbookRunCommandV1Base(SpaceIdOrName spaceIdOrName, SpaceId spaceId, ProjectName projectName, RunbookName runbookName, DeploymentEnvironmentName[] environmentNames) 
            : base(spaceIdOrName, spaceId, projectName)
        {
            RunbookName = runbookName;
            EnvironmentNames = environmentNames;
        }
        
        /// <summary>
        /// Tenants and TenantTags default to empty arrays, so an omitted filter arrives empty
        /// rather than null.
        /// </summary>
        [Optional]
        public TenantName[] Tenants { get; set; } = Array.Empty<TenantName>();
        [Optional]
        public TagCanonicalName[] TenantTags { get; set; } = Array.Empty<TagCanonicalName>();

        /// <summary>
        /// The error message is what a caller sees when validation finds the runbook name missing.
        /// </summary>
        [Required(ErrorMessage = "Please specify the runbook to run.")]
        public RunbookName RunbookName { get; set; }

        [Required(ErrorMessage = "Please specify the deployment environment(s).")]
        public DeploymentEnvironmentName[] EnvironmentNames { get; set; }
    }
}
