using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CalvaDor.Extensibility.HostServices.Model;
using Newtonsoft.Json;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A package reference is a block labelled with its name; the action's primary package has an
    /// empty name and so no label. The id is not written: a reference read back gets a new one.
    /// </summary>
    public class PackageReferenceOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type) => type == typeof(PackageReference);

        protected override object CreateInstance(Type type, IOclElement oclElement)
            => new PackageReference(Guid.NewGuid().ToString());

        protected override IEnumerable<string> GetLabels(object obj)
        {
            var packageReference = (PackageReference)obj;
            return packageReference.IsPrimaryPackage ? Array.Empty<string>() : new[] { packageReference.Name };
        }

        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
            => new[] { typeof(PackageReference).GetProperty(nameof(PackageReference.Name))! };

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            if (block.Labels.Count > 1)
                throw new OclException("The block for a package reference may contain only one label, the name of the package reference");
            base.SetLabels(type, block, target);
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
            => base.GetProperties(type).Where(ShouldSerialize).ToArray();

        /// <summary>
        /// The id, the name (the label) and IsPrimaryPackage, worked out from the name, are left out,
        /// as are properties marked JsonIgnore.
        /// </summary>
        internal static bool ShouldSerialize(PropertyInfo property)
            => property.Name is not (nameof(PackageReference.Id) or nameof(PackageReference.Name) or nameof(PackageReference.IsPrimaryPackage))
               && property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
    }
}
