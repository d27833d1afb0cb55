namespace CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection;

/// <summary>
/// Whether an applied manifest was recorded, or could not be parsed and so was left out.
/// </summary>
public enum PersistAppliedResourceManifestResponseResultEnum
{
    Recorded,
    UnableToParseManifest
}
