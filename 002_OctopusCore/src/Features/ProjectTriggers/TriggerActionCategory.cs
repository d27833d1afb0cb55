/*
 * Two trigger action kinds; Deployment comes first, so it is the default value.
 */
namespace Octopus.Core.Features.ProjectTriggers;

public enum TriggerActionCategory
{
    Deployment,
    Runbook
}
