/*
 * Resolves a task's controller type and arguments, or just its typed arguments.
 */
using System;

namespace Octopus.Core.Model.ServerTasks
{
    public interface IServerTaskRegistrations
    {
        (Type, object) GetControllerAndArgumentsForTask(ServerTask task);
        T GetArguments<T>(ServerTask task) where T : class;
    }
}
