/*
 * Carries everything the deployment details page shows in one object: resource views of the
 * deployment and its project and release, the task output, step and progress status, skipped
 * steps, and the manual-step bookmarks together with the proceed flag.
 */
using System.Collections.Generic;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels.Tasks;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class DeploymentDetailsViewModel
    {
        public ProjectResource Project { get; set; }
        public ReleaseResource Release { get; set; }
        public DeploymentResource Deployment { get; set; }
        public TaskOutputModel TaskOutput { get; set; }
        public IList<StepStatusModel> Steps { get; set; }
        public IList<DeploymentProgressStage> ProgressSummary { get; set; }
        public string[] SkippedStepIds { get; set; }
        public ManualStepBookmarkModel[] ManualSteps { get; set; }
        public ManualStepBookmarkModel CurrentManualStep { get; set; }
        public bool CanProceed { get; set; }
    }
}
