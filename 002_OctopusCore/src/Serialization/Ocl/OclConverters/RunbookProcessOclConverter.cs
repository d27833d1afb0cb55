/*
 * Converts a runbook process to and from OCL. When writing, it emits the filtered properties and
 * then reorders the elements with ProcessOclSerializer.ReorderProcess. When reading, it does not
 * call base.FromElement. Instead, ProcessOclDeserializer selects the valid elements and fills a
 * RunbookProcess in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class RunbookProcessOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(RunbookProcess);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            // The process is built with null constructor arguments. Its content is filled in
            // during deserialization.
            return new RunbookProcess(null, null!);
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type)
                .Where(ShouldSerialize)
                .ToArray();
        }

        protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
        {
            var output = base.GetElements(obj, properties, context);
            var runbookProcess = (RunbookProcess)obj;

            // The base elements are reordered using the process itself, so the written order is
            // set by ReorderProcess rather than by property order.
            return ProcessOclSerializer.ReorderProcess(output, runbookProcess);
        }

        public override object FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            // Only the elements that ProcessOclDeserializer accepts for this type are
            // deserialized.
            var elementsToDeserialize = ProcessOclDeserializer.GetValidProcessElements(element, type);
            // An existing RunbookProcess passed as currentValue is updated and returned. Otherwise
            // a fresh empty process is created, the same way CreateInstance builds one.
            var obj = currentValue as RunbookProcess ?? new RunbookProcess(null, null!);
            ProcessOclDeserializer.DeserializeProcessElements(context, elementsToDeserialize, obj);
            return obj;
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            // Identifiers, ownership, version, frozen state and process order are never written.
            // JsonIgnore properties are also skipped.
            return property.Name switch
            {
                nameof(RunbookProcess.Id) => false,
                nameof(RunbookProcess.ProjectId) => false,
                nameof(RunbookProcess.ProjectPath) => false,
                nameof(RunbookProcess.SpaceId) => false,
                nameof(RunbookProcess.OwnerId) => false,
                nameof(RunbookProcess.Version) => false,
                nameof(RunbookProcess.IsFrozen) => false,
                nameof(RunbookProcess.ProcessOrder) => false,

                _ => property.GetCustomAttribute<JsonIgnoreAttribute>() == null
            };
        }
    }
}
