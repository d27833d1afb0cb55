using System;
using System.Linq;
using System.Text.RegularExpressions;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.BuildInformation
{
    public class GitCommitLinkMapper : ICommitLinkMapper
    {
        public string VcsType => "Git";
        public bool IsEnabled => true;

        readonly Regex gitSshUrlRegex = new Regex("^git@(?<host>.*):", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private string MapBitbucketSMCPath(string vcsRoot, string commitNumber)
        {
            var uri = new Uri(vcsRoot);
            var parts = uri.AbsolutePath.ToLowerInvariant().Split('/')
                .SkipWhile(part => !part.Equals("scm", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (parts.Length < 3)
                return null; //Not in the expected format

            // The port is written out only when it isn't the default for the scheme.
            var baseAddress = $"{uri.Scheme}://{uri.Host}" + (uri.IsDefaultPort ? "" : $":{uri.Port}");
            var project = parts[1];
            var repo = parts[2];
            return $"{baseAddress}/projects/{project}/repos/{repo}/commits/{commitNumber}";
        }

        public string Map(OctopusBuildInformation buildInformation, string commitNumber)
        {
            if (!IsEnabled || string.IsNullOrWhiteSpace(buildInformation.VcsRoot))
                return null;

            if (buildInformation.VcsRoot.ToLowerInvariant().Contains("/scm/"))
            {
                return MapBitbucketSMCPath(buildInformation.VcsRoot, commitNumber);
            }

            if (Uri.TryCreate(buildInformation.VcsRoot, UriKind.Absolute, out var uri) && uri.Host.ToLowerInvariant().Contains("bitbucket"))
            {
                return buildInformation.VcsRoot + "/commits/" + commitNumber;
            }

            var normalizedUrl = NormalizeGitUrl(buildInformation.VcsRoot);
            return normalizedUrl + "/commit/" + commitNumber;
        }

        private string NormalizeGitUrl(string vcsRoot)
        {
            var match = gitSshUrlRegex.Match(vcsRoot);
            if (match.Success) vcsRoot = gitSshUrlRegex.Replace(vcsRoot, $"https://{match.Groups["host"]}/");

            return vcsRoot;
        }
    }
}
