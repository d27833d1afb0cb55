/*
 * Domain error for a default-space route used while the default space is disabled; its message
 * asks callers to pass a spaceId.
 */
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Spaces
{
    public class DefaultSpaceDisabledException : DomainException
    {
        public DefaultSpaceDisabledException()
            : base("An attempt to access resources via a default space route cannot be performed when the default space is disabled. Please check the originator of this request and use a spaceId.")
        {
        }
    }
}
