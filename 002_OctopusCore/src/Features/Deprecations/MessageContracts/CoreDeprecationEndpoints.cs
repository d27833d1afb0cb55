/*
 * Declares the message shapes for managing deprecations. They are a record summarising one
 * deprecation with its enabled state and usage count, and a command that switches a deprecation on
 * or off by name with an empty response.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Deprecations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Deprecations.MessageContracts
{
    public record DeprecationDetails(
        DeprecationUsageId Id,
        string Title,
        string Message,
        Uri Link,
        bool FeatureIsEnabled,
        int Usages
    );

    [MessageContract]
    public class ToggleDeprecationCommand : ICommand<ToggleDeprecationCommand, ToggleDeprecationResponse>
    {
        /// <summary>
        /// Protected, so code outside the type hierarchy must supply both values through the public
        /// constructor.
        /// </summary>
        protected ToggleDeprecationCommand()
        {
        }

        public ToggleDeprecationCommand(string deprecation, bool enabled)
        {
            Deprecation = deprecation;
            Enabled = enabled;
        }

        /// <summary>
        /// Identifies the deprecation by a plain string, not by DeprecationUsageId.
        /// </summary>
        [Required] public string Deprecation { get; set; }

        [Required] public bool Enabled { get; set; }
    }

    [MessageContract]
    public class ToggleDeprecationResponse
    {
    }
}
