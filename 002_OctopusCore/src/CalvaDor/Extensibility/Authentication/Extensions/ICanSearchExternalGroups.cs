using CalvaDor.Extensibility.Results;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A provider that can search its own directory for security groups by name.
/// </summary>
public interface ICanSearchExternalGroups
{
    IResultFromExtension<ExternalSecurityGroupResult> Search(string name, CancellationToken cancellationToken);
}
