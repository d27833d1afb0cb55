/*
 * Declares an argument class with no members, so an instance of it carries no data for the task it
 * accompanies.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeBuiltInPackageRepositoryIndex
{
    public class SynchronizeBuiltInPackageRepositoryIndexTaskArguments
    {
    }
}
