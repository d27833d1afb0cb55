/*
 * Requires an SSH key pair account to have a valid username and a private key file that is not
 * null.
 */
using FluentValidation;
using Octopus.Core.Model.Environments.Accounts;

namespace Octopus.Core.Validation
{
    public class SshKeyPairAccountValidator : AbstractValidator<SshKeyPairAccount>, IDocumentValidator<SshKeyPairAccount>
    {
        public SshKeyPairAccountValidator()
        {
            RuleFor(p => p.Username).MustBeAValidName();

            RuleFor(p => p.PrivateKeyFile).NotNull().WithMessage("Please provide the private key file.");
        }
    }
}
