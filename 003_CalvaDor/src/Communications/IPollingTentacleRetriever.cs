/*
 * Declares one member that yields polling tentacle thumbprints as strings.
 */
using System.Collections.Generic;

namespace CalvaDor.Communications
{
    public interface IPollingTentacleRetriever
    {
        IEnumerable<string> GetPollingTentacleThumbprints();
    }
}
