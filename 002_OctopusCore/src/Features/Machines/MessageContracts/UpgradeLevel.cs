/*
 * Three levels of upgrade need, from available to required.
 */
namespace Octopus.Core.Features.Machines.MessageContracts;

public enum UpgradeLevel
{
    UpgradeAvailable,
    UpgradeSuggested,
    UpgradeRequired
}
