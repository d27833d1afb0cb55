/*
 * Helpers over ephemeral deployment environments: grouping a query into dictionaries keyed by
 * status or by name, formatting statuses as a comma-separated string, and a tag subset check.
 */
using CalvaDor.Extensibility.Extensions.Persistence;

namespace Octopus.Core.Model.Environments;

public static class EphemeralDeploymentEnvironmentQueryExtensionMethods
{
    [Obsolete("This filter is broken and will return false positives for matches. This can be removed once the broken environment filtering is fixed",
        false)]
    public static bool TagsMatch(this IEphemeralDeploymentEnvironment environment, IEnumerable<string> filterTags) =>
        filterTags.ToHashSet().IsSubsetOf(environment.Tags);

    /// <summary>
    /// ToList runs the whole query before grouping, so the grouping happens in memory; each key
    /// maps to its environments in query order, and an empty query gives an empty dictionary.
    /// </summary>
    public static Dictionary<EphemeralEnvironmentProjectStatus, List<IEphemeralDeploymentEnvironment>>
        GroupByStatus(
            this IQueryable<IEphemeralDeploymentEnvironment> query) =>
        query.ToList().GroupBy(s => s.Status)
            .ToDictionary(s => s.Key, s => s.ToList());

    /// <summary>
    /// Environments that share a name end up in the same list under that one key.
    /// </summary>
    public static Dictionary<string, List<IEphemeralDeploymentEnvironment>> GroupByName(
        this IQueryable<IEphemeralDeploymentEnvironment> query) =>
        query.ToList().GroupBy(s => s.Name)
            .ToDictionary(s => s.Key, s => s.ToList());

    /// <summary>
    /// Joins the enum names with commas and no spaces, so two statuses give their names as
    /// "First,Second"; an empty input gives an empty string.
    /// </summary>
    public static string ToCodeString(this IEnumerable<EphemeralEnvironmentProjectStatus> status) =>
        string.Join(",", status.Select(s => s.ToString()));
}
