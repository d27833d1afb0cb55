// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Links;

/// <summary>
/// Short links into the help pages: each page has a name ("VersioningHelp", "DockerRegistries")
/// and its address is the name under the help site, as the messages elsewhere write them.
/// </summary>
public static class OctoLink
{
    const string HelpSite = "https://help.example/";

    public static string Create(string linkName)
    {
        if (string.IsNullOrWhiteSpace(linkName)) throw new ArgumentException("A help link needs a name.", nameof(linkName));
        return HelpSite + Uri.EscapeDataString(linkName.Trim());
    }

    /// <summary>The names of the help pages that code refers to by constant.</summary>
    public static class SupportedLinkTypes
    {
        public const string ChangingDatabaseCollation = "ChangingDatabaseCollation";
    }
}
