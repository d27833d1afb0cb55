/*
 * Checks that SSL registration throws a controlled failure when the command line runner reports
 * that the netsh binding did not succeed.
 */
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Core.WebPortal;
using Octopus.Shared;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace Octopus.Tests.Core;

public class WindowsRegisterHttpSslTests
{
    [Fact]
    public void A_failed_netsh_binding_fails_the_registration()
    {
        var runner = Substitute.For<ICommandLineRunner>();
        // ReturnsForAnyArgs makes every runner call return false, whatever its arguments. The
        // default values only satisfy the method signature.
        runner.Execute(default!, default!, default!, default!, default!).ReturnsForAnyArgs(false);
        var listenPrefixes = Substitute.For<IWritableListenPrefixesCertificateConfiguration>();
        var ssl = new WindowsRegisterHttpSsl(Substitute.For<Serilog.ILogger>(), runner, Substitute.For<ILogFileOnlyLogger>(), Substitute.For<IWindowsLocalAdminRightsChecker>(),
            new Lazy<IWritableListenPrefixesCertificateConfiguration>(() => listenPrefixes), Substitute.For<ICertificateFinder>())
        {
            CertificateThumbprint = "ABCDEF0123"
        };

        Assert.Throws<ControlledFailureException>(() => ssl.RegisterSsl("0.0.0.0", "443", "My", CertificateValidation.RequireValidDate));
    }
}
