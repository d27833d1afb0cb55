/*
 * Turns a TagUsages record into validation failures: one per kind of resource that still uses a
 * tag, plus one per project entry, each listing the names that use it. AssertTagsAreNotInUse
 * throws those failures as a DomainValidationException, while IsInUse and IsInUseForScope only
 * report whether any exist. All three build the same list through FailuresFromUsages, so a usage
 * kind added there changes every check at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets
{
    public static class TagUsageValidator
    {
        /// <summary>
        /// Throws only when at least one failure exists, and puts every failure into one
        /// ValidationResult so the caller sees all blocking usages together rather than just the
        /// first.
        /// </summary>
        public static void AssertTagsAreNotInUse(TagUsages tagUsages)
        {
            var failures = FailuresFromUsages(tagUsages);

            if (failures.Any())
            {
                throw new DomainValidationException(new ValidationResult(failures));
            }
        }

        public static bool IsInUse(TagUsages tagUsages)
        {
            return FailuresFromUsages(tagUsages).Any();
        }

        /// <summary>
        /// Checks if tags are in use, considering the provided tag set scopes.
        /// When scopes contain Environment, environment usage alone suffices regardless of other scopes.
        /// When scopes contain Tenant, all usages are checked (environments + tenants + other resources).
        /// </summary>
        public static bool IsInUseForScope(TagUsages tagUsages, TagSetScope[] scopes)
        {
            // Environment usage is checked first and returns at once. With scopes [Environment]
            // and only TenantNames set, this test is false and the method falls through.
            if (scopes.Contains(TagSetScopes.Environment) && tagUsages.EnvironmentNames.Any())
            {
                return true;
            }

            // Tenant scope counts every usage kind, including environments and project entries, so
            // [Tenant] with only MachineNames set returns true.
            if (scopes.Contains(TagSetScopes.Tenant))
            {
                return FailuresFromUsages(tagUsages).Any();
            }

            // Any scope set holding neither Environment nor Tenant, such as [Target] alone, is
            // reported as not in use whatever the usages are.
            return false;
        }

        /// <summary>
        /// Adds resource-level failures in a fixed order, tenants first and runbooks last, then one
        /// failure per project entry; that order is the order of messages in the result.
        /// </summary>
        static List<ValidationFailure> FailuresFromUsages(TagUsages tagUsages)
        {
            var failureList = new List<ValidationFailure>();

            // Every failure uses an empty property name, so it is tied to the request as a whole
            // rather than to one field.
            if (tagUsages.TenantNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Tenants: {string.Join(", ", tagUsages.TenantNames)}"));
            }

            if (tagUsages.MachineNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Deployment Targets: {string.Join(", ", tagUsages.MachineNames)}"));
            }

            if (tagUsages.AccountNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Accounts: {string.Join(", ", tagUsages.AccountNames)}"));
            }

            if (tagUsages.CertificateNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Certificates: {string.Join(", ", tagUsages.CertificateNames)}"));
            }

            if (tagUsages.InsightsReportNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Insights Reports: {string.Join(", ", tagUsages.InsightsReportNames)}"));
            }

            if (tagUsages.LibraryVariableSetNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Library Variable Sets: {string.Join(", ", tagUsages.LibraryVariableSetNames)}"));
            }

            if (tagUsages.EnvironmentNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Environments: {string.Join(", ", tagUsages.EnvironmentNames)}"));
            }

            if (tagUsages.ProjectNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Projects: {string.Join(", ", tagUsages.ProjectNames)}"));
            }

            if (tagUsages.RunbookNames.Any())
            {
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in the following Runbooks: {string.Join(", ", tagUsages.RunbookNames)}"));
            }

            // Every project entry yields a failure even when none of its flags or name lists are
            // set; in that case the detail text after the colon is empty.
            foreach (var (projectId, tagUsagesInProject) in tagUsages.ProjectUsages)
            {
                var projectUsage = new List<string>();
                if (tagUsagesInProject.IsUsedInVariableSet)
                {
                    projectUsage.Add("Used in Variables");
                }

                if (tagUsagesInProject.IsUsedInDeploymentProcess)
                {
                    projectUsage.Add("Used in Deployment Process");
                }

                if (tagUsagesInProject.ChannelNames.Any())
                {
                    projectUsage.Add($"Used in Channels: {string.Join(", ", tagUsagesInProject.ChannelNames)}");
                }

                if (tagUsagesInProject.RunbookNames.Any())
                {
                    projectUsage.Add($"Used in Runbooks: {string.Join(", ", tagUsagesInProject.RunbookNames)}");
                }

                if (tagUsagesInProject.TriggerNames.Any())
                {
                    projectUsage.Add($"Used in Project Triggers: {string.Join(", ", tagUsagesInProject.TriggerNames)}");
                }

                if (tagUsagesInProject.FeatureToggleNames.Any())
                {
                    projectUsage.Add($"Used in Feature Toggles: {string.Join(", ", tagUsagesInProject.FeatureToggleNames)}");
                }

                // Details are joined with '. ', giving for example 'Used in Variables. Used in
                // Channels: A, B' for a project that uses the tag in its variables and in channels
                // A and B.
                failureList.Add(new ValidationFailure(string.Empty, $"A tag you have attempted to remove is in use in Project {tagUsagesInProject.ProjectName}: {string.Join(". ", projectUsage)}"));
            }

            return failureList;
        }
    }
}
