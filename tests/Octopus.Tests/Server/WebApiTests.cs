using System.Reflection;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Controllers.Artifacts;
using CalvaDor.Web.Controllers.DeploymentProcesses;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Features.Artifacts.MessageContracts;

namespace Octopus.Tests.Server;

public class WebApiTests
{
    class ControllerTypes(params Type[] types) : ApplicationPart, IApplicationPartTypeProvider
    {
        public override string Name => "Controllers";
        public IEnumerable<TypeInfo> Types => types.Select(t => t.GetTypeInfo());
    }

    static IActionDescriptorCollectionProvider Actions(Action<IServiceCollection> configure, params Type[] types)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddControllers().ConfigureApplicationPartManager(m =>
        {
            m.ApplicationParts.Clear();
            m.ApplicationParts.Add(new ControllerTypes(types));
        });
        configure(services);
        return services.BuildServiceProvider().GetRequiredService<IActionDescriptorCollectionProvider>();
    }

    [Fact]
    public void Every_controller_action_builds_so_the_web_host_can_start()
    {
        var types = typeof(ValidateDeploymentProcessController).Assembly.GetTypes().Where(t => typeof(ControllerBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).ToArray();

        var actions = Actions(_ => { }, types).ActionDescriptors.Items;

        Assert.NotEmpty(actions);
    }

    [Fact]
    public async Task Artifact_with_a_non_ascii_name_downloads_under_an_ascii_only_header()
    {
        var mediator = Substitute.For<IMediator>();
        mediator.Request(Arg.Any<GetArtifactContentRequest>(), Arg.Any<CancellationToken>())
            .Returns(new GetArtifactContentResponse("Bericht ä.txt", new MemoryStream()));
        var controller = new GetArtifactContentController(mediator)
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() }
        };

        await controller.GetArtifactContent(new GetArtifactContentRequest(new SpaceId("Spaces-1"), "Artifacts-1"), CancellationToken.None);

        var header = controller.Response.Headers.ContentDisposition.ToString();
        Assert.All(header, c => Assert.True(c < 128));
        Assert.Equal("Bericht ä.txt", Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.Parse(header).FileNameStar.Value);
    }
}
