using CalvaDor.Extensibility.Results;
using Octopus.Data.Model.User;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A provider that reads which of its security groups a user belongs to.
/// </summary>
public interface IExternalGroupRetriever
{
    string IdentityProviderName { get; }

    IResultFromExtension<ExternalGroupResult> Read(IUser user, CancellationToken cancellationToken);
}
