/*
 * Pairs a source type with a container GUID, so the provenance of a resolved container can be
 * carried and printed.
 */
namespace Octopus.Core.Infrastructure.ResolutionTracking;

public class ContainerProvenance
{
    public ContainerProvenance(Type sourceType, Guid containerIdentifier)
    {
        SourceType = sourceType;
        ContainerIdentifier = containerIdentifier;
    }

    public Type SourceType { get; }
    public Guid ContainerIdentifier { get; }

    /// <summary>
    /// Joins the two values with a hyphen, giving the type's full name followed by the GUID in its
    /// default hyphenated format.
    /// </summary>
    public override string ToString()
    {
        return $"{SourceType}-{ContainerIdentifier}";
    }
}
