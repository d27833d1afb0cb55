/*
 * Defines the reply to a request to persist an applied Kubernetes manifest. Its only field is a
 * PersistAppliedResourceManifestResponseResultEnum value, set by the public constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection;

/// <summary>
/// Says whether the applied manifest was recorded.
/// </summary>
[MessageContract]
public class PersistAppliedResourceManifestResponse
{
    protected PersistAppliedResourceManifestResponse()
    {
    }

    public PersistAppliedResourceManifestResponse(PersistAppliedResourceManifestResponseResultEnum result)
    {
        Result = result;
    }

    [Required]
    public PersistAppliedResourceManifestResponseResultEnum Result { get; set; }
}
