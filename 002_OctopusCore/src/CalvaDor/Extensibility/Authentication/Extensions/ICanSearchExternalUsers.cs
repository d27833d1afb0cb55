using CalvaDor.Extensibility.Results;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A provider that can search its own directory for users whose names start with, or hold, the
/// text given.
/// </summary>
public interface ICanSearchExternalUsers
{
    IResultFromExtension<ExternalUserLookupResult> Search(string partialName, CancellationToken cancellationToken);
}
