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
        UsesCriticalTargets = AllInTargetRoles,
        AllDeploymentTargets = AllInTargetRoles,
        // A step that runs once whatever the targets (manual intervention, service desk change)
        // selects no machines.
        AtMostOne = None
    }

    public enum UpgradeStatus
    {
        NoUpgrades,
        UpgradeAvailable,
        UpgradeSuggested,
        UpgradeRequired,
        // Targets with no Tentacle to compare (SSH, offline drops, cloud targets) report Unknown; a
        // Kubernetes agent reports NotAvailable when it sent no version, else None (up to date) or
        // the part of its version (Major, Minor, Patch) that lags the latest supported one.
        Unknown,
        NotAvailable,
        None,
        Major,
        Minor,
        Patch
    }
}
