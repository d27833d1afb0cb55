/*
 * Converts package parameter values to and from OCL blocks whose single label is the parameter
 * name. Reading builds the object in CreateInstance from the label and the package_id, feed and
 * version attributes, then SetLabels insists on exactly one label. Writing refuses a blank name
 * and emits Name as the label through GetLabelProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class PackageParameterValueOclConverter : DefaultBlockOclConverter
    {
        static readonly IOclNamer namer = new SnakeCaseOclNamer();

        protected override object? CreateInstance(Type type, IOclElement oclElement)
        {
            var block = (OclBlock)oclElement;
            // A missing label gives an empty name here; SetLabels later rejects any block that
            // does not have exactly one label.
            var name = block.Labels.Any() ? block.Labels[0] : string.Empty;
            var packageIdName = namer.FormatName(nameof(PackageParameterValue.PackageId));
            // Each attribute is looked up by its snake-cased name, so PackageId becomes
            // package_id. SingleOrDefault throws on duplicates, and a value that is not a string
            // counts as missing.
            var packageId = block.SingleOrDefault(e => e.Name == packageIdName) is OclAttribute packageIdAttribute
                ? packageIdAttribute.Value as string
                : null;
            var feedName = namer.FormatName(nameof(PackageParameterValue.Feed));
            var feed = block.SingleOrDefault(e => e.Name == feedName) is OclAttribute feedAttribute
                ? feedAttribute.Value as string
                : null;
            var versionName = namer.FormatName(nameof(PackageParameterValue.Version));
            var version = block.SingleOrDefault(e => e.Name == versionName) is OclAttribute versionAttribute
                ? versionAttribute.Value as string
                : null;
            // package_id and feed are required, while version may stay null; the feed text is
            // turned into a feed id or name before construction.
            if (packageId is null)
            {
                throw new OclException("A package parameter value must contain a package_id");
            }

            if (feed is null)
            {
                throw new OclException("A package parameter value must contain a feed");
            }

            return new PackageParameterValue(name, packageId, feed.ToFeedIdOrName(), version);
        }

        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo? propertyInfo,
            object obj)
        {
            var packageParameterValue = (PackageParameterValue)obj;
            // Checked before the base conversion because the name becomes the block label.
            if (string.IsNullOrWhiteSpace(packageParameterValue.Name))
            {
                throw new OclException("A package parameter value must have a name");
            }

            return base.ConvertInternal(context, propertyInfo, obj);
        }

        public override bool CanConvert(Type type) => type == typeof(PackageParameterValue);

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            var packageParameterValue = (PackageParameterValue)target;
            if (block.Labels.Count != 1)
            {
                throw new OclException(
                    "The block for a package parameter value must contain only one label, the name of the parameter");
            }

            packageParameterValue.Name = block.Labels[0];
        }

        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type) => new[]
        {
            typeof(PackageParameterValue).GetProperty(nameof(PackageParameterValue.Name))
        };

        /// <summary>
        /// Name is excluded because it is carried by the label; other properties are kept unless
        /// marked with Newtonsoft's JsonIgnore.
        /// </summary>
        internal static bool ShouldSerialize(PropertyInfo property) => property.Name switch
        {
            nameof(PackageParameterValue.Name) => false,
            _ =>
                property.GetCustomAttribute<JsonIgnoreAttribute>() == null
        };
    }
}
