/*
 * Accepts a Docker feed only when its FeedType is Docker, Azure Container Registry or Google
 * Container Registry; any other type fails, with a message that names only Docker.
 */
using FluentValidation;
using Octopus.Core.Model.Docker;
using Octopus.Core.Packages;

namespace Octopus.Core.Validation
{
    public class DockerFeedValidator : AbstractValidator<DockerFeed>, IDocumentValidator<DockerFeed>
    {
        public DockerFeedValidator()
        {
            RuleFor(p => p.FeedType).Must(p => p switch
            {
                FeedType.Docker => true,
                FeedType.AzureContainerRegistry => true,
                FeedType.GoogleContainerRegistry => true,
                _ => false
            }).WithMessage("DockerFeed should have a FeedType of `Docker`");
        }
    }
}
