/*
 * Declares one operation that upgrades a target described by a TargetManifest, given precondition
 * checks, and returns a ScriptResult.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public interface ITentacleUpgradeMediator
    {
        ScriptResult PerformUpgrade(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions);
    }
}
