using Octopus.Core.Util.OctopusClientResourceValidation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources;

/// <summary>
/// Provides internal health status information for the Calvador
/// </summary>
[Experimental]
[OctopusClientShouldNotImplementThis("This is data is only used by Hosted Octopus")]
[MessageContract]
public class HostedServerStatusInternalHealthResource : Resource
{
    /// <summary>
    /// The server version running on a server
    /// </summary>
    public string ServerVersion { get; set; } = default!;
}
