/*
 * Lists the retention tokens to process for one machine. The primary constructor keeps the
 * caller's own list, so the caller's later edits show through.
 */
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

[GenerateIDeepCloneable, GenerateIEquatable]
public partial class RequiredRetentionProcessing(string machineId, List<string> retentionTokens)
{
    public string MachineId { get; } = machineId;

    public List<string> RetentionTokens { get; } = retentionTokens;
}
