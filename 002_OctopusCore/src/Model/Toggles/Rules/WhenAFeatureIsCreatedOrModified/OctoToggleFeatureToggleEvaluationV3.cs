/*
 * Carries the evaluated result for one toggle: its name and slug are copied from the toggle, the
 * enabled flag is passed in separately, and segments start empty.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    public class OctoToggleFeatureToggleEvaluationV3 
    {
        public OctoToggleFeatureToggleEvaluationV3(OctoToggleFeatureToggleV3 featureToggle, bool isEnabled)
        {
            Name = featureToggle.Name;
            Slug = featureToggle.Slug;
            IsEnabled = isEnabled;
            Segments = Array.Empty<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Replaces the segments on this same instance and returns it, so calls can chain; the
        /// sequence is stored as given, not copied.
        /// </summary>
        public OctoToggleFeatureToggleEvaluationV3 WithSegments(IEnumerable<KeyValuePair<string, string>> segments)
        {
            Segments = segments;
            return this;
        }

        public string Name { get; }
        public string Slug { get; }
        public bool IsEnabled { get; }
        
        public IEnumerable<KeyValuePair<string, string>> Segments { get; private set; }
    }
}
