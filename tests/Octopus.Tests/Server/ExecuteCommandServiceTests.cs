/*
 * Checks that ExecuteCommandService compares a precondition check's failure message exactly. A
 * service message carrying only a prefix of that text does not match, so the failed command runs
 * once and its own result is returned unchanged.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;

namespace Octopus.Tests.Server;

public class ExecuteCommandServiceTests
{
    [Fact]
    public void A_failed_command_whose_message_only_partly_names_a_check_runs_once_and_returns_its_result()
    {
        var failed = ScriptResult.FromCompletedProcess(1);
        failed.ServiceMessages.Add(new ServiceMessage("Calamari"));
        var check = Substitute.For<ITargetPreconditionCheck>();
        check.FailedServiceMessage.Returns("Calamari-upgrade-required");
        var runs = 0;

        var result = new ExecuteCommandService().ExecuteCommand(() => { runs++; return failed; }, [check]);

        Assert.Same(failed, result);
        Assert.Equal(1, runs);
    }
}
