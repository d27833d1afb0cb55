/*
 * A domain exception that carries the HTTP status and the optional SCIM error type to report for a
 * failed SCIM request; the second constructor also keeps the causing exception. Because it derives
 * from DomainException, any catch of DomainException also catches it.
 */
using System;
using System.Net;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.Scim._2._0
{
    public class ScimException : DomainException
    {
        public ScimException(string message, HttpStatusCode statusCode, ScimErrorType? scimType = null)
            : base(message)
        {
            StatusCode = statusCode;
            ScimType = scimType;
        }

        public ScimException(string message, HttpStatusCode statusCode, ScimErrorType? scimType, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            ScimType = scimType;
        }

        public HttpStatusCode StatusCode { get; }
        public ScimErrorType? ScimType { get; }
    }
}
