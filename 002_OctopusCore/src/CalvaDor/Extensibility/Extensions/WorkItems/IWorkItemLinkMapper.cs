using CalvaDor.Extensibility.Results;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace CalvaDor.Extensibility.Extensions.WorkItems;

/// <summary>
/// Finds an issue tracker's work items in the commits of build information. A tracker that is
/// turned off answers with a failure from a disabled extension, which callers pass over.
/// </summary>
public interface IWorkItemLinkMapper
{
    /// <summary>The name of the parser, used when its failures are logged.</summary>
    string CommentParser { get; }

    bool IsEnabled { get; }

    IResultFromExtension<ParsedWorkItem[]> Map(OctopusBuildInformation buildInformation);

    /// <summary>
    /// One pass over a batch of build information; each work item keeps the commit and VCS root
    /// it was found in, so callers can match it back to its build information.
    /// </summary>
    IResultFromExtension<ParsedWorkItem[]> MapMany(OctopusBuildInformation[] buildInformation);
}
