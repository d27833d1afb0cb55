/*
 * Maps the "Type" property of serialized change request settings to a concrete
 * ChangeRequestSettings subclass. ServiceNow and JiraServiceManagement are each mapped to their
 * settings class, and ServiceNowChangeRequestSettings is supplied as DefaultType. The polymorphic
 * reading and writing itself is done by the InheritedClassConverter base.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Itsm;

namespace Octopus.Core.Model.Itsm
{
    public class ChangeRequestSettingsJsonConverter : InheritedClassConverter<ChangeRequestSettings, ChangeRequestSettingsType>
    {
        protected override IDictionary<ChangeRequestSettingsType, Type> DerivedTypeMappings => ChangeRequestSettingsTypeMappings;
        protected override string TypeDesignatingPropertyName => "Type";
        protected override Type DefaultType => defaultType;

        /// <summary>
        /// A new ChangeRequestSettingsType needs an entry here, or this dictionary has no class for
        /// it.
        /// </summary>
        private static readonly IDictionary<ChangeRequestSettingsType, Type> ChangeRequestSettingsTypeMappings = new Dictionary<ChangeRequestSettingsType, Type>
        {
            { ChangeRequestSettingsType.ServiceNow, typeof(ServiceNowChangeRequestSettings) },
            { ChangeRequestSettingsType.JiraServiceManagement, typeof(JiraServiceManagementChangeRequestSettings) }
        };
        
        private static readonly Type defaultType = typeof(ServiceNowChangeRequestSettings);
    }
}
