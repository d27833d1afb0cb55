/*
 * Builds a run plan for a Git-backed runbook from a snapshot template by resolving a version for
 * every package reference and a Git ref for every Git resource when the plan is constructed. The
 * resolved items are kept in private arrays, so later reads never call the resolvers again. The
 * plan can be turned into selection lists for a snapshot, or rendered as fixed-width text tables.
 * Unresolved packages are those whose resolved version is null or whitespace.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Octopus.Core.Features.Git;
using Octopus.Core.Features.Packages;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using Octopus.Core.Resources;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Runbooks.CreateGitRunbooks
{
    public class GitRunbookRunPlan
    {
        /// <summary>
        /// Filled once by the constructor, in the template's package order; the tables number rows
        /// from this order.
        /// </summary>
        readonly PackageGitRunbookRunPlanItem[] packageSteps;
        readonly GitResourceGitRunbookRunPlanItem[] gitResourceSteps;

        public GitRunbookRunPlan(ProjectResource project,
                                 RunbookSnapshotTemplateResource runbookSnapshotTemplate,
                                 IPackageVersionResolver packageVersionResolver,
                                 IGitResourceGitRefResolver gitResourceGitRefResolver)
        {
            Project = project;
            RunbookSnapshotTemplate = runbookSnapshotTemplate;

            // Each package is resolved by its action name, package id and reference name. ToArray
            // forces every resolver call to happen here rather than each time the steps are
            // enumerated.
            packageSteps = runbookSnapshotTemplate.Packages.Select(p => new PackageGitRunbookRunPlanItem(p.ActionName, p.PackageReferenceName, p.PackageId, p.FeedId, p.IsResolvable, packageVersionResolver.ResolveVersion(p.ActionName, p.PackageId, p.PackageReferenceName))).ToArray();
            // Git resources are resolved the same way, by action name, resource name and default
            // branch, and materialized immediately.
            gitResourceSteps = runbookSnapshotTemplate.GitResources.Select(gr => new GitResourceGitRunbookRunPlanItem(gr.ActionName, gr.Name, gr.DefaultBranch, gr.GitCredentialId, gr.GitHubConnectionId, gr.IsResolvable, gitResourceGitRefResolver.ResolveGitRef(gr.ActionName, gr.Name, gr.DefaultBranch))).ToArray();
        }

        public ProjectResource Project { get; }
        public RunbookSnapshotTemplateResource RunbookSnapshotTemplate { get; }

        [ItemNotNull] public IEnumerable<PackageGitRunbookRunPlanItem> PackageSteps => packageSteps;
        [ItemNotNull] public IEnumerable<GitResourceGitRunbookRunPlanItem> GitResourceSteps => gitResourceSteps;

        /// <summary>
        /// Rebuilt on every read from the cached steps. A version that is null, empty or only
        /// whitespace counts as unresolved.
        /// </summary>
        [ItemNotNull] public IEnumerable<PackageGitRunbookRunPlanItem> UnresolvedSteps => packageSteps.Where(s => string.IsNullOrWhiteSpace(s.Version)).ToArray();

        public List<SelectedPackage> GetSelectedPackages()
        {
            // Carries each step's version as resolved, including null or blank ones, so callers
            // may want to check UnresolvedSteps first.
            return PackageSteps.Select(x => new SelectedPackage(x.ActionName, x.PackageReferenceName, x.Version)).ToList();
        }

        public List<SelectedGitResource> GetSelectedGitResources()
        {
            // The resolved ref's Value is wrapped in a new GitReferenceResource, and the Git
            // resource name is copied onto the selection as its reference name.
            return GitResourceSteps.Select(x => new SelectedGitResource(x.ActionName, new GitReferenceResource { GitRef = x.GitRef.Value }) { GitResourceReferenceName = x.GitResourceName }).ToList();
        }

        /// <summary>
        /// Emits a package table and then a Git resource table. Each table is followed by a blank
        /// line. A table is skipped when it has no rows, so a plan with neither returns an empty
        /// string.
        /// </summary>
        public string FormatAsTable()
        {
            var result = new System.Text.StringBuilder();

            if (packageSteps.Length > 0)
            {
                var nameColumnWidth = Width("Name", packageSteps.Select(s => s.ActionName));
                var packageNameWidth = Width("Package Name", packageSteps.Select(s => s.PackageReferenceName));
                var versionColumnWidth = Width("Version", packageSteps.Select(s => s.Version));
                var sourceColumnWidth = Width("Source", packageSteps.Select(s => s.VersionSource));

                // The Package Name column is shown only if at least one package has a non-empty
                // reference name. Otherwise the narrower four-column layout is used.
                if (packageSteps.Any(s => !string.IsNullOrEmpty(s.PackageReferenceName)))
                {
                    BuildTableWithNamedPackages(result, nameColumnWidth, packageNameWidth, versionColumnWidth, sourceColumnWidth);
                }
                else
                {
                    BuildTableWithUnnamedPackages(result, nameColumnWidth, versionColumnWidth, sourceColumnWidth);
                }

                result.AppendLine();
            }

            if (gitResourceSteps.Length > 0)
            {
                var nameColumnWidth = Width("Name", gitResourceSteps.Select(s => s.ActionName));
                var gitResourceNameColumnWidth = Width("Git Resource Name", gitResourceSteps.Select(s => s.GitResourceName));
                var gitRefColumnWidth = Width("Git Ref", gitResourceSteps.Select(s => s.GitRef.Value));
                var sourceColumnWidth = Width("Source", gitResourceSteps.Select(s => s.GitRefSource));
                BuildTableForGitResources(result, nameColumnWidth, gitResourceNameColumnWidth, gitRefColumnWidth, sourceColumnWidth);

                result.AppendLine();
            }

            return result.ToString();
        }

        void BuildTableWithUnnamedPackages(System.Text.StringBuilder result, int nameColumnWidth, int versionColumnWidth, int sourceColumnWidth)
        {
            // Doubled braces escape to literal braces, so with name width 12 this yields a format
            // item such as {1,-12}, which left-aligns the value in 12 characters. The row number
            // always takes a 3-character column.
            var format = $"  {{0,-3}} {{1,-{nameColumnWidth}}} {{2,-{versionColumnWidth}}} {{3,-{sourceColumnWidth}}}";
            result.AppendFormat(format, "#", "Name", "Version", "Source", "Version rules").AppendLine();
            result.AppendFormat(format, "---", new string('-', nameColumnWidth), new string('-', versionColumnWidth), new string('-', sourceColumnWidth)).AppendLine();

            for (var i = 0; i < packageSteps.Length; i++)
            {
                var step = packageSteps[i];
                // Row numbers start at 1. A null version is printed as ERROR instead of an empty
                // cell.
                result
                    .AppendFormat(format, i + 1, step.ActionName, step.Version ?? "ERROR", step.VersionSource)
                    .AppendLine();
            }
        }

        void BuildTableWithNamedPackages(System.Text.StringBuilder result, int nameColumnWidth, int packageNameWidth, int versionColumnWidth, int sourceColumnWidth)
        {
            // Same layout as the unnamed table, with a Package Name column added after the action
            // name.
            var format = $"  {{0,-3}} {{1,-{nameColumnWidth}}} {{2,-{packageNameWidth}}} {{3,-{versionColumnWidth}}} {{4,-{sourceColumnWidth}}}";
            result.AppendFormat(format, "#", "Name", "Package Name", "Version", "Source", "Version rules").AppendLine();
            result.AppendFormat(format, "---", new string('-', nameColumnWidth), new string('-', packageNameWidth), new string('-', versionColumnWidth), new string('-', sourceColumnWidth)).AppendLine();

            for (var i = 0; i < packageSteps.Length; i++)
            {
                var step = packageSteps[i];
                result
                    .AppendFormat(format, i + 1, step.ActionName, step.PackageReferenceName, step.Version ?? "ERROR", step.VersionSource)
                    .AppendLine();
            }
        }

        void BuildTableForGitResources(System.Text.StringBuilder stringBuilder, int nameColumnWidth, int gitResourceNameColumnWidth, int gitRefColumnWidth, int sourceColumnWidth)
        {
            var format = $"  {{0,-3}} {{1,-{nameColumnWidth}}} {{2,-{gitResourceNameColumnWidth}}} {{3,-{gitRefColumnWidth}}} {{4,-{sourceColumnWidth}}}";
            stringBuilder.AppendFormat(format, "#", "Name", "Git Resource Name", "Git Ref", "Source").AppendLine();
            stringBuilder.AppendFormat(format, "---", new string('-', nameColumnWidth), new string('-', gitResourceNameColumnWidth), new string('-', gitRefColumnWidth), new string('-', sourceColumnWidth)).AppendLine();

            for (var i = 0; i < gitResourceSteps.Length; i++)
            {
                var step = gitResourceSteps[i];
                // A blank Git resource name is shown as <Primary>. The column still fits this text
                // because its width is never below the 17-character heading plus padding.
                stringBuilder
                    .AppendFormat(format, i + 1, step.ActionName, string.IsNullOrWhiteSpace(step.GitResourceName) ? "<Primary>" : step.GitResourceName, step.GitRef.Value, step.GitRefSource)
                    .AppendLine();
            }
        }

        /// <summary>
        /// Returns the longest of the heading and the inputs plus padding, capped at max. Null
        /// inputs count as length 0. For example, heading Name (4) with inputs Deploy (6) and
        /// Backup database (15) gives 15 + 2 = 17. Alignment pads short values but does not
        /// truncate long ones, so a capped width can leave a value wider than its column.
        /// </summary>
        static int Width(string heading, IEnumerable<string> inputs, int padding = 2, int max = int.MaxValue)
        {
            var width = inputs.Concat([heading]).Max(x => x?.Length ?? 0) + padding;
            return width > max ? max : width;
        }

        /// <summary>
        /// Returns the same text as FormatAsTable, so logging the plan prints the tables.
        /// </summary>
        public override string ToString() => FormatAsTable();
    }
}
