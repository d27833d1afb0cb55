/*
 * Raised when a resource's SpaceId names none of the spaces in the current partitions.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class MismatchSpaceIdMappingException : Exception
    {
        public MismatchSpaceIdMappingException() : base("The SpaceId property on the resource does not match the spaces specified in the URL.")
        {
        }
    }
}
