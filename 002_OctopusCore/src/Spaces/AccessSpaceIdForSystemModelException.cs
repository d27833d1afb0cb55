/*
 * Raised when a SpaceId is requested for a system model type, and names that type.
 */
using System;

namespace Octopus.Core.Spaces
{
    public class AccessSpaceIdForSystemModelException : Exception
    {
        public AccessSpaceIdForSystemModelException(Type type) : base($"System models like {type.Name} don't have SpaceId.")
        {
        }
    }
}
