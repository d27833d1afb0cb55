/*
 * Describes a deployment step that pushes a NuGet package to a cloud service, holding the package,
 * feed, subscription, storage, slot, swap and instance-count settings. Duplicate builds a
 * field-by-field copy. ContributeVariables publishes the settings as named variables after the
 * base step's id, logical id and name, followed by the legacy package variables.
 */
using Octopus.Shared.Contracts;

namespace Octopus.Core.Model
{
    public class AzureCloudServicePackageStep : Step, IPackageStep, ITargetEnvironments
    {
        public AzureCloudServicePackageStep()
        {
            // New steps start with an empty environment collection, so Environments is not null on
            // a freshly constructed instance.
            Environments = new DocumentReferenceCollection();
        }

        public string SubscriptionId { get; set; }
        public string StorageAccountName { get; set; }
        public string CloudServiceName { get; set; }
        public string Slot { get; set; }
        public bool SwapIfPossible { get; set; }
        public bool UseCurrentInstanceCount { get; set; }
        public string NuGetPackageId { get; set; }
        public string NuGetPackageVersion { get; set; }
        public string FeedId { get; set; }

        /// <summary>
        /// LogicalId is the GUID Id, so renaming the step leaves it unchanged, and because
        /// Duplicate copies Id the copy shares it.
        /// </summary>
        public override string LogicalId
        {
            get { return Id; }
        }

        public DocumentReferenceCollection Environments { get; private set; }

        /// <summary>
        /// Environments goes through Clone while the other fields are assigned directly; the
        /// private setter can still be used here because the initializer runs inside this class.
        /// </summary>
        public override Step Duplicate()
        {
            return new AzureCloudServicePackageStep
            {
                Id = Id,
                SubscriptionId = SubscriptionId,
                Environments = Environments.Clone(),
                FeedId = FeedId,
                StorageAccountName = StorageAccountName,
                CloudServiceName = CloudServiceName,
                Slot = Slot,
                Name = Name,
                NuGetPackageId = NuGetPackageId,
                NuGetPackageVersion = NuGetPackageVersion,
                SwapIfPossible = SwapIfPossible,
                UseCurrentInstanceCount = UseCurrentInstanceCount
            };
        }

        public override void ContributeVariables(VariableDictionary variables)
        {
            // Calling the base first sets the Id, LogicalId and Name variables before the
            // step-specific ones.
            base.ContributeVariables(variables);

            variables.Set(SpecialVariables.Step.IsAzureDeployment, true.ToString());
            variables.Set(SpecialVariables.Step.Package.NuGetPackageId, NuGetPackageId);
            variables.Set(SpecialVariables.Step.Package.NuGetPackageVersion, NuGetPackageVersion);
            variables.Set(SpecialVariables.Step.Azure.CloudServiceName, CloudServiceName);
            variables.Set(SpecialVariables.Step.Azure.Slot, Slot);
            variables.Set(SpecialVariables.Step.Azure.StorageAccountName, StorageAccountName);
            variables.Set(SpecialVariables.Step.Azure.SubscriptionId, SubscriptionId);
            // Booleans are stored via bool.ToString, giving "True" or "False".
            variables.Set(SpecialVariables.Step.Azure.SwapIfPossible, SwapIfPossible.ToString());
            variables.Set(SpecialVariables.Step.Azure.UseCurrentInstanceCount, UseCurrentInstanceCount.ToString());

            // Legacy Octopack variables
            variables.Set(SpecialVariables.Step.Package.LegacyPackageName, NuGetPackageId);
            variables.Set(SpecialVariables.Step.Package.LegacyPackageVersion, NuGetPackageVersion);
            // The combined value joins id and version with a dot, so MyApp and 1.2.0 give
            // "MyApp.1.2.0"; a null id or version contributes an empty string.
            variables.Set(SpecialVariables.Step.Package.LegacyPackageNameAndVersion, NuGetPackageId + "." + NuGetPackageVersion);

        }
    }
}
