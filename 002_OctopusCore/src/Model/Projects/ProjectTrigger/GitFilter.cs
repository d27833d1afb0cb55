/*
 * Defines a trigger filter that holds a list of Git trigger sources. The clone gets its own list
 * via ToList, while the GitTriggerSource records inside are shared with the source.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public class GitFilter : TriggerFilter
    {
        public List<GitTriggerSource> Sources { get; set; } = new List<GitTriggerSource>();

        [JsonConstructor]
        public GitFilter() : base(TriggerFilterType.GitFilter) { }

        GitFilter(GitFilter source) : base(source)
        {
            Sources = source.Sources
                .ToList();
        }

        public override GitFilter DeepClone()
        {
            return new GitFilter(this);
        }
    }
}
