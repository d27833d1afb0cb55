/*
 * Holds one Git reference's commit, ref and source, counting it as primary when it has no resource
 * reference name.
 */
namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public record GitReferenceDetails(
        string Commit,
        string Ref,
        string RepositorySource,
        string ResourceReferenceName)
    {
        public bool IsPrimaryReference => string.IsNullOrEmpty(ResourceReferenceName);
    }
}
