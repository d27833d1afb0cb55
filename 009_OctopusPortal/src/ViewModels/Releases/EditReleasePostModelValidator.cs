/*
 * Validates an EditReleaseViewModel, combining format checks on the version and notes with checks
 * that query the RavenDB session given to the constructor. NotBeInUse and
 * ContainAnEntryForEveryStep each look up the project by the model's Slug with Single, so Slug
 * must match exactly one project or the query throws.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Shared.Startup;
using Raven.Client;
using FluentValidation;

namespace Octopus.Portal.ViewModels.Releases {
    public class EditReleasePostModelValidator : AbstractValidator<EditReleaseViewModel> {
        private readonly IDocumentSession session;

        public EditReleasePostModelValidator(IDocumentSession session)
        {
            this.session = session;
            RuleFor(m => m.Version).NotEmpty().WithMessage("Please enter a version number"); ;
            // An empty version fails both this rule and NotEmpty.
            RuleFor(m => m.Version).Length(1, 40).WithMessage("The version number is too long. Please enter a shorter version number.");
            RuleFor(m => m.Version).Must(BeAValidSemVer).WithMessage("Please enter a valid version number, for example '1.3' or '1.19.310.9000'");
            // The {0} placeholder is filled from the model's Version.
            RuleFor(m => m.Version).Must(NotBeInUse).WithMessage("A release named version '{0}' already exists. Please enter a different version number.", e => e.Version);

            RuleFor(m => m.PackageVersions).Must(ContainAnEntryForEveryStep).WithMessage("One or more of the steps in this release do not have a package version selected. " +
                                                                                "Please select a version for every package step. If the NuGet feed no longer contains any packages for a step, you will need to delete the step from the project.");
            RuleFor(m => m.ReleaseNotes).Length(0, 10000).WithMessage("Release notes must be less than 10,000 characters.");
        }

        static bool BeAValidSemVer(string version) {
            NuGet.SemanticVersion ver;
            return NuGet.SemanticVersion.TryParse(version, out ver);
        }

        /// <summary>
        /// Counts releases in the same project with this version, leaving out the release's own Id,
        /// so re-saving release '1.2' under its own Id passes while a second release named '1.2'
        /// fails.
        /// </summary>
        bool NotBeInUse(EditReleasePostModel model, string version) {
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);
            return session.Query<Release>().Count(r => r.Id != model.Id && r.ProjectId == project.Id && r.Version == version) == 0;
        }

        /// <summary>
        /// An existing release is checked against its own saved steps, a new one against the
        /// project's current steps.
        /// </summary>
        bool ContainAnEntryForEveryStep(EditReleasePostModel model, IDictionary<string, string> selected) {

            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);
            var release = model.IsExisting ? session.Load<Release>(model.Id) : null;
            var steps = (release == null ? project.Steps : release.Steps);
            // Keeps each package step that has no entry or a blank version; any step left fails
            // the rule. For steps A and B with selected {A: '1.0', B: ''}, B remains and
            // validation fails.
            var packageSteps = steps.OfType<IPackageStep>().Select(x => x).Where(x => !selected.ContainsKey(x.Id) || string.IsNullOrWhiteSpace(selected[x.Id])).Distinct().ToList();
            return packageSteps.Count == 0;
        }
    }
}
