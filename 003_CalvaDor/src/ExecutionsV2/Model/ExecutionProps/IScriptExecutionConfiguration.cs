/*
 * Supplies timing settings for script execution: a starting timeout, a stepwise configuration for
 * SSH progress updates, and a delay between checks that SSH is still executing.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public interface IScriptExecutionConfiguration
{
    TimeSpan GetScriptStartingTimeout();
    StepwiseConfiguration GetSshProgressUpdateStepwiseConfiguration();
    TimeSpan GetVerifySshStillExecutingDelay();
}
