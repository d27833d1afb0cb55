/*
 * Converts a DeploymentProcess to and from an OCL block, leaving stored identity, ownership,
 * version and ordering fields out of the output. Element ordering on write is handed to
 * ProcessOclSerializer. On read the base block conversion is bypassed entirely:
 * ProcessOclDeserializer picks the valid elements and fills either the process passed in or a new
 * one.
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
    public class DeploymentProcessOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(DeploymentProcess);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            return new DeploymentProcess(null, null);
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type).Where(ShouldSerialize).ToArray();
        }
        
        protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
        {
            var elements = base.GetElements(obj, properties, context);

            var processTarget = (DeploymentProcess) obj;

            // The base converter yields elements in property order; they are passed with the
            // process object itself so they can be rearranged before being written.
            return ProcessOclSerializer.ReorderProcess(elements, processTarget);
        }

        public override object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            var elementsToDeserialize = ProcessOclDeserializer.GetValidProcessElements(element, type);

            // A supplied DeploymentProcess is filled in place rather than replaced; any other
            // current value, including null, falls back to a process built with null constructor
            // arguments.
            if (currentValue is not DeploymentProcess deploymentProcess)
            {
                deploymentProcess = new DeploymentProcess(null, null);
            }

            ProcessOclDeserializer.DeserializeProcessElements(context, elementsToDeserialize, deploymentProcess);

            return deploymentProcess;
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            // Any property named here, or marked JsonIgnore, never reaches the OCL output, so
            // ProcessOrder is dropped along with the Id, SpaceId, OwnerId, IsFrozen and Version
            // fields.
            if(property.Name == nameof(DeploymentProcess.Id)
               || property.Name == nameof(DeploymentProcess.SpaceId)
               || property.Name == nameof(DeploymentProcess.OwnerId)
               || property.Name == nameof(DeploymentProcess.IsFrozen)
               || property.Name == nameof(DeploymentProcess.Version)
            || property.Name == nameof(DeploymentProcess.ProcessOrder))
                return false;

            return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
        }
    }
}
