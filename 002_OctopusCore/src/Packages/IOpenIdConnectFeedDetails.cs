/*
 * Holds a settable audience and subject keys, the same member shapes that IOpenIdConnectFeed
 * declares.
 */
using System.Collections.Generic;

namespace Octopus.Core.Packages;

public interface IOpenIdConnectFeedDetails
{
     string Audience { get; set; }
     IEnumerable<string> SubjectKeys { get; set; }
}
