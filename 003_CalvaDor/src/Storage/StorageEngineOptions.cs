/*
 * Holds two storage engine switches: external access and registering a JSON listener.
 */
namespace CalvaDor.Storage
{
    public class StorageEngineOptions
    {
        public bool EnableExternalAccess { get; set; }
        public bool RegisterJsonListener { get; set; }
    }
}
