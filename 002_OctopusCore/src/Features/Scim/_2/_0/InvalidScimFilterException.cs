/*
 * Reports a SCIM filter that cannot be handled as a 400 Bad Request with the invalidFilter SCIM
 * error type, optionally wrapping the exception that caused it.
 */
using System;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using static System.Net.HttpStatusCode;

namespace Octopus.Core.Features.Scim._2._0;

internal class InvalidScimFilterException : ScimException
{
    public InvalidScimFilterException(string message) : base(message, BadRequest, ScimErrorType.InvalidFilter)
    {
    }

    public InvalidScimFilterException(string message, Exception innerException) :
        base(message, BadRequest, ScimErrorType.InvalidFilter, innerException)
    {
    }
}
