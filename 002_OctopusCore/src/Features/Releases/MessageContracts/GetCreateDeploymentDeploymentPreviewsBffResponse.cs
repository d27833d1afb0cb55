/*
 * Reply carrying an array of deployment previews. Each preview holds counts of releases and work
 * items, changes as markdown, the steps to execute, a form and a guided-failure-mode default.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class GetCreateDeploymentDeploymentPreviewsBffResponse
    {
        public GetCreateDeploymentDeploymentPreviewsBffResponse(GetBffDeploymentPreview[] previews)
        {
            Previews = previews;
        }

        [Required]
        public GetBffDeploymentPreview[] Previews { get; set; }

        public class GetBffDeploymentPreview
        {
            /// <summary>
            /// Sets only the markdown, steps and form. ReleaseCount, WorkItemsCount and
            /// UseGuidedFailureModeByDefault keep their defaults (0, 0 and false) until assigned
            /// through their setters.
            /// </summary>
            public GetBffDeploymentPreview(string changesMarkdown, List<DeploymentTemplateStep> stepsToExecute, Form form)
            {
                ChangesMarkdown = changesMarkdown;
                StepsToExecute = stepsToExecute;
                Form = form;
            }

            [Required]
            public int ReleaseCount { get; set; }
            
            [Required]
            public int WorkItemsCount { get; set; }
            
            [Required]
            public string ChangesMarkdown { get; set; }

            [Required]
            public List<DeploymentTemplateStep> StepsToExecute { get; set; }

            [Required]
            public Form Form { get; set; }

            [Required]
            public bool UseGuidedFailureModeByDefault { get; set; }
        }
    }
}
