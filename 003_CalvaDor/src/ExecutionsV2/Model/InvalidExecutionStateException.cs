/*
 * Exception that only forwards a caller-supplied message to the base Exception.
 */
using System;

namespace CalvaDor.ExecutionsV2.Model;

public class InvalidExecutionStateException : Exception
{
    public InvalidExecutionStateException(string message)
        : base(message)
    {
    }
}
