/*
 * Checks how ActionHandlerRegistry chooses among step package handlers that share one id. With no
 * version it returns the highest, 2.1.0; asked for 1.0.0, it returns the highest with major
 * version 1, which is 1.4.0.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Core.StepPackages;

namespace Octopus.Tests.Server;

public class ActionHandlerRegistryTests
{
    static IVersionedActionHandler StepPackage(string version)
    {
        var handler = Substitute.For<IVersionedActionHandler>();
        handler.Id.Returns("azure-web-app");
        handler.Version.Returns(version);
        return handler;
    }

    [Fact]
    public void A_step_package_handler_asked_for_without_a_version_is_the_newest_and_with_one_the_newest_of_its_major()
    {
        IVersionedActionHandler v1 = StepPackage("1.4.0"), v2 = StepPackage("2.1.0");
        var stepPackages = Substitute.For<IStepPackageActionHandlerRegistry>();
        stepPackages.ActionHandlers.Returns([v1, v2]);
        // There are no other action handlers, so only the step package registry can supply the
        // handler.
        var registry = new ActionHandlerRegistry(Array.Empty<IActionHandler>(), stepPackages);

        Assert.Same(v2, registry.GetHandler("azure-web-app"));
        Assert.Same(v1, registry.GetHandler("azure-web-app", "1.0.0"));
    }
}
