/*
 * Collects the distinct work items from a release's build information, sorted by id, publishes
 * them as a JSON variable, then rebuilds the release notes from those variables.
 */
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Projects.Releases
{
    internal static class EvaluateVariablesInReleaseNotesRule
    {
        public static void Apply(Release model, VariableCollection releaseVariables, IReleaseNotesEvaluator releaseNotesEvaluator)
        {
            var workItems = model.BuildInformation
                .SelectMany(pm => pm.WorkItems)
                .Distinct()
                .OrderBy(wi => wi.Id)
                .ToArray();

            // Added to the caller's collection before evaluation, so release notes can refer to
            // the work items.
            releaseVariables.Add(SpecialVariables.Release.WorkItems, JsonConvert.SerializeObject(workItems), false);

            model.ChangeReleaseNotes(releaseNotesEvaluator.BuildReleaseNotes(model, releaseVariables));
        }
    }
}
