/*
 * Groups the Calamari and Tentacle update behaviors with an account id string kept beside the
 * Tentacle setting; it is data only, with no logic.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Resources.Attributes;
using Octopus.Diagnostics;
using Octopus.Versioning;

namespace Octopus.Core.Resources
{
    public class MachineUpdatePolicy
    {
        public CalamariUpdateBehavior CalamariUpdateBehavior { get; set; }
        public TentacleUpdateBehavior TentacleUpdateBehavior { get; set; }
        public string TentacleUpdateAccountId { get; set; }
    }
}
