/*
 * Loads bundled static content. The full loader adds an enabled flag and a string-keyed map of
 * resource descriptors. The single-file loader returns one file's text or null.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure
{
    public interface IBundledStaticContentLoader : IBundledStaticContentSingleFileLoader
    {
        bool IsEnabled { get; }
        Dictionary<string, BundledStaticResourceDescriptor> Load();
    }

    public interface IBundledStaticContentSingleFileLoader
    {
        string? LoadContentAsString(string virtualPath);
    }
}
