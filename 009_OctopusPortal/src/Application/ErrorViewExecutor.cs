/*
 * Compiles Razor template text into an in-memory assembly, then runs it to render into a
 * StringBuilder. ExecuteView looks up a compiled assembly by the hash of the template text in a
 * static cache. On a miss it compiles one through CompileAssembly while holding the lock. It then
 * creates the generated Generated.TemplateInstance, which derives from ErrorView, sets Model,
 * calls Initialize and then Execute. ErrorView sends every write from the generated code into the
 * one StringBuilder that ExecuteView creates and returns.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Razor;
using System.Web.WebPages;
using Microsoft.CSharp.RuntimeBinder;
using Octopus.Portal.Config;

namespace Octopus.Portal.Application
{
    public class ErrorViewExecutor
    {
        public class CustomViewDataContainer : IViewDataContainer
        {
            public ViewDataDictionary ViewData { get; set; }
        }

        /// <summary>
        /// Serves as the base class of every generated template. Execute is empty here; the class
        /// that Razor generates from the template overrides it with the template body.
        /// </summary>
        public class ErrorView : WebPageExecutingBase
        {
            StringBuilder output;
            public dynamic Model { get; set; }

            /// <summary>
            /// Must run before Execute, because every Write and WriteLiteral appends to output,
            /// which is null until this is called. Context comes from HttpContext.Current, so this
            /// expects to run inside a request.
            /// </summary>
            public void Initialize(StringBuilder writer)
            {
                Context = new HttpContextWrapper(HttpContext.Current);
                output = writer;
            }

            public override void Execute()
            {
            }

            protected override TextWriter GetOutputWriter()
            {
                // Wraps the same builder, so text written through the writer and text from the
                // Write overrides end up in one buffer, in call order.
                return new StringWriter(output);
            }

            public override void Write(HelperResult result)
            {
                output.Append(result.ToHtmlString());
            }

            public override void Write(object value)
            {
                output.Append(value);
            }

            public override void WriteLiteral(object value)
            {
                output.Append(value);
            }
        }

        /// <summary>
        /// Static, so it is shared by every executor for the life of the app domain. It is keyed by
        /// the template string's GetHashCode, and entries are never removed.
        /// </summary>
        static readonly Dictionary<int, Assembly> CompiledAssemblyCache = new Dictionary<int, Assembly>();
        static readonly object Lock = new object();

        public StringBuilder ExecuteView(string templateContent, object model)
        {
            int templateContentHash = templateContent.GetHashCode();

            Assembly assembly;
            // The lock covers compilation too, so concurrent first calls for one template compile
            // it only once. Other callers wait meanwhile, even those rendering different
            // templates.
            lock (Lock)
            {
                if (!CompiledAssemblyCache.TryGetValue(templateContentHash, out assembly))
                {
                    assembly = CompileAssembly(templateContent);
                    CompiledAssemblyCache.Add(templateContentHash, assembly);
                }
            }

            // The class and namespace names must match the ones passed to GenerateCode in
            // CompileAssembly.
            Type typeInstance = assembly.GetType("Generated.TemplateInstance");
            var viewInstance = (ErrorView)Activator.CreateInstance(typeInstance);
            var output = new StringBuilder();

            viewInstance.Model = model;
            viewInstance.Initialize(output);
            viewInstance.Execute();

            return output;
        }

        Assembly CompileAssembly(string templateContent)
        {

            // Setting DefaultBaseClass to ErrorView makes the generated class inherit from it.
            // That is what lets ExecuteView cast the new instance to ErrorView.
            var razorHost = new RazorEngineHost(RazorCodeLanguage.GetLanguageByExtension("cshtml"))
            {
                DefaultBaseClass = typeof(ErrorView).FullName
            };
            // Each import becomes a using directive in the generated code, so templates can use
            // these namespaces without qualifying names.
            razorHost.NamespaceImports.Add("System.Web.Mvc");
            razorHost.NamespaceImports.Add("System.Web.Mvc.Ajax");
            razorHost.NamespaceImports.Add("System.Web.Mvc.Html");
            razorHost.NamespaceImports.Add("System.Net");
            razorHost.NamespaceImports.Add("System");
            razorHost.NamespaceImports.Add("System.Web.Routing");
            razorHost.NamespaceImports.Add("Octopus.Portal.Application");

            var razorTemplateEngine = new RazorTemplateEngine(razorHost);
            var generatorResult = razorTemplateEngine.GenerateCode(new StringReader(templateContent), "TemplateInstance", "Generated", "TemplateInstance.cs");

            var codeCompiler = new Microsoft.CSharp.CSharpCodeProvider();
            var compilerParameters = new CompilerParameters
            {
                GenerateInMemory = true
            };

            // The compiler sees only the assemblies listed here. Because Model is dynamic, the
            // RuntimeBinder and CallSite assemblies are needed for member access on it to compile.
            compilerParameters.ReferencedAssemblies.Add(typeof(ErrorView).Assembly.Location);
            compilerParameters.ReferencedAssemblies.Add(typeof(AssemblyExtensions).Assembly.Location);
            compilerParameters.ReferencedAssemblies.Add(typeof(HttpContext).Assembly.Location);
            compilerParameters.ReferencedAssemblies.Add(typeof(WebPageBase).Assembly.Location);
            compilerParameters.ReferencedAssemblies.Add(typeof(Controller).Assembly.Location);
            compilerParameters.ReferencedAssemblies.Add(typeof(Cookie).Assembly.Location);
            compilerParameters.ReferencedAssemblies.Add(typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly.Location);
            compilerParameters.ReferencedAssemblies.Add(typeof(CallSite).Assembly.Location);

            CompilerResults compilerResults = codeCompiler.CompileAssemblyFromDom(compilerParameters, generatorResult.GeneratedCode);
            if (compilerResults.Errors.HasErrors)
            {
                // Only the first compiler error's text goes into the message; any further errors
                // are dropped.
                throw new Exception("Error compiling template: " + compilerResults.Errors[0].ErrorText);
            }

            return compilerResults.CompiledAssembly;
        }
    }
}
