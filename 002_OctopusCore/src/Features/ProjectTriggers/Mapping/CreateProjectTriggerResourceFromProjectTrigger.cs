/*
 * Converts a stored project trigger into its API resource, adding a self link and a link to its
 * project, and turns the trigger's action into the matching action resource. The action is chosen
 * by switching on its ActionType and then checking that the object's runtime type agrees. Tenant
 * and runbook tags are stored as tag ids and pass through the injected mapper to become canonical
 * names; ids the mapper returns null for are dropped. An action type without a case, or an action
 * whose runtime type does not match its ActionType, ends in ArgumentOutOfRangeException.
 */
using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.ProjectTriggers.Mapping;

internal class CreateProjectTriggerResourceFromProjectTrigger : ICreateProjectTriggerResourceFromProjectTrigger
{
    /// <summary>
    /// Turns stored tag ids into canonical tag names. It is set once in the constructor and used by
    /// every tag conversion in this class.
    /// </summary>
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;

    public CreateProjectTriggerResourceFromProjectTrigger(ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        this.canonicalTagNameMapper = canonicalTagNameMapper;
    }

    /// <summary>
    /// ProjectId is unwrapped with .Value, and the filter is converted through its own extension
    /// method. Both links are built from SpaceId and ProjectPath. The self link fills the
    /// trigger-get route template from an anonymous object with a property named Id. The Project
    /// link uses the project route without resolving a template.
    /// </summary>
    public ProjectTriggerResource Create(ProjectTrigger source)
    {
        return new ProjectTriggerResource()
        {
            Id = source.Id,
            Name = source.Name,
            ProjectId = source.ProjectId.Value,
            SpaceId = source.SpaceId,
            Filter = source.Filter.ToTriggerFilterResource(),
            Action = ToTriggerActionResource(source.Action),
            IsDisabled = source.IsDisabled,
            Description = source.Description,
            Links = LinkCollection
                .Self(UrlTemplate.Resolve(Route.Api.ForSpace(source.SpaceId).ForProject(source.ProjectPath).Triggers.Get, (new { source.Id })))
                .Add("Project", Route.Api.ForSpace(source.SpaceId).ForProject(source.ProjectPath).Get)
        };
    }

    /// <summary>
    /// Each case has two guards: the switch value and a type pattern. If the pattern fails, break
    /// leaves the switch and execution reaches the throw at the end, so a mismatched action is
    /// rejected the same way as an unknown type.
    /// </summary>
    public TriggerActionResource ToTriggerActionResource(TriggerAction source)
    {
        switch (source.ActionType)
        {
            case TriggerActionType.DeployLatestRelease:
                {
                    if (source is DeployLatestReleaseAction action)
                    {
                        // Tenant tags are mapped one by one and nulls are removed. For example,
                        // three stored tag ids where one has no canonical name give a two-item
                        // ReferenceCollection. Ids and variables are copied as they are.
                        return new DeployLatestReleaseActionResource
                        {
                            ChannelId = action.ChannelId,
                            SourceEnvironmentIds = action.SourceEnvironmentIds,
                            DestinationEnvironmentId = action.DestinationEnvironmentId,
                            ShouldRedeployWhenReleaseIsCurrent = action.ShouldRedeployWhenReleaseIsCurrent,
                            Variables = action.Variables,
                            TenantIds = action.TenantIds,
                            TenantTags = new ReferenceCollection(action.TenantTags.Select(canonicalTagNameMapper.GetCanonicalTagNameFromTagId).WhereNotNull())
                        };
                    }

                    break;
                }
            case TriggerActionType.DeployNewRelease:
                {
                    if (source is DeployNewReleaseAction action)
                    {
                        var result = new DeployNewReleaseActionResource
                        {
                            ChannelId = action.ChannelId,
                            EnvironmentId = action.EnvironmentId,
                            Variables = action.Variables,
                            TenantIds = action.TenantIds,
                            TenantTags = new ReferenceCollection(action.TenantTags.Select(canonicalTagNameMapper.GetCanonicalTagNameFromTagId).WhereNotNull())
                        };

                        // The Git reference is copied only when GitRef is set. A reference that
                        // has a GitCommit but no GitRef leaves VersionControlReference unset on
                        // the resource.
                        if (action.VersionControlReference?.GitRef != null)
                        {
                            result.VersionControlReference = new GitReferenceResource { GitRef = action.VersionControlReference.GitRef, GitCommit = action.VersionControlReference.GitCommit };
                        }

                        return result;
                    }

                    break;
                }
            case TriggerActionType.DeployLatestReleaseToEnvironment:
                {
                    if (source is DeployLatestReleaseToEnvironmentAction action)
                    {
                        return new DeployLatestReleaseToEnvironmentActionResource
                        {
                            ChannelId = action.ChannelId,
                            EnvironmentId = action.EnvironmentId,
                            ShouldRedeployWhenReleaseIsCurrent = action.ShouldRedeployWhenReleaseIsCurrent,
                            Variables = action.Variables,
                            TenantIds = action.TenantIds,
                            TenantTags = new ReferenceCollection(action.TenantTags.Select(canonicalTagNameMapper.GetCanonicalTagNameFromTagId).WhereNotNull())
                        };
                    }

                    break;
                }
            case TriggerActionType.AutoDeploy:
                {
                    if (source is AutoDeployAction action)
                    {
                        // An auto-deploy action carries only its redeploy flag, with no channel,
                        // environment, tenant or variable fields.
                        return new AutoDeployActionResource
                        {
                            ShouldRedeployWhenMachineHasBeenDeployedTo = action.ShouldRedeployWhenMachineHasBeenDeployedTo
                        };
                    }

                    break;
                }
            case TriggerActionType.RunRunbook:
                {
                    if (source is RunRunbookAction action)
                    {
                        // RunbookId and RunbookTags are both copied. The null-conditional means a
                        // null tag list stays null rather than becoming an empty list. Each tag's
                        // Value is looked up, unknown ids are dropped, and each remaining name is
                        // wrapped with ToTagCanonicalIdOrName.
                        return new RunRunbookActionResource()
                        {
                            EnvironmentIds = action.EnvironmentIds,
                            TenantIds = action.TenantIds,
                            RunbookId = action.RunbookId,
                            RunbookTags = action.RunbookTags?
                                .Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Value))
                                .WhereNotNull()
                                .Select(name => name.ToTagCanonicalIdOrName())
                                .ToList()
                        };
                    }

                    break;
                }
            case TriggerActionType.CreateRelease:
                {
                    if (source is CreateReleaseAction action)
                    {
                        return new CreateReleaseActionResource()
                        {
                            ChannelId = action.ChannelId
                        };
                    }

                    break;
                }
        }

        // Reached by action types with no case and by actions whose runtime type fails the pattern
        // check in their case.
        throw new ArgumentOutOfRangeException($"The action {source.ActionType} is not available through the API");
    }
}
