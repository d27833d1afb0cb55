using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// The templated project values file holds the string, package and project parameter values.
    /// The id, project and space come from where the file is read (see the transform), and
    /// sensitive values are never written to the text.
    /// </summary>
    public class TemplatedProjectValuesOclConverter : DefaultBlockOclConverter
    {
        static readonly string[] serializedProperties =
        {
            nameof(TemplatedProjectValues.ParameterValues),
            nameof(TemplatedProjectValues.PackageParameterValues),
            nameof(TemplatedProjectValues.ProjectParameterValues)
        };

        public override bool CanConvert(Type type) => type == typeof(TemplatedProjectValues);

        public override OclDocument ToDocument(OclConversionContext context, object obj)
        {
            RefuseSensitiveValues((TemplatedProjectValues)obj);
            return base.ToDocument(context, obj);
        }

        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo? propertyInfo, object obj)
        {
            RefuseSensitiveValues((TemplatedProjectValues)obj);
            return base.ConvertInternal(context, propertyInfo, obj);
        }

        static void RefuseSensitiveValues(TemplatedProjectValues values)
        {
            if (values.SensitiveParameterValues.Any())
                throw new OclException("Can not write sensitive values to OCL");
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
            => base.GetProperties(type).Where(p => serializedProperties.Contains(p.Name)).ToArray();
    }
}
