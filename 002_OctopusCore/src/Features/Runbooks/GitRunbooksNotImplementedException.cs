/*
 * A NotImplementedException subtype, so catches of NotImplementedException also catch it.
 */
using System;

namespace Octopus.Core.Features.Runbooks;

public class GitRunbooksNotImplementedException : NotImplementedException
{
    public GitRunbooksNotImplementedException()
    {
    }

    public GitRunbooksNotImplementedException(string message) : base(message)
    {
    }
}
