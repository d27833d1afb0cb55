/*
 * Separates deployment processes from runbook processes; Deployment is the default.
 */
namespace Octopus.Core.Resources
{
    public enum ProcessType
    {
        Deployment,
        Runbook
    }
}
