/*
 * Case-insensitive string execution id; the parameterless constructor generates a new sequential
 * guid string, so each new Execution gets its own id.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.ExecutionsV2.Executions;

public class ExecutionId(string value) : CaseInsensitiveStringTinyType(value)
{
    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    public ExecutionId() : this(SequentialGuidValueGenerator.SingleString())
    {
    }
}
