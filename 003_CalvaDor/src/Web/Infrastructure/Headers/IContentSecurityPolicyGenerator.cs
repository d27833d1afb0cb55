/*
 * Contract that yields content security policy components as name-value pairs, built from web
 * configuration and a nonce.
 */
using System.Collections.Generic;
using Octopus.Core.WebPortal;
using CalvaDor.Configuration;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public interface IContentSecurityPolicyGenerator
    {
        IEnumerable<KeyValuePair<string, string>> GenerateComponents(
            IWebConfigurationMemento webConfigurationMemento,
            string nonce);
    }
}
