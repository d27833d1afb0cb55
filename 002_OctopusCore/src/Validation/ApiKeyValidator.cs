/*
 * Accepts an ApiKey only when its ApiKeyHashed value is not empty.
 */
using System.Resources;
using FluentValidation;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Validation;

public class ApiKeyValidator :
    AbstractValidator<ApiKey>,
    IDocumentValidator<ApiKey>
{
    public ApiKeyValidator()
    {
        RuleFor(p => p.ApiKeyHashed).NotEmpty()
            .WithMessage("ApiKeyHashed property must be set.");
    }
}
