/*
 * Checks that the compatibility rule for steps that use action templates accepts a deployment step
 * pinned to an older stored version of its template. The step's Template.Version property names
 * the captured older version, not the template's current one, so the rule has to find it in the
 * version store. The test passes if the response gets no errors.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git.Compatibility;
using Octopus.Core.RelationalStorage;

namespace Octopus.Tests.Core.Git;

public class StepTemplateCompatibilityRuleTests
{
    [Fact]
    public async Task A_step_on_an_older_stored_version_of_its_step_template_is_found()
    {
        var space = new SpaceId("Spaces-1");
        var template = new ActionTemplate(space, new ActionTemplateId("ActionTemplates-1"), "Notify", "Octopus.Script");
        var older = new ActionTemplateVersion(template, new ActionTemplateId("ActionTemplateVersions-7"));
        // Moves the template past the version captured in older, so the step below points at a
        // version that is not current.
        template.IncrementVersion();
        var action = new DeploymentAction { Name = "Notify", ActionType = "Octopus.Script" };
        // These two properties link the action to its template id and pinned version.
        action.Properties["Octopus.Action.Template.Id"] = "ActionTemplates-1";
        action.Properties["Octopus.Action.Template.Version"] = older.Version.ToString();
        var step = new DeploymentStep { Name = "Notify" };
        step.Actions.Add(action);
        var process = new DeploymentProcess(DeploymentProcessDatabaseId.DeriveFromProjectId(new ProjectId("Projects-1")), space);
        process.AddStep(step);

        var templates = Substitute.For<IReadOnlyDocumentStore<ActionTemplate, string>>();
        templates.TryGetManyAsync(Arg.Any<IReadOnlyCollection<string>>(), Arg.Any<CancellationToken>()).Returns([template]);
        var versions = Substitute.For<IReadOnlyDocumentStore<ActionTemplateVersion, string>>();
        versions.Query().Returns(_ => new[] { older }.AsQueryable());
        var processes = Substitute.For<IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>>();
        // WithQueryContext returns the same substitute, so the GetAsync stub below still applies.
        processes.WithQueryContext(Arg.Any<IOctopusQueryContext>()).Returns(processes);
        processes.GetAsync(Arg.Any<DeploymentProcessIdentifier>(), Arg.Any<CancellationToken>()).Returns(process);
        var response = new GetProjectGitCompatibilityResponse();

        await new StepUsingActionTemplateInDeploymentProcessIsFoundRule(templates, versions, processes)
            .CheckCompatibility(new Project(space, new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1"), response, CancellationToken.None);

        Assert.Empty(response.Errors);
    }
}
