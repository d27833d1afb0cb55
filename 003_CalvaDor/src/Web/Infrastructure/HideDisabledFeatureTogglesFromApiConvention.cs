/*
 * An MVC action convention that runs for each action while the application model is built. An
 * action with no feature-toggle attributes, on its method or its controller, is left alone. Each
 * attribute is checked against the instance toggles and, asynchronously, against the feature
 * toggles. The action stays in the API explorer only if every check passes; otherwise it is
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Octopus.Core.Extensions;
using Octopus.FeatureToggles;

namespace CalvaDor.Web.Infrastructure
{
    internal class HideDisabledFeatureTogglesFromApiConvention : IActionModelConvention
    {
        readonly InstanceFeatureToggle[] instanceFeatureToggles;
        readonly OctopusFeatureToggle[] octopusFeatureToggles;

        public HideDisabledFeatureTogglesFromApiConvention(IEnumerable<InstanceFeatureToggle> instanceFeatureToggles, IEnumerable<OctopusFeatureToggle> octopusFeatureToggles)
        {
            this.instanceFeatureToggles = instanceFeatureToggles.ToArray();
            this.octopusFeatureToggles = octopusFeatureToggles.ToArray();
        }

        public void Apply(ActionModel action)
        {
            var attributes = GetFeatureToggleAttributes(action).ToList();

            if (!attributes.Any())
                return;

            // The convention interface is synchronous, so the async checks are blocked on with
            // AsSync and no cancellation.
            var openFeatureToggleResults = Task.WhenAll(attributes.Select(async a => await a.IsEnabledAsync(octopusFeatureToggles, CancellationToken.None))).AsSync();

            // A single false from either check hides the action. This code only ever turns
            // visibility off.
            if (attributes.All(a => a.IsEnabled(instanceFeatureToggles)) && openFeatureToggleResults.All(a => a))
                return;

            action.ApiExplorer.IsVisible = false;
        }

        static IEnumerable<FeatureToggleAttribute> GetFeatureToggleAttributes(ActionModel action)
        {
            // Union merges method and controller attributes and drops duplicates by equality.
            return action.ActionMethod.GetCustomAttributes<FeatureToggleAttribute>()
                .Union(action.Controller.ControllerType.GetCustomAttributes<FeatureToggleAttribute>())
                .ToList();
        }
    }
}
