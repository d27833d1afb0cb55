/*
 * Immutable record pairing a task name with the controller type that runs it and the type its
 * arguments are deserialized into.
 */
using System;

namespace CalvaDor.Orchestration.ServerTasks
{
    public class TaskRegistration
    {
        public readonly string TaskName;
        public readonly Type ControllerType;
        public readonly Type ArgumentsType;

        public TaskRegistration(string taskName, Type controllerType, Type argumentsType)
        {
            TaskName = taskName;
            ControllerType = controllerType;
            ArgumentsType = argumentsType;
        }
    }
}
