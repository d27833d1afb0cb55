/*
 * Checks that a server task built from a create command stores its queue expiry as a span measured
 * from the clock's reading, with a substituted clock fixing the current time.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks.Create.MessageContracts;
using Octopus.Time;

namespace Octopus.Tests.Core.ServerTasks;

public class CreateServerTaskCommandHandlerTests
{
    [Fact]
    public void A_task_queued_now_with_an_expiry_in_thirty_minutes_expires_thirty_minutes_after_it_was_queued()
    {
        var now = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);
        var clock = Substitute.For<IClock>();
        clock.GetLocalTime().Returns(now);
        var command = new CreateServerTaskCommand("Health", "Check health") { QueueTimeExpiry = now.AddMinutes(30) };

        var task = CreateServerTaskCommandHandler.CreateServerTaskFromCommand(command, new ServerTaskId("ServerTasks-1"), clock);

        // The clock returns the same instant the expiry was built from, so an expiry of now plus
        // 30 minutes must come out as exactly 30 minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), task.QueueTimeExpiry);
    }
}
