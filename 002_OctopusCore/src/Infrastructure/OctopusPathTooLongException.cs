/*
 * Defines an exception type that exposes a constant integer error code.
 */
using System;

namespace Octopus.Core.Infrastructure
{
    public class OctopusPathTooLongException : Exception
    {
        public const int FileNameTooLongErrorCode = unchecked((int) 0x8007007B);

    }
}
