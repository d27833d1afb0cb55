/*
 * Progress of a phase: Pending (0, the default), then Current, then Complete.
 */
namespace Octopus.Core.Resources;

public enum PhaseProgress
{
    Pending,
    Current,
    Complete
}
