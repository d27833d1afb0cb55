/*
 * Defines the machine update policy resource, with update behaviours for Calamari, Tentacle and
 * the Kubernetes agent plus a Tentacle update account id, and maps it to and from the model
 * policy. Each mapper returns null for a null source after reporting it through
 * ThisShouldNeverHappen, copies the account id unchanged, and translates each behaviour enum case
 * by case by member name, throwing ArgumentOutOfRangeException for any value it does not list.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Policies;
using Octopus.Core.ShouldNeverHappen;

namespace Octopus.Core.Resources
{
    public class MachineUpdatePolicyResource
    {
        /// <summary>
        /// These two behaviours have no initializer, so they hold their enums' zero value until
        /// set; mapping throws if that value is not one of the members listed in the mappers.
        /// </summary>
        public CalamariUpdateBehavior CalamariUpdateBehavior { get; set; }
        public TentacleUpdateBehavior TentacleUpdateBehavior { get; set; }
        /// <summary>
        /// Optional, and copied through unchanged in both directions, so null stays null.
        /// </summary>
        public string? TentacleUpdateAccountId { get; set; }
        /// <summary>
        /// Defaults to Update, so a resource created without setting this property maps to the
        /// model's Update behaviour.
        /// </summary>
        public KubernetesAgentUpdateBehavior KubernetesAgentUpdateBehavior { get; set; } = KubernetesAgentUpdateBehavior.Update;
    }

    public static class MachineUpdatePolicyResourceExtensionMethods
    {
        [return: NotNullIfNotNull("source")]
        public static MachineUpdatePolicy ToMachineUpdatePolicy(this MachineUpdatePolicyResource source)
        {
            // Null is reported rather than thrown, so the caller gets null back and must handle
            // it.
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({nameof(ToMachineUpdatePolicy)}) #FixOurNullability.");
                return null!;
            }

            // Three members are accepted for Calamari and the Kubernetes agent but only
            // NeverUpdate and Update for Tentacle; for example a Tentacle behaviour cast from an
            // integer that matches neither throws while the object is being built, so no partly
            // mapped policy is returned.
            return new MachineUpdatePolicy
            {
                CalamariUpdateBehavior = source.CalamariUpdateBehavior switch
                {
                    CalamariUpdateBehavior.UpdateOnDeployment => Model.Policies.CalamariUpdateBehavior.UpdateOnDeployment,
                    CalamariUpdateBehavior.UpdateOnNewMachine => Model.Policies.CalamariUpdateBehavior.UpdateOnNewMachine,
                    CalamariUpdateBehavior.UpdateAlways => Model.Policies.CalamariUpdateBehavior.UpdateAlways,
                    _ => throw new ArgumentOutOfRangeException()
                },
                TentacleUpdateAccountId = source.TentacleUpdateAccountId,
                TentacleUpdateBehavior = source.TentacleUpdateBehavior switch
                {
                    TentacleUpdateBehavior.NeverUpdate => Model.Policies.TentacleUpdateBehavior.NeverUpdate,
                    TentacleUpdateBehavior.Update => Model.Policies.TentacleUpdateBehavior.Update,
                    _ => throw new ArgumentOutOfRangeException()
                },
                KubernetesAgentUpdateBehavior = source.KubernetesAgentUpdateBehavior switch
                {
                    KubernetesAgentUpdateBehavior.NeverUpdate => Model.Policies.KubernetesAgentUpdateBehavior.NeverUpdate,
                    KubernetesAgentUpdateBehavior.Update => Model.Policies.KubernetesAgentUpdateBehavior.Update,
                    KubernetesAgentUpdateBehavior.Block => Model.Policies.KubernetesAgentUpdateBehavior.Block,
                    _ => throw new ArgumentOutOfRangeException()
                }
            };
        }

        [return: NotNullIfNotNull("source")]
        public static MachineUpdatePolicyResource ToMachineUpdatePolicyResource(this MachineUpdatePolicy source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({nameof(ToMachineUpdatePolicyResource)}) #FixOurNullability.");
                return null!;
            }

            // Inverse of ToMachineUpdatePolicy with the same cases per enum; a member added to any
            // of the three enums needs a case in both mappers for a round trip to succeed.
            return new MachineUpdatePolicyResource
            {
                CalamariUpdateBehavior = source.CalamariUpdateBehavior switch
                {
                    Model.Policies.CalamariUpdateBehavior.UpdateOnDeployment => CalamariUpdateBehavior.UpdateOnDeployment,
                    Model.Policies.CalamariUpdateBehavior.UpdateOnNewMachine => CalamariUpdateBehavior.UpdateOnNewMachine,
                    Model.Policies.CalamariUpdateBehavior.UpdateAlways => CalamariUpdateBehavior.UpdateAlways,
                    _ => throw new ArgumentOutOfRangeException()
                },
                TentacleUpdateAccountId = source.TentacleUpdateAccountId,
                TentacleUpdateBehavior = source.TentacleUpdateBehavior switch
                {
                    Model.Policies.TentacleUpdateBehavior.NeverUpdate => TentacleUpdateBehavior.NeverUpdate,
                    Model.Policies.TentacleUpdateBehavior.Update => TentacleUpdateBehavior.Update,
                    _ => throw new ArgumentOutOfRangeException()
                },

                KubernetesAgentUpdateBehavior = source.KubernetesAgentUpdateBehavior switch
                {
                    Model.Policies.KubernetesAgentUpdateBehavior.NeverUpdate => KubernetesAgentUpdateBehavior.NeverUpdate,
                    Model.Policies.KubernetesAgentUpdateBehavior.Update => KubernetesAgentUpdateBehavior.Update,
                    Model.Policies.KubernetesAgentUpdateBehavior.Block => KubernetesAgentUpdateBehavior.Block,
                    _ => throw new ArgumentOutOfRangeException()
                }
            };
        }
    }
}
