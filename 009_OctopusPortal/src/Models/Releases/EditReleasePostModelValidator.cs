/*
 * Validates a submitted release edit against the RavenDB session. It checks the version text and
 * parses it as a NuGet semantic version. It rejects a version already used by another release of
 * the same project, and it needs a non-blank package version for each package step. Both database
 * checks find the project by the model's Slug. When a release is being edited, its saved steps are
 * used instead of the project's current ones.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using NuGet;
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Portal.Models.Releases
{
    public class EditReleasePostModelValidator : AbstractValidator<EditReleaseViewModel>
    {
        readonly IDocumentSession session;

        public EditReleasePostModelValidator(IDocumentSession session)
        {
            this.session = session;

            RuleFor(m => m.Version).NotEmpty().WithMessage("Please enter a version number");
            RuleFor(m => m.Version).Length(1, 40).WithMessage("The version number is too long. Please enter a shorter version number.");
            RuleFor(m => m.Version).Must(BeAValidSemVer).WithMessage("Please enter a valid version number, for example '1.3' or '1.19.310.9000'");
            // The {0} placeholder is filled with the posted Version.
            RuleFor(m => m.Version).Must(NotBeInUse).WithMessage("A release named version '{0}' already exists. Please enter a different version number.", e => e.Version);
    		RuleFor(m => m.PackageVersions).NotNull().WithMessage("A release should contain at least one package with a valid selected version.");
            RuleFor(m => m.PackageVersions).Must(ContainAnEntryForEveryStep).WithMessage("One or more of the steps in this release do not have a package version selected. Please select a version for every package step. If the NuGet feed no longer contains any packages for a step, you will need to delete the step from the project.");
	        RuleFor(m => m.ReleaseNotes).Length(0, 10000).WithMessage("Release notes must be less than 10,000 characters.");
        }

        static bool BeAValidSemVer(string version)
        {
            SemanticVersion parsed;
            return SemanticVersion.TryParse(version, out parsed);
        }

        /// <summary>
        /// Excluding the edited release by Id lets an unchanged version be saved again. Single
        /// throws unless exactly one project has the Slug.
        /// </summary>
        bool NotBeInUse(EditReleasePostModel model, string version)
        {
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);
            return session.Query<Release>().Count(r => r.Id != model.Id && r.ProjectId == project.Id && r.Version == version) == 0;
        }

        /// <summary>
        /// A step passes only when its id is present and its value is not blank. Example: package
        /// steps A and B with selected {A: "1.0", B: " "} leave B failing, so the count is 1 and
        /// the result is false.
        /// </summary>
        bool ContainAnEntryForEveryStep(EditReleasePostModel model, IDictionary<string, string> selected)
        {
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);
            var release = model.IsExisting ? session.Load<Release>(model.Id) : null;
            var steps = release == null ? project.Steps : release.Steps;
            return steps.OfType<PackageStep>().Select(x => x).Where(x => !selected.ContainsKey(x.Id) || string.IsNullOrWhiteSpace(selected[x.Id])).Distinct().ToList().Count == 0;
        }
    }
}
