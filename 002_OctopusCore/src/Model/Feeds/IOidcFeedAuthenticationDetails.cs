/*
 * Holds a settable OIDC audience and the subject keys for a feed's authentication.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.Feeds
{
    public interface IOidcFeedAuthenticationDetails
    {
        string Audience { get; set; }
        IEnumerable<string> SubjectKeys { get; set; }
    }
}
