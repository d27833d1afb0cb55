/*
 * Gives the configuration-document mapping its type to map, AuthenticationConfiguration, through
 * GetTypeToMap.
 */
using System;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Authentication
{
    public class AuthenticationConfigurationMapping : IConfigurationDocumentMapper
    {
        public Type GetTypeToMap()
        {
            return typeof(AuthenticationConfiguration);
        }
    }
}
