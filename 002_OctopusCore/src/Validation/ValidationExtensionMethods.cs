/*
 * FluentValidation rule-builder extensions that check names, slugs, ids, URIs, host names, package
 * references, property dictionaries and deployment steps. Each public method adds validators or
 * predicates to the given rule builder and returns the builder options, so callers can keep
 * chaining, for example to attach their own message. Many chains begin with
 * Cascade(CascadeMode.Stop), so a failed null or empty check stops the later checks from running
 * on that value. Private predicates such as IsValidUri, ContainsExpression and the action-type
 * tests are shared across rules. The only shared state is a read-only set of forbidden characters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using FluentValidation;
using FluentValidation.Validators;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;
using IIdTinyType = Octopus.TinyTypes.IIdTinyType;

namespace Octopus.Core.Validation
{
    public static class ValidationExtensionMethods
    {
        public const bool Valid = true;
        public const bool Invalid = false;

        /// <summary>
        /// True only when Properties is non-null, holds a "SelectionMode" entry, and that entry
        /// compares equal to "deferred"; a missing dictionary or key gives false rather than
        /// throwing.
        /// </summary>
        public static bool IsDeferredPackage(PackageReference package)
        {
            return package.Properties != null && package.Properties.TryGetValue("SelectionMode", out var selectionMode) && selectionMode == "deferred";
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidSlug<T>(this IRuleBuilderInitial<T, string> ruleBuilder)
        {
            // Reuses the domain's slug check: a DomainException from Ensure.SlugIsValid becomes a
            // validation failure, while any other exception type still propagates out of
            // validation.
            return ruleBuilder.Cascade(CascadeMode.Stop).Must((a, propertyValue) =>
            {
                try
                {
                    Ensure.SlugIsValid(propertyValue);
                }
                catch (DomainException)
                {
                    return false;
                }

                return true;
            }).WithMessage("Slugs can only contain lowercase letters, numbers, and dashes.");
        }

        /// <summary>
        /// Characters rejected anywhere in a tag or tagset name, for example "prod/eu" or
        /// "a&amp;b".
        /// </summary>
        static readonly HashSet<char> InvalidCharsForCanonicalComponent = new HashSet<char>(new[] { '/', '\\', ',', '&', '?', '"' });
        public static IRuleBuilderOptions<T, string> MustNotContainInvalidCanonicalComponentCharacters<T>(this IRuleBuilderInitial<T, string> ruleBuilder)
        {
            // NotNull runs first under Stop cascade, so the Must predicate never receives null and
            // None is never called on a null string.
            return ruleBuilder.Cascade(CascadeMode.Stop)
                .NotNull().Must((instance, propertyValue) =>
                {
                    return propertyValue.None(InvalidCharsForCanonicalComponent.Contains);
                }).WithMessage("Tag and tagset names can only contain letters, numbers, periods, dashes, underscores or hashes.");
        }

        public static IRuleBuilderOptions<T, IEnumerable<TItem>> MustNotContainNullEntries<T, TItem>(this IRuleBuilderInitial<T, IEnumerable<TItem>> ruleBuilder, string propertyName)
        {
            // NotNull under Stop cascade keeps the element scan off a null collection;
            // propertyName is baked into the message once, when the rule is built.
            return ruleBuilder.Cascade(CascadeMode.Stop)
                .NotNull()
                .Must((instance, propertyValue) => { return propertyValue.None(x => x == null); })
                .WithMessage($"{propertyName} must not contain null elements.");
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidName<T>(this IRuleBuilderInitial<T, string> ruleBuilder, int maxLength = 200)
        {
            // Rejects null, empty, the reserved word "all" in any casing ("All" and "ALL" both
            // fail), and anything longer than maxLength (200 by default).
            return ruleBuilder.Cascade(CascadeMode.Stop)
                .NotNull().NotEmpty().NotEqual("all", StringComparer.OrdinalIgnoreCase).Length(1, maxLength);
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidDeploymentProcessComponentName<T>(this IRuleBuilderInitial<T, string> ruleBuilder)
        {
            // The message overrides only the final character check of the path-segment chain;
            // null, empty and length failures keep their own messages.
            return ruleBuilder.MustBeAValidPathSegment()
                              .WithMessage("'{PropertyValue}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes.");
        }

        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> MustHaveValidDeploymentProcessComponentNames<T,TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder) 
            where TCollectionElement : INamed
        {
            // Null or empty names are skipped and left to other rules; the first name longer than
            // 200 characters or failing PathSegmentValidator stops the scan and is exposed to the
            // caller's message as {PackageName}.
            return ruleBuilder.Must((parent,packages,context) =>
            {
                foreach (var package in packages)
                {
                    if (!string.IsNullOrEmpty(package.Name))
                    {
                        if (package.Name.Length < 1 || package.Name.Length > 200 || !PathSegmentValidator.IsValid(package.Name))
                        {
                            context.MessageFormatter.AppendArgument("PackageName", package.Name);
                            return false;
                        } 
                    }
                }

                return true;
            });
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidPathSegment<T>(this IRuleBuilderInitial<T, string> ruleBuilder, int maxLength = 200)
        {
            // Under Stop cascade a null value reports only the NotNull error, not the length or
            // character errors as well.
            return ruleBuilder.Cascade(CascadeMode.Stop)
                              .NotNull().NotEmpty().Length(1, maxLength).Must(PathSegmentValidator.IsValid).WithMessage("'{PropertyValue}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes.");
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidId<T>(this IRuleBuilderInitial<T, string> ruleBuilder, int maxLength = 50)
        {
            // The custom message is attached only to the length check and fills {MaxLength} from
            // that validator, e.g. 50 by default.
            return ruleBuilder.Cascade(CascadeMode.Stop)
                .NotNull()
                .NotEmpty()
                .SetValidator(new LengthValidator<T>(1, maxLength))
                .WithMessage("{PropertyName} must be a valid Id with no more than {MaxLength} characters.");
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidId<T>(this IRuleBuilder<T, string> ruleBuilder, int maxLength = 50)
        {
            // This overload takes a plain IRuleBuilder and adds no NotNull step or cascade mode,
            // so only the length check is applied.
            return ruleBuilder
                    .SetValidator(new LengthValidator<T>(1, maxLength))
                    .WithMessage("{PropertyName} must be a valid Id with no more than {MaxLength} characters.");
        }

        public static IRuleBuilderOptions<T, IIdTinyType> MustBeAValidId<T>(this IRuleBuilder<T, IIdTinyType> ruleBuilder, int maxLength = 50)
        {
            // Each validator gets its own message: a null id reports "must not be empty", while an
            // id outside 1..maxLength reports the length message.
            return ruleBuilder
                    .SetValidator(new NotNullValidator<T, IIdTinyType>())
                    .WithMessage("'{PropertyName}' must not be empty")
                    .SetValidator(new IdLengthValidator<T, IIdTinyType>(1, maxLength))
                    .WithMessage("{PropertyName} must be a valid Id with no more than {MaxLength} characters.");
        }

        public static IRuleBuilderOptions<T, TId> MustBeAValidId<T, TId>(this IRuleBuilder<T, TId> ruleBuilder, int maxLength = 50)
            where TId: IIdTinyType
        {
            // Same two checks as the IIdTinyType overload, but keeps the concrete tiny-type TId as
            // the rule's property type.
            return ruleBuilder
                .SetValidator(new NotNullValidator<T, TId>())
                .WithMessage("'{PropertyName}' must not be empty")
                .SetValidator(new IdLengthValidator<T, TId>(1, maxLength))
                .WithMessage("{PropertyName} must be a valid Id with no more than {MaxLength} characters.");
        }
        
        public static IRuleBuilderOptions<T, string> MustBeAValidUri<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            // Only absolute URIs pass; see IsValidUri.
            return ruleBuilder.Must(IsValidUri).WithMessage("{PropertyName} must be a valid Uri");
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidContactUriScheme<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            // The list is built on each call and feeds both the prefix check and the message text.
            var contactUriSchemes = new List<string>
            {
                "http:",
                "https:",
                "mailto:",
                "tel:"
            };

            return ruleBuilder.Must(v => IsValidUri(v) && contactUriSchemes.Any(v.StartsWith)).WithMessage($"{{PropertyName}} must be one of the following URI schemes: {string.Join(", ", contactUriSchemes)}");
        }

        public static IRuleBuilderOptions<T, string> MustBeAValidHostWithoutProtocolOrPort<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            return ruleBuilder
                .SetValidator(new LengthValidator<T>(1, 200)).WithMessage("{PropertyName} must be a valid host name up to {MaxLength} characters.")
                .Must(v => v == null || !v.Contains("://")).WithMessage("{PropertyName} may not contain a protocol prefix (eg http://)")
                .Must(v => v == null || !Regex.IsMatch(v, ":[0-9]+")).WithMessage("{PropertyName} may not contain a port number");
        }

        public static IRuleBuilderOptions<T, string> MustNotContainPipeCharacters<T>(this IRuleBuilder<T, string> ruleBuilder)
        {
            // Any '|' anywhere fails, e.g. "a|b".
            return ruleBuilder.Must(v => !v.Contains("|")).WithMessage("{PropertyName} may not contain pipe ('|') characters.");
        }

        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> MustBeANonEmptyCollection<T, TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder, string message)
        {
            // Both a null and an empty collection fail with the caller's message.
            return ruleBuilder.Must(collection => collection != null && collection.Any())
                .WithMessage(message);
        }

        static bool IsValidUri(string value)
        {
            // Blank input and relative references such as "/path" return false because
            // UriKind.Absolute is required.
            return !string.IsNullOrWhiteSpace(value) && Uri.TryCreate(value, UriKind.Absolute, out _);
        }

        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> MustHaveUniqueNames<T, TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder, string singular,
            string plural) where TCollectionElement : INamed
        {
            // Uniqueness is delegated to UniqueValidator keyed on Name with no comparer given;
            // singular and plural are passed through unchanged.
            return ruleBuilder.SetValidator(new UniqueValidator<TCollectionElement>(x => x.Name, singular, plural));
        }
        
        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> MustHaveUniqueNamesIgnoreCase<T, TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder, string singular,
            string plural) where TCollectionElement : INamed
        {
            // Same as MustHaveUniqueNames but with OrdinalIgnoreCase, so "Web" and "web" are
            // compared as equal keys.
            return ruleBuilder.SetValidator(new UniqueValidator<TCollectionElement>(x => x.Name, singular, plural, StringComparer.OrdinalIgnoreCase));
        }

        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> MustBeDistinct<T, TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder, Func<TCollectionElement, string> keySelector,
            string singular, string plural)
        {
            // Caller chooses the key, letting any element type be checked without the INamed, IId
            // or IHaveSlug constraints.
            return ruleBuilder.SetValidator(new UniqueValidator<TCollectionElement>(keySelector, singular, plural));
        }

        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> MustHaveUniqueIds<T, TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder, string singular,
            string plural) where TCollectionElement : IId
        {
            return ruleBuilder.SetValidator(new UniqueValidator<TCollectionElement>(x => x.Id, singular, plural));
        }

        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> MustHaveUniqueSlugs<T, TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder, string singular,
            string plural) where TCollectionElement : IHaveSlug
        {
            return ruleBuilder.SetValidator(new UniqueValidator<TCollectionElement>(x => x.Slug, singular, plural));
        }
        
        public static IRuleBuilderOptions<T, PropertiesDictionary> MustHaveProperty<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string property, string errorMessage)
        {
            // Adapts a fixed message to the message-provider overload, which ignores the validated
            // object.
            return ruleBuilder.MustHaveProperty(property, arg => errorMessage);
        }

        internal static bool HaveValidPrimaryPackage(IEnumerable<PackageReference> packages)
        {
            // Only the first primary package is considered; a null collection or one with no
            // primary package is invalid.
            var primaryPackage = packages?.FirstOrDefault(p => p.IsPrimaryPackage);
            if (primaryPackage == null) return false;


            var selectionMode = primaryPackage.GetSelectionMode();
            switch (selectionMode)
            {
                // Immediate selection needs both a non-blank PackageId and a non-blank feed id or
                // name.
                case PackageSelectionMode.Immediate:
                    return !string.IsNullOrWhiteSpace(primaryPackage.PackageId) && !string.IsNullOrWhiteSpace(primaryPackage.FeedIdOrName?.Value);
                // Deferred selection is accepted without a package id or feed.
                case PackageSelectionMode.Deferred:
                    return true;
                // Any other selection mode throws instead of returning false, so a new
                // PackageSelectionMode value needs its own case here.
                default:
                    throw new InvalidOperationException($"Encountered a package selection mode that we did not expect: {selectionMode}");
            }
        }

        public static IRuleBuilderOptions<T, IEnumerable<PackageReference>> MustNotHavePrimaryPackage<T>(this IRuleBuilderInitial<T, IEnumerable<PackageReference>> ruleBuilder, string errorMessage)
        {
            // Fails as soon as any reference is marked primary.
            return ruleBuilder.Cascade(CascadeMode.Stop).Must(packages => { return !packages.Any(pkg => pkg.IsPrimaryPackage); }).WithMessage(errorMessage);
        }

        public static IRuleBuilderOptions<T, IEnumerable<PackageReference>> MustHaveValidPackageProperties<T>(this IRuleBuilderInitial<T, IEnumerable<PackageReference>> ruleBuilder)
        {
            // MustHaveValidValueForSelectionMode reads p.Properties directly, so a null Properties
            // there would throw; this rule reports that case as a message instead.
            return ruleBuilder.Cascade(CascadeMode.Stop)
                              .Must(packages => { return packages.All(pkg => pkg.Properties != null); })
                              .WithMessage(
                                  "One or more referenced packages have a null Properties collection. Try re-creating the step or supplying correct property information via the API.");
        }

        public static IRuleBuilderOptions<T, IEnumerable<PackageReference>> MustHaveValidValueForSelectionMode<T>(this IRuleBuilderInitial<T, IEnumerable<PackageReference>> ruleBuilder)
        {
            // A package without a selection-mode entry passes; one with an entry must hold
            // "immediate" or "deferred".
            return ruleBuilder.Cascade(CascadeMode.Stop)
                              .Must(packages => packages.All(p => !p.Properties.TryGetValue(SpecialVariables.Action.Package.PackageSelectionMode,out var mode) || string.Equals(mode, "immediate") || string.Equals(mode, "deferred")))
                              .WithMessage("Selection mode must be 'immediate' or 'deferred'");
        }

        public static IRuleBuilderOptions<T, IEnumerable<PackageReference>> MustNotHaveNamedPackages<T>(this IRuleBuilderInitial<T, IEnumerable<PackageReference>> ruleBuilder, string errorMessage)
        {
            // Passes for a null collection or one whose references are all primary; the first
            // non-primary reference fails the rule.
            return ruleBuilder.Cascade(CascadeMode.Stop).Must(packages => { return (packages?.FirstOrDefault(p => !p.IsPrimaryPackage)) == null; }).WithMessage(errorMessage);
        }

        public static IRuleBuilderOptions<T, PropertiesDictionary> MustHaveDeserializableSetProperty<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string property, string errorMessage)
        {
            // Presence is checked first by MustHaveProperty, so the parse step treats a missing
            // value as passing to avoid reporting it twice.
            return ruleBuilder.MustHaveProperty(property, errorMessage)
                .Must((deploymentAction, properties, context) =>
                {
                    var hasValue = properties.TryGetValue(property, out var value) && value.HasValue;
                    if (!hasValue) return true;
                    try
                    {
                        // Only parsing matters, the result is discarded: "[\"a\",\"b\"]" passes,
                        // while "[a" fails and its reader error is exposed as {ExceptionMessage}.
                        JArray.Parse(value.Value);
                        return true;
                    }
                    catch (JsonReaderException jre)
                    {
                        context.MessageFormatter.AppendArgument("ExceptionMessage", jre.Message);
                        return false;
                    }
                }).OverridePropertyName(property).WithMessage(errorMessage);
        }

        public static IRuleBuilderOptions<T, PropertiesDictionary> MustHaveNonEmptySetProperty<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string property, string errorMessage)
        {
            // Presence is checked by MustHaveProperty; this step fails on an empty array "[]" or
            // unparsable JSON, and lets a missing value through.
            return ruleBuilder.MustHaveProperty(property, errorMessage)
                                       .Must(properties =>
                                       {
                                           var hasValue = properties.TryGetValue(property, out var value) && value.HasValue;
                                           try
                                           {
                                               if (hasValue && JArray.Parse(value.Value).Count == 0) return false;
                                           }
                                           catch (JsonReaderException)
                                           {
                                               return false;
                                           }
                                           return true;
                                       }).OverridePropertyName(property).WithMessage(errorMessage);
        }

        public static IRuleBuilderOptions<T, PropertiesDictionary> MustHaveProperty<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string property, Func<T, string> messageProvider)
        {
            // The entry must exist and have a value; both failures report under the property's
            // name instead of the dictionary's.
            return ruleBuilder.Must(properties => properties.TryGetValue(property, out var value) && value.HasValue).OverridePropertyName(property).WithMessage(messageProvider);
        }

        public static IRuleBuilderOptions<T, PropertiesDictionary> MustHaveTrueForAtLeastOneOfTheseProperties<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string[] propertySet, string errorMessage)

        {
            return ruleBuilder.Must(properties =>
            {
                // A null dictionary fails.
                if (properties == null)
                    return false;

                // Only keys named in propertySet count; listed keys that are absent contribute
                // nothing, so a dictionary with none of them fails.
                var props = properties.Where(p => propertySet.Contains(p.Key)).ToList();
                // A value containing an expression is accepted as satisfying the rule without
                // checking whether it evaluates to true.
                if (props.Any(p => ContainsExpression(p.Value.Value)))
                    return true;
    
                // Otherwise one literal "True" in any casing is enough: {A:"false", B:"TRUE"}
                // passes, {A:"false"} fails.
                return props.Any(p => p.Value.Value.Equals("True", StringComparison.OrdinalIgnoreCase));
            }).WithMessage(errorMessage);
        }

        public static IRuleBuilderOptions<T, PropertiesDictionary> MustNotHaveProperty<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string property, string errorMessage)
        {
            // Passes when the entry is absent or present without a value.
            return ruleBuilder.Must(properties => !properties.TryGetValue(property, out var value) || !value.HasValue).OverridePropertyName(property).WithMessage(errorMessage);
        }
        
        public static IRuleBuilderOptions<T, PropertiesDictionary> PropertyMustNotHaveValue<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string property, string value, string errorMessage)
        {
            // A null dictionary passes; the rule fails only when the exact key holds the given
            // value ignoring case, e.g. "Never" against "never".
            return ruleBuilder.Must(properties => properties == null ||
                                                  properties.None(p => p.Key == property && p.Value.Value.Equals(value, StringComparison.OrdinalIgnoreCase)))
                              .OverridePropertyName(property).WithMessage(errorMessage);
        }

        static bool ContainsExpression(string propertyValue)
        {
            // Detects the "#{" token, so "#{Port}" counts as an expression and a literal "8080"
            // does not.
            return propertyValue.Contains("#{");
        }

        public static IRuleBuilderOptions<T, PropertiesDictionary> PropertyMustNotContainReservedCharacters<T>(this IRuleBuilder<T, PropertiesDictionary> ruleBuilder, string property, char[] invalidCharacters, bool excludeExpressions, Func<T, string> messageProvider)
        {
            return ruleBuilder.Must((parent, properties, context) =>
                              {
                                  if (!properties.TryGetValue(property, out var value))
                                      return true; // Don't validate missing properties. Use another validator to enforce presence.

                                  // When excludeExpressions is set, any value holding an
                                  // expression skips the character check, e.g. "#{Root}/logs"
                                  // passes even with '/' forbidden.
                                  var propertyValue = value.Value;
                                  if(excludeExpressions && ContainsExpression(propertyValue))
                                      return true;

                                  // Otherwise a single forbidden character anywhere fails, e.g.
                                  // '/' in "a/b".
                                  return propertyValue.IndexOfAny(invalidCharacters) == -1;
                              })
                              .OverridePropertyName(property).WithMessage(messageProvider);
        }

        public static IRuleBuilderInitial<T, ReferenceCollection<TId>> MustHaveIdsThatExist<T, TId>(this IRuleBuilderInitial<T, ReferenceCollection<TId>> ruleBuilder, IdExistenceChecker existenceChecker, SpaceId spaceId, string referenceName) where TId : IIdTinyType
        {
            ruleBuilder.Must((document, ids, context) =>
                        {
                            // Each id is tagged with the current property path so the existence
                            // checker can report where it came from.
                            var namedIds = ids.Select(id => new NamedId() { PropertyName = context.PropertyPath, Id = id.Value }).ToList();
                            var invalidIdErrors = existenceChecker.GetMissingIdErrors(spaceId, namedIds, namedId => namedId.Id);
                            // Error strings for missing ids are joined into the {InvalidIds}
                            // placeholder of the message; the doubled braces below keep it as a
                            // literal placeholder.
                            if (invalidIdErrors.Any())
                            {
                                context.MessageFormatter.AppendArgument("InvalidIds", invalidIdErrors.ToSingleQuotedCommaSeperated());
                                return false;
                            }

                            return true;
                        })
                       .WithMessage($"One or more {referenceName} ids do not exist in this space: {{InvalidIds}}");

            // Returns the initial builder rather than the options, so the message set above
            // belongs to this rule and callers chain from the initial builder.
            return ruleBuilder;
        }

        public static IRuleBuilderOptions<T, DeploymentStep> MustNotHaveArgoCDActionAsChildAction<T>(this IRuleBuilder<T, DeploymentStep> ruleBuilder, string message)
        {
            // A step fails only when it contains an ArgoCD action alongside at least one other
            // action: one lone ArgoCD action passes, two actions including one ArgoCD action fail.
            return ruleBuilder.Must(s => !s.Actions.Any(IsArgoCDAction) || s.Actions.Count <= 1)
                              .WithMessage(message);
        }

        public static IRuleBuilderOptions<T, IEnumerable<DeploymentAction>> MustNotHaveMoreThanOneArgoCDAction<T>(this IRuleBuilder<T, IEnumerable<DeploymentAction>> ruleBuilder, string message)
        {
            // Counts ArgoCD actions across the whole collection; two or more fail.
            return ruleBuilder.Must(enabledActions => enabledActions.Count(IsArgoCDAction) <= 1)
                              .WithMessage(message);
        }

        public static IRuleBuilderOptions<T, IEnumerable<PackageReference>> MustNotHaveDuplicateHelmImageReplacePaths<T>(this IRuleBuilder<T, IEnumerable<PackageReference>> ruleBuilder, string message)
        {
            return ruleBuilder.Must(HasUniqueHelmImageReplacePaths)
                              .WithMessage(message);
        }

        internal static bool HasUniqueHelmImageReplacePaths(IEnumerable<PackageReference> packages)
        {
            // Packages without a "HelmReplacementPath" entry are dropped before comparing.
            var replacementPaths = packages.Select(p => p.Properties.TryGetValue("HelmReplacementPath", out var path) ? path : null)
                                           .Where(p => p != null)
                                           .ToList();
            // Duplicates make the distinct count smaller: "image.repo" twice gives 2 versus 1, so
            // the check returns false.
            return replacementPaths.Count == 0 || replacementPaths.Count == replacementPaths.Distinct().Count();
        }

        public static IRuleBuilderOptions<T, DeploymentStep> MustNotHaveManualInterventionInInvalidPosition<T>(this IRuleBuilder<T, DeploymentStep> ruleBuilder, string message)
        {
            return ruleBuilder.Must(s => !HasManualInterventionInInvalidPosition(s))
                              .WithMessage(message);
        }

        static bool HasManualInterventionInInvalidPosition(DeploymentStep step)
        {
            // A step with zero or one action can never have the manual intervention out of place.
            if (step.Actions.Count <= 1)
                return false;

            // A step with non-blank target roles is exempt from the position rule.
            var isTargettingHost = step.Properties.TryGetValue(SpecialVariables.Action.TargetRoles, out var targetRoles) && !string.IsNullOrWhiteSpace(targetRoles.Value);
            // Otherwise a manual intervention anywhere but the last action fails: [Manual, Script]
            // is invalid, [Script, Manual] is valid.
            return !isTargettingHost && step.Actions.Slice(0, step.Actions.Count - 1).Any(IsManualInterventionAction);
        }

        static bool IsManualInterventionAction(DeploymentAction a) => a.ActionType == "Octopus.Manual";

        /// <summary>
        /// Both ArgoCD update action types count, whether they update image tags or manifests.
        /// </summary>
        static bool IsArgoCDAction(DeploymentAction a) => a.ActionType == ArgoCDActionNames.UpdateArgoCDApplicationImageTags || a.ActionType == ArgoCDActionNames.UpdateArgoCDApplicationManifests;
    }
}
