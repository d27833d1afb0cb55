/*
 * Response contract that holds the project's rotation state as a string, set through the public
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;

[MessageContract]
public class GetProjectFeatureToggleClientIdentifierRotationStateBffResponse
{
    /// <summary>
    /// Leaves RotationState null until it is assigned.
    /// </summary>
    protected GetProjectFeatureToggleClientIdentifierRotationStateBffResponse()
    {
    }

    public GetProjectFeatureToggleClientIdentifierRotationStateBffResponse(string rotationState)
    {
        RotationState = rotationState;
    }

    [Required]
    public string RotationState { get; set; }
}
