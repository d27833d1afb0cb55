/*
 * Defines a mediator command with required first and last names and an empty response type.
 * ThrowADomainExceptionCommandHandler ignores both names and always throws, so no response is ever
 * produced.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Errors.MessageContracts
{
    [MessageContract]
    public class ThrowADomainExceptionCommand : ICommand<ThrowADomainExceptionCommand, ThrowADomainExceptionResponse>
    {
        public ThrowADomainExceptionCommand(string firstName, string lastName)
        {
            FirstName = firstName;
            LastName = lastName;
        }

        protected ThrowADomainExceptionCommand()
        {
        }

        [Required] public string FirstName { get; set; }

        [Required] public string LastName { get; set; }
    }

    [MessageContract]
    public class ThrowADomainExceptionResponse
    {
    }
}
