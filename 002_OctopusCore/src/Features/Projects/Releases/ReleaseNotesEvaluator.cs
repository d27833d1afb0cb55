/*
 * Builds release notes by loading the release's own variables and its build information into the
 * caller's VariableCollection, which is changed in place, and then reading Release.Notes from the
 * masked result. Build information is indexed in two ways. The first groups entries by build URL
 * and numbers the groups from zero. The second groups them by package id, where only the
 * highest-version entry for each package adds package, work-item and commit variables.
 */
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Projects.Releases;

public interface IReleaseNotesEvaluator
{
    string? BuildReleaseNotes(Model.Projects.Release release, VariableCollection variables);
}

public class ReleaseNotesEvaluator : IReleaseNotesEvaluator
{
    public string? BuildReleaseNotes(Model.Projects.Release release, VariableCollection variables)
    {
        release.ContributeVariables(variables);

        // Grouping by BuildUrl gives each distinct build one index i, so entries that share a URL
        // appear as one build with several packages.
        var packageBuildGroups = release.BuildInformation.GroupBy(pm => pm.BuildUrl).ToList();
        for (var i = 0; i < packageBuildGroups.Count; i++)
        {
            var buildGroup = packageBuildGroups[i];
            var packages = buildGroup.Select(build => new { build.PackageId, build.Version }).Distinct();
            // The entry with the greatest BuildNumber supplies the build's metadata, and its null
            // text fields are written as empty strings.
            var buildInfo =  buildGroup.OrderByDescending(p => p.BuildNumber).First();

            variables.Add(SpecialVariables.Release.BuildInformation.BuildsPackages(i), JsonConvert.SerializeObject(packages));
            variables.Add(SpecialVariables.Release.BuildInformation.BuildEnvironment(i), buildInfo.BuildEnvironment);
            variables.Add(SpecialVariables.Release.BuildInformation.BuildNumber(i), buildInfo.BuildNumber);
            variables.Add(SpecialVariables.Release.BuildInformation.Branch(i), buildInfo.Branch ?? "");
            variables.Add(SpecialVariables.Release.BuildInformation.VcsRoot(i), buildInfo.VcsRoot ?? "");
            variables.Add(SpecialVariables.Release.BuildInformation.VcsType(i), buildInfo.VcsType ?? "");
            variables.Add(SpecialVariables.Release.BuildInformation.VcsCommitUrl(i), buildInfo.VcsCommitUrl ?? "");
            variables.Add(SpecialVariables.Release.BuildInformation.VcsCommitNumber(i), buildInfo.VcsCommitNumber ?? "");
            variables.Add(SpecialVariables.Release.BuildInformation.BuildUrl(i), buildInfo.BuildUrl ?? "");
        }

        foreach (var packageGroup in release.BuildInformation.GroupBy(pm => pm.PackageId))
        {
            // Parsing each Version as a SemanticVersion makes 1.10.0 rank above 1.9.0, so the
            // newest build of each package is chosen.
            var buildInfo = packageGroup.OrderByDescending(p => new SemanticVersion(p.Version)).First();
            variables.Add(SpecialVariables.Release.BuildInformation.PackageId(buildInfo.PackageId), buildInfo.PackageId);
            variables.Add(SpecialVariables.Release.BuildInformation.PackageVersion(buildInfo.PackageId), buildInfo.Version);
            variables.Add(SpecialVariables.Release.BuildInformation.WorkItems(buildInfo.PackageId), JsonConvert.SerializeObject(buildInfo.WorkItems));
            foreach (var commit in buildInfo.Commits)
            {
                variables.Add(SpecialVariables.Release.BuildInformation.CommitId(buildInfo.PackageId, commit.Id), commit.Id);
                variables.Add(SpecialVariables.Release.BuildInformation.CommitLink(buildInfo.PackageId, commit.Id), commit.LinkUrl);
                // Only the first line of each commit message is kept as the comment.
                variables.Add(SpecialVariables.Release.BuildInformation.CommitComment(buildInfo.PackageId, commit.Id), commit.Comment.Split('\n')[0]);
            }
        }

        // The notes are read from the collection after MaskAnySensitiveVariables runs, not from
        // the raw variables.
        return variables.MaskAnySensitiveVariables().ToDictionary().Get(SpecialVariables.Release.Notes);
    }
}
