/*
 * Carries the fields posted from the deployment form, and IsSkipped checks a step id against
 * SkipSteps.
 */
using System.Collections.Generic;

namespace Octopus.Portal.Models.Deployments
{
    public class CreateDeploymentPostModel
    {
        public string ProjectId { get; set; }
        public string ReleaseId { get; set; }
        public string EnvironmentId { get; set; }
        public bool ForceRedeployment { get; set; }
        public List<string> SkipSteps { get; set; }
        public string Comments { get; set; }

        public bool IsSkipped(string stepId)
        {
            // Contains uses exact, case-sensitive string equality on step ids and needs SkipSteps
            // to be non-null; the builder's Rebuild replaces null with an empty list.
            return SkipSteps.Contains(stepId);
        }
    }
}
