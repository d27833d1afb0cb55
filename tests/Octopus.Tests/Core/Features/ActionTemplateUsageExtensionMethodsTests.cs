/*
 * Maps an action template usage that has a project and a space to its resource, and checks the Web
 * link.
 */
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Tests.Core.Features;

public class ActionTemplateUsageExtensionMethodsTests
{
    [Fact]
    public void The_web_link_of_a_usage_points_at_the_project_page()
    {
        var usage = new ActionTemplateUsage { ProjectId = "Projects-1", ProcessId = "deploymentprocess-Projects-1", Space = new Space(new SpaceId("Spaces-1"), "Default", new SpaceSlug("default"), true) };

        var resource = usage.ToActionTemplateUsageResource();

        // The link is an app-relative route built from the space id and the project id; the
        // process id plays no part in it.
        Assert.Equal("~/app#/Spaces-1/projects/Projects-1", resource.Links["Web"].ToString());
    }
}
