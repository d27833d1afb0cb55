/*
 * Tests the ASP.NET Core controller layer: every controller in the web assembly yields action
 * descriptors, no verb and route pair is served twice, and several controllers behave as expected.
 * Actions builds a standalone service provider whose application part manager sees only the given
 * controller types, so discovery runs without the rest of the host. ControllerTypes feeds those
 * types in. The extension test adds a model provider built from a RegistersEndpoints instance.
 */
using System.Reflection;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Controllers.Artifacts;
using CalvaDor.Web.Controllers.DeploymentProcesses;
using CalvaDor.Web.Controllers.Feeds;
using CalvaDor.Web.Controllers.LegacyExtensibility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Features.Artifacts.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts;

namespace Octopus.Tests.Server;

public class WebApiTests
{
    /// <summary>
    /// Exposes a fixed list of types as an application part. MVC's controller feature asks
    /// type-provider parts for candidate types and keeps those that qualify as controllers.
    /// </summary>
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
            // Clearing first drops the parts AddControllers registered from the entry assembly, so
            // only the given types are discovered.
            m.ApplicationParts.Clear();
            m.ApplicationParts.Add(new ControllerTypes(types));
        });
        // Runs after the defaults, so a test can add services such as an extra application model
        // provider.
        configure(services);
        // Descriptors are built when ActionDescriptors is first read, so a controller that cannot
        // be modelled throws when the test reads it.
        return services.BuildServiceProvider().GetRequiredService<IActionDescriptorCollectionProvider>();
    }

    class ListThingsAction : IAsyncApiAction
    {
        /// <summary>
        /// Never executed; only the type is used, as the generic argument of the extensibility
        /// controller.
        /// </summary>
        public Task<IOctoResponseProvider> ExecuteAsync(IOctoRequest request) => throw new NotImplementedException();
    }

    class ThingsEndpoints : RegistersEndpoints
    {
        /// <summary>
        /// The template ends with the query part {?skip,take} after the path.
        /// </summary>
        public ThingsEndpoints() => Add("GET", "/things{?skip,take}", RouteCategory.Global, typeof(ListThingsAction), new SecuredEndpointInvocation(), "Lists things");
    }

    [Fact]
    public void Every_controller_action_builds_so_the_web_host_can_start()
    {
        // Abstract and open generic types are skipped because they cannot be added as controllers
        // on their own.
        var types = typeof(ValidateDeploymentProcessController).Assembly.GetTypes().Where(t => typeof(ControllerBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).ToArray();

        // The main check is that reading ActionDescriptors does not throw; NotEmpty also catches
        // discovering nothing.
        var actions = Actions(_ => { }, types).ActionDescriptors.Items;

        Assert.NotEmpty(actions);
    }

    [Fact]
    public void Each_route_and_verb_is_served_by_one_action()
    {
        var types = typeof(ValidateDeploymentProcessController).Assembly.GetTypes().Where(t => typeof(ControllerBase).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).ToArray();

        // Each action yields one key per HTTP method, made of the lowercased verb, route template
        // and consumed content types. Two actions on the same verb and path that consume different
        // content types therefore do not clash. For example, GET api/things with no consumes
        // filter gives the key "get api/things " with a trailing space.
        var clashes = Actions(_ => { }, types).ActionDescriptors.Items
            .SelectMany(a => a.ActionConstraints!.OfType<HttpMethodActionConstraint>().SelectMany(c => c.HttpMethods)
                .Select(m => $"{m} {a.AttributeRouteInfo!.Template} {string.Join(",", a.ActionConstraints!.OfType<ConsumesAttribute>().SelectMany(c => c.ContentTypes))}".ToLowerInvariant()))
            .GroupBy(k => k).Where(g => g.Count() > 1).Select(g => g.Key);

        // The failure message lists every clashing key, one per line.
        Assert.False(clashes.Any(), string.Join("\n", clashes));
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
        // Every character of the header is ASCII, so the full name survives only through the
        // filename* parameter, which the parse below decodes.
        Assert.All(header, c => Assert.True(c < 128));
        Assert.Equal("Bericht ä.txt", Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.Parse(header).FileNameStar.Value);
    }

    [Fact]
    public async Task Feed_listing_carries_the_client_version_from_the_user_agent()
    {
        var mediator = Substitute.For<IMediator>();
        mediator.Request<GetFeedsRequest, GetFeedsResponse>(Arg.Any<GetFeedsRequest>(), Arg.Any<CancellationToken>()).Returns(new GetFeedsResponse(null!));
        var request = new GetFeedsRequest(new SpaceId("Spaces-1"));

        // The user-agent string is a separate argument. The controller sets ClientVersion on the
        // request object itself, which the assertion reads after the call.
        await new GetFeedsController(mediator).GetFeeds(request, "OctopusClient-dotnet/4.5.0 (Linux)", CancellationToken.None);

        Assert.Equal("4.5.0", request.ClientVersion?.ToString());
    }

    [Fact]
    public void Extension_endpoint_with_several_query_parameters_is_routed_on_its_path_alone()
    {
        // The extensibility model provider is registered as an extra IApplicationModelProvider
        // next to the MVC defaults.
        var actions = Actions(s => s.AddSingleton<IApplicationModelProvider>(new ExtensibilityApplicationModelProvider([new ThingsEndpoints()])),
            typeof(ExtensibilityController<ListThingsAction>));

        // The query part {?skip,take} is absent from the template, so the route matches on the
        // path "things" alone.
        Assert.Equal("things", actions.ActionDescriptors.Items.Single().AttributeRouteInfo!.Template);
    }
}
