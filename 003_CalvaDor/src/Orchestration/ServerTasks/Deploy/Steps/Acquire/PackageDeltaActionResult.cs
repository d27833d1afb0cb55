/*
 * Wraps the result of an apply-delta command, passing through its exit code and success flag and
 * reading the delta outcome from the first service message named "deltaVerification".
 */
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class PackageDeltaActionResult
{
    private readonly IActionHandlerResult result;

    public PackageDeltaActionResult(IActionHandlerResult result)
    {
        this.result = result;

        var deltaResult = result.ServiceMessages.FirstOrDefault(n => n.Name.Equals("deltaVerification"));
        // Without that message, DeltaPackageError, FullPathOnRemoteMachine and Hash stay null and
        // Size stays 0.
        if (deltaResult == null)
            return;

        DeltaPackageError = deltaResult.GetValue("error");

        var remotePath = deltaResult.GetValue("remotePath");
        var hash = deltaResult.GetValue("hash");
        var size = deltaResult.GetValue("size");
        // A message that carries an error but no path or hash sets only DeltaPackageError.
        if (remotePath == null || hash == null)
            return;

        FullPathOnRemoteMachine = deltaResult.GetValue("remotePath");
        Hash = deltaResult.GetValue("hash");
        Size = long.Parse(size);
    }

    public int ExitCode => result.ExitCode;
    public bool WasSuccessful => result.WasSuccessful;
    public string? DeltaPackageError { get; }
    public string? FullPathOnRemoteMachine { get; }
    public string? Hash { get; }
    public long Size { get; }
}
