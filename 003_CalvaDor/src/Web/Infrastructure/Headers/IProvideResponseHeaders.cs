/*
 * Contract for response header providers. Given web configuration, request headers, whether the
 * connection is secure and a nonce, each provider yields headers. A flag states whether they also
 * apply to Halibut connections.
 */
using System.Collections.Generic;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public interface IProvideResponseHeaders
    {
        bool AppliesToHalibutConnection { get; }

        IEnumerable<KeyValuePair<string, string>> GetHeaders(
            IWebConfigurationMemento webConfiguration,
            Dictionary<string, IEnumerable<string>> requestHeaders,
            bool isSecure,
            string nonce);
    }
}
