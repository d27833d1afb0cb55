/*
 * System-scoped command asking whether the query string from a login redirect shows that an
 * external login was started. It is answered with a CheckLoginInitiatedResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Authentication.MessageContracts
{
    [MessageContract]
    public class CheckLoginInitiatedCommand : ICommand<CheckLoginInitiatedCommand, CheckLoginInitiatedResponse>, ISystemScoped
    {
        protected CheckLoginInitiatedCommand()
        {
        }
        
        public CheckLoginInitiatedCommand(string encodedQueryString)
        {
            EncodedQueryString = encodedQueryString;
        }

        [Required]
        public string? EncodedQueryString { get; set; }
    }
}
