/*
 * Validates and deserialises the body of a process block, whose children may only be step blocks
 * and process template blocks. GetValidProcessElements throws on the first other child and returns
 * all the elements. DeserializeProcessElements then converts them one by one and adds each to the
 * process in document order. The block names come from the OclName attributes on DeploymentProcess
 * and are compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public static class ProcessOclDeserializer
    {
        public static IOclElement[] GetValidProcessElements(IOclElement element, Type type)
        {
            if (element is not OclBody oclBody)
            {
                throw new OclException("Cannot convert attribute element");
            }

            IOclElement[] elements = oclBody.ToArray();
            // An element is invalid if it is not a block, or is a block whose name matches neither
            // expected name; so an attribute named like the step block is still rejected.
            ThrowForFirstInvalidElement(elements
                    .Where(e => e is not OclBlock ||
                                (!NamesMatch(e.Name, GetStepBlockName()) &&
                                 !NamesMatch(e.Name, GetProcessTemplateBlockName()))).ToArray(),
                type);
            return elements;
        }

        public static void DeserializeProcessElements(OclConversionContext context, IOclElement[] oclElements,
            IHaveOrderedProcessElements process)
        {
            var deploymentStepOclConverter = context.GetConverterFor(typeof(DeploymentStep));
            var processTemplateUsageOclConverter = context.GetConverterFor(typeof(ProcessTemplateUsage));
            foreach (var e in oclElements)
            {
                // Elements are handled in document order, so steps and template usages keep their
                // interleaving in the process; an element matching neither name is skipped without
                // error.
                if (NamesMatch(e.Name, GetStepBlockName()))
                {
                    var step =
                        (DeploymentStep?)deploymentStepOclConverter.FromElement(context, typeof(DeploymentStep), e,
                            null) !;
                    process.AddStep(step);
                }

                if (NamesMatch(e.Name, GetProcessTemplateBlockName()))
                {
                    var processTemplateUsage =
                        (ProcessTemplateUsage?)processTemplateUsageOclConverter.FromElement(context,
                            typeof(ProcessTemplateUsage), e, null) !;
                    process.AddProcessTemplateUsage(processTemplateUsage);
                }
            }
        }

        /// <summary>
        /// The block names are read by reflection from the OclName attribute on each call.
        /// </summary>
        static string GetStepBlockName() => typeof(DeploymentProcess).GetProperty(nameof(DeploymentProcess.Steps))!
            .GetCustomAttribute<OclNameAttribute>() !
            .Name;

        static string GetProcessTemplateBlockName() =>
            typeof(DeploymentProcess).GetProperty(nameof(DeploymentProcess.ProcessTemplateUsages))!
                .GetCustomAttribute<OclNameAttribute>() !
                .Name;

        static bool NamesMatch(string? name, string expectedName)
        {
            return string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase);
        }

        static void ThrowForFirstInvalidElement(IEnumerable<IOclElement> invalidElements, Type type)
        {
            // Reuses the array when one is given. Only the first invalid element is reported, with
            // its name and the type's name in the message.
            var invalidElementsArray = invalidElements as IOclElement[] ?? invalidElements.ToArray();
            if (!invalidElementsArray.Any()) return;
            var invalidElement = invalidElementsArray.First();
            throw new OclException($"Unexpected element '{invalidElement.Name}' in {type.Name}.");
        }
    }
}
