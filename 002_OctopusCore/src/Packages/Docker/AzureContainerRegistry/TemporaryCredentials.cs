/*
 * Holds a registry username, password and URI; both strings default to empty, while Password has
 * no initializer.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Packages.Docker.AzureContainerRegistry
{
    public class TemporaryCredentials
    {
        public string Username { get; set; } = string.Empty;
        public SensitiveString Password { get; set; }
        public string RegistryUri { get; set; } = string.Empty;
    }
}
