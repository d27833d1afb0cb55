/*
 * Base exception that carries the HTTP status code to report for it, fixed by the derived type at
 * construction, plus optional help text that only this assembly can set.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Errors
{
    public abstract class OctopusException : Exception
    {
        private readonly int httpStatusCode;
        
        protected OctopusException(int httpStatusCode, string message)
            : base(message)
        {
            this.httpStatusCode = httpStatusCode;
        }

        protected OctopusException(int httpStatusCode, string message, Exception innerException)
            : base(message, innerException)
        {
            this.httpStatusCode = httpStatusCode;
        }

        public int HttpStatusCode { get { return httpStatusCode; } }

        public string HelpText { get; internal set; }
    }
}
