/*
 * Applies FluentValidation rules to an AWS ECR feed. The feed type must be the ECR type and a
 * region must be present. A whole-object custom rule then adds per-field failures for whichever
 * credential mode is active, unless machine credentials are in use.
 */
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Packages;

namespace Octopus.Core.Validation;

public class AwsElasticContainerRegistryFeedValidator : AbstractValidator<AwsElasticContainerRegistryFeed>, IDocumentValidator<AwsElasticContainerRegistryFeed>
    {
        public AwsElasticContainerRegistryFeedValidator()
        {
            RuleFor(p => p.FeedType)
                .Must(p => p == FeedType.AwsElasticContainerRegistry)
                .WithMessage(
                    "AwsElasticContainerRegistry should have a FeedType of `AwsElasticContainerRegistry`");

            RuleFor(p => p.Region).NotEmpty();
            RuleFor(p => p).Custom((p, context) =>
            {
                // The access-key and OIDC checks are separate ifs, so if both flags are set, both
                // sets of failures can be reported; UseMachineCredentials skips both.
                if (!p.UseMachineCredentials && p.IsAccessKeyAuthenticationEnabled)
                {
                    if (string.IsNullOrEmpty(p.AccessKey))
                    {
                        context.AddFailure(new ValidationFailure("AccessKey", "Should not be empty"));
                    }

                    // The null-conditional makes a null SecretKey count as empty instead of
                    // throwing.
                    if (string.IsNullOrEmpty(p.SecretKey?.Value))
                    {
                        context.AddFailure(new ValidationFailure("SecretKey", "Should not be empty"));
                    }
                }

                if (!p.UseMachineCredentials && p.IsUsingOidcAuthentication)
                {
                    var oidcDetails = p.OidcDetails;
                    // A null OidcDetails adds no failure; only present details with an empty
                    // RoleArn fail.
                    if (oidcDetails != null && string.IsNullOrEmpty(oidcDetails.RoleArn))
                    {
                        context.AddFailure(new ValidationFailure("RoleArn", "'Role Arn' must not be empty. Role ARN is required and must match the Role ARN format 'arn:aws:iam::{sourceAccountId}:role/{roleName}'."));
                    }
                }
            });
        }
    }
