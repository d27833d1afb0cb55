/*
 * Exposes descriptive data about the extensions that have been loaded.
 */
using System.Collections.Generic;
using Octopus.Core.Startup;

namespace CalvaDor.Extensibility
{
    public interface IExtensionInfoProvider
    {
        IEnumerable<ExtensionInfo> LoadedExtensionData { get; }
    }
}
