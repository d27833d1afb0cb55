using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Controllers.Artifacts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Artifacts.MessageContracts;

namespace Octopus.Tests.Server;

public class WebApiTests
{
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
