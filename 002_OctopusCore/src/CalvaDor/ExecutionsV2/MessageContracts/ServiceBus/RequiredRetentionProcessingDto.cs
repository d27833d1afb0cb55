using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Retention still to run on a machine, with the tokens it is to apply.
/// </summary>
public record RequiredRetentionProcessingDto(string MachineId, List<string> RetentionTokens);
