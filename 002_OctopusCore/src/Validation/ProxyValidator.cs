/*
 * Checks a proxy's name, its host without protocol or port, its proxy type and its port.
 */
using FluentValidation;
using Octopus.Core.Model.Machines;

namespace Octopus.Core.Validation
{
    public class ProxyValidator : AbstractValidator<Proxy>, IDocumentValidator<Proxy>
    {
        public ProxyValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName();
            RuleFor(p => p.Host).MustBeAValidHostWithoutProtocolOrPort();

            RuleFor(p => p.ProxyType).NotEmpty()
                .WithMessage("Must have proxy type.");

            // Both ends are included: 1 and 65535 pass, while 0 and 65536 fail.
            RuleFor(p => p.Port).InclusiveBetween(1, 65535);
        }
    }
}
