/*
 * Wraps one StepModel for use among the deployment models.
 */
using Octopus.Portal.Models.Steps;

namespace Octopus.Portal.Models.Deployments
{
    public class StepStatusModel
    {
        public StepModel Step { get; set; }
    }
}
