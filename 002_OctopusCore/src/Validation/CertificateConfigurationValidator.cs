/*
 * Rejects a certificate configuration whose thumbprint is null, empty or whitespace, with a fixed
 * message.
 */
using FluentValidation;
using Octopus.Core.Model.Configuration;

namespace Octopus.Core.Validation;

public class CertificateConfigurationValidator : AbstractValidator<CertificateConfiguration>, IDocumentValidator<CertificateConfiguration>
    {
        public CertificateConfigurationValidator()
        {
            RuleFor(p => p.Thumbprint).NotEmpty().WithMessage("The thumbprint must be set.");
        }
    }
