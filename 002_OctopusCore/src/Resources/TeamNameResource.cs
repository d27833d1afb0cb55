/*
 * Carries just a team's name on top of the base resource members.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

[MessageContract]
public class TeamNameResource : Resource, INamedResource
{
    public string Name { get; set; }
}
