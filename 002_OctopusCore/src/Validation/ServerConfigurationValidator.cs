/*
 * Validates server configuration, where ServerUri is optional. The URI check runs only when it
 * holds non-whitespace text, so null, empty or blank passes.
 */
using FluentValidation;
using Octopus.Core.Model.Server;

namespace Octopus.Core.Validation
{
    public class ServerConfigurationValidator : AbstractValidator<ServerConfiguration>, IDocumentValidator<ServerConfiguration>
    {
        public ServerConfigurationValidator()
        {
            When(p => !string.IsNullOrWhiteSpace(p.ServerUri),
                        () => RuleFor(p => p.ServerUri)
                            .MustBeAValidUri());
        }
    }
}
