/*
 * Wraps the artifact resource returned after an artifact is modified. The protected constructor
 * exists only for deserialization.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Artifacts.MessageContracts;

public class ModifyArtifactResponse
{
    protected ModifyArtifactResponse()
    {
        // This empty constructor is required for deserialization
    }

    public ModifyArtifactResponse(ArtifactResource artifactResource)
    {
        ArtifactResource = artifactResource;
    }

    /// <summary>
    /// Marked Required, so the resource must be present in a valid response.
    /// </summary>
    [Required] public ArtifactResource ArtifactResource { get; set; }
}
