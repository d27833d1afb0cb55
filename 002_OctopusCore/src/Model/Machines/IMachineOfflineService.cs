using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Model.Machines
{
    public interface IMachineOfflineService
    {
        /// <summary>
        /// Commits as part of the call, so the caller needs no separate save. The current instant
        /// is passed in rather than read from a clock.
        /// </summary>
        Task TakeMachineOfflineAndCommit(MachineId machineId, Instant now, CancellationToken cancellationToken);
    }

    public static class MachineIdentifier
    {
        public const string MacOsXIdentifier = "Mac OS X";
    }

    public enum MachineSelection
    {
        None,
        AllInTargetRoles,
        // Names some callers use for the same selection: every target in the step's roles.
        All = AllInTargetRoles,
        UsesCriticalTargets = AllInTargetRoles
    }

    public enum UpgradeStatus
    {
        NoUpgrades,
        UpgradeAvailable,
        UpgradeSuggested,
        UpgradeRequired,
        // The levels a Kubernetes agent's upgrade check reports, and the states of a target
        // whose version is not known or cannot be read.
        None,
        Major,
        Minor,
        Patch,
        Unknown,
        NotAvailable
    }
}
