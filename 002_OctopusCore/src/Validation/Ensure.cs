/*
 * Static guard methods that throw a DomainException naming the checked property as soon as a value
 * breaks a rule, and return nothing on success. Composite checks such as NameIsValid and IdIsValid
 * chain the smaller guards, so the first guard that fails decides the message.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Validation
{
    public static partial class Ensure
    {
        /// <summary>
        /// Matches one or more lowercase letters or digits, then any number of groups made of a
        /// single dash followed by letters or digits; "web-app-2" matches, while "web--app", "-web"
        /// and "web-" do not.
        /// </summary>
        [GeneratedRegex("^[\\p{Ll}\\p{N}]+(?:-[\\p{L}\\p{N}]+)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex SlugRegex();

        public static void NameIsValid(string? value, string propertyName)
        {
            // The null and empty checks run first because the two guards after them dereference
            // the value.
            IsNotNullOrEmpty(value, propertyName);
            IsNotAll(value, propertyName);
            // Names longer than 200 characters fail, and exactly 200 passes.
            LengthIsNotGreaterThan(value, 200, propertyName);
        }

        public static void IsNotNullOrEmpty(string? value, string propertyName)
        {
            IsNotNull(value, propertyName);
            IsNotEmpty(value, propertyName);
        }

        public static void IsNotNull(string? value, string propertyName)
        {
            if (value == null) throw new DomainException($"{propertyName} must not be null.");
        }

        public static void IsNotNull(int? value, string propertyName)
        {
            if (value == null) throw new DomainException($"{propertyName} must not be null.");
        }

        /// <summary>
        /// The message includes the type name, for example "Feed for source must not be null."
        /// </summary>
        public static void IsNotNull<T>(T? thing, string propertyName) where T : class
        {
            if (thing == null) throw new DomainException($"{typeof(T).Name} for {propertyName} must not be null.");
        }

        public static void IsNotNull<T>(T? thing) where T : class
        {
            if (thing == null) throw new DomainException($"{typeof(T).Name} must not be null.");
        }

        /// <summary>
        /// This overload is for nullable value types, and its message leaves out the type name.
        /// </summary>
        public static void IsNotNull<T>(T? thing, string propertyName) where T : struct
        {
            if (thing == null) throw new DomainException($"{propertyName} must not be null.");
        }

        public static void IsNotEmpty(string? value, string propertyName)
        {
            // Only the exact empty string fails; null and whitespace-only strings pass.
            if (value == string.Empty) throw new DomainException($"{propertyName} must not be empty.");
        }

        /// <summary>
        /// CallerArgumentExpression fills propertyName with the caller's argument text, so
        /// IsNotNullOrWhitespace(request.Name) reports "request.Name".
        /// </summary>
        public static void IsNotNullOrWhitespace(string? value, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(value))] string propertyName = "")
        {
            if (string.IsNullOrWhiteSpace(value)) throw new DomainException($"{propertyName} must not be empty or whitespace.");
        }

        public static void IsNotAll(string? value, string propertyName)
        {
            // The comparison ignores case, so "ALL" and "All" are rejected too.
            if (value!.Equals("all", StringComparison.OrdinalIgnoreCase))
                throw new DomainException($"{propertyName} must not be called 'all'.");
        }

        public static void IsOneOf<T>(T value, T[] values, string propertyName)
        {
            // Uses default equality through LINQ Contains, and the message lists the allowed
            // values separated by commas.
            if (!values.Contains(value))
                throw new DomainException($"{propertyName} must be one of the values {string.Join(',', values)}.");
        }

        public static void LengthIsNotGreaterThan(string? value, int maxLength, string propertyName)
        {
            if (value!.Length > maxLength)
                throw new DomainException($"{propertyName} is too long. Maximum length is {maxLength} characters.");
        }

        public static void IsAValidPathSegment(string? value, string propertyName)
        {
            if (!PathSegmentValidator.IsValid(value!))
                throw new DomainException($"{propertyName} '{value}' contains invalid characters.");
        }

        public static void SlugIsValid(string? slug)
        {
            // A null or empty slug is accepted without being matched against the pattern.
            if (string.IsNullOrEmpty(slug)) return;
            if (!SlugRegex().IsMatch(slug))
                throw new DomainException($"Invalid slug '{slug}', slugs can only contain lowercase letters, numbers, and dashes.");
        }

        public static void UriIsValid(string? uri, string propertyName)
        {
            // Only absolute URIs pass, so a relative path such as "/feeds" throws.
            if (string.IsNullOrWhiteSpace(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new DomainException($"{propertyName} must be a valid Uri.");
        }

        public static void IdIsValid(string? id, string propertyName)
        {
            IsNotNullOrEmpty(id, propertyName);

            // Ids must have 1 to 50 characters, so an id of 51 characters throws.
            if (id!.Length is < 1 or > 50)
                throw new DomainException($"{propertyName} must be a valid Id with no more than 50 characters.");
        }

        public static void IsGreaterThan(int? value, int minValue, string propertyName)
        {
            // Comparisons with a null int? are false, so the explicit null test is what rejects
            // null; a value equal to minValue also throws, for example IsGreaterThan(5, 5, ...)
            // throws and 6 passes.
            if (value <= minValue || value == null) throw new DomainException($"{propertyName} must be greater than {minValue} but is: {value}.");
        }

        public static void IsLessThan(int? value, int maxValue, string propertyName)
        {
            // Only null or a value above maxValue throws, so IsLessThan(5, 5, ...) passes.
            if (value > maxValue || value == null) throw new DomainException($"{propertyName} must be less than {maxValue} but is: {value}.");
        }

        public static void TargetSelectionIsValid(ReferenceCollection? specificMachineIds, ReferenceCollection? excludedMachineIds, ReferenceCollection<DeploymentTargetTagId>? specificTargetTagIds)
        {
            // A null or empty collection counts as no selection.
            var hasSpecificMachines = specificMachineIds?.Any() == true;
            var hasExcludedMachines = excludedMachineIds?.Any() == true;
            var hasTags = specificTargetTagIds?.Any() == true;

            // Tags cannot be combined with either specific or excluded machines, but specific and
            // excluded machines together are allowed.
            if (hasTags && (hasSpecificMachines || hasExcludedMachines))
                throw new DomainException("Cannot combine machine-based and tag-based target selection. Please use either specific machines or target tags, but not both.");
        }
    }
}
