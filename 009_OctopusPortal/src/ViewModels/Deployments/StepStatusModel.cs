/*
 * Holds the step model that a deployment step status view shows.
 */
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class StepStatusModel
    {
        public StepModel Step { get; set; }
    }
}
