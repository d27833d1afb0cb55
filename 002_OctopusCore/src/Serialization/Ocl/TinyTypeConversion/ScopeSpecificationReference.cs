/*
 * Rewrites every field of a scope specification through a caller-supplied conversion function,
 * then writes the result back by reflection into a property of the owning object. Convert walks
 * the fields, ConvertScopes picks a strategy per field, and the list conversions funnel through
 * ConvertScopeValue. When the function does not return a success, ConvertScopeValue records a
 * MappingFailure and keeps the original string. Environment scopes choose one of two environment
 * types from the shape of their values, while Channel and Process Owner scopes require the entity
 * to be a project and throw otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.TinyTypes;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public class ScopeSpecificationReference : ITinyTypeReference
    {
        /// <summary>
        /// Identifies the owning entity, and Channel and Process Owner conversions proceed only
        /// when it is a ProjectId.
        /// </summary>
        private readonly TinyType<string> entityId;
        private readonly string path;
        /// <summary>
        /// This is the property of obj that receives the rebuilt specification, assigned in a
        /// single SetValue call at the end of Convert.
        /// </summary>
        private readonly PropertyInfo scopeProperty;

        private readonly ScopeSpecification scopeSpecification;
        private readonly object obj;

        public ScopeSpecificationReference(TinyType<string> entityId, string path, PropertyInfo scopeProperty, ScopeSpecification scopeSpecification, object obj)
        {
            this.entityId = entityId;
            this.path = path;
            this.scopeProperty = scopeProperty;
            this.scopeSpecification = scopeSpecification;
            this.obj = obj;
        }

        /// <summary>
        /// Builds a fresh dictionary rather than editing the original specification. If any field
        /// throws, the loop stops before SetValue and the object keeps its old scopes. Failures
        /// from all fields are concatenated in the order the fields are visited.
        /// </summary>
        public MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc)
        {
            var failures = new List<MappingFailure>();
            var newScopes = new Dictionary<ScopeField, ScopeValue>();

            foreach (var (field, value) in scopeSpecification)
            {
                var (newValue, fieldFailures) = ConvertScopes(field, value, conversionFunc);
                newScopes[field] = newValue;
                failures.AddRange(fieldFailures);
            }

            var newScopeSpecification = new ScopeSpecification(newScopes);

            scopeProperty.SetValue(obj, newScopeSpecification);

            return failures.ToArray();
        }

        /// <summary>
        /// Each location is the base path plus the quoted field name, so path p and field Machine
        /// give p["Machine"], and ConvertScopeValue later appends the item index. Action and Role
        /// pass through unchanged with no failures, and any unlisted field throws
        /// IndexOutOfRangeException.
        /// </summary>
        private (ScopeValue NewValue, MappingFailure[]) ConvertScopes(ScopeField field, ScopeValue value, TinyTypeConversionFunc conversionFunc) => field switch
        {
            ScopeField.Environment => ConvertScopesForEnvironment($"{path}[\"{field}\"]", value, conversionFunc),
            ScopeField.Machine => ConvertScopesForType<DeploymentTargetIdOrName>($"{path}[\"{field}\"]", value, conversionFunc),
            ScopeField.Action => (value, Array.Empty<MappingFailure>()),
            ScopeField.Role => (value, Array.Empty<MappingFailure>()),
            ScopeField.Channel => ConvertScopesForChannel($"{path}[\"{field}\"]", value, conversionFunc),
            ScopeField.TenantTag => ConvertScopesForType<TagCanonicalIdOrName>($"{path}[\"{field}\"]", value, conversionFunc),
            ScopeField.ProcessOwner => ConvertScopesForProcessOwner($"{path}[\"{field}\"]", value, conversionFunc),
            _ => throw new IndexOutOfRangeException($"Conversion is not supported for {nameof(ScopeField)} '{field}'")
        };

        /// <summary>
        /// Converts items one by one, keeping order and count, so position i in the result always
        /// corresponds to position i in the input, failed items included.
        /// </summary>
        private (ScopeValue NewValue, MappingFailure[]) ConvertScopesForType<T>(string scopeLocation, ScopeValue value, TinyTypeConversionFunc conversionFunc)
        {
            var newItems = new List<string>();
            var failures = new List<MappingFailure>();

            var index = 0;
            foreach (var item in value)
            {
                var newItem = ConvertScopeValue<T>(item, conversionFunc, scopeLocation, index, failures);
                newItems.Add(newItem);
                index++;
            }

            return (new ScopeValue(newItems), failures.ToArray());
        }

        private string ConvertScopeValue<T>(string value, TinyTypeConversionFunc conversionFunc, string scopeLocation, int index, List<MappingFailure> failures)
        {
            if (conversionFunc(typeof(T), value) is SuccessfulTinyTypeConversionResult success)
            {
                return success.NewValue;
            }

            // The location gets the item's index, so the third item under p["Machine"] is reported
            // as p["Machine"][2], and the failure goes into the caller's list.
            var location = $"{scopeLocation}[{index}]";
            failures.Add(new MappingFailure(value, location));

            // The error list will typically cause failure, but this enables tests to verify
            // they can recover from these errors
            return value;
        }

        private (ScopeValue NewValue, MappingFailure[]) ConvertScopesForEnvironment(string scopeLocation, ScopeValue value, TinyTypeConversionFunc conversionFunc)
        {
            // An empty value is returned without conversion, since both All checks below would be
            // vacuously true for it.
            if (value.Count == 0)
            {
                return (value, Array.Empty<MappingFailure>());
            }

            // Matches two runs of word characters or hyphens separated by one slash, so "abc/prod"
            // matches and "prod" does not.
            var spacePrefixedEnvironmentIdOrNameRegex = new Regex(@"^[\w\d\-]+\/[\w\d\-]+$");
            if (value.All(v => spacePrefixedEnvironmentIdOrNameRegex.IsMatch(v)))
            {
                return ConvertScopesForType<SpacePrefixedDeploymentEnvironmentIdOrName>(scopeLocation, value, conversionFunc);
            }

            if (value.All(v => !spacePrefixedEnvironmentIdOrNameRegex.IsMatch(v)))
            {
                return ConvertScopesForType<DeploymentEnvironmentIdOrName>(scopeLocation, value, conversionFunc);
            }

            // This is reached only when some values have the slash form and some do not, and it
            // aborts the whole specification conversion.
            throw new DomainException("A single scope value cannot contain a mix of space-prefixed and non-space-prefixed environments.");
        }

        private (ScopeValue NewValue, MappingFailure[]) ConvertScopesForChannel(string scopeLocation, ScopeValue value, TinyTypeConversionFunc conversionFunc)
        {
            // For any entity other than a project, this throws before any channel is converted.
            if (entityId is not ProjectId)
            {
                throw new InvalidOperationException("Converting Channel scopes is only supported within the context of a project.");
            }

            return ConvertScopesForType<ChannelIdOrName>(scopeLocation, value, conversionFunc);
        }

        private (ScopeValue NewValue, MappingFailure[]) ConvertScopesForProcessOwner(string scopeLocation, ScopeValue value, TinyTypeConversionFunc conversionFunc)
        {
            if (entityId is not ProjectId projectId)
            {
                throw new InvalidOperationException("Converting Process Owner scopes is only supported within the context of a project.");
            }

            var newItems = new List<string>();
            var failures = new List<MappingFailure>();

            var index = 0;
            foreach (var item in value)
            {
                // Swaps the two forms of the deployment process owner: "deployment-process" in any
                // case becomes the project ID value, and the project ID value becomes
                // "deployment-process". Neither form goes through the conversion function, so
                // neither can fail.
                if (item.Equals("deployment-process", StringComparison.OrdinalIgnoreCase))
                {
                    newItems.Add(projectId.Value);
                }
                else if (item.Equals(projectId.Value, StringComparison.OrdinalIgnoreCase))
                {
                    newItems.Add("deployment-process");
                }
                else if (item.StartsWith("runbook/", StringComparison.OrdinalIgnoreCase))
                {
                    // A "runbook/" item loses its prefix and the remainder is converted alone, so
                    // "runbook/abc" yields the converted abc with no prefix.
                    var runbookId = item.Substring("runbook/".Length);
                    var newItem = ConvertScopeValue<RunbookId>(runbookId, conversionFunc, scopeLocation, index, failures);
                    newItems.Add(newItem);
                }
                else if (item.StartsWith("Runbooks-", StringComparison.OrdinalIgnoreCase))
                {
                    // An item without the prefix is converted whole and gains the "runbook/"
                    // prefix, and a failed conversion still yields "runbook/" plus the original
                    // item.
                    var newItem = ConvertScopeValue<RunbookId>(item, conversionFunc, scopeLocation, index, failures);
                    newItems.Add("runbook/" + newItem);
                }
                else
                {
                    // Any other item is treated exactly like the Runbooks- branch above.
                    var newItem = ConvertScopeValue<RunbookId>(item, conversionFunc, scopeLocation, index, failures);
                    newItems.Add("runbook/" + newItem);
                }

                // The index advances for every item, swapped ones included, so failure locations
                // match positions in the original list.
                index++;
            }

            return (new ScopeValue(newItems), failures.ToArray());
        }
    }
}
