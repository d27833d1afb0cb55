/*
 * Exception with a fixed message, raised when a resource's SpaceId disagrees with the URL's
 * spaces.
 */
using System;

namespace Octopus.Core.Infrastructure.Spaces
{
    public class MismatchSpaceIdMappingException : Exception
    {
        public MismatchSpaceIdMappingException() : base("The SpaceId property on the resource does not match the spaces specified in the URL.")
        {
        }
    }
}
