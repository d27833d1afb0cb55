/*
 * Guid-backed tiny type identifying a Calamari command execution; the parameterless constructor
 * generates a random Guid.
 */
using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids
{
    public class CalamariCommandExecutionId : GuidTinyType
    {
        public CalamariCommandExecutionId(Guid value) : base(value)
        {
        }

        public CalamariCommandExecutionId() : base(Guid.NewGuid())
        {
        }
    }
}
