/*
 * Tests how GitHub issue references in commit comments become work item links. A mapper is built
 * from substituted settings and a substituted Octokit client, then maps build information that
 * holds one commit against a VcsRoot repository. The tests check which references are found, where
 * each description comes from, and which failure result comes back for each kind of bad input.
 */
using CalvaDor.Extensibility.Extensions.WorkItems;
using CalvaDor.Extensibility.Results;
using CalvaDor.MessageContracts.Features.BuildInformation;
using Octokit;
using Octopus.Core.Features.IssueTrackers.GitHub.Configuration;
using Octopus.Core.Features.IssueTrackers.GitHub.WorkItems;
using Octopus.Data;
using Commit = CalvaDor.MessageContracts.Features.BuildInformation.Commit;

namespace Octopus.Tests.Core;

public class GitHubWorkItemTests
{
    readonly IGitHubConfigurationSettings settings = Substitute.For<IGitHubConfigurationSettings>();
    readonly IGitHubClient client = Substitute.For<IGitHubClient>();

    /// <summary>
    /// xUnit creates a new instance for each test, so settings changed inside one test start again
    /// from these values in the next.
    /// </summary>
    public GitHubWorkItemTests()
    {
        settings.IsEnabled.Returns(true);
        settings.BaseUrl.Returns("https://github.com/");
        settings.ReleaseNotePrefix.Returns("Release note:");
    }

    // Octokit's response models set their properties privately.
    static T Model<T>(string property, string value) where T : new()
    {
        var model = new T();
        typeof(T).GetProperty(property)!.SetValue(model, value);
        return model;
    }

    /// <summary>
    /// A bare number in a comment is resolved against the owner and repository in vcsRoot; the
    /// default supplies both.
    /// </summary>
    IResultFromExtension<ParsedWorkItem[]> Map(string comment, string vcsRoot = "https://github.com/acme/widgets")
        => new GitHubWorkItemLinkMapper(settings, new CommentParser(), new Lazy<IGitHubClient>(() => client))
            .Map(new OctopusBuildInformation { VcsRoot = vcsRoot, Commits = [new Commit { Id = "abc", Comment = comment }] });

    [Fact]
    public void Commit_comments_map_to_issue_links_described_by_the_last_release_note_comment_or_else_the_title()
    {
        client.Issue.Comment.GetAllForIssue("acme", "widgets", 12).Returns(new IssueComment[]
        {
            Model<IssueComment>(nameof(IssueComment.Body), "release NOTE: old"),
            Model<IssueComment>(nameof(IssueComment.Body), "  Release note: Fixed the login  "),
            Model<IssueComment>(nameof(IssueComment.Body), "Thanks"),
        });
        client.Issue.Comment.GetAllForIssue("acme", "tools", 3).Returns(Array.Empty<IssueComment>());
        client.Issue.Get("acme", "tools", 3).Returns(Model<Issue>(nameof(Issue.Title), "Crash on start"));

        // Bare #12 uses the VcsRoot repository and owner/repo#3 names another one. The text
        // issue#5 is not taken, and the repeated (#12) adds no second link.
        var result = Map("Fixes #12 and acme/tools#3, not issue#5 (#12)");

        var items = Assert.IsAssignableFrom<ISuccessResult<ParsedWorkItem[]>>(result).Value;
        Assert.Equal(new[] { "acme/widgets#12", "acme/tools#3" }, items.Select(i => i.WorkItemLink.Id));
        // Issue 12's description comes from the later of its two prefixed comments, matched
        // regardless of case and then trimmed. Issue 3 has no comments, so its title is used
        // instead.
        Assert.Equal(new[] { "Fixed the login", "Crash on start" }, items.Select(i => i.WorkItemLink.Description));
        Assert.Equal("https://github.com/acme/tools/issues/3", items[1].WorkItemLink.LinkUrl);
        Assert.All(items, i => Assert.Equal("abc", i.Commit.Id));
    }

    [Fact]
    public void Mapping_fails_when_disabled_without_a_base_url_for_a_bare_number_of_an_unknown_repository_or_an_unreadable_issue()
    {
        // Reading this issue fails, so the mapping must report the API error against the issue
        // reference.
        client.Issue.Get("acme", "widgets", 7).Returns<Task<Issue>>(_ => throw new ApiException("Not Found", System.Net.HttpStatusCode.NotFound));
        settings.ReleaseNotePrefix.Returns("");

        Assert.Contains("acme/widgets#7: Not Found", Assert.IsAssignableFrom<IFailureResult>(Map("#7")).Errors[0]);
        // A VcsRoot with only an owner cannot resolve a bare number, and the error names the
        // issue.
        Assert.Contains("issue #7", Assert.IsAssignableFrom<IFailureResult>(Map("#7", vcsRoot: "https://github.com/acme")).Errors[0]);

        settings.BaseUrl.Returns(" ");
        Assert.IsAssignableFrom<IFailureResult>(Map("#7"));
        settings.IsEnabled.Returns(false);
        // Once the extension is disabled, the result is the separate disabled-extension failure
        // type.
        Assert.IsAssignableFrom<IFailureResultFromDisabledExtension>(Map("#7"));
    }
}
