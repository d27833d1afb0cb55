/*
 * Extends a reference data item, built from an id and a name, with the type of process it refers
 * to.
 */
using CalvaDor.MessageContracts.Features;

namespace Octopus.Core.Resources
{
    public class ProcessReferenceDataItem : ReferenceDataItem
    {
        public ProcessReferenceDataItem(string id, string name, ProcessType processType) : base(id, name)
        {
            ProcessType = processType;
        }

        public ProcessType ProcessType { get; set; }
    }
}
