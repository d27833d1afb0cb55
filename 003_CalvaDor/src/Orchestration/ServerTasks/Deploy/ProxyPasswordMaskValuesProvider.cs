using System;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

/// <summary>
/// The proxy password is masked as written and in its URL-escaped form, the form it takes inside a proxy address.
/// </summary>
public class ProxyPasswordMaskValuesProvider : IProxyPasswordMaskValuesProvider
{
    public IEnumerable<string> GetProxyPasswordMaskValues(string proxyPassword)
    {
        if (string.IsNullOrEmpty(proxyPassword))
            yield break;

        yield return proxyPassword;

        var escaped = Uri.EscapeDataString(proxyPassword);
        if (escaped != proxyPassword)
            yield return escaped;
    }
}
