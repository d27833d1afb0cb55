/*
 * Exception whose message names a document Id and SpaceId that conflict with the current execution
 * context.
 */
using System;

namespace Octopus.Core.Spaces
{
    public class MismatchedSpaceIdException : Exception
    {
        public MismatchedSpaceIdException(string documentId, string spaceId)
            : base("Attempt to access a document with Id " + documentId +
                   " and SpaceId " + spaceId + " that doesn't match the current execution context")
        {
        }
    }
}
