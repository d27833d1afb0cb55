/*
 * A service-bus command that asks for package retention to be carried out as a list of idempotent
 * Calamari commands. It carries a parallelism limit for whoever runs those commands. The process
 * and step execution ids tie the command back to the step that issued it.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using Octopus.ServiceBus.Abstractions;
using NServiceBus;


namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class RunPackageRetentionSideEffect : ISideEffect, ICommand, IHaveProcessExecutionId, IHaveStepExecutionId
{
    public RunPackageRetentionSideEffect(ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        List<IdempotentCalamariCommand> calamariCommands,
        int maxParallelism)
    {
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        CalamariCommands = calamariCommands;
        MaxParallelism = maxParallelism;
    }

    public ProcessExecutionId ProcessExecutionId { get; }
    public StepExecutionId StepExecutionId { get; }
    public List<IdempotentCalamariCommand> CalamariCommands { get; }
    public int MaxParallelism { get; }
}
