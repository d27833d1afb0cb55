/*
 * Rebuilds a process's serialized children in the order the process itself reports, so the written
 * OCL follows step order rather than the order the elements arrived in. Every input element must
 * be a block, and every slug the process lists must match one block's label; otherwise
 * OclException is thrown.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public static class ProcessOclSerializer
    {
        public static List<IOclElement> ReorderProcess(IEnumerable<IOclElement> elements, IHaveOrderedProcessElements process)
        {
            var convertedSteps = new List<OclBlock>();
            
            foreach (var element in elements)
            {
                if (element is OclBlock oclBlock)
                    convertedSteps.Add(oclBlock);
                else
                    throw new OclException($"{process.GetType().Name} contains an unexpected element: {element.Name}");
            }
            
            var orderedSteps = new List<IOclElement>();

            // Output order comes only from GetOrderedProcessElements, so a block whose label
            // matches no listed slug is left out of the result.
            foreach (var processElement in process.GetOrderedProcessElements())
            {
                // Single() throws if a block has zero or several labels, and SingleOrDefault
                // throws if two blocks carry the same slug.
                var oclBlock = convertedSteps
                    .SingleOrDefault(e => e.Labels.Single() == processElement.Slug);

                if (oclBlock != null)
                {
                    orderedSteps.Add(oclBlock);
                }
                else
                {
                    throw new OclException($"{process.GetType().Name} contains an unknown slug in the process order: {processElement.Slug}");
                }
            }
            
            return orderedSteps;
        }
    }
}
