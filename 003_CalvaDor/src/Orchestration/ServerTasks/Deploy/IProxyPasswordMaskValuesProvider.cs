/*
 * Derives the values to mask for a given proxy password.
 */
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IProxyPasswordMaskValuesProvider
{
    IEnumerable<string> GetProxyPasswordMaskValues(string proxyPassword);
}
