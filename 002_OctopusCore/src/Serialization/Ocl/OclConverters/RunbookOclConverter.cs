/*
 * Converts a runbook to and from an OCL block. Identity, ownership and bookkeeping properties are
 * left out, as are JsonIgnore properties. When writing, tag IDs are turned into canonical tag
 * names and emitted as a `tags` attribute, and the `name` element is moved to the front. When
 * reading, a `tags` attribute holding a string array is mapped back to tag IDs and applied through
 * ChangeTags. The remaining elements then go to the base converter. Both directions rely on the
 * injected canonical tag name mapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RunbookTags;
using Octopus.Core.Model.Tenants;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class RunbookOclConverter : DefaultBlockOclConverter
    {
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public RunbookOclConverter(ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(Runbook);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            // The name and slug are just placeholders, they will be replaced when the OCL is parsed
            return new Runbook(null, "empty".ToSpaceId(), "empty".ToProjectId(), "empty", "empty", RunbookEnvironmentScope.All, TenantedDeploymentMode.Untenanted, GuidedFailureMode.Off);
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type).Where(ShouldSerialize).ToArray();
        }

        protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
        {
            var output = base.GetElements(obj, properties, context).ToList();
            var runbook = (Runbook)obj;

            // Add the tags as an attribute
            if (runbook.Tags.Any())
            {
                // Each tag ID is mapped to its canonical name. A single unmapped ID aborts
                // serialization of the whole runbook with a DomainException.
                var tags = runbook.GetTagIds()
                    .ToArray()
                    .Select(tagId =>
                    {
                        var name = canonicalTagNameMapper.GetCanonicalTagNameFromTagId(tagId);

                        if (name is null)
                        {
                            throw new DomainException($"Unable to find canonical name for tag ID '{tagId}'");
                        }

                        return name;
                    })
                    .ToArray();

                var tagsAttribute = new OclAttribute("tags", tags);
                output.Add(tagsAttribute);
            }

            // The lookup uses the lowercased property name, `name`. SingleOrDefault throws if the
            // base emits more than one element with that name.
            var nameElement = output.Where(x => x.Name == nameof(Runbook.Name).ToLowerInvariant()).SingleOrDefault();

            if (nameElement is null)
            {
                return output;
            }

            // Move the "name" element to the top to match the IDE format, making it easier to read
            return new[] { nameElement }.Concat(output.Where(x => x != nameElement));
        }

        protected override IReadOnlyList<IOclElement> SetProperties(
            OclConversionContext context,
            IEnumerable<IOclElement> elements,
            object target,
            IReadOnlyList<PropertyInfo> properties)
        {
            var elementsList = elements.ToList();
            var runbook = (Runbook)target;

            // Matches the lowercased name `tags`, which is the name GetElements writes.
            var tagsElement = elementsList.FirstOrDefault(e => e.Name == nameof(Runbook.Tags).ToLowerInvariant());

            if (tagsElement is OclAttribute tagsAttribute)
            {
                // Only a string array value is applied. An attribute with any other value, or a
                // block named `tags`, stays in the list and is passed on to the base.
                if (tagsAttribute.Value is string[] tags)
                {
                    // Canonical names are mapped back to tag IDs in the order given and wrapped as
                    // RunbookTag entries keyed by the runbook's current Id.
                    var tagIds = tags.Select(canonicalName => canonicalTagNameMapper.GetTagIdFromCanonicalTagName(canonicalName))
                        .ToArray()
                        .Select(tagId => new RunbookTag(runbook.Id, tagId))
                        .ToArray();

                    runbook.ChangeTags(tagIds);
                    // Removed after being applied, so the base receives only the elements it still
                    // has to map.
                    elementsList.Remove(tagsElement);
                }
            }

            return base.SetProperties(context, elementsList, target, properties);
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            // Tags is excluded here because it is written separately as the `tags` attribute. The
            // other named properties are identity, ownership or bookkeeping values, which are
            // never written.
            return property.Name switch
            {
                nameof(Runbook.Id) => false,
                nameof(Runbook.SpaceId) => false,
                nameof(Runbook.ProjectId) => false,
                nameof(Runbook.Slug) => false,
                nameof(Runbook.Tags) => false,
                nameof(Runbook.RunbookProcessId) => false,
                nameof(Runbook.PublishedRunbookSnapshotId) => false,
                nameof(Runbook.LastModified) => false,
                nameof(Runbook.DataVersion) => false,
                _ => property.GetCustomAttribute<JsonIgnoreAttribute>() == null
            };
        }
    }
}
