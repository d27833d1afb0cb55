/*
 * Empty message contract for a space's root resource; it adds no members.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class SpaceRootResource : Resource
    {
    }
}
