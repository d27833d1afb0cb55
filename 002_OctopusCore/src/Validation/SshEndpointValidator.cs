/*
 * Validates an SSH endpoint's host, port, account id and fingerprint, and gives each failing rule
 * its own user-facing message.
 */
using FluentValidation;
using Octopus.Core.Model.Machines.Endpoints;

namespace Octopus.Core.Validation;

public class SshEndpointValidator : AbstractValidator<SshEndpoint>
{
    public SshEndpointValidator()
    {
        // With CascadeMode.Stop an empty host reports only the first message and skips the
        // hostname or IP check.
        RuleFor(p => p.Host)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("Please provide host address.")
            .MustBeAValidHostWithoutProtocolOrPort()
            .WithMessage("Host must be a valid hostname or IP Address");

        RuleFor(p => p.Port)
            .GreaterThan(0)
            .WithMessage("Port must be set (usually 22)");

        // Both account checks share one message, so an empty id and a malformed one read the same
        // to the user.
        RuleFor(p => p.AccountId)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .WithMessage("Please specify an account.")
            .MustBeAValidId(210)
            .WithMessage("Please specify an account.");

        RuleFor(p => p.Fingerprint)
            .NotEmpty()
            .WithMessage("Please provide the fingerprint for this machine.");
    }
}
