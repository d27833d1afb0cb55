/*
 * A release is checked only for having a channel id, and NotEmpty rejects null or empty values.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Validation
{
    public class ReleaseValidator : AbstractValidator<Release>, IDocumentValidator<Release>
    {
        public ReleaseValidator()
        {
            RuleFor(p => p.ChannelId).NotEmpty();
        }
    }
}
