/*
 * An environment resource extended with resources for the machines that belong to it.
 */
using System.Collections.Generic;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Environments
{
    public class EnvironmentDetailsResource : EnvironmentResource
    {
        public IList<MachineResource> Machines { get; set; }
    }
}
