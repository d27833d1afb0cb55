/*
 * Imports proxies using only the convention-based importer's default keying, validation and
 * conversion.
 */
using Octopus.Core;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class ProxyImporter : ConventionBasedImporter<Proxy, ProxyValidator>
    {
    }
}
