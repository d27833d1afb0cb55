/*
 * Machine configuration document store that adds a check on whether SHA-1 certificates are
 * allowed.
 */
using Octopus.Core.Model.Machines;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Machines
{
    public interface IMachinesConfigurationStore : IConfigurationDocumentStore<MachinesConfiguration>
    {
        bool GetAreSha1CertificatesAllowed();
    }
}
