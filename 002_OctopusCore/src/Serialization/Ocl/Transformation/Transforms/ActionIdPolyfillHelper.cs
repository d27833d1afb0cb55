using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms
{
    /// <summary>
    /// Temporary patch for a bug where server adds references to Action IDs instead of the expected slug.
    /// This converts all references to action IDs to the corresponding slug in property values.
    /// </summary>
    public class ActionIdPolyfillHelper
    {
        /// <summary>
        /// Every action's property values are scanned for the ID of any action whose ID differs
        /// from its slug, and each match is rewritten in place to that slug.
        /// </summary>
        public static void PolyfillActionIdsWithSlugs(IEnumerable<DeploymentAction> actions)
        {
            var actionsList = actions.ToList();

            // Actions whose ID already equals the slug need no rewrite. Two actions sharing an ID
            // would make ToDictionary throw.
            var actionIdToSlugMapping = actionsList
                .Where(action => action.Id != action.Slug)
                .ToDictionary(action => action.Id.ToString(), action => action.Slug);

            foreach (var action in actionsList)
            {
                // The properties are copied first because the loop below assigns into the same
                // dictionary, and changing it while enumerating it directly would throw.
                foreach (var property in action.Properties.ToList())
                {
                    foreach (var actionIdToSlugMap in actionIdToSlugMapping)
                    {
                        var currentValue = ((Dictionary<string, PropertyValue>)action.Properties)[property.Key];
                        if (currentValue.Value.Contains(actionIdToSlugMap.Key))
                        {
                            // This is a plain substring replace, so an ID embedded in a longer
                            // token is rewritten as well. The sensitivity flag is carried over to
                            // the new value.
                            var replacedValue = currentValue.Value.Replace(actionIdToSlugMap.Key, actionIdToSlugMap.Value);
                            ((Dictionary<string, PropertyValue>)action.Properties)[property.Key] = new PropertyValue(replacedValue, currentValue.IsSensitive);
                        }
                    }
                }
            }
        }
    }
}
