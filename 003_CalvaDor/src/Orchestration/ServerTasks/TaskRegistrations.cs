/*
 * Builds a case-insensitive map from task name to registration by reflecting over the scanned
 * assemblies, then answers lookups by name. RegisterTasks must run before TryGetValue can find
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Infrastructure.AssemblyScanning;

namespace CalvaDor.Orchestration.ServerTasks
{
    class TaskRegistrations : ITaskRegistrations
    {
        /// <summary>
        /// Keys ignore case, so "Deploy" and "deploy" name the same task.
        /// </summary>
        private readonly Dictionary<string, TaskRegistration> registrations = new Dictionary<string, TaskRegistration>(StringComparer.OrdinalIgnoreCase);

        public void RegisterTasks()
        {
            // Only ITaskController types that carry TaskControllerAttribute, inherited included,
            // become registrations; the attribute supplies the name and arguments type.
            var taskRegistrations = AppDomainScanner.OctopusAssembliesInThisRepository
                .SelectMany(a => a.GetTypes())
                //note: Tasks are not loaded via Autofac
                .Where(t => t.IsAssignableTo(typeof(ITaskController)))
                .Select(type => new
                {
                    type,
                    controllerAttribute = (TaskControllerAttribute)type.GetCustomAttributes(typeof(TaskControllerAttribute), true).FirstOrDefault()
                })
                .Where(a => a.controllerAttribute is not null)
                .Select(a => new TaskRegistration(a.controllerAttribute.TaskName, a.type, a.controllerAttribute.ArgumentsType));

            foreach (var registration in taskRegistrations)
            {
                // Add throws on a duplicate name, so a second RegisterTasks call also throws.
                registrations.Add(registration.TaskName, registration);
            }
        }

        public bool TryGetValue(string key, out TaskRegistration value)
        {
            return registrations.TryGetValue(key, out value);
        }
    }
}
