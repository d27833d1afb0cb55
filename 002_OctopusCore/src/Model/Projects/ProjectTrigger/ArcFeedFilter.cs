/*
 * A trigger filter that holds a list of deployment action packages, which starts empty for new
 * filters. Copying goes through a protected copy constructor that clones each package into a new
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Resources.Triggers;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    [GenerateIDeepCloneable]
    public partial class ArcFeedFilter : TriggerFilter
    {
        public List<DeploymentActionPackage> Packages { get; set; } = new List<DeploymentActionPackage>();

        [JsonConstructor]
        public ArcFeedFilter() : base(TriggerFilterType.ArcFeedFilter)
        {
        }

        protected ArcFeedFilter(ArcFeedFilter source) : base(source)
        {
            // A null Packages list stays null in the copy. Otherwise each package is cloned
            // through its own DeepClone into a fresh list, so adding to or removing from one list
            // leaves the other alone.
            Packages = source.Packages?.Select(x => x.DeepClone()).ToList();
        }

        public override ArcFeedFilter DeepClone()
        {
            return new ArcFeedFilter(this);
        }
    }
}
