/*
 * Returns the snapshot's variable sets as an array. Only the array-taking constructor is declared,
 * so no parameterless instance can be created.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookSnapshotVariablesResponse
    {
        public GetRunbookSnapshotVariablesResponse(VariableSetResource[] variableSets)
        {
            VariableSets = variableSets;
        }

        [Required]
        public VariableSetResource[] VariableSets { get; set; }
    }
}
