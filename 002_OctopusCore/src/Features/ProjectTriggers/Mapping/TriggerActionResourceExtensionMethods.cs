/*
 * Maps API action resources back onto model trigger actions, in two ways. ToTriggerAction builds a
 * new action. ApplyToExistingModel updates an action that already exists in place. Both switch on
 * ActionType and then check the resource's runtime type; a mismatch breaks out to an
 * ArgumentOutOfRangeException. Tenant tags are passed through unchanged, while runbook tags go
 * through ConvertTagsToReferenceCollection. ApplyToExistingModel casts its target to the concrete
 * class implied by the resource's ActionType, so the caller must pass a target of that same action
 * type or the cast throws InvalidCastException.
 */
using System;
using System.Linq;
using Octopus.CoreUtilities.Annotations;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.ProjectTriggers.Mapping;

static class TriggerActionResourceExtensionMethods
{
    /// <summary>
    /// The source is not checked for null here. A null source fails when ActionType is first read,
    /// not with ArgumentNullException as in ApplyToExistingModel.
    /// </summary>
    public static TriggerAction ToTriggerAction([NotNull] this TriggerActionResource source)
    {
        switch (source.ActionType)
        {
            case TriggerActionType.DeployLatestRelease:
                {
                    if (source is DeployLatestReleaseActionResource action)
                    {
                        // Source and destination environments go through the constructor and the
                        // other fields through the initializer. The model type therefore receives
                        // these values when it is created, not through setters.
                        return new DeployLatestReleaseAction(action.SourceEnvironmentIds, action.DestinationEnvironmentId)
                        {
                            ChannelId = action.ChannelId,
                            ShouldRedeployWhenReleaseIsCurrent = action.ShouldRedeployWhenReleaseIsCurrent,
                            Variables = action.Variables,
                            TenantIds = action.TenantIds,
                            TenantTags = action.TenantTags,
                        };
                    }

                    break;
                }
            case TriggerActionType.DeployNewRelease:
                {
                    if (source is DeployNewReleaseActionResource action)
                    {
                        var result = new DeployNewReleaseAction(action.EnvironmentId)
                        {
                            ChannelId = action.ChannelId,
                            Variables = action.Variables,
                            TenantIds = action.TenantIds,
                            TenantTags = action.TenantTags
                        };

                        // As in the outbound mapping, a Git reference without a GitRef is ignored
                        // and the new action has no VersionControlReference.
                        if (action.VersionControlReference?.GitRef != null)
                        {
                            result.VersionControlReference = new GitReference { GitRef = action.VersionControlReference.GitRef, GitCommit = action.VersionControlReference.GitCommit };
                        }

                        return result;
                    }

                    break;
                }
            case TriggerActionType.DeployLatestReleaseToEnvironment:
                {
                    if (source is DeployLatestReleaseToEnvironmentActionResource action)
                    {
                        return new DeployLatestReleaseToEnvironmentAction(action.EnvironmentId)
                        {
                            ChannelId = action.ChannelId,
                            ShouldRedeployWhenReleaseIsCurrent = action.ShouldRedeployWhenReleaseIsCurrent,
                            Variables = action.Variables,
                            TenantIds = action.TenantIds,
                            TenantTags = action.TenantTags,
                        };
                    }

                    break;
                }
            case TriggerActionType.AutoDeploy:
                {
                    if (source is AutoDeployActionResource action)
                    {
                        return new AutoDeployAction
                        {
                            ShouldRedeployWhenMachineHasBeenDeployedTo = action.ShouldRedeployWhenMachineHasBeenDeployedTo
                        };
                    }

                    break;
                }
            case TriggerActionType.RunRunbook:
                {
                    if (source is RunRunbookActionResource action)
                    {
                        // A non-empty tag list takes precedence, and the tag-based constructor is
                        // used while RunbookId is ignored. A null or empty list falls back to the
                        // RunbookId constructor. For example, RunbookTags = [] with a RunbookId
                        // set gives an id-based action.
                        if (action.RunbookTags != null && action.RunbookTags.Any())
                        {
                            return new RunRunbookAction(ConvertTagsToReferenceCollection(action.RunbookTags!), action.EnvironmentIds)
                            {
                                TenantIds = action.TenantIds,
                            };
                        }
                        return new RunRunbookAction(action.RunbookId, action.EnvironmentIds)
                        {
                            TenantIds = action.TenantIds,
                        };
                    }

                    break;
                }
            case TriggerActionType.CreateRelease:
                {
                    if (source is CreateReleaseActionResource action)
                    {
                        return new CreateReleaseAction(action.ChannelId);
                    }

                    break;
                }
            // Unknown action types throw at once here. The throw after the switch catches only the
            // type-mismatch cases that break out.
            default:
                throw new ArgumentOutOfRangeException($"The action {source.ActionType} is not available through the API");
        }

        throw new ArgumentOutOfRangeException($"The action {source.ActionType} is not available through the API");
    }

    /// <summary>
    /// Changes the target's fields in place instead of replacing it. Environment and runbook
    /// selections are changed through the target's Change methods, and the remaining fields are
    /// assigned directly. Only source is checked for null; a null target fails at the cast.
    /// </summary>
    public static void ApplyToExistingModel([NotNull] this TriggerActionResource source, [NotNull] TriggerAction target)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        switch (source.ActionType)
        {
            case TriggerActionType.DeployLatestRelease:
                {
                    if (source is DeployLatestReleaseActionResource action)
                    {
                        // Throws InvalidCastException if target is not a
                        // DeployLatestReleaseAction. No field has been changed at that point,
                        // because the cast comes first.
                        var actualTarget = (DeployLatestReleaseAction)target;
                        actualTarget.ChangeSourceEnvironmentIds(action.SourceEnvironmentIds);
                        actualTarget.ChangeDestinationEnvironmentId(action.DestinationEnvironmentId);
                        actualTarget.ChannelId = action.ChannelId;
                        actualTarget.ShouldRedeployWhenReleaseIsCurrent = action.ShouldRedeployWhenReleaseIsCurrent;
                        actualTarget.Variables = action.Variables;
                        actualTarget.TenantIds = action.TenantIds;
                        actualTarget.TenantTags = action.TenantTags;
                        return;
                    }

                    break;
                }
            case TriggerActionType.DeployNewRelease:
                {
                    if (source is DeployNewReleaseActionResource action)
                    {
                        var actualTarget = (DeployNewReleaseAction)target;
                        actualTarget.ChangeEnvironmentId(action.EnvironmentId);
                        actualTarget.ChannelId = action.ChannelId;
                        actualTarget.Variables = action.Variables;
                        actualTarget.TenantIds = action.TenantIds;
                        actualTarget.TenantTags = action.TenantTags;
                        // When the incoming GitRef is null, the target's existing
                        // VersionControlReference is left as it was, not cleared.
                        if (action.VersionControlReference?.GitRef != null)
                        {
                            actualTarget.VersionControlReference = new GitReference { GitRef = action.VersionControlReference.GitRef, GitCommit = action.VersionControlReference.GitCommit };
                        }

                        return;
                    }

                    break;
                }
            case TriggerActionType.DeployLatestReleaseToEnvironment:
                {
                    if (source is DeployLatestReleaseToEnvironmentActionResource action)
                    {
                        var actualTarget = (DeployLatestReleaseToEnvironmentAction)target;
                        actualTarget.ChangeEnvironmentId(action.EnvironmentId);
                        actualTarget.ChannelId = action.ChannelId;
                        actualTarget.ShouldRedeployWhenReleaseIsCurrent = action.ShouldRedeployWhenReleaseIsCurrent;
                        actualTarget.Variables = action.Variables;
                        actualTarget.TenantIds = action.TenantIds;
                        actualTarget.TenantTags = action.TenantTags;
                        return;
                    }

                    break;
                }
            case TriggerActionType.AutoDeploy:
                {
                    if (source is AutoDeployActionResource action)
                    {
                        ((AutoDeployAction)target).ShouldRedeployWhenMachineHasBeenDeployedTo = action.ShouldRedeployWhenMachineHasBeenDeployedTo;
                        return;
                    }

                    break;
                }
            case TriggerActionType.RunRunbook:
                {
                    if (source is RunRunbookActionResource action)
                    {
                        var actualTarget = (RunRunbookAction)target;
                        // A null or empty tag list becomes null, so ChangeRunbookSelection
                        // receives the runbook id together with either converted tags or null.
                        // Choosing between them is left to that method.
                        var tagsReference = action.RunbookTags != null && action.RunbookTags.Any()
                                ? ConvertTagsToReferenceCollection(action.RunbookTags) 
                                : null;
                        actualTarget.ChangeRunbookSelection(action.RunbookId, tagsReference);
                        actualTarget.ChangeEnvironmentIds(action.EnvironmentIds);
                        actualTarget.TenantIds = action.TenantIds;
                        return;
                    }

                    break;
                }
            case TriggerActionType.CreateRelease:
                {
                    if (source is CreateReleaseActionResource action)
                    {
                        ((CreateReleaseAction)target).ChannelId = action.ChannelId;
                        return;
                    }

                    break;
                }
        }

        // This switch has no default, so both unknown action types and runtime-type mismatches
        // reach this throw.
        throw new ArgumentOutOfRangeException($"The action {source.ActionType} is not available through the API");
    }

    /// <summary>
    /// Converts each entry's Value with ToTagCanonicalId, keeping the list's order. The caller has
    /// already ruled out a null list.
    /// </summary>
    private static ReferenceCollection<TagCanonicalId> ConvertTagsToReferenceCollection(System.Collections.Generic.List<TagCanonicalIdOrName> tags)
    {
        return new(tags.Select(t => t.Value.ToTagCanonicalId()));
    }
}
