/*
 * Maps each trigger action type to its concrete action resource class for the shared
 * inherited-class converter. The discriminator is read from the "ActionType" property. Six action
 * types are covered, from auto-deploy and the release deployments to running a runbook and
 * creating a release.
 */
using Octopus.Core.Resources.Triggers;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Serialization.Resources;

public class TriggerActionConverter : InheritedClassConverter<TriggerActionResource, TriggerActionType>
{
    static readonly IDictionary<TriggerActionType, Type> ActionTypes = new Dictionary<TriggerActionType, Type>
    {
        {TriggerActionType.AutoDeploy, typeof(AutoDeployActionResource)},
        {TriggerActionType.DeployLatestRelease, typeof(DeployLatestReleaseActionResource)},
        {TriggerActionType.DeployNewRelease, typeof(DeployNewReleaseActionResource)},
        {TriggerActionType.DeployLatestReleaseToEnvironment, typeof(DeployLatestReleaseToEnvironmentActionResource)},
        {TriggerActionType.RunRunbook, typeof(RunRunbookActionResource)},
        {TriggerActionType.CreateRelease, typeof(CreateReleaseActionResource)}
    };

    protected override IDictionary<TriggerActionType, Type> DerivedTypeMappings => ActionTypes;
    protected override string TypeDesignatingPropertyName => "ActionType";
}
