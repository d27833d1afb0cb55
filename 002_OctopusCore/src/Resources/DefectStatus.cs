/*
 * Marks a defect as unresolved or resolved.
 */
namespace Octopus.Core.Resources
{
    public enum DefectStatus
    {
        Unresolved,
        Resolved
    }
}
