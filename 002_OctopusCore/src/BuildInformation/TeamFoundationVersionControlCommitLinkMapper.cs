/*
 * Builds a changeset link for a TFVC commit by cutting the build URL back to its project part and
 * appending a changeset path.
 */
using System;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.BuildInformation
{
    public class TeamFoundationVersionControlCommitLinkMapper : ICommitLinkMapper
    {
        public string VcsType => "TFVC";
        public bool IsEnabled => true;

        public string? Map(OctopusBuildInformation buildInformation, string commitNumber)
        {
            // Any blank root, branch, commit number or build URL gives no link at all, rather than
            // a partial one.
            if (!IsEnabled ||
                string.IsNullOrWhiteSpace(buildInformation.VcsRoot) ||
                string.IsNullOrWhiteSpace(buildInformation.Branch) ||
                string.IsNullOrWhiteSpace(commitNumber) ||
                string.IsNullOrWhiteSpace(buildInformation.BuildUrl))
            {
                return null;
            }

            //Example Built in TFS: https://domain.visualstudio.com/Team-Project-Name/_build?definitionId=99999
            var buildUrlUpToProjectName = buildInformation.BuildUrl.Split("/").TakeUntil(s => s == "_build").StringJoin("/");
            
            // Leading 'C' characters are stripped, so "C123" becomes changeset id "123".
            var changeSetId = commitNumber.TrimStart('C');
            
            // The prefix keeps the build URL's path segments up to a segment equal to "_build",
            // joined back with slashes.
            return buildUrlUpToProjectName + "/_versionControl/changeset/" + changeSetId;
        }
    }
}
