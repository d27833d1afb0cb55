/*
 * Kinds of artifact, a package or a Git resource, with Package as the default.
 */
namespace CalvaDor.ExecutionsV2.Model.Planning;

public enum ArtifactType
{
    Package,
    GitResource
}
