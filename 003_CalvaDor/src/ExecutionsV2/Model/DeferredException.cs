/*
 * Wraps an exception, keeping its message and the original as the inner exception.
 */
using System;

namespace CalvaDor.ExecutionsV2.Model
{
    public class DeferredException : Exception
    {
        public DeferredException(Exception inner) : base(inner.Message, inner)
        {
        }
    }
}
