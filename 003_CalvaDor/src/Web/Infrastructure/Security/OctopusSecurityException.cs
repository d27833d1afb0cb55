/*
 * An exception for security failures that carries a message plus a settable HelpText for further
 * guidance.
 */
using System;
using System.Collections.Concurrent;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class OctopusSecurityException : Exception
    {
        public OctopusSecurityException(string message) : base(message)
        {
        }

        public string HelpText { get; set; }
    }

}
