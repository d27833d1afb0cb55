namespace Octopus.Core.Model
{
    // To support old models that cannot be changed, like old serialized events from
    // Octopus distributed task
    public abstract class ReadModel
    {
        /// <summary>
        /// Private setter; only serialization or reflection assigns it.
        /// </summary>
        public byte[] DataVersion { get; private set; }
    }
}
