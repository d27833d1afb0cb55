/*
 * Carries failures from the GitHub App service, optionally with the service's error code, a
 * message meant for users and the HTTP status. Each of these properties stays null unless the
 * chosen constructor sets it, and only two constructors set the status.
 */
using System;
using System.Net;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppException : Exception
{
    public GitHubAppException(string message) : base(message)
    {
    }

    public GitHubAppException(string message, HttpStatusCode httpStatusCode) : base(message)
    {
        HttpStatusCode = httpStatusCode;
    }

    public GitHubAppException(string message, string errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public GitHubAppException(string message, string errorCode, string userMessage, HttpStatusCode httpStatusCode) : base(message)
    {
        ErrorCode = errorCode;
        UserMessage = userMessage;
        HttpStatusCode = httpStatusCode;
    }

    public string ErrorCode { get; }
    public string UserMessage { get; }
    public HttpStatusCode? HttpStatusCode { get; }
}
