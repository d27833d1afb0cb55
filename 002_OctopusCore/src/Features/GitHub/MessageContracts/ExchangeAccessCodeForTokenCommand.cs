/*
 * A system-scoped command that carries a single code to exchange for a token. The outcome comes
 * back as a status string and error text.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class ExchangeAccessCodeForTokenCommand : ICommand<ExchangeAccessCodeForTokenCommand, ExchangeAccessCodeForTokenResponse>, ISystemScoped
{
    protected ExchangeAccessCodeForTokenCommand()
    {
    }

    /// <summary>
    /// Code is assigned only here or by subclasses, and the protected constructor leaves it null.
    /// </summary>
    public ExchangeAccessCodeForTokenCommand(string code)
    {
        Code = code;
    }

    [Required]
    public string Code { get; protected set; }
}
