using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace CalvaDor.Orchestration.ServerTasks
{
    /// <summary>
    /// Resolves a queued task's name to its handler type and deserializes the stored JSON arguments
    /// into that handler's arguments type.
    /// </summary>
    public class ServerTaskRegistrations : IServerTaskRegistrations
    {
        private readonly ITaskRegistrations taskRegistrations;
        private readonly JsonSerializer serializer;

        public ServerTaskRegistrations(IMasterKeyEncryption masterKeyEncryption, IRelationalStorageSerializerSettingsInitializer serializerInitializer, ITaskRegistrations taskRegistrations)
        {
            this.taskRegistrations = taskRegistrations;

            var defaultSettings = new JsonSerializerSettings
            {
                //PrivateMemberContractResolver is required to find the Properties dictionary in ServerTasks
                ContractResolver = new PrivateMemberContractResolver()
            };
            // Settings must be initialized before the serializer is created, since
            // JsonSerializer.Create copies them at that point.
            serializerInitializer.Initialize(defaultSettings, masterKeyEncryption);
            serializer = JsonSerializer.Create(defaultSettings);
        }

        public (Type, object) GetControllerAndArgumentsForTask(ServerTask task)
        {
            // Names match case-insensitively; an unregistered name throws rather than returning a
            // null controller.
            if (!taskRegistrations.TryGetValue(task.Name, out var registration))
            {
                throw new InvalidOperationException($"Unknown task: {task.Name}");
            }

            // With no extra properties the stored arguments are read as-is, avoiding the clone.
            if (task.Properties == null || task.Properties.Count == 0)
                return (registration.ControllerType, GetArguments(task, registration.ArgumentsType));

            // If the task has properties we need to clone the arguments and add the properties to the clone because we are mutating the
            // args which we read from the task and this was going to the database it manifest in odd behavior in the existing CI process
            // where Channel existed on both Arguments and Properties dictionary if the task ever needed to be queued
            var argsCopy = (JObject)task.Arguments.DeepClone();
            // Any existing "Properties" key on the cloned arguments is overwritten by the task's
            // properties.
            argsCopy["Properties"] = JObject.FromObject(task.Properties, serializer);
            // Reads from the clone so the task's own Arguments stay unchanged if the task is saved
            // again.
            var args = argsCopy.ToObject(registration.ArgumentsType, serializer);
            return (registration.ControllerType, args);
        }

        private object GetArguments(ServerTask task, Type registrationArgumentsType)
        {
            return task.Arguments.ToObject(registrationArgumentsType, serializer);
        }

        public T GetArguments<T>(ServerTask task) where T : class
        {
            // Throws when T differs from the type the stored JSON becomes, rather than returning
            // null.
            if (GetArguments(task, typeof(T)) is not T getArguments)
            {
                throw new ArgumentException($"Task arguments are not of type {typeof(T)}");
            }

            return getArguments;
        }
    }
}
