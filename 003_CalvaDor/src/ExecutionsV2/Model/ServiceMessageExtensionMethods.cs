/*
 * Reads bootstrapper service messages to find which deployment tools a script asked for. Messages
 * are matched by the DeploymentToolRequired message name, and each one becomes a
 * RequiredDeploymentTool with its flavour id and, when available, details of a previously acquired
 * package version. A second method reports whether no such request appears at all.
 */
using CalvaDor.Orchestration.Targets.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

namespace CalvaDor.ExecutionsV2.Model
{
    public static class ServiceMessageExtensionMethods
    {
        public static IEnumerable<RequiredDeploymentTool> GetRequiredDeploymentTools(this IEnumerable<ServiceMessage> serviceMessages)
        {
            // The query is lazy, so every enumeration repeats the filtering and the base64
            // decoding.
            return serviceMessages.Where(m => m.Name == BootstrapperServiceMessages.DeploymentToolRequired.MessageName).Select(m =>
            {
                var flavourId = m.GetValue(BootstrapperServiceMessages.DeploymentToolRequired.FlavourIdProperty);

                var prevVersion = m.GetValue(BootstrapperServiceMessages.DeploymentToolRequired.PrevVersion);
                var prevOctoDiffSignature = m.GetValue(BootstrapperServiceMessages.DeploymentToolRequired.PrevVersionOctoDiffSignature);

                PreviouslyAcquiredPackageVersion previouslyAcquiredPackage = null;
                // A previous package is recorded only when both the version and the signature are
                // present; if either is missing, the tool is treated as having no previous
                // package.
                if (prevOctoDiffSignature is not null && prevVersion is not null)
                {
                    // Convert.FromBase64String throws a FormatException if the signature is not
                    // valid base64, and this exception comes out while the result is being
                    // enumerated.
                    previouslyAcquiredPackage = new PreviouslyAcquiredPackageVersion(
                        prevVersion,
                        Convert.FromBase64String(prevOctoDiffSignature));
                }

                return new RequiredDeploymentTool(flavourId, previouslyAcquiredPackage);
            });
        }

        public static bool DoesNotContainDeploymentToolRequiredMessage(this IEnumerable<ServiceMessage> serviceMessages)
        {
            // All returns true for an empty sequence, so no messages counts as containing no tool
            // request.
            return serviceMessages.All(message => message.Name != BootstrapperServiceMessages.DeploymentToolRequired.MessageName);
        }
    }

    /// <summary>
    /// Pairs a tool flavour id with its previously acquired package version, which is null when the
    /// message did not carry both previous-version values.
    /// </summary>
    public record RequiredDeploymentTool(string ToolFlavourId, PreviouslyAcquiredPackageVersion PreviouslyAcquiredPackage);
}
