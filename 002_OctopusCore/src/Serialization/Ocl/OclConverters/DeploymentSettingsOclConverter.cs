/*
 * Converts DeploymentSettings to and from an OCL block with the default block behaviour, creating
 * a fresh empty instance on read and limiting which properties are written.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class DeploymentSettingsOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(DeploymentSettings);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            return new DeploymentSettings();
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type).Where(ShouldSerialize);
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            // The raw Json property and the Id, SpaceId, ProjectId and DataVersion properties are
            // excluded by name; every other property is serialized unless it is marked JsonIgnore.
            if(property.Name == "Json"
               || property.Name == nameof(DeploymentSettings.Id)
               || property.Name == nameof(DeploymentSettings.SpaceId)
               || property.Name == nameof(DeploymentSettings.ProjectId)
               || property.Name == nameof(DeploymentSettings.DataVersion))
                return false;

            return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
        }
    }
}
