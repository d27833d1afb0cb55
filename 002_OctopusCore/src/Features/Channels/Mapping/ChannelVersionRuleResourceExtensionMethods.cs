/*
 * Maps a channel version rule resource onto the ChannelVersionRule model, filling in blank fields
 * and choosing which list supplies the rule's action packages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Channels.Mapping
{
    public static class ChannelVersionRuleResourceExtensionMethods
    {
        /// <summary>
        /// A blank Id gets a fresh Guid string, so every mapped rule has an id. VersionRange and
        /// Tag become empty when blank and are trimmed otherwise, so " 1.0 " becomes "1.0".
        /// </summary>
        public static ChannelVersionRule ToChannelVersionRule(this ChannelVersionRuleResource source)
            => new(string.IsNullOrWhiteSpace(source.Id) ? Guid.NewGuid().ToString() : source.Id!)
            {
                VersionRange = string.IsNullOrWhiteSpace(source.VersionRange) ? string.Empty : source.VersionRange!.Trim(),
                Tag = string.IsNullOrWhiteSpace(source.Tag) ? string.Empty : source.Tag!.Trim(),
                DeploymentActionPackages = GetVersionRulePackages(source).Select(resource => new DeploymentActionPackage(resource.DeploymentAction, resource.PackageReference)).ToArray()
            };

        static IEnumerable<DeploymentActionPackageResource> GetVersionRulePackages(ChannelVersionRuleResource rule)
        {
            // ActionPackages wins whenever it has any item, even if LegacyActions is also set.
            if (rule.ActionPackages != null && rule.ActionPackages.Any())
            {
                return rule.ActionPackages;
            }
            if (rule.LegacyActions != null && rule.LegacyActions.Any())
            {
                // Legacy entries carry only an action, so only DeploymentAction is set on each
                // built resource.
                return rule.LegacyActions.Select(a => new DeploymentActionPackageResource {DeploymentAction = a.ToDeploymentActionIdOrName()}).ToList();
            }

            // With neither list filled, the rule gets an empty package array rather than null.
            return new List<DeploymentActionPackageResource> { };
        }
    }
}
