/*
 * Holds the machine ID and its list of retention token strings, both assigned once in the
 * constructor and read-only to other classes.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.Projects
{
    public class RequiredRetentionProcessing
    {
        public RequiredRetentionProcessing(string machineId, List<string> retentionTokens)
        {
            MachineId = machineId;
            RetentionTokens = retentionTokens;
        }

        public string MachineId { get; private set; }
        public List<string> RetentionTokens { get; private set; }
    }
}
