/*
 * Supplies the inherited-class converter base with a pairing of each of six TriggerActionType
 * values to its concrete TriggerAction subclass. It also names ActionType as the JSON property
 * that holds the value. A new action type needs an entry in this dictionary before this converter
 * can map it.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Features.Features.ProjectTrigger
{
    public class TriggerActionConverter : InheritedClassConverter<TriggerAction, TriggerActionType>
    {
        static readonly IDictionary<TriggerActionType, Type> ActionTypes = new Dictionary<TriggerActionType, Type>
        {
            {TriggerActionType.AutoDeploy, typeof(AutoDeployAction)},
            {TriggerActionType.RunRunbook, typeof(RunRunbookAction)},
            {TriggerActionType.DeployLatestRelease, typeof(DeployLatestReleaseAction)},
            {TriggerActionType.DeployNewRelease, typeof(DeployNewReleaseAction)},
            {TriggerActionType.DeployLatestReleaseToEnvironment, typeof(DeployLatestReleaseToEnvironmentAction)},
            {TriggerActionType.CreateRelease, typeof(CreateReleaseAction)}
        };
        protected override IDictionary<TriggerActionType, Type> DerivedTypeMappings => ActionTypes;
        protected override string TypeDesignatingPropertyName => "ActionType";
    }
}
