using Octopus.Core.Spaces;

namespace CalvaDor.Web.Infrastructure.Api
{
    /// <summary>
    /// Interface for declaring that a type has a custom SpacePartitionsDefinition
    /// The custom fallback definition effectively says when we are Starting fresh with no space documents that we have never seen beside the system.
    /// How do we partition the data that we don't know about yet?
    /// </summary>
    public interface IFallbackSpaceDefinitionProvider
    {
        /// <summary>
        /// Decides how data is split across spaces when no space documents exist yet.
        /// </summary>
        SpacePartitionsDefinition FallbackSpaceDefinition { get; }
    }
}
