/*
 * Checks that the script output filter keeps an unrecognised service message line as a named
 * action after Finish when it has no handler for such messages. The message is recognised by its
 * prefix and is not dropped.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Contracts;

namespace Octopus.Tests.Core;

public class ScriptOutputFilterTests
{
    [Fact]
    public void An_unrecognised_service_message_is_kept_as_an_action_when_the_filter_has_no_handler()
    {
        var filter = new ScriptOutputFilter(Substitute.For<ITaskLog>(), Substitute.For<ICalamariDataLogger>(), null);

        filter.Write(ProcessOutputSource.StdOut, "##octopus[k8s-status name='d2Vi']\n");
        filter.Finish();

        Assert.Equal("k8s-status", Assert.Single(filter.Actions).Name);
    }
}
