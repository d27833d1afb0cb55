using System;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// The forms in which a custom proxy password can show up in a task log: as written, and escaped
/// as it is inside a proxy URL. An empty password gives nothing to mask.
/// </summary>
public class ProxyPasswordMaskValuesProvider
{
    public IEnumerable<string> GetProxyPasswordMaskValues(string proxyPassword)
    {
        if (string.IsNullOrEmpty(proxyPassword))
        {
            yield break;
        }

        yield return proxyPassword;

        var escaped = Uri.EscapeDataString(proxyPassword);
        if (escaped != proxyPassword)
        {
            yield return escaped;
        }
    }
}
