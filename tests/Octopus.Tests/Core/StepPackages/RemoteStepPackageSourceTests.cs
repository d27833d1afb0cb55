/*
 * Verifies that fetching the remote step package index reports a failure result when the
 * configured source answers 200 with an HTML page instead of JSON. A stub handler gives every
 * request that page, and the substituted factory returns a client built on it. The configuration
 * is marked as configured so the source actually makes the request.
 */
using System.Net;
using System.Net.Http;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Http;
using Octopus.Core.StepPackages;
using Octopus.Data;
using Serilog;

namespace Octopus.Tests.Core.StepPackages;

public class RemoteStepPackageSourceTests
{
    /// <summary>
    /// Answers every request with status OK and an HTML body, so only the content is wrong, not the
    /// status.
    /// </summary>
    class HtmlPageHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html><body>Maintenance</body></html>") });
    }

    [Fact]
    public async Task A_catalog_that_is_not_json_gives_a_failed_result()
    {
        var configuration = Substitute.For<IRemoteStepPackageSourceConfiguration>();
        configuration.IsConfigured.Returns(true);
        configuration.Url.Returns("https://packages.example.com");
        var httpClientFactory = Substitute.For<IOctopusHttpClientFactory>();
        httpClientFactory.CreateClient().Returns(new HttpClient(new HtmlPageHandler()));
        var source = new RemoteStepPackageSource(configuration, new StepPackageMetadataReader(), Substitute.For<ILogger>(), Substitute.For<ILicenseRepository>(), httpClientFactory);

        var result = await source.GetPackageIndex(CancellationToken.None);

        // The source must report the unparseable body as a failure result; an exception would fail
        // the test.
        Assert.IsAssignableFrom<IFailureResult>(result);
    }
}
