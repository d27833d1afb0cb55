/*
 * Validates a listening Tentacle endpoint: a thumbprint is required, and the URI must be present
 * and start with https.
 */
using FluentValidation;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Shared.Util;

namespace Octopus.Core.Validation
{
    public class ListeningTentacleEndpointValidator : AbstractValidator<IListeningTentacleEndpoint>
    {
        public ListeningTentacleEndpointValidator()
        {
            RuleFor(p => p.Thumbprint).NotEmpty();
            RuleFor(p => p.Uri)
                .Must(x => !x.IsNullOrEmpty())
                .WithMessage(
                    "Please specify the URI for this listening Tentacle which should look like 'https://hostname:10933/'");
            // Guarded so that an empty URI reports only the earlier message; leading spaces are
            // trimmed, but the match is case-sensitive, so HTTPS fails.
            RuleFor(p => p.Uri)
                .Must(x => x.OriginalString.Trim().StartsWith("https"))
                .When(x => !x.Uri.IsNullOrEmpty())
                .WithMessage(
                    "A listening tentacle URI should look like 'https://hostname:10933/'");
        }
    }
}
