/*
 * Tests how the worker classifies transient errors and how it quotes script parameters for each
 * shell.
 */
using Halibut;
using Octopus.Worker;
using Octopus.Worker.Scripting;
using Octopus.Worker.Ssh;

namespace Octopus.Tests.Worker;

public class WorkerTests
{
    /// <summary>
    /// Halibut client failures, a disposed client and SSH connection errors count as transient; an
    /// InvalidOperationException does not.
    /// </summary>
    public static TheoryData<Exception, bool> Errors => new()
    {
        { new HalibutClientException("lost"), true },
        { new ObjectDisposedException("client"), true },
        { new SshEndpointConnectionException(new TimeoutException("slow")), true },
        { new InvalidOperationException("bad"), false },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void Only_communication_failures_are_transient(Exception error, bool transient)
        => Assert.Equal(transient, new WorkerTransientErrorDetectionStrategy().IsTransient(error));

    [Fact]
    public void Script_parameters_are_quoted_for_each_shell_and_left_out_when_empty()
    {
        // PowerShell wraps the value in single quotes and doubles the inner single quote, while
        // Bash uses double quotes. Both write an inner double quote with a backslash before it.
        // Empty input gives an empty string, and null gives null.
        Assert.Equal("-scriptParameters 'it''s \\\"x\\\"'", ScriptParametersPlaceholder.ValueForPowerShell("it's \"x\""));
        Assert.Equal("-scriptParameters \"it's \\\"x\\\"\"", ScriptParametersPlaceholder.ValueForBash("it's \"x\""));
        Assert.Equal("", ScriptParametersPlaceholder.ValueForPowerShell(""));
        Assert.Null(ScriptParametersPlaceholder.ValueForBash(null!));
    }
}
