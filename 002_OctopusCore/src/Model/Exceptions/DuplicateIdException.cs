/*
 * Domain exception for a duplicate identifier that can carry a title for the error message
 * alongside the message text.
 */
using System;

namespace Octopus.Core.Model.Exceptions
{
    public class DuplicateIdException : DomainException
    {
        public DuplicateIdException()
        {
        }

        public DuplicateIdException(string message, string? errorMessageTitle = null) : base(message)
        {
            // The title is null when none is passed; the other constructors never set it.
            ErrorMessageTitle = errorMessageTitle;
        }

        public DuplicateIdException(string message, Exception inner) : base(message, inner)
        {
        }

        public string? ErrorMessageTitle { get; }
    }
}
