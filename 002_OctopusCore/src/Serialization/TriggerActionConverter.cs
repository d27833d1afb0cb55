/*
 * Tells the inherited-class base converter which concrete trigger action resource matches each
 * TriggerActionType, as read from the "ActionType" property.
 */
using System;
using CalvaDor.Extensibility.JsonConverters;
using System.Collections.Generic;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Serialization
{
    public class TriggerActionConverter : InheritedClassConverter<TriggerActionResource, TriggerActionType>
    {
        protected override IDictionary<TriggerActionType, Type> DerivedTypeMappings { get { return ActionTypes; } }

        protected override string TypeDesignatingPropertyName { get { return "ActionType"; } }

        /// <summary>
        /// A new action type needs an entry here with its resource class, since this map is all the
        /// converter is given.
        /// </summary>
        static readonly IDictionary<TriggerActionType, Type> ActionTypes = new Dictionary<TriggerActionType, Type>
        {
            {TriggerActionType.AutoDeploy, typeof (AutoDeployActionResource)},
            {TriggerActionType.DeployLatestRelease, typeof (DeployLatestReleaseActionResource)},
            {TriggerActionType.DeployNewRelease, typeof (DeployNewReleaseActionResource)}
        };
    }
}
