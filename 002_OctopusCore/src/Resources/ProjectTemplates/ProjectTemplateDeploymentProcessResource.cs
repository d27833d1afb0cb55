/*
 * Carries a project template's deployment steps with its slug and an optional Git ref. The public
 * constructor fills every field from its arguments, and the protected one builds an empty instance
 * for subclasses or deserialization.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Resources.ProjectTemplates
{
    [Experimental]
    public class ProjectTemplateDeploymentProcessResource : Resource<string>
    {
        public ProjectTemplateDeploymentProcessResource(
            ProjectTemplateSlug projectTemplateSlug,
            GitRef? gitRef,
            IList<DeploymentStepResource> steps) : base()
        {
            ProjectTemplateSlug = projectTemplateSlug;
            GitRef = gitRef;
            Steps = steps;
        }

        /// <summary>
        /// Only Steps is initialised, to an empty list, so Steps is not null even when nothing is
        /// passed in; the slug and GitRef stay null.
        /// </summary>
        protected ProjectTemplateDeploymentProcessResource()
        {
            Steps = new List<DeploymentStepResource>();
        }

        public ProjectTemplateSlug ProjectTemplateSlug { get; set; }
        public GitRef? GitRef { get; set; }

        [Required]
        public IList<DeploymentStepResource> Steps { get; set; }
    }
}
