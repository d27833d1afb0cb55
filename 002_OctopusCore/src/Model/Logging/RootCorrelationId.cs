/*
 * Reduces a correlation ID to its first slash-separated segment in lower case. The private
 * constructor ensures a root ID never contains a slash.
 */
using CalvaDor.MessageContracts.Diagnostics;
using System;
using System.Linq;

namespace Octopus.Core.Model.Logging
{
    public class RootCorrelationId : CorrelationId
    {
        private RootCorrelationId(string rootCorrelationId) : base(rootCorrelationId)
        {
            if (rootCorrelationId.Contains('/'))
            {
                throw new ArgumentException("Root correlation IDs can not contain forward slashes");
            }
        }


        public static RootCorrelationId CreateFromCorrelationId(CorrelationId correlationId)
        {
            // Split always returns at least one element, so "ABC/def/1" gives "abc", and an empty
            // value stays empty.
            var root = correlationId.Value.Split('/').FirstOrDefault() ?? correlationId.Value;
            return new RootCorrelationId(root.ToLowerInvariant());
        }
    }
}
