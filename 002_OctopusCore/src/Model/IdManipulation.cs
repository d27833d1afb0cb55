/*
 * Builds and parses ids: snapshot ids embed a version and a random suffix after the owner id, and
 * owner ids are recovered from deployment-process and variable-set ids by regex.
 */
using System.Text.RegularExpressions;
using Octopus.Shared.Util;

namespace Octopus.Core.Model
{
    public class IdManipulation
    {
        public static string GenerateSnapshotId<TKey>(string parentId, IHaveSnapshots<TKey> copy)
        {
            return GenerateSnapshotId(parentId, copy.OwnerId, copy.Version);
        }

        /// <summary>
        /// Replaces every occurrence of ownerId. For example, parent
        /// "deploymentprocess-Projects-1", owner "Projects-1" and version 3 give
        /// "deploymentprocess-Projects-1-s-3-" followed by 5 random characters.
        /// </summary>
        public static string GenerateSnapshotId(string parentId, string ownerId, int version)
        {
            return parentId.Replace(ownerId, ownerId + "-s-" + version + "-" + RandomStringGenerator.Generate(5));
        }

        /// <summary>
        /// "deploymentprocess-Projects-12-s-3-abcde" becomes "Projects-12". The trailing .* drops
        /// the snapshot suffix, the capital P is always emitted, and input that does not match is
        /// returned unchanged.
        /// </summary>
        public static string OwnerFromDeploymentProcessId(string deploymentProcessId)
        {
            return Regex.Replace(deploymentProcessId, @".*[-]p(rojects[-]\d+).*", "P$1", RegexOptions.IgnoreCase);
        }

        public static string OwnerFromVariableSetId(string variableSetId)
        {
            // "variableset-Projects-12" and its snapshot "variableset-Projects-12-s-3-abcde" both give
            // "Projects-12"; input without the prefix is returned unchanged.
            return Regex.Replace(variableSetId, @"^variableset-(.+?)(-s-\d+-[^-]+)?$", "$1", RegexOptions.IgnoreCase);
        }
    }
}
