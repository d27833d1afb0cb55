/*
 * Registers with MVC every assembly that contains a non-abstract controller type found by the
 * app-domain scanner, so MVC can discover the controllers in those assemblies.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.CoreUtilities.Extensions;
using Serilog;

namespace CalvaDor.Web
{
    public static class MvcBuilderExtensionMethods
    {
        static readonly ILogger Logger = Log.Logger.ForContext(typeof(MvcBuilderExtensionMethods));

        public static IMvcBuilder AddControllersFromAppDomain(this IMvcBuilder mvcBuilder)
        {
            // Many controllers share an assembly, so assemblies are de-duplicated by full name and
            // one application part is added for each assembly.
            AppDomainScanner.NonAbstractOctopusTypes
                .Where(t => t.IsAssignableTo<ControllerBase>())
                .Select(t => t.Assembly)
                .DistinctBy(a => a.FullName)
                .Do(assembly =>
                {
                    var assemblyName = assembly.GetName().FullName;
                    // A failure for one assembly is logged as an error, and the remaining
                    // assemblies are still processed.
                    try
                    {
                        Logger.Verbose("Adding assembly part for {AssemblyName}", assemblyName);

                        var assemblyPart = new AssemblyPart(assembly);
                        mvcBuilder.PartManager.ApplicationParts.Add(assemblyPart);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception, "Failed to add assembly part for {AssemblyName}", assemblyName);
                    }
                })
                .Done();

            // Returns the same builder so further MVC configuration can be chained.
            return mvcBuilder;
        }
    }
}
