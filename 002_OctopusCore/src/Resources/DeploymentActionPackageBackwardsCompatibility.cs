/*
 * Keeps a step's primary package reference and its older flat properties (package id, feed id,
 * download-on-tentacle flag, and the deploy-release project id) in agreement. Each public entry
 * point wraps a resource or model action in an adapter exposing packages and properties through
 * one interface, then passes it to a Polyfill method. That method decides whether a primary
 * package should exist. If so, it creates one when missing and reconciles each property through a
 * descriptor object; if not, it drops the package and the legacy keys. Reconciliation compares the
 * modified action against the original to find which side changed, and writes the chosen value
 * back to both places.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Variables;
using Octopus.Variables.Special;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources
{

    /// <summary>
    /// Stateless holder of static entry points and shared descriptor instances. Each legacy
    /// property has two descriptors, one for the resource shape and one for the model shape, built
    /// from the same key, getter and setter.
    /// </summary>
    public class DeploymentActionPackageBackwardsCompatibility
    {
        /// <summary>
        /// Id given to a primary package created by the two model overloads that pass no original;
        /// the other entry points create it with an empty id instead.
        /// </summary>
        public static readonly PackageReferenceIdOrName MigratedPrimaryPackageKnownId = Guid.Empty.ToString().ToPackageReferenceIdOrName();
        /// <summary>
        /// Maps the legacy PackageId property directly onto the primary package's PackageId with no
        /// conversion in either direction.
        /// </summary>
        static readonly PolyfilledResourcePackageProperty PackageIdPolyfillFromResource = new PolyfilledResourcePackageProperty(
            SpecialVariables.Action.Package.PackageId,
            pkg => pkg.PackageId,
            (pkg, x) => pkg.PackageId = x);

        static readonly PolyfilledModelPackageProperty PackageIdPolyfillFromModel = new PolyfilledModelPackageProperty(
            SpecialVariables.Action.Package.PackageId,
            pkg => pkg.PackageId,
            (pkg, x) => pkg.PackageId = x);

        /// <summary>
        /// The getter uses a null-conditional read, so a package with no feed yields null rather
        /// than throwing; the setter turns the chosen string back into a feed id-or-name.
        /// </summary>
        static readonly PolyfilledResourcePackageProperty FeedIdPolyfillFromResource = new PolyfilledResourcePackageProperty(
            SpecialVariables.Action.Package.FeedId,
            pkg => pkg.FeedIdOrName?.Value,
            (pkg, x) => pkg.FeedIdOrName = x.ToFeedIdOrName());

        static readonly PolyfilledModelPackageProperty FeedIdPolyfillFromModel = new PolyfilledModelPackageProperty(
            SpecialVariables.Action.Package.FeedId,
            pkg => pkg.FeedIdOrName?.Value,
            (pkg, x) => pkg.FeedIdOrName = x.ToFeedIdOrName());

        /// <summary>
        /// The legacy property holds "True"/"False" text while the package holds a location name,
        /// so both converters are supplied: legacy-to-new on read, new-to-legacy when writing the
        /// property back.
        /// </summary>
        static readonly PolyfilledResourcePackageProperty AcquisitionLocationPolyfillFromResource = new PolyfilledResourcePackageProperty(
            SpecialVariables.Action.Package.ShouldDownloadOnTentacle,
            pkg => pkg.AcquisitionLocation,
            (pkg, x) => pkg.AcquisitionLocation = x,
            ConvertDownloadOnTentacleToAcquisitionLocation,
            ConvertAcquisitionLocationToDownloadOnTentacle);

        static readonly PolyfilledModelPackageProperty AcquisitionLocationPolyfillFromModel = new PolyfilledModelPackageProperty(
            SpecialVariables.Action.Package.ShouldDownloadOnTentacle,
            pkg => pkg.AcquisitionLocation,
            (pkg, x) => pkg.AcquisitionLocation = x,
            ConvertDownloadOnTentacleToAcquisitionLocation,
            ConvertAcquisitionLocationToDownloadOnTentacle);

        /// <summary>
        /// For deploy-release steps the target project id is stored in the primary package's
        /// PackageId, paired with the deploy-release ProjectId legacy key instead of the package id
        /// key.
        /// </summary>
        static readonly PolyfilledResourcePackageProperty DeployReleaseProjectIdPolyfillFromResource = new PolyfilledResourcePackageProperty(
            SpecialVariables.Action.DeployRelease.ProjectId,
            pkg => pkg.PackageId,
            (pkg, x) => pkg.PackageId = x);

        static readonly PolyfilledModelPackageProperty DeployReleaseProjectIdPolyfillFromModel = new PolyfilledModelPackageProperty(
            SpecialVariables.Action.DeployRelease.ProjectId,
            pkg => pkg.PackageId,
            (pkg, x) => pkg.PackageId = x);

        /// <summary>
        /// Passes sanitizePackages into the fromLegacyClient slot of PolyfillFromResource, so a
        /// request that arrived with no packages collection is reconciled as if from a legacy
        /// client: the legacy properties win outright and the package reference is ignored.
        /// </summary>
        public static void PolyfillPackagesFromResource(IDocumentStore<Feed, string> feedDocumentStore, DeploymentActionResource modified, [AllowNull] Core.Model.Projects.DeploymentAction original)
        {
            // Only the original's StepPackageVersion is checked; when it is set the modified
            // resource is returned untouched, packages included.
            if (original?.StepPackageVersion != null)
            {
                return;
            }

            var sanitizePackages = false;
            if (modified.Packages == null)
            {
                sanitizePackages = true;
                modified.Packages = new PackageReferenceCollectionResource();
            }

            // A null original is allowed all the way down; GetModifiedValue then treats the
            // original property and original package value as null.
            var originalAsHavePackagesAndProperties = original != null
                ? new ModelPackagesAndProperties(original.Packages, original.Properties)
                : null;
            PolyfillFromResource(feedDocumentStore, modified.ActionType, new ResourcePackagesAndProperties(modified.Packages, modified.Properties), originalAsHavePackagesAndProperties, sanitizePackages);
        }

        /// <summary>
        /// Model-to-model comparison; original is dereferenced here, so it must not be null. The
        /// project feed is already known and is just captured in the lambda.
        /// </summary>
        public static void PolyfillPackages(Core.Model.Feeds.OctopusProjectFeed projectFeed, Core.Model.Projects.IActionTemplate modified,
            Core.Model.Projects.IActionTemplate original)
        {
            Polyfill(() => projectFeed, modified.ActionType,
                new ModelPackagesAndProperties(modified.Packages, modified.Properties),
                new ModelPackagesAndProperties(original.Packages, original.Properties));
        }

        /// <summary>
        /// Reconciles one action with no original to compare against, so an existing package value
        /// survives when no legacy property is set, and a newly created primary package gets
        /// MigratedPrimaryPackageKnownId.
        /// </summary>
        public static void PolyfillPackages(
            Core.Model.Feeds.OctopusProjectFeed projectFeed,
            Core.Model.Projects.DeploymentAction deploymentAction)
        {
            if (deploymentAction?.StepPackageVersion != null)
            {
                return;
            }

            Polyfill(
                () => projectFeed,
                deploymentAction.ActionType,
                new ModelPackagesAndProperties(deploymentAction.Packages, deploymentAction.Properties),
                null,
                fromLegacyClient: false,
                knownId: MigratedPrimaryPackageKnownId);
        }

        /// <summary>
        /// Same no-original path as the DeploymentAction overload, but with no StepPackageVersion
        /// check.
        /// </summary>
        public static void PolyfillPackages(Core.Model.Feeds.OctopusProjectFeed projectFeed,
             Core.Model.Projects.IActionTemplate actionTemplate)
        {
            Polyfill(() => projectFeed, actionTemplate.ActionType,
                new ModelPackagesAndProperties(actionTemplate.Packages, actionTemplate.Properties),
                null,
                fromLegacyClient: false,
                knownId: MigratedPrimaryPackageKnownId);
        }


        /// <summary>
        /// Resource counterpart of PolyfillPackagesFromResource without the StepPackageVersion
        /// check; original defaults to null, giving the no-original reconciliation rules.
        /// </summary>
        public static void PolyfillPackages(IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            ActionTemplateResource modified,
            Core.Model.Projects.IActionTemplate original = null)
        {
            var sanitizePackages = false;
            if (modified.Packages == null)
            {
                sanitizePackages = true;
                modified.Packages = new PackageReferenceCollectionResource();
            }

            var originalAsHavePackagesAndProperties = original != null
                ? new ModelPackagesAndProperties(original.Packages, original.Properties)
                : null;
            PolyfillFromResource(feedDocumentStore, modified.ActionType, new ResourcePackagesAndProperties(modified.Packages, modified.Properties),
                originalAsHavePackagesAndProperties, sanitizePackages);
        }

        /// <summary>
        /// Model template compared against a DeploymentAction original; the feed store overload is
        /// used so the project feed is only looked up if a deploy-release step needs it.
        /// </summary>
        public static void PolyfillPackages(IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            Core.Model.Projects.IActionTemplate modified,
            Core.Model.Projects.DeploymentAction original)
        {
            var originalAsHavePackagesAndProperties = original != null
                ? new ModelPackagesAndProperties(original.Packages, original.Properties)
                : null;
            Polyfill(feedDocumentStore, modified.ActionType,
                new ModelPackagesAndProperties(modified.Packages, modified.Properties),
                originalAsHavePackagesAndProperties);
        }

        /// <summary>
        /// The feed query is wrapped in a lambda so the store is only hit when a deploy-release
        /// step reaches the feed assignment. It runs through AsUserWithAllPermissions, and First()
        /// throws if no OctopusProject feed exists.
        /// </summary>
        static void PolyfillFromResource(IReadOnlyDocumentStore<Feed, string> feedDocumentStore, string actionType, IHavePackagesAndProperties<PackageReferenceCollectionResource> modified, IHavePackagesAndProperties<PackageReferenceCollection> original, bool fromLegacyClient = false, PackageReferenceIdOrName knownId = null)
        {
            Polyfill(() => (Core.Model.Feeds.OctopusProjectFeed)feedDocumentStore.AsUserWithAllPermissions().Query().Where(f => f.FeedType == FeedType.OctopusProject).First(), actionType, modified, original, fromLegacyClient, knownId);
        }

        /// <summary>
        /// Model-shaped twin of PolyfillFromResource with the same lazy feed lookup.
        /// </summary>
        static void Polyfill(IReadOnlyDocumentStore<Feed, string> feedDocumentStore, string actionType, IHavePackagesAndProperties<PackageReferenceCollection> modified, IHavePackagesAndProperties<PackageReferenceCollection> original, bool fromLegacyClient = false, PackageReferenceIdOrName knownId = null)
        {
            Polyfill(() => (Core.Model.Feeds.OctopusProjectFeed)feedDocumentStore.AsUserWithAllPermissions().Query().Where(f => f.FeedType == FeedType.OctopusProject).First(), actionType, modified, original, fromLegacyClient, knownId);
        }

        /// <summary>
        /// Passed as preferNewValue to the acquisition location descriptor only; for these two step
        /// types the package reference's location beats the legacy flag when both differ from the
        /// original.
        /// </summary>
        static bool ShouldPreferNewAcquisitionLocation(string actionType) =>
            actionType == "Octopus.AzureAppService" ||
            actionType == SpecialVariables.Action.Script.ActionTypeName; // Script steps might have their package Id already set because a ScriptFile package is generated. New AcquisitionLocation should take precedence

        /// <summary>
        /// Resource-shaped reconciliation. The primary package is kept or created when the
        /// legacy-or-package id resolves to a non-empty string, or when the primary package carries
        /// a PackageParameterName property. Otherwise the primary package is removed unless
        /// deferred, and the legacy keys are stripped.
        /// </summary>
        static void Polyfill(Func<Core.Model.Feeds.OctopusProjectFeed> getOctopusProjectFeed, string actionType, IHavePackagesAndProperties<PackageReferenceCollectionResource> modified, IHavePackagesAndProperties<PackageReferenceCollection> original, bool fromLegacyClient = false, PackageReferenceIdOrName knownId = null)
        {
            var isDeployReleaseAction = actionType == SpecialVariables.Action.DeployRelease.ActionTypeName;

            // Computes the id without writing it. Example with no original, legacy PackageId "web"
            // and no primary package: the property differs from null, so ModifiedValue("web",
            // null, null) returns "web" and the package is needed.
            var packageReferenceHasValueFromLegacyProperty = !string.IsNullOrEmpty(isDeployReleaseAction
                ? DeployReleaseProjectIdPolyfillFromResource.GetModifiedValue(modified, original, fromLegacyClient)
                : PackageIdPolyfillFromResource.GetModifiedValue(modified, original, fromLegacyClient));

            // If there is a PackageParameter set, we need to create the package, even if there's no PackageId supplied.
            // The package Id will be supplied as a Project ID from a variable at runtime
            var hasPackageParameter = modified.Packages.HasPrimaryPackage && modified.Packages.PrimaryPackage.Properties.TryGetValue(SpecialVariables.Action.Package.PackageParameterName, out _);

            if (packageReferenceHasValueFromLegacyProperty || hasPackageParameter)
            {
                // Created before any descriptor runs because each descriptor's Polyfill writes
                // straight into PrimaryPackage.
                if (!modified.Packages.HasPrimaryPackage)
                {
                    modified.Packages.Add(new PackageReferenceResource(knownId is not null ? knownId.Value : string.Empty));
                }

                // The order matters: the package id is written first, so the feed and acquisition
                // descriptors then see a non-empty PackageId and take the package reference's
                // value into account instead of treating it as null.
                if (!isDeployReleaseAction)
                {
                    PackageIdPolyfillFromResource.Polyfill(modified, original, fromLegacyClient);
                    FeedIdPolyfillFromResource.Polyfill(modified, original, fromLegacyClient);

                    var preferNewAcquisitionLocation = ShouldPreferNewAcquisitionLocation(actionType);
                    AcquisitionLocationPolyfillFromResource.Polyfill(modified, original, fromLegacyClient, preferNewAcquisitionLocation);

                    // Returning here keeps non-deploy-release steps out of the forced feed and
                    // acquisition settings below.
                    return;
                }

                // Writes the project id into PackageId and back into the legacy ProjectId key;
                // feed and acquisition location are then set outright rather than reconciled, and
                // their legacy keys are not written.
                DeployReleaseProjectIdPolyfillFromResource.Polyfill(modified, original, fromLegacyClient);

                // Currently, all Deploy Release steps explicitly set the feed to OctopusProject, rather than rely on it as a default
                // Some older databases ended up with the deploy step actually set to External
                modified.Packages.PrimaryPackage.FeedIdOrName = getOctopusProjectFeed().Id.ToFeedIdOrName();
                // A deploy-release package is never fetched, so its acquisition location is pinned
                // to NotAcquired whatever it was before.
                modified.Packages.PrimaryPackage.AcquisitionLocation = PackageAcquisitionLocationResource.NotAcquired.Value;
            }
            else
            {
                // Deferred packages are kept even with no id or parameter; any other primary
                // package is dropped so no empty reference lingers.
                if (modified.Packages.HasPrimaryPackage && modified.Packages.PrimaryPackage.GetSelectionMode() != PackageSelectionMode.Deferred)
                {
                    modified.Packages.Remove(modified.Packages.PrimaryPackage);
                }

                // All three package legacy keys are removed whether or not a primary package
                // existed, so stale values cannot feed a later reconciliation.
                modified.RemoveProperty(SpecialVariables.Action.Package.PackageId);
                modified.RemoveProperty(SpecialVariables.Action.Package.FeedId);
                modified.RemoveProperty(SpecialVariables.Action.Package.ShouldDownloadOnTentacle);
            }
        }

        /// <summary>
        /// Model-shaped copy of the resource Polyfill above, using the model descriptors and
        /// PackageReference; the branching, ordering and deploy-release overrides are the same.
        /// </summary>
        static void Polyfill(Func<Core.Model.Feeds.OctopusProjectFeed> getOctopusProjectFeed, string actionType, IHavePackagesAndProperties<PackageReferenceCollection> modified, IHavePackagesAndProperties<PackageReferenceCollection> original, bool fromLegacyClient = false, PackageReferenceIdOrName knownId = null)
        {
            var isDeployReleaseAction = actionType == SpecialVariables.Action.DeployRelease.ActionTypeName;

            var packageReferenceHasValueFromLegacyProperty = !string.IsNullOrEmpty(isDeployReleaseAction
                ? DeployReleaseProjectIdPolyfillFromModel.GetModifiedValue(modified, original, fromLegacyClient)
                : PackageIdPolyfillFromModel.GetModifiedValue(modified, original, fromLegacyClient));

            // If there is a PackageParameter set, we need to create the package, even if there's no PackageId supplied.
            // The package Id will be supplied as a Project ID from a variable at runtime
            var hasPackageParameter = modified.Packages.HasPrimaryPackage && modified.Packages.PrimaryPackage.Properties.TryGetValue(SpecialVariables.Action.Package.PackageParameterName, out _);

            if (packageReferenceHasValueFromLegacyProperty || hasPackageParameter)
            {
                if (!modified.Packages.HasPrimaryPackage)
                {
                    // Falls back to an empty id when no knownId was supplied, as the model
                    // overloads with an original do.
                    modified.Packages.Add(new PackageReference(knownId is not null ? knownId.Value : string.Empty));
                }

                if (!isDeployReleaseAction)
                {
                    PackageIdPolyfillFromModel.Polyfill(modified, original, fromLegacyClient);
                    FeedIdPolyfillFromModel.Polyfill(modified, original, fromLegacyClient);

                    // The model path gives this preference to the same step types as the resource
                    // path, so the package reference wins when both sides changed.
                    var preferNewAcquisitionLocation = ShouldPreferNewAcquisitionLocation(actionType);
                    AcquisitionLocationPolyfillFromModel.Polyfill(modified, original, fromLegacyClient, preferNewAcquisitionLocation);

                    return;
                }

                // As on the resource path, only the project id is reconciled; feed and acquisition
                // are overwritten on the next lines.
                DeployReleaseProjectIdPolyfillFromModel.Polyfill(modified, original, fromLegacyClient);

                // Currently, all Deploy Release steps explicitly set the feed to OctopusProject, rather than rely on it as a default
                // Some older databases ended up with the deploy step actually set to External
                modified.Packages.PrimaryPackage.FeedIdOrName = getOctopusProjectFeed().Id.ToFeedIdOrName();
                modified.Packages.PrimaryPackage.AcquisitionLocation = PackageAcquisitionLocationResource.NotAcquired.Value;
            }
            else
            {
                // Same rule as the resource path: only a non-deferred primary package is removed.
                if (modified.Packages.HasPrimaryPackage && modified.Packages.PrimaryPackage.GetSelectionMode() != PackageSelectionMode.Deferred)
                {
                    modified.Packages.Remove(modified.Packages.PrimaryPackage);
                }

                modified.RemoveProperty(SpecialVariables.Action.Package.PackageId);
                modified.RemoveProperty(SpecialVariables.Action.Package.FeedId);
                modified.RemoveProperty(SpecialVariables.Action.Package.ShouldDownloadOnTentacle);
            }
        }

        /// <summary>
        /// Returns whichever of a and b moved away from original, giving a precedence when both
        /// moved. Example: a "Server", b "ExecutionTarget", original "Server" returns
        /// "ExecutionTarget"; with a "ExecutionTarget" and b "Server" it returns a.
        /// </summary>
        static string ModifiedValue(string a, string b, string original)
        {
            if (Equalish(a, original))
            {
                return b;
            }

            return a;
        }

        /// <summary>
        /// Null and empty compare equal, and case is ignored, so "Feeds-1" and "feeds-1" count as
        /// the same value.
        /// </summary>
        static bool Equalish(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank and "False" map to Server and "True" to ExecutionTarget. The match is
        /// case-sensitive, so "true" or any value already in the new form passes through unchanged.
        /// </summary>
        public static string ConvertDownloadOnTentacleToAcquisitionLocation(string shouldDownloadOnTentacle)
        {
            if (string.IsNullOrWhiteSpace(shouldDownloadOnTentacle))
                return PackageAcquisitionLocationResource.Server.Value;

            switch (shouldDownloadOnTentacle)
            {
                case "False":
                    return PackageAcquisitionLocationResource.Server.Value;
                case "True":
                    return PackageAcquisitionLocationResource.ExecutionTarget.Value;
                default:
                    return shouldDownloadOnTentacle;
            }
        }

        /// <summary>
        /// Blank becomes "False". Parsing ignores case, so "executiontarget" gives "True"; text
        /// that does not parse, or parses to a member not listed in the switch, is returned as
        /// given.
        /// </summary>
        static string ConvertAcquisitionLocationToDownloadOnTentacle(string acquisitionLocation)
        {
            if (string.IsNullOrWhiteSpace(acquisitionLocation))
            {
                return "False";
            }

            if (Enum.TryParse<PackageAcquisitionLocation>(acquisitionLocation, true, out var parsedLocation))
            {
                switch (parsedLocation)
                {
                    case PackageAcquisitionLocation.ExecutionTarget:
                        return "True";
                    case PackageAcquisitionLocation.Server:
                    case PackageAcquisitionLocation.NotAcquired: // NotAcquired maps to "False" in the old format
                        return "False";
                }
            }

            return acquisitionLocation;
        }

        /// <summary>
        /// Binds one legacy property key to one package reference property for resource-shaped
        /// actions. convertLegacyToNew is applied to the modified legacy value when it is read, and
        /// convertNewToLegacy to the chosen value when it is written back; with no converters the
        /// value passes unchanged.
        /// </summary>
        class PolyfilledResourcePackageProperty
        {
            readonly string legacyPropertyKey;
            readonly Func<PackageReferenceResource, string> getPackageReferenceProperty;
            readonly Action<PackageReferenceResource, string> setPackageReferenceProperty;
            readonly Func<string, string>? convertLegacyToNew;
            readonly Func<string, string>? convertNewToLegacy;

            public PolyfilledResourcePackageProperty(
                string legacyPropertyKey,
                Func<PackageReferenceResource, string> getPackageReferenceProperty,
                Action<PackageReferenceResource, string> setPackageReferenceProperty,
                Func<string, string>? convertLegacyToNew = null,
                Func<string, string>? convertNewToLegacy = null)
            {
                this.legacyPropertyKey = legacyPropertyKey;
                this.getPackageReferenceProperty = getPackageReferenceProperty;
                this.setPackageReferenceProperty = setPackageReferenceProperty;
                this.convertLegacyToNew = convertLegacyToNew;
                this.convertNewToLegacy = convertNewToLegacy;
            }

            /// <summary>
            /// Requires modified.Packages.PrimaryPackage to exist, which the callers ensure before
            /// calling. The chosen value, in the package's form, goes to the package and, converted
            /// back, to the legacy key.
            /// </summary>
            public void Polyfill(IHavePackagesAndProperties<PackageReferenceCollectionResource> modified, IHavePackagesAndProperties<PackageReferenceCollection> original, bool fromLegacyClient, bool preferNewValue = false)
            {
                var modifiedValue = GetModifiedValue(modified, original, fromLegacyClient, preferNewValue);
                setPackageReferenceProperty(modified.Packages.PrimaryPackage, modifiedValue);

                // The legacy key is written even when the chosen value is null; the resource
                // adapter then stores a property value wrapping null instead of removing the key.
                modified[legacyPropertyKey] = convertNewToLegacy != null ? convertNewToLegacy(modifiedValue) : modifiedValue;
            }

            /// <summary>
            /// Returns the value both places should hold, in the package reference's form. It
            /// compares legacy property and package value against the original's, keeps the package
            /// value when nothing changed, and otherwise returns the side that moved.
            /// </summary>
            internal string? GetModifiedValue(IHavePackagesAndProperties<PackageReferenceCollectionResource> modified, IHavePackagesAndProperties<PackageReferenceCollection>? original, bool fromLegacyClient, bool preferNewValue = false)
            {
                var originalProperty = default(string);
                // Stays null when there is no original or the key is missing or null; the boolean
                // result is not needed.
                original?.TryGetPropertyValue(legacyPropertyKey, out originalProperty);

                string? modifiedProperty;
                modified.TryGetPropertyValue(legacyPropertyKey, out modifiedProperty);
                // Without a legacy property the acquisition converter still yields Server, because
                // blank input maps to Server.
                var convertedModifiedProperty = convertLegacyToNew != null ? convertLegacyToNew(modifiedProperty) : modifiedProperty;

                // A legacy client's property value is taken as-is, ignoring the package reference
                // entirely.
                if (fromLegacyClient)
                {
                    return convertedModifiedProperty;
                }

                // The original is model-shaped, so its package is converted to a resource to reuse
                // the same getter.
                var originalValue = original?.Packages.PrimaryPackage != null
                    ? getPackageReferenceProperty(original.Packages.PrimaryPackage.ToPackageReferenceResource())
                    : null;

                // A primary package with an empty PackageId counts as having no value, which is
                // why the package id must be polyfilled before the other properties.
                var packageReferenceValue = !string.IsNullOrEmpty(modified.Packages.PrimaryPackage?.PackageId)
                    ? getPackageReferenceProperty(modified.Packages.PrimaryPackage)
                    : null;

                // The legacy sides are compared raw, before conversion, while the package sides
                // are compared in the new form; both must match their originals.
                if (PolyfilledResourcePackageProperty.IsUnchanged(
                        originalProperty: originalProperty, 
                        modifiedProperty: modifiedProperty, 
                        originalValue: originalValue,
                        packageReferenceValue: packageReferenceValue))
                {
                    // With nothing changed the package value wins, falling back to the converted
                    // legacy value when the package has none.
                    return string.IsNullOrEmpty(packageReferenceValue) ? convertedModifiedProperty : packageReferenceValue;
                }

                // For a new action with no legacy value, an existing package value is kept rather
                // than passed through ModifiedValue.
                if (original == null && string.IsNullOrEmpty(modifiedProperty) && !string.IsNullOrWhiteSpace(packageReferenceValue))
                {
                    return packageReferenceValue;
                }
                // Example with preferNewValue false: original package feed "Feeds-1", legacy
                // FeedId now "Feeds-2", package still "Feeds-1" gives "Feeds-2"; if only the
                // package moved to "Feeds-3" the result is "Feeds-3"; if both moved, the legacy
                // value wins.
                return preferNewValue
                    ? ModifiedValue(packageReferenceValue, convertedModifiedProperty, originalValue)
                    : ModifiedValue(convertedModifiedProperty, packageReferenceValue, originalValue);
            }
            /// <summary>
            /// True only when neither the legacy property nor the package value differs from its
            /// original, using Equalish for both.
            /// </summary>
            internal static bool IsUnchanged(string? originalProperty, string? modifiedProperty, string? originalValue, string? packageReferenceValue) => 
                Equalish(originalProperty, modifiedProperty) && Equalish(originalValue, packageReferenceValue);
        }

        /// <summary>
        /// Model-shaped counterpart of PolyfilledResourcePackageProperty; the getter and setter
        /// work on PackageReference, and the reconciliation rules are identical.
        /// </summary>
        class PolyfilledModelPackageProperty
        {
            readonly string legacyPropertyKey;
            readonly Func<PackageReference, string> getPackageReferenceProperty;
            readonly Action<PackageReference, string> setPackageReferenceProperty;
            readonly Func<string, string>? convertLegacyToNew;
            readonly Func<string, string>? convertNewToLegacy;

            public PolyfilledModelPackageProperty(
                string legacyPropertyKey,
                Func<PackageReference, string> getPackageReferenceProperty,
                Action<PackageReference, string> setPackageReferenceProperty,
                Func<string, string>? convertLegacyToNew = null,
                Func<string, string>? convertNewToLegacy = null)
            {
                this.legacyPropertyKey = legacyPropertyKey;
                this.getPackageReferenceProperty = getPackageReferenceProperty;
                this.setPackageReferenceProperty = setPackageReferenceProperty;
                this.convertLegacyToNew = convertLegacyToNew;
                this.convertNewToLegacy = convertNewToLegacy;
            }

            /// <summary>
            /// Like the resource version, this needs an existing primary package and writes the
            /// chosen value to both the package and the legacy key.
            /// </summary>
            public void Polyfill(IHavePackagesAndProperties<PackageReferenceCollection> modified, IHavePackagesAndProperties<PackageReferenceCollection> original, bool fromLegacyClient, bool preferPackageReferenceValue = false)
            {
                var modifiedValue = GetModifiedValue(modified, original, fromLegacyClient, preferPackageReferenceValue);

                setPackageReferenceProperty(modified.Packages.PrimaryPackage, modifiedValue);
                modified[legacyPropertyKey] = convertNewToLegacy != null ? convertNewToLegacy(modifiedValue) : modifiedValue;
            }

            /// <summary>
            /// Same decision sequence as the resource GetModifiedValue: legacy client
            /// short-circuit, unchanged check, no-original shortcut, then ModifiedValue with the
            /// preferred side first.
            /// </summary>
            internal string? GetModifiedValue(IHavePackagesAndProperties<PackageReferenceCollection> modified, IHavePackagesAndProperties<PackageReferenceCollection>? original, bool fromLegacyClient, bool preferPackageReferenceValue = false)
            {
                var originalProperty = default(string);
                original?.TryGetPropertyValue(legacyPropertyKey, out originalProperty);

                string? modifiedProperty;
                modified.TryGetPropertyValue(legacyPropertyKey, out modifiedProperty);
                var convertedModifiedProperty = convertLegacyToNew != null ? convertLegacyToNew(modifiedProperty) : modifiedProperty;

                if (fromLegacyClient)
                {
                    return convertedModifiedProperty;
                }

                // Original and modified share the model type here, so the getter is applied to the
                // original package without conversion.
                var originalValue = original?.Packages.PrimaryPackage != null
                    ? getPackageReferenceProperty(original.Packages.PrimaryPackage)
                    : null;

                // An empty PackageId makes the package value null, so descriptors run after the
                // package id one see the id just written.
                var packageReferenceValue = !string.IsNullOrEmpty(modified.Packages.PrimaryPackage?.PackageId)
                    ? getPackageReferenceProperty(modified.Packages.PrimaryPackage)
                    : null;

                if (PolyfilledModelPackageProperty.IsUnchanged(
                        originalProperty: originalProperty,
                        modifiedProperty: modifiedProperty, 
                        originalValue: originalValue,
                        packageReferenceValue: packageReferenceValue)) 
                {
                    return string.IsNullOrEmpty(packageReferenceValue) ? convertedModifiedProperty : packageReferenceValue;
                }

                if (original == null && string.IsNullOrEmpty(modifiedProperty) && !string.IsNullOrWhiteSpace(packageReferenceValue))
                {
                    return packageReferenceValue;
                }

                // When preferPackageReferenceValue is true the arguments are swapped, so the
                // package value wins when both sides differ from the original.
                return preferPackageReferenceValue
                    ? ModifiedValue(packageReferenceValue, convertedModifiedProperty, originalValue)
                    : ModifiedValue(convertedModifiedProperty, packageReferenceValue, originalValue);
            }
            internal static bool IsUnchanged(string? originalProperty, string? modifiedProperty, string? originalValue, string? packageReferenceValue) =>
                Equalish(originalProperty, modifiedProperty) && Equalish(originalValue, packageReferenceValue);
        }
        /// <summary>
        /// Lets the reconciliation code read and write packages and legacy properties identically
        /// for the resource and model shapes; T is the packages collection type of each shape.
        /// </summary>
        interface IHavePackagesAndProperties<out T>
        {
            T Packages { get; }
            string? this[string key] { get; set; }
            bool TryGetPropertyValue(string key, out string? value);
            void RemoveProperty(string key);
        }

        /// <summary>
        /// Adapter pairing a model package collection with its PropertiesDictionary for the
        /// model-shaped descriptors.
        /// </summary>
        class ModelPackagesAndProperties : IHavePackagesAndProperties<PackageReferenceCollection>
        {
            private readonly PropertiesDictionary properties;

            public ModelPackagesAndProperties(PackageReferenceCollection packages, PropertiesDictionary properties)
            {
                this.Packages = packages;
                this.properties = properties;
            }

            public PackageReferenceCollection Packages { get; }

            public string this[string key]
            {
                get => properties[key].Value!;
                // Each write replaces the entry with a new PropertyValue built from the string,
                // which may be null.
                set => properties[key] = new PropertyValue(value);
            }

            public bool TryGetPropertyValue(string key, out string? value)
            {
                // An entry present but holding null is reported as absent, giving false and a null
                // value just as a missing key does.
                if (properties.TryGetValue(key, out var propValue) && propValue != null)
                {
                    value = propValue.Value;
                    return true;
                }

                value = null;
                return false;
            }

            public void RemoveProperty(string key)
            {
                properties.Remove(key);
            }
        }

        /// <summary>
        /// Adapter pairing a resource package collection with its property dictionary, whose
        /// entries may themselves be null.
        /// </summary>
        class ResourcePackagesAndProperties : IHavePackagesAndProperties<PackageReferenceCollectionResource>
        {
            private readonly IDictionary<string, PropertyValueResource?> properties;

            public ResourcePackagesAndProperties(PackageReferenceCollectionResource packages, IDictionary<string, PropertyValueResource?> properties)
            {
                this.Packages = packages;
                this.properties = properties;
            }

            public PackageReferenceCollectionResource Packages { get; }

            public string? this[string key]
            {
                // A null entry reads as a null string rather than throwing.
                get => properties[key]?.Value;
                // The null-forgiving operator lets a null value be stored inside a
                // PropertyValueResource instead of removing the key.
                set => properties[key] = new PropertyValueResource(value!);
            }

            public bool TryGetPropertyValue(string key, out string? value)
            {
                if (properties.TryGetValue(key, out var propValue) && propValue != null)
                {
                    value = propValue.Value;
                    return true;
                }

                value = null;
                return false;
            }

            public void RemoveProperty(string key)
            {
                // IDictionary.Remove returns false for a missing key, so stripping keys that were
                // never set is harmless.
                properties.Remove(key);
            }
        }
    }
}
