/*
 * Declares an empty, system-scoped command and the response it is paired with, whose only
 * constructor is protected, so other code cannot create one with new.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Diagnostics.MessageContracts
{
    [MessageContract]
    public class ThrowExceptionCommand : ICommand<ThrowExceptionCommand, ThrowExceptionResponse>,
        ISystemScoped
    {
    }

    [MessageContract]
    public class ThrowExceptionResponse
    {
        protected ThrowExceptionResponse()
        {
        }
    }
}
