/*
 * Retention policy values start at 1, so a zero value matches no member.
 */
namespace Octopus.Core.Model.Projects
{
    public enum RunbookRetentionPolicyType
    {
        Forever = 1,
        Count = 2,
        Default = 3
    }
}
