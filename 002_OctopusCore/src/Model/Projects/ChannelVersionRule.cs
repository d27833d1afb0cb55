/*
 * Describes a channel version rule: an optional version range and an optional pre-release tag that
 * apply to the listed step packages. Channel.SatisfiesVersionRules evaluates them. The
 * parameterless constructor starts the package list empty, which is what Channel's matching
 * enumerates. DeepClone copies the id and both strings and clones each package reference into a
 * new list.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    public class ChannelVersionRule : IId, ICanBePersisted, IDeepCloneable<ChannelVersionRule>
    {
        public ChannelVersionRule()
        {
            DeploymentActionPackages = new List<DeploymentActionPackage>();
        }

        public ChannelVersionRule(string id) : this()
        {
            Id = id;
        }

        public string Id { get; private set; }
        public string? VersionRange { get; set; }
        public string? Tag { get; set; }
        public IList<DeploymentActionPackage> DeploymentActionPackages { get; set; }
        
        public ChannelVersionRule DeepClone()
        {
            return new ChannelVersionRule
            {
                Id = Id,
                VersionRange = VersionRange,
                Tag = Tag,
                DeploymentActionPackages = DeploymentActionPackages.Select(p => p.DeepClone()).ToList()
            };
        }
    }
}
