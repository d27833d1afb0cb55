/*
 * Checks a polling Tentacle endpoint: its thumbprint must not be empty, and its URI must be
 * present and start with "poll".
 */
using System;
using FluentValidation;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Shared.Util;

namespace Octopus.Core.Validation
{
    public class PollingTentacleEndpointValidator : AbstractValidator<IPollingTentacleEndpoint>
    {
        public PollingTentacleEndpointValidator()
        {
            RuleFor(p => p.Thumbprint).NotEmpty();

            // The example host in this message is a random 20-character lowercase string. It is
            // built once, in the constructor, so each message from one validator shows the same
            // host.
            RuleFor(p => p.Uri)
                .Must(x => !x.IsNullOrEmpty())
                .WithMessage("Please specify the URI for this polling Tentacle which should look like 'poll://" +
                             RandomStringGenerator.Generate(20).ToLowerInvariant() + "/'");

            // The When condition skips this check for an empty URI, because the rule above already
            // reports it.
            RuleFor(p => p.Uri)
                .Must(x => x.OriginalString.Trim().StartsWith("poll"))
                .When(x => !x.Uri.IsNullOrEmpty())
                .WithMessage("A polling tentacle URI should look like 'poll://" +
                             RandomStringGenerator.Generate(20).ToLowerInvariant() + "/'");
        }
    }
}
