/*
 * Process resource whose step list starts empty and can be filled but not replaced.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    public class VcsRunbookProcessResource : IProcessResource
    {
        public IList<DeploymentStepResource> Steps { get; } = new List<DeploymentStepResource>();
    }
}
