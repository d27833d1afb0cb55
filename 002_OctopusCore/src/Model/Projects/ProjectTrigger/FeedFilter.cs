/*
 * Defines a trigger filter that holds a list of action package references. The clone gets its own
 * list via ToList, but it shares the record entries, which have only init setters.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public class FeedFilter : TriggerFilter
    {
        public List<DeploymentActionSlugPackage> Packages { get; set; } = new List<DeploymentActionSlugPackage>();

        [JsonConstructor]
        public FeedFilter() : base(TriggerFilterType.FeedFilter) { }

        FeedFilter(FeedFilter source) : base(source)
        {
            Packages = source.Packages.ToList();
        }

        public override FeedFilter DeepClone()
        {
            return new FeedFilter(this);
        }
    }
}
