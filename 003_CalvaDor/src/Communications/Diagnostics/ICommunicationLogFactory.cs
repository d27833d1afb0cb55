/*
 * Produces a list of the activity log elements recorded for communication with a given machine.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;

namespace CalvaDor.Communications.Diagnostics
{
    public interface ICommunicationLogFactory
    {
        List<ActivityLogElement> GetLogs(Machine machine);
    }
}
