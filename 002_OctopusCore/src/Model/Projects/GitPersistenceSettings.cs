/*
 * Describes where a version-controlled project lives in Git: repository URL, credentials, default
 * branch and base path, plus which branches count as protected. The public constructor validates
 * the URL and rejects null credentials, branch or base path. ChangeUrl applies the same URL check
 * to later changes. IsProtectedBranch combines the default-branch flag with wildcard patterns, and
 * FilterProtectedBranches applies that test to an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Git;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class GitPersistenceSettings : PersistenceSettings, IGitRepositoryAccessSettings, IContributeVariables
    {
        /// <summary>
        /// Used by JSON deserialization, so it skips the URL check and null checks that the public
        /// constructor applies.
        /// </summary>
        [JsonConstructor]
        protected GitPersistenceSettings()
        {
        }

        public GitPersistenceSettings(
            string url,
            GitRepositoryAccessCredential credentials,
            GitBranch defaultBranch,
            GitBasePath basePath)
        {
            ValidateUrl(url);
            Url = url;
            // Throwing here keeps the three required parts non-null for settings built in code.
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            DefaultBranch = defaultBranch ?? throw new ArgumentNullException(nameof(defaultBranch));
            BasePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        }

        public override PersistenceSettingsType Type => PersistenceSettingsType.VersionControlled;

        // Not using Uri type so that we can serialize a little less aggressively here (i.e. not relative to a site URL)
        public string Url { get; private set; }

        public GitRepositoryAccessCredential Credentials { get; set; }

        public GitBranch DefaultBranch { get; set; }

        public GitBasePath BasePath { get; set; }

        public bool ProtectedDefaultBranch { get; set; }

        public List<BranchNamePattern> ProtectedBranchNamePatterns { get; set; } = [];

        public GitCommit InitialCommit { get; set; }

        public GitPersistenceSettingsConversionState ConversionState { get; set; } = new();

        public int LatestSchemaVersion { get; set; }

        public void ChangeUrl(string url)
        {
            // Don't bother changing it if its already the same
            if (Url == url)
                return;

            // validate the url before we change it
            ValidateUrl(url);

            // Url is only assigned after ValidateUrl returns, so an invalid URL leaves the old
            // value in place.
            Url = url;
        }

        static void ValidateUrl(string url)
        {
            Ensure.UriIsValid(url, nameof(Url));
        }

        public bool IsProtectedBranch(GitBranch branch)
        {
            // && binds tighter than ||, so a branch is protected when the default branch is
            // protected and the short names match ignoring case, or when any pattern matches. For
            // example, with ProtectedDefaultBranch false and no patterns, no branch is protected.
            return ProtectedDefaultBranch && branch.ToShortName().Equals(
                    DefaultBranch.ToShortName(),
                    StringComparison.OrdinalIgnoreCase)
                || ProtectedBranchNamePatterns.Any(p => WildcardBranchNamePatternEvaluator.IsMatch(p, branch));
        }

        public GitBranch[] FilterProtectedBranches(GitBranch[] branches) => branches.Where(IsProtectedBranch).ToArray();

        public void ContributeVariables(VariableCollection variables)
        {
            // Only the base path is contributed as a variable; the URL and credentials are not
            // added.
            variables.Add(SpecialVariables.Project.Git.BasePath, BasePath.Value, false);
        }

        public static bool operator ==(GitPersistenceSettings left, GitPersistenceSettings right)
        {
            // The static object.Equals returns true for the same reference and false when only one
            // side is null before calling the instance equality, so two nulls compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(GitPersistenceSettings left, GitPersistenceSettings right)
        {
            return !Equals(left, right);
        }
    }
}
