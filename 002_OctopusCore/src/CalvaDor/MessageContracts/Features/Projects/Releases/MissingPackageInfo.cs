namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// A package and version a release uses that the built-in feed does not hold. A record, so a
/// package referenced by several steps is reported once.
/// </summary>
public record MissingPackageInfo(string PackageId, string Version);
