/*
 * Runbook environments: all, an explicit list, or those from project lifecycles.
 */
namespace Octopus.Core.Model.Projects
{
    public enum RunbookEnvironmentScope
    {
        All,
        Specified,
        FromProjectLifecycles
    }
}
