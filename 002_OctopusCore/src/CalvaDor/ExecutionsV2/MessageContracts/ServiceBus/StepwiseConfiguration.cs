using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// How long to wait between checks as a script runs: the delay at first, then, from each step's
/// start (in milliseconds since the script started), that step's delay.
/// </summary>
public record StepwiseConfiguration(int InitialDelayMs, List<StepwiseStep> Steps);

/// <summary>
/// From <see cref="StartsAtMs"/> milliseconds after the script started, wait <see cref="DelayMs"/>
/// between checks.
/// </summary>
public record StepwiseStep(int StartsAtMs, int DelayMs);
