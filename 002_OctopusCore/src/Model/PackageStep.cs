/*
 * Describes a deployment step that installs a NuGet package from a feed onto machines in the
 * destination roles, and turns its settings into step variables. The constructor checks the
 * package and feed ids and sets defaults: config transforms, app-settings updates and IIS website
 * updates on, no custom install directory and no purge. Duplicate builds an independent copy, and
 * ContributeVariables publishes every setting, many of them twice under current and legacy keys.
 */
namespace Octopus.Core.Model
{
    public class PackageStep : Step, ITargetMachines, IPackageStep
    {
        /// <summary>
        /// Backing field for NuGetPackageId, whose setter can also name the step.
        /// </summary>
        string nuGetPackageId;

        public PackageStep(string nuGetPackageId, string feedId)
        {
            Guard.ArgumentNotNullOrEmpty(nuGetPackageId, "nuGetPackageId");
            Guard.ArgumentNotNullOrEmpty(feedId, "feedId");

            NuGetPackageId = nuGetPackageId;
            FeedId = feedId;

            DestinationRoles = new DocumentReferenceCollection();

            CustomInstallationDirectory = string.Empty;
            CustomInstallationDirectoryShouldBePurgedBeforeDeployment = false;

            AutomaticallyRunConfigurationTransformationFiles = true;
            AutomaticallyUpdateAppSettingsAndConnectionStrings = true;
            AdditionalXmlConfigurationTransforms = string.Empty;

            UpdateIisWebsite = true;
            UpdateIisWebsiteName = string.Empty;
        }

        public string NuGetPackageId
        {
            get => nuGetPackageId;
            // Whenever Name is null, empty or whitespace, the package id becomes the step name, so
            // a step built without a name is called after its package, e.g. "MyApp"; an existing
            // name is left as it is.
            set
            {
                nuGetPackageId = value;
                if (string.IsNullOrWhiteSpace(Name))
                    Name = value;
            }
        }

        public string NuGetPackageVersion { get; set; }

        public string FeedId { get; set; }

        public DocumentReferenceCollection DestinationRoles { get; private set; }
        public string CustomInstallationDirectory { get; set; }
        public bool CustomInstallationDirectoryShouldBePurgedBeforeDeployment { get; set; }

        public bool AutomaticallyUpdateAppSettingsAndConnectionStrings { get; set; }

        public bool AutomaticallyRunConfigurationTransformationFiles { get; set; }
        public string AdditionalXmlConfigurationTransforms { get; set; }

        public bool UpdateIisWebsite { get; set; }
        public string UpdateIisWebsiteName { get; set; }

        /// <summary>
        /// The object initializer runs after the constructor, so any Name the constructor took from
        /// the package id is replaced by this step's Name. Id is copied as it is, and
        /// DestinationRoles is cloned so the copy and the original don't share one role collection.
        /// </summary>
        public override Step Duplicate()
        {
            return new PackageStep(NuGetPackageId, FeedId)
            {
                Id = Id,
                Name = Name,
                NuGetPackageVersion = NuGetPackageVersion,
                DestinationRoles = DestinationRoles.Clone(),
                CustomInstallationDirectory = CustomInstallationDirectory,
                CustomInstallationDirectoryShouldBePurgedBeforeDeployment = CustomInstallationDirectoryShouldBePurgedBeforeDeployment,
                AutomaticallyUpdateAppSettingsAndConnectionStrings = AutomaticallyUpdateAppSettingsAndConnectionStrings,
                AutomaticallyRunConfigurationTransformationFiles = AutomaticallyRunConfigurationTransformationFiles,
                AdditionalXmlConfigurationTransforms = AdditionalXmlConfigurationTransforms,
                UpdateIisWebsite = UpdateIisWebsite,
                UpdateIisWebsiteName = UpdateIisWebsiteName
            };
        }

        /// <summary>
        /// Identifies the step by feed and package, e.g. FeedId "feeds-1" and package "MyApp" give
        /// "feeds-1/MyApp".
        /// </summary>
        public override string LogicalId => FeedId + "/" + NuGetPackageId;

        public override void ContributeVariables(Octopus.Shared.Contracts.VariableDictionary variables)
        {
            base.ContributeVariables(variables);

            // A package step always writes the tentacle-deployment flag as the string "True".
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.IsTentacleDeployment, true.ToString());

            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.NuGetPackageId, NuGetPackageId);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.NuGetPackageVersion, NuGetPackageVersion);

            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.AutomaticallyUpdateAppSettingsAndConnectionStrings, AutomaticallyUpdateAppSettingsAndConnectionStrings.ToString());
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.AutomaticallyRunConfigurationTransformationFiles, AutomaticallyRunConfigurationTransformationFiles.ToString());
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.AdditionalXmlConfigurationTransforms, AdditionalXmlConfigurationTransforms);

            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.CustomInstallationDirectory, CustomInstallationDirectory);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.CustomInstallationDirectoryShouldBePurgedBeforeDeployment, CustomInstallationDirectoryShouldBePurgedBeforeDeployment.ToString());

            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.UpdateIisWebsite, UpdateIisWebsite.ToString());
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.UpdateIisWebsiteName, UpdateIisWebsiteName);

            // The legacy keys mirror the settings above, except that the not-a-website flag is the
            // inverse of UpdateIisWebsite, so UpdateIisWebsite set to true writes "False".
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.LegacyNotAWebSite, (!UpdateIisWebsite).ToString());
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.LegacyWebSiteName, UpdateIisWebsiteName);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.LegacyPackageDirectoryPath, CustomInstallationDirectory);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.LegacyPurgePackageDirectoryBeforeCopy, CustomInstallationDirectoryShouldBePurgedBeforeDeployment.ToString());
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.LegacyPackageName, NuGetPackageId);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.LegacyPackageVersion, NuGetPackageVersion);
            // String concatenation treats a null version as empty, so package "MyApp" with no
            // version gives "MyApp.", and with version "1.2.0" gives "MyApp.1.2.0".
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Step.Package.LegacyPackageNameAndVersion, NuGetPackageId + "." + NuGetPackageVersion);
        }
    }
}
