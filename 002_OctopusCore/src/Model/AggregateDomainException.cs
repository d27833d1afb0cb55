/*
 * Domain exception that carries a set of messages and an optional title, both fixed when it is
 * constructed.
 */
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Model;

public class AggregateDomainException : DomainException
{
    public AggregateDomainException(string[] messages, string? errorMessageTitle = null)
    {
        Messages = messages;
        ErrorMessageTitle = errorMessageTitle;
    }

    public string[] Messages { get; }
    public string? ErrorMessageTitle { get; }
}
