/*
 * Imports deployment targets. Convert remaps the machine policy, rebuilds the endpoint from the
 * raw communication style in the JSON, and falls back to a fixed policy id when none is set. It
 * then remaps environment and tenant ids and tenant tags. When the target already exists, ids
 * linked in the stored target that are not known from the source are appended, so links made only
 * at the destination survive re-import.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class MachineImporter : ConventionBasedImporter<DeploymentTarget, DeploymentTargetValidator>
    {
        protected override DeploymentTarget Convert(ImportedDocument source, ImportContext context, string id, DeploymentTarget existing)
        {
            var machine = base.Convert(source, context, id, existing);
            machine.ChangeMachinePolicy(context.IdentityMap.Remap(machine.MachinePolicyId));

            RemapCommunicationStyle(source, machine);
            // Runs after the policy remap, so an empty remap result also falls back to the fixed
            // policy id.
            SetMissingMachinePolicyToDefault(machine);
            RemapEnvironmentMappings(context, machine, existing);
            RemapTenantMappings(context, machine, existing);
           
            return machine;
        }

        private static void RemapTenantMappings(ImportContext context, DeploymentTarget destination, DeploymentTarget existing)
        {
            context.IdentityMap.Remap(destination.TenantIds);
            context.IdentityMap.RemapOptional(destination.TenantTags);
            if (existing != null)
            {
                // Keeps stored tenant links whose ids are not known from the source.
                var merged = existing.TenantIds.Where(tenantId => !context.IdentityMap.ExitsInSource(tenantId.Value));
                destination.TenantIds.AddRange(merged);
            }
        }

        private static void RemapEnvironmentMappings(ImportContext context, DeploymentTarget destination, DeploymentTarget existing)
        {
            context.IdentityMap.Remap(destination.EnvironmentIds);
            if (existing != null)
            {
                // Same merge for environments: stored environment ids not known from the source
                // are appended after the remapped ones.
                var merged = existing.EnvironmentIds.Where(projectId => !context.IdentityMap.ExitsInSource(projectId.Value));
                destination.EnvironmentIds.AddRange(merged);
            }
        }

        private static void SetMissingMachinePolicyToDefault(DeploymentTarget destination)
        {
            if (string.IsNullOrEmpty(destination.MachinePolicyId))
                destination.ChangeMachinePolicy("MachinePolicies-1");
        }

        private static void RemapCommunicationStyle(ImportedDocument source, DeploymentTarget destination)
        {
            var tentacle = source.Json.Value<string>("CommunicationStyle");
            // Without a CommunicationStyle value the endpoint from the base conversion is kept; an
            // unrecognised value makes the enum parse throw.
            if (tentacle != null)
            {
                var uri = source.Json.Value<string>("Uri");
                var thumprint = source.Json.Value<string>("Thumbprint");
                var matchingSquidId = source.Json.Value<string>("Squid");
                if ((CommunicationStyle)CommunicationStyle.Parse(typeof (CommunicationStyle), tentacle) == CommunicationStyle.TentaclePassive)
                {
                    destination.ChangeEndpoint(new ListeningTentacleEndpoint(uri, thumprint));
                }
                else
                {
                    destination.ChangeEndpoint(new PollingTentacleEndpoint(new Uri("poll://" + (matchingSquidId ?? RandomStringGenerator.Generate(20)).ToLowerInvariant()), thumprint));
                }
            }
        }
    }
}
