/*
 * Checks the SSH account's username with the shared name rule and requires a private key file; the
 * passphrase is not checked.
 */
using FluentValidation;
using Octopus.Core.Validation;

namespace Octopus.Core.Accounts;

internal class SshKeyPairAccountValidator : AbstractValidator<SshKeyPairAccountDetails>
{
    public SshKeyPairAccountValidator()
    {
        RuleFor(p => p.Username)
            .MustBeAValidName();
        
        RuleFor(p => p.PrivateKeyFile).NotNull().WithMessage("Please provide the private key file.");
    }
}
