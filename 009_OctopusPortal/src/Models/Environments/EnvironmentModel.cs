/*
 * Plain data carrier for one environment, with a sort position and its machine models; it contains
 * no logic.
 */
using System.Collections.Generic;
using Octopus.Portal.Models.Variables;

namespace Octopus.Portal.Models.Environments
{
    public class EnvironmentModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }
        public IList<MachineModel> Machines { get; set; }
    }
}
