/*
 * Wraps an Entity Framework update failure as a domain exception, re-exposing the inner exception
 * typed as DbUpdateException.
 */
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Persistence.Database;

public sealed class UniqueConstraintViolationException(string message, DbUpdateException innerException) : DomainException(message, innerException)
{
    public new DbUpdateException InnerException { get; } = innerException;
}
