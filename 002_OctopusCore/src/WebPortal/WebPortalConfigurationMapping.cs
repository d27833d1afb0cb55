using System;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.WebPortal
{
    /// <summary>
    /// Maps the web portal configuration document type.
    /// </summary>
    public class WebPortalConfigurationMapping : IConfigurationDocumentMapper
    {
        public Type GetTypeToMap()
        {
            return typeof(WebPortalConfiguration);
        }
    }
}
