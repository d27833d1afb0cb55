/*
 * Starts and stops a generic host whose Kestrel setup gets two listen prefixes on the same port,
 * localhost and 127.0.0.1. The test passes as long as startup raises no binding error.
 */
using System.Net;
using System.Net.Sockets;
using CalvaDor.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Core.WebPortal;

namespace Octopus.Tests.Server;

public class KestrelWebHostBuilderTests
{
    [Fact]
    public async Task Two_listen_prefixes_on_one_port_with_different_hosts_start_the_server()
    {
        // Port 0 makes the OS choose a free port. The probe is stopped before use so the host can
        // bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var kestrel = new KestrelWebHostBuilder(Substitute.For<IListenPrefixesCertificateConfiguration>(), Substitute.For<ICertificateFinder>(),
            Substitute.For<INodeWebPortalConfigurationStore>(), Substitute.For<Serilog.ILogger>());
        using var host = new HostBuilder()
            .ConfigureWebHost(web =>
            {
                kestrel.BuildHost(web, [new Uri($"http://localhost:{port}/"), new Uri($"http://127.0.0.1:{port}/")]);
                web.Configure(_ => { });
            })
            .Build();

        await host.StartAsync();
        await host.StopAsync();
    }
}
