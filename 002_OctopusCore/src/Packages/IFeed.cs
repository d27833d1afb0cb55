/*
 * A named, stored feed document with its type, username and sensitive password, from which it
 * produces ICredentials and a description.
 */
using System.Net;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Packages;

public interface IFeed : IDocument, INamed, ICanChangeSlug
{
    FeedType FeedType { get; }
    string Username { get; }

    SensitiveString Password { get; }

    ICredentials GetCredentials();
    string GetDescription();
}
