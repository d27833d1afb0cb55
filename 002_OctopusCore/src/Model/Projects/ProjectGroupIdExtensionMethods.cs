/*
 * Converts a string to a ProjectGroupId, returning null for null, empty or whitespace-only input
 * instead of constructing an id.
 */
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Model.Projects
{
    public static class ProjectGroupIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static ProjectGroupId? ToProjectGroupId(this string value)
        {
            return !string.IsNullOrWhiteSpace(value) ? new ProjectGroupId(value) : null;
        }
    }
}
