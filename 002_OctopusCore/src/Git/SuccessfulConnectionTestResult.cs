/*
 * Represents a connection test that succeeded. It carries no extra data.
 */
namespace Octopus.Core.Git;

public class SuccessfulConnectionTestResult : ConnectionTestResult
{
    public SuccessfulConnectionTestResult()
    {
    }
}
