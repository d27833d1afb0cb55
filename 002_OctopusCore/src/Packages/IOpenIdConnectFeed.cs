/*
 * Holds a settable OpenID Connect audience and subject keys for a feed.
 */
using System.Collections.Generic;

namespace Octopus.Core.Packages;

public interface IOpenIdConnectFeed
{
     string Audience { get; set; }
     IEnumerable<string> SubjectKeys { get; set; }
}
