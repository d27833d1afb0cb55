/*
 * Exception that passes a caller-supplied message to the base Exception and adds nothing else.
 */
using System;

namespace CalvaDor.ExecutionsV2.Model;

public class ExecutionConcurrencyControlException : Exception
{
    public ExecutionConcurrencyControlException(string message) : base(message)
    {
    }
}
