using System.Collections.Generic;

namespace CalvaDor.Extensibility
{
    /// <summary>
    /// Exposes details of the loaded extensions.
    /// </summary>
    public interface IExtensionInfoProvider
    {
        IEnumerable<ExtensionInfo> LoadedExtensionData { get; }
    }
}
