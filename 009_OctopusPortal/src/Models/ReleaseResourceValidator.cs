/*
 * Validation rules for a release version: it must not be empty, must be 1 to 40 characters long
 * and must parse as a NuGet SemanticVersion.
 */
using System;
using FluentValidation;
using NuGet;

namespace Octopus.Portal.Models
{
    public class ReleaseResourceValidator : AbstractValidator<ReleaseResource>
    {
        public ReleaseResourceValidator()
        {
            RuleFor(m => m.Version)
                .NotEmpty()
                .WithMessage("Please enter a version number");

            // For example, a 41-character version fails here even if it would parse.
            RuleFor(m => m.Version)
                .Length(1, 40)
                .WithMessage("The version number is too long. Please enter a shorter version number.");

            RuleFor(m => m.Version)
                .Must(BeAValidSemVer)                
                .WithMessage("Please enter a valid SemVer version number, for example '1.3' or '1.19.310.9000'");
        }

        /// <summary>
        /// Only the parse result counts. The parsed value is thrown away.
        /// </summary>
        private static bool BeAValidSemVer(string version)
        {
            SemanticVersion discard;
            return SemanticVersion.TryParse(version, out discard);
        }
    }
}
