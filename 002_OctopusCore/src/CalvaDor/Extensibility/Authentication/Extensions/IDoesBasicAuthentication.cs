using CalvaDor.Extensibility.Results;
using Octopus.Data.Model.User;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A provider that checks a username and password. Providers are tried by ascending Priority and
/// the first success signs the user in; a disabled provider answers with a failure from a disabled
/// extension.
/// </summary>
public interface IDoesBasicAuthentication
{
    int Priority { get; }

    IResultFromExtension<IUser> ValidateCredentials(string username, string password, CancellationToken cancellationToken);
}
