/*
 * Attribute, for classes only, that pairs a task name with the type of that task's arguments.
 */
using System;

namespace CalvaDor.Orchestration.ServerTasks
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TaskControllerAttribute : Attribute
    {
        public TaskControllerAttribute(string taskName, Type argumentsType)
        {
            TaskName = taskName;
            ArgumentsType = argumentsType;
        }

        public string TaskName { get; }

        public Type ArgumentsType { get; }
    }
}
