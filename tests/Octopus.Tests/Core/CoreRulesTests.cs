/*
 * Pins down small core rules by calling each one directly with literal inputs and checking exact
 * results. The checks include the edge cases a change could shift: case rules, boundaries, empty
 * and null inputs, and rejected values. The only substitute is an IVersion in the semver test. The
 * retry test passes TimeSpan.Zero so that its retries run without waiting.
 */
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using NodaTime;
using Octopus.Core.Auditing;
using Octopus.Core.Extensions;
using Octopus.Core.Features.IssueTrackers.GitHub;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Git;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Retention;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Data;
using RetentionUnit = Octopus.Core.Model.Retention.RetentionUnit;

namespace Octopus.Tests.Core;

public class CoreRulesTests
{
    [Theory]
    [InlineData("release/*", "release/1.0", true)]
        [InlineData("**main", "main", true)]
    [InlineData("v?", "v1", true)]
    [InlineData("v?", "v10", false)]
    [InlineData("Main", "main", false)]
    [InlineData("feature/*/fix", "feature/a/fixed", false)]
    public void Branch_pattern_wildcards(string pattern, string branch, bool expected)
        => Assert.Equal(expected, WildcardBranchNamePatternEvaluator.IsMatch(new BranchNamePattern(pattern), new GitBranch(branch)));

    /// <summary>
    /// Host and path case are ignored, and a ".git" suffix on either side is dropped. Only a
    /// trailing star makes the pattern a prefix, so "repo.git" does not match "repo2".
    /// </summary>
    [Theory]
    [InlineData("https://github.com/Org/*", "https://GITHUB.com/org/repo.git", true)]
    [InlineData("https://github.com/org/repo", "https://github.com/ORG/repo.git", true)]
    [InlineData("https://github.com/org/repo.git", "https://github.com/org/repo2", false)]
    public void Repository_url_pattern_takes_a_trailing_star_as_prefix_and_ignores_case_and_dot_git(string pattern, string url, bool expected)
        => Assert.Equal(expected, RepositoryUrlMatcher.IsMatch(new Uri(url), new RepositoryUrlPattern(pattern)));

    [Fact]
    public async Task Half_life_retry_halves_the_batch_down_to_one_then_rethrows_and_lets_other_errors_through_at_once()
    {
        var policy = new HalfLifeBatchRetryPolicy();
        var sizes = new List<int>();

        // The size halves by integer division after each retried TimeoutException: 100, 50, 25,
        // 12, 6, 3, then 1. A failure at size 1 is rethrown rather than tried at 0.
        await Assert.ThrowsAsync<TimeoutException>(() => policy.Run<int>((size, _) => { sizes.Add(size); throw new TimeoutException(); },
            e => e is TimeoutException, 100, TimeSpan.Zero, CancellationToken.None));
        Assert.Equal(new[] { 100, 50, 25, 12, 6, 3, 1 }, sizes);

        sizes.Clear();
        // The predicate accepts only TimeoutException, so this error ends the run after a single
        // attempt with no halving.
        await Assert.ThrowsAsync<InvalidOperationException>(() => policy.Run<int>((size, _) => { sizes.Add(size); throw new InvalidOperationException(); },
            e => e is TimeoutException, 100, TimeSpan.Zero, CancellationToken.None));
        Assert.Single(sizes);

        // A starting batch size of zero is refused before any attempt.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => policy.Run((_, _) => Task.CompletedTask, _ => true, 0, TimeSpan.Zero, CancellationToken.None));
    }

    [Fact]
    public void Release_changes_drop_a_commit_or_work_item_seen_earlier_for_the_same_package_only()
    {
        static ReleasePackageVersionBuildInformation Build(string package, string[] commits, params (string id, string source)[] workItems) => new()
        {
            PackageId = package,
            Version = "1.0.0",
            Commits = commits.Select(c => new CommitDetails { Id = c }).ToArray(),
            WorkItems = workItems.Select(w => new WorkItemLink { Id = w.id, Source = w.source }).ToArray(),
        };

        // Releases are listed newest first, and an entry is dropped when an earlier release in the
        // list already had it for the same package.
        var releases = new List<ReleaseChanges>
        {
            new("2.0.0") { VersionBuildInformation = new[] { Build("P", new[] { "a1", "" }, ("1", "GitHub")) } },
            new("1.0.0")
            {
                VersionBuildInformation = new[]
                {
                    Build("P", new[] { "a1", "b2", "" }, ("1", "GitHub"), ("1", "Jira")),
                    Build("Q", new[] { "a1" }),
                }
            },
        };

        // From 1.0.0's P entry, commit "a1" is dropped as seen in 2.0.0, while "b2" and the empty
        // id stay. Work item 1 from GitHub is dropped, but 1 from Jira stays because its source
        // differs. Q keeps "a1" because its package differs. The empty id appears in both P
        // entries yet is not counted, so one commit is removed.
        var cleaned = ReleaseChangesCalculator.CleanupDuplicateCommits(releases, out var commitsRemoved, out var workItemsRemoved);

        Assert.Equal(1, commitsRemoved);
        Assert.Equal(1, workItemsRemoved);
        Assert.Equal(new[] { "b2", "" }, cleaned[1].VersionBuildInformation[0].Commits.Select(c => c.Id));
        Assert.Equal("Jira", Assert.Single(cleaned[1].VersionBuildInformation[0].WorkItems).Source);
        Assert.Equal("a1", Assert.Single(cleaned[1].VersionBuildInformation[1].Commits).Id);
        Assert.Equal(3, releases[1].VersionBuildInformation[0].Commits.Length); // the input is left as it was
    }

    [Fact]
    public void Release_changes_without_build_information_are_kept_while_the_others_are_deduped()
    {
        static ReleasePackageVersionBuildInformation Build(string commit) => new()
        {
            PackageId = "P",
            Version = "1.0.0",
            Commits = new[] { new CommitDetails { Id = commit } },
        };

        // The middle release has null build information, and cleanup must step over it: "a1" in
        // 1.0.0 is still removed as seen in 3.0.0, all three releases keep their order, and the
        // null comes back empty.
        var releases = new List<ReleaseChanges>
        {
            new("3.0.0") { VersionBuildInformation = new[] { Build("a1") } },
            new("2.0.0") { VersionBuildInformation = null! },
            new("1.0.0") { VersionBuildInformation = new[] { Build("a1") } },
        };

        var cleaned = ReleaseChangesCalculator.CleanupDuplicateCommits(releases, out var commitsRemoved, out _);

        Assert.Equal(1, commitsRemoved);
        Assert.Equal(new[] { "3.0.0", "2.0.0", "1.0.0" }, cleaned.Select(c => c.Version));
        Assert.Empty(cleaned[1].VersionBuildInformation);
    }

    [Theory]
    [InlineData("Projects-101", true, "Projects", "101")]
    [InlineData("Spaces-Projects-7", true, "Spaces-Projects", "7")]
    [InlineData("Projects", false, null, null)]
    [InlineData("-101", false, null, null)]
    [InlineData("Projects-", false, null, null)]
    public void Document_id_splits_on_its_last_dash_with_both_sides_non_empty(string id, bool valid, string? prefix, string? suffix)
    {
        // Only the last dash splits, so "Spaces-Projects-7" gives "Spaces-Projects" and "7". With
        // no dash, or nothing on either side of it, TrySplit returns false with both outputs null,
        // and AssertValidDocumentId throws some exception.
        Assert.Equal(valid, DocumentIdParser.TrySplit(id, out var groupPrefix, out var identitySuffix));
        Assert.Equal(prefix, groupPrefix);
        Assert.Equal(suffix, identitySuffix);
        if (!valid)
            Assert.ThrowsAny<Exception>(() => DocumentIdParser.AssertValidDocumentId(id));
    }

    [Theory]
    [InlineData("Acme.Web-App_1", true, true)]
    [InlineData("a..b", false, true)]
    [InlineData("org/repo::tool", false, true)]
    [InlineData(".a", false, false)]
    public void Package_ids_follow_nuget_rules_while_build_information_ids_allow_repeated_and_path_separators(string id, bool nuget, bool buildInfo)
    {
        // "a..b" and "org/repo::tool" fail the NuGet rule yet pass the build information rule,
        // while a leading dot, as in ".a", fails both.
        Assert.Equal(nuget, PackageIdentityValidator.IsValidNugetPackageId(id));
        Assert.Equal(buildInfo, PackageIdentityValidator.IsValidBuildInfoPackageId(id));
    }

    [Fact]
    public void Kubernetes_resource_is_stale_from_ten_minutes_after_its_last_update_and_never_without_one()
    {
        // The limit is inclusive: exactly ten minutes since the last update is stale, ten minutes
        // less one second is not, and a resource with no last update is not stale.
        var now = Instant.FromUtc(2026, 1, 1, 10, 10);
        Assert.True(StaleResourceCalculator.IsStaleResource(now, now - Duration.FromMinutes(10)));
        Assert.False(StaleResourceCalculator.IsStaleResource(now, now - Duration.FromMinutes(10) + Duration.FromSeconds(1)));
        Assert.False(StaleResourceCalculator.IsStaleResource(now, null));
    }

    [Fact]
    public void Version_labels_are_made_valid_semver_and_split_on_dots()
    {
        // Underscore and plus become hyphens and a leading dot becomes a hyphen, while inner dots
        // are kept. Null yields the empty string.
        Assert.Equal("-x-y", VersionExtensionMethods.ToValidSemver("_x+y"));
        Assert.Equal("-a.b", VersionExtensionMethods.ToValidSemver(".a.b"));
        Assert.Equal("", VersionExtensionMethods.ToValidSemver(null!));

        // The substitute's Release "beta_1.2" is cleaned and split on dots into "beta-1" and "2".
        // Minor stays at the substitute default of zero.
        var version = Substitute.For<Octopus.Versioning.IVersion>();
        version.Major.Returns(1);
        version.Patch.Returns(3);
        version.Release.Returns("beta_1.2");
        version.Metadata.Returns("");
        version.OriginalString.Returns("1.0.3-beta_1.2");
        var nuget = version.ToNuGetVersion();
        Assert.Equal(new[] { "beta-1", "2" }, nuget.ReleaseLabels);
        Assert.Equal(3, nuget.Patch);
    }

    [Fact]
    public void Retention_unit_and_strategy_accept_only_their_exact_names()
    {
        // Assert.Same shows the parsers hand back the shared instances. "days" and "Weekly" show
        // that a case difference or an unknown name raises DomainException.
        Assert.Same(RetentionUnit.Days, RetentionUnit.ToRetentionUnit("Days"));
        Assert.Same(RetentionUnit.Items, RetentionUnit.ToRetentionUnit("Items"));
        Assert.Throws<DomainException>(() => RetentionUnit.ToRetentionUnit("days"));
        Assert.Same(RetentionStrategy.Forever, RetentionStrategy.ToRetentionStrategy("Forever"));
        Assert.Same(RetentionStrategy.Count, RetentionStrategy.ToRetentionStrategy("Count"));
        Assert.Throws<DomainException>(() => RetentionStrategy.ToRetentionStrategy("Weekly"));
    }

    [Fact]
    public void Event_hash_is_salted_one_way_and_cannot_be_decrypted()
    {
        var salt = new byte[] { 1, 2, 3 };
        var data = "secret"u8.ToArray();
        var first = new EventStoreHashCalculator(salt).ToCiphertext(data);

        // The hash is repeatable for one salt and data, changes with the salt, and keeps its salt.
        // It is not a plain SHA-1 of salt then data, and ToPlaintext refuses with
        // NotSupportedException.
        Assert.Equal(first.Ciphertext, new EventStoreHashCalculator(salt).ToCiphertext(data).Ciphertext);
        Assert.NotEqual(first.Ciphertext, new EventStoreHashCalculator(new byte[] { 9 }).ToCiphertext(data).Ciphertext);
        Assert.Equal(salt, first.Salt);
        Assert.NotEqual(System.Security.Cryptography.SHA1.HashData(salt.Concat(data).ToArray()), first.Ciphertext);
        Assert.Throws<NotSupportedException>(() => new EventStoreHashCalculator(salt).ToPlaintext(first));
    }

    [Theory]
    [InlineData("https://github.com/acme/widgets/commit/abc123", "acme", "widgets")]
    [InlineData("github.com/acme/widgets#12", "acme", "widgets")]
    public void GitHub_commit_link_gives_owner_and_repository(string link, string owner, string repo)
    {
        // Both link forms, with or without a scheme and ending in "/commit/..." or "#12", give the
        // first two path segments as owner and repository in a success result.
        var result = Assert.IsAssignableFrom<ISuccessResult<(string owner, string repo)>>(LinkParser.GetOwnerRepoFromCommitLink(link));
        Assert.Equal((owner, repo), result.Value);
    }

    /// <summary>
    /// A link with only an owner segment gives a failure result instead of throwing.
    /// </summary>
    [Fact]
    public void GitHub_commit_link_without_owner_and_repository_fails()
        => Assert.IsAssignableFrom<IFailureResult>(LinkParser.GetOwnerRepoFromCommitLink("https://github.com/acme"));

    [Fact]
    public void Package_versions_given_for_a_release_resolve_step_first_then_package_then_default()
    {
        // The form CreateReleaseCommandV1Handler feeds the resolver: a default, then "Step:Version" and
        // "Step:Reference=..." style entries.
        var resolver = new Octopus.Core.Features.Packages.PackageVersionResolver();
        // "Step:Version" entries beat "Package=Version" entries, and both match names ignoring
        // case. A three-part entry targets the named reference of a step; an unknown reference
        // falls back to the step's version, then to the default.
        resolver.Default("1.0.0");
        resolver.Add("Deploy web:2.0.0");
        resolver.Add("Acme.Web=3.0.0");
        resolver.Add("Deploy web:sidecar:4.0.0");

        Assert.Equal("2.0.0", resolver.ResolveVersion("deploy WEB", "Acme.Web"));
        Assert.Equal("3.0.0", resolver.ResolveVersion("Other step", "acme.web"));
        Assert.Equal("4.0.0", resolver.ResolveVersion("Deploy web", "Acme.Sidecar", "sidecar"));
        Assert.Equal("2.0.0", resolver.ResolveVersion("Deploy web", "Acme.Sidecar", "unknown"));
        Assert.Equal("1.0.0", resolver.ResolveVersion("Other step", "Other.Package"));
        // An entry with neither a colon nor an equals sign is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => resolver.Add("Deploy web 2.0.0"));
    }
}
