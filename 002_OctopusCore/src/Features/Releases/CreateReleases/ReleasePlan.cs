/*
 * Collects, for one channel, the package and git resource steps of a release template, along with
 * the version or git ref each step would use, and judges whether a release can be made from them.
 * The constructor asks the given resolvers for each step's version or ref. It also links each
 * package step to the first channel rule that names its action and package reference.
 * ReleasePlanBuilder then sets missing versions, rule test results and the git reference verdict
 * on the plan and its items. IsViableReleasePlan combines those results, and FormatAsTable renders
 * the plan as fixed-width text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.Core.Features.Git;
using Octopus.Core.Features.Packages;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases.CreateReleases;

/// <summary>
/// The packages and git resources a release in one channel would take, with where each version
/// came from and whether it keeps the channel's rules.
/// </summary>
public class ReleasePlan
{
    /// <summary>
    /// Held as materialized arrays so each item stays the same object. The builder mutates items
    /// reached through PackageSteps and UnresolvedSteps after construction, and those changes show
    /// in every later query on the plan.
    /// </summary>
    readonly PackageReleasePlanItem[] packageSteps;
    readonly GitResourceReleasePlanItem[] gitResourceSteps;

    public ReleasePlan(ProjectResource project,
                       ChannelResource channel,
                       ReleaseTemplateResource releaseTemplate,
                       DeploymentProcessResource deploymentProcess,
                       IPackageVersionResolver packageVersionResolver,
                       IGitResourceGitRefResolver gitResourceGitRefResolver)
    {
        Project = project;
        Channel = channel;
        ReleaseTemplate = releaseTemplate;
        DeploymentProcess = deploymentProcess;

        // The resolver may return a null or blank version. Such steps are what UnresolvedSteps
        // reports, and the builder then tries to fill them from a feed.
        packageSteps = releaseTemplate.Packages.Select(p => new PackageReleasePlanItem(p.ActionName, p.PackageReferenceName, p.PackageId, p.FeedId, p.IsResolvable, packageVersionResolver.ResolveVersion(p.ActionName, p.PackageId, p.PackageReferenceName))).ToArray();
        gitResourceSteps = releaseTemplate.GitResources.Select(gr => new GitResourceReleasePlanItem(gr.ActionName, gr.Name, gr.DefaultBranch, gr.GitCredentialId, gr.GitHubConnectionId!, gr.IsResolvable, gitResourceGitRefResolver.ResolveGitRef(gr.ActionName, gr.Name, gr.DefaultBranch)!)).ToArray();

        // Only the first rule whose action packages match is kept. A step that no rule names keeps
        // a null rule, and the builder then skips it when testing version rules.
        foreach (var step in packageSteps)
        {
            step.ChannelVersionRule = channel.Rules.FirstOrDefault(rule => rule.ActionPackages.Any(ap => AppliesTo(ap, step)));
        }
    }

    public ProjectResource Project { get; }
    public ChannelResource Channel { get; }
    public ReleaseTemplateResource ReleaseTemplate { get; }
    public DeploymentProcessResource DeploymentProcess { get; }

    /// <summary>
    /// Null when no git reference was tested (the project is not version controlled or none was given).
    /// </summary>
    public bool? GitReferenceSatisfiesChannelRules { get; set; }

    public IEnumerable<PackageReleasePlanItem> PackageSteps => packageSteps;
    public IEnumerable<GitResourceReleasePlanItem> GitResourceSteps => gitResourceSteps;

    /// <summary>
    /// Recomputed on each read, so a step whose version was set after construction drops out. A
    /// whitespace-only version counts as unresolved.
    /// </summary>
    public IEnumerable<PackageReleasePlanItem> UnresolvedSteps => packageSteps.Where(s => string.IsNullOrWhiteSpace(s.Version)).ToArray();

    public bool HasUnresolvedSteps() => UnresolvedSteps.Any();

    public bool HasStepsViolatingChannelVersionRules() => packageSteps.Any(s => s.ViolatesChannelVersionRule);

    /// <summary>
    /// An untested git reference (null) counts as satisfying the rules, so a project that is not
    /// version controlled is never blocked by this check.
    /// </summary>
    public bool GitReferenceSatisfiesChannelGitReferenceRules() => GitReferenceSatisfiesChannelRules ?? true;

    /// <summary>
    /// An enabled action that is not scoped to channels, or is scoped to this one, counts.
    /// </summary>
    public bool ChannelHasAnyEnabledSteps()
        => DeploymentProcess.Steps.SelectMany(s => s.Actions)
                            .Any(a => !a.IsDisabled && (!a.Channels.Any() || a.Channels.Any(c => string.Equals(c.Value, Channel.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Value, Channel.Name, StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// All four checks must pass. For example, a plan with every version resolved is still not
    /// viable if its only enabled action is scoped to another channel.
    /// </summary>
    public bool IsViableReleasePlan() => !HasUnresolvedSteps() && !HasStepsViolatingChannelVersionRules() && ChannelHasAnyEnabledSteps() && GitReferenceSatisfiesChannelGitReferenceRules();

    /// <summary>
    /// The version of the package the release is versioned from, or null when no step matches.
    /// </summary>
    public string? GetActionVersionNumber(string packageStepName, string? packageReferenceName)
    {
        // A null reference name and an empty one are treated alike on both sides, so a step with
        // no package reference is found by passing null or empty. Matching ignores case, and the
        // first match wins.
        var step = packageSteps.FirstOrDefault(s => string.Equals(s.ActionName, packageStepName, StringComparison.OrdinalIgnoreCase)
                                                    && string.Equals(s.PackageReferenceName ?? "", packageReferenceName ?? "", StringComparison.OrdinalIgnoreCase));
        return step?.Version;
    }

    public List<SelectedPackage> GetSelectedPackages()
    {
        // The null-forgiving operators do not replace nulls, so an unresolved step yields a
        // package with a null version. Checking HasUnresolvedSteps first keeps nulls out.
        return PackageSteps.Select(x => new SelectedPackage(x.ActionName, x.PackageReferenceName!, x.Version!)).ToList();
    }

    public List<SelectedGitResource> GetSelectedGitResources()
    {
        return GitResourceSteps.Select(x => new SelectedGitResource(x.ActionName, new GitReferenceResource { GitRef = x.GitRef.Value }) { GitResourceReferenceName = x.GitResourceName }).ToList();
    }

    public string FormatAsTable()
    {
        var result = new StringBuilder();
        result.AppendLine($"Channel: '{Channel.Name}'{(Channel.IsDefault ? " (this is the default channel)" : "")}");

        if (packageSteps.Length > 0)
        {
            // Each column is as wide as its longest cell or its heading, plus two spaces. For
            // example, action names 'Deploy' and 'Deploy web' give max(6, 10, 4) + 2 = 12.
            var nameColumnWidth = Width("Name", packageSteps.Select(s => s.ActionName));
            var packageNameWidth = Width("Package Name", packageSteps.Select(s => s.PackageReferenceName ?? ""));
            var versionColumnWidth = Width("Version", packageSteps.Select(s => s.Version ?? ""));
            var sourceColumnWidth = Width("Source", packageSteps.Select(s => s.VersionSource));
            // Doubled braces survive interpolation. With widths 12, 14, 9 and 8 the format becomes
            // '  {0,-3} {1,-12} {2,-14} {3,-9} {4,-8} {5}', so every column is left-aligned and
            // the rule summary column is unpadded.
            var format = $"  {{0,-3}} {{1,-{nameColumnWidth}}} {{2,-{packageNameWidth}}} {{3,-{versionColumnWidth}}} {{4,-{sourceColumnWidth}}} {{5}}";
            result.AppendFormat(format, "#", "Name", "Package Name", "Version", "Source", "Version rules").AppendLine();
            result.AppendFormat(format, "---", new string('-', nameColumnWidth), new string('-', packageNameWidth), new string('-', versionColumnWidth), new string('-', sourceColumnWidth), "-------------").AppendLine();
            for (var i = 0; i < packageSteps.Length; i++)
            {
                var step = packageSteps[i];
                // A missing version prints as ERROR, so unresolved steps stand out in the table.
                result.AppendFormat(format, i + 1, step.ActionName, step.PackageReferenceName, step.Version ?? "ERROR", step.VersionSource, step.VersionRuleSummary).AppendLine();
            }

            result.AppendLine();
        }

        if (gitResourceSteps.Length > 0)
        {
            var nameColumnWidth = Width("Name", gitResourceSteps.Select(s => s.ActionName));
            var gitResourceNameColumnWidth = Width("Git Resource Name", gitResourceSteps.Select(s => s.GitResourceName));
            var gitRefColumnWidth = Width("Git Ref", gitResourceSteps.Select(s => s.GitRef?.Value ?? ""));
            var sourceColumnWidth = Width("Source", gitResourceSteps.Select(s => s.GitRefSource));
            var format = $"  {{0,-3}} {{1,-{nameColumnWidth}}} {{2,-{gitResourceNameColumnWidth}}} {{3,-{gitRefColumnWidth}}} {{4,-{sourceColumnWidth}}}";
            result.AppendFormat(format, "#", "Name", "Git Resource Name", "Git Ref", "Source").AppendLine();
            result.AppendFormat(format, "---", new string('-', nameColumnWidth), new string('-', gitResourceNameColumnWidth), new string('-', gitRefColumnWidth), new string('-', sourceColumnWidth)).AppendLine();
            for (var i = 0; i < gitResourceSteps.Length; i++)
            {
                var step = gitResourceSteps[i];
                // A blank resource name is shown as <Primary> instead of an empty cell.
                result.AppendFormat(format, i + 1, step.ActionName, string.IsNullOrWhiteSpace(step.GitResourceName) ? "<Primary>" : step.GitResourceName, step.GitRef?.Value, step.GitRefSource).AppendLine();
            }

            result.AppendLine();
        }

        return result.ToString();
    }

    /// <summary>
    /// Uses the same matching as GetActionVersionNumber: null and empty are the same and case is
    /// ignored. Here a channel rule's action package is compared with a plan step.
    /// </summary>
    static bool AppliesTo(DeploymentActionPackageResource actionPackage, PackageReleasePlanItem step)
        => string.Equals(actionPackage.DeploymentAction.Value, step.ActionName, StringComparison.OrdinalIgnoreCase)
           && string.Equals(actionPackage.PackageReference?.Value ?? "", step.PackageReferenceName ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The heading takes part in the maximum, so an empty input list still yields the heading
    /// length plus padding. Null cells count as length zero.
    /// </summary>
    static int Width(string heading, IEnumerable<string> inputs, int padding = 2)
        => inputs.Concat([heading]).Max(x => x?.Length ?? 0) + padding;

    public override string ToString() => FormatAsTable();
}
