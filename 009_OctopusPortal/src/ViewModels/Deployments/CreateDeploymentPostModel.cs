/*
 * Form fields posted to create a deployment, plus a check for whether a given step id is among the
 * steps to skip.
 */
using System.Collections.Generic;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class CreateDeploymentPostModel
    {
        public string ProjectId { get; set; }
        public string ReleaseId { get; set; }
        public string EnvironmentId { get; set; }
        public bool ForceRedeployment { get; set; }
        public bool ForcePackageDownload { get; set; }
        public List<string> SkipSteps { get; set; }
        public string Comments { get; set; }

        public bool IsSkipped(string stepId)
        {
            // SkipSteps must not be null here. The view model builder replaces a null list with an
            // empty one.
            return SkipSteps.Contains(stepId);
        }
    }
}
