/*
 * Describes one Calamari command to run against a machine: its name, a correlation id, the target
 * machine and its execution parameters. Every property is read-only and set only by the
 * constructor. The generator attributes supply the deep clone and value equality, which is why the
 * class is partial.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class IdempotentCalamariCommand : IDeepCloneable<IdempotentCalamariCommand>
{
    public IdempotentCalamariCommand(string name, CorrelationId correlationId,
        ExecutionsMachine machine,
        CalamariExecutionParameters executionParameters)
    {
        Name = name;
        CorrelationId = correlationId;
        Machine = machine;
        ExecutionParameters = executionParameters;
    }

    public string Name { get; }

    public CorrelationId CorrelationId { get; }

    public ExecutionsMachine Machine { get; }

    public CalamariExecutionParameters ExecutionParameters { get; }
}
