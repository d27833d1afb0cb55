using System;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers
{
    /// <summary>
    /// One name/value pair of a service message, kept by the store as a row of its own.
    /// </summary>
    public class ServiceMessageProperty
    {
        // Used by the store when it loads a property row.
        private ServiceMessageProperty()
        {
        }

        public ServiceMessageProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }
}
