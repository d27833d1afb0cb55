using System.Collections.Generic;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// What happened to one action when its step template's new version was applied to it: it was
    /// updated, or it needs a manual merge (with the reasons per property), or new parameters have
    /// no default value, or a package it still uses was removed from the template.
    /// </summary>
    public class ActionUpdateResultResource
    {
        public ActionUpdateResultResource(string id, ActionUpdateOutcome outcome)
        {
            Id = id;
            Outcome = outcome;
        }

        /// <summary>
        /// The id of the action.
        /// </summary>
        public string Id { get; set; }

        public ActionUpdateOutcome Outcome { get; set; }

        public IDictionary<string, string[]> ManualMergeRequiredReasonsByPropertyName { get; set; } = new Dictionary<string, string[]>();

        public string[] NamesOfNewParametersMissingDefaultValue { get; set; } = [];

        public ICollection<ActionUpdateRemovedPackageUsage> RemovedPackageUsages { get; set; } = new List<ActionUpdateRemovedPackageUsage>();
    }
}
