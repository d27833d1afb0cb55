/*
 * An exception whose message always starts with "Failed Assertion: ".
 */
using System;

namespace CalvaDor.Communications.Lifecycles
{
    public class FailedAssertionException : Exception
    {
        public FailedAssertionException(string message) : base("Failed Assertion: " + message)
        {
        }
    }
}
