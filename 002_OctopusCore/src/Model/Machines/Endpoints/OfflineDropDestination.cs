/*
 * Holds where an offline drop is written: a destination kind and a folder path, copied field by
 * field when cloned.
 */
using Octopus.Core.Resources.Endpoints;
using Octopus.Data.Model.Cloning;


namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public partial class OfflineDropDestination : IDeepCloneable<OfflineDropDestination>
    {
        public OfflineDropDestinationType DestinationType { get; set; }
        public string DropFolderPath { get; set; }
        
        public OfflineDropDestination() { }

        protected OfflineDropDestination(OfflineDropDestination source)
        {
            DestinationType = source.DestinationType;
            DropFolderPath = source.DropFolderPath;
        }

        /// <summary>
        /// Virtual so that a derived destination can return its own copy.
        /// </summary>
        public virtual OfflineDropDestination DeepClone()
        {
            return new OfflineDropDestination(this);
        }
    }    
}
