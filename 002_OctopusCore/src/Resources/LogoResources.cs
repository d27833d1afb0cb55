/*
 * Loads SVG logos embedded as manifest resources in this assembly and returns them as byte arrays
 * or streams. Five fixed-name properties each open a known resource, throw if it is absent, and
 * copy it into a new array on every access, so each caller gets its own copy and every read costs
 * a resource load. GetLogo and GetLogoStream build the resource name from a caller-supplied type
 * or id instead, and return null rather than throwing when no such resource exists. GetLogo reads
 * through GetLogoStream.
 */
using System.IO;
using System.Reflection;

namespace Octopus.Core.Resources
{
    public class LogoResources
    {
        /// <summary>
        /// Captured once in a static field; since GetExecutingAssembly runs inside this class,
        /// lookups resolve against the assembly that holds this class.
        /// </summary>
        static readonly Assembly assembly = Assembly.GetExecutingAssembly();

        public static byte[] DefaultLibraryTemplateLogo
        {
            get
            {
                using (var stream = assembly.GetManifestResourceStream("Octopus.Core.Resources.DefaultLibraryTemplateLogo.svg"))
                {
                    // GetManifestResourceStream returns null for an unknown name, so a missing
                    // embedded file surfaces here as an exception rather than a null array.
                    if (stream == null)
                        throw new Exception("The resource 'DefaultLibraryTemplateLogo.svg' could not be loaded.");
                    // Pre-sizing the buffer to the stream length avoids regrowth during the copy;
                    // the int cast limits this to resources under 2 GB.
                    using (var memoryStream = new MemoryStream((int)stream.Length))
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
        }

        public static byte[] DefaultProjectLogo
        {
            get
            {
                using (var stream = assembly.GetManifestResourceStream("Octopus.Core.Resources.DefaultProjectLogo.svg"))
                {
                    if (stream == null)
                        throw new Exception("The resource 'DefaultProjectLogo.svg' could not be loaded.");
                    using (var memoryStream = new MemoryStream((int)stream.Length))
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
        }
        
        public static byte[] DefaultTenantLogo
        {
            get
            {
                using (var stream = assembly.GetManifestResourceStream("Octopus.Core.Resources.DefaultTenantLogo.svg"))
                {
                    if (stream == null)
                        throw new Exception("The resource 'DefaultTenantLogo.svg' could not be loaded.");
                    using (var memoryStream = new MemoryStream((int)stream.Length))
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
        }

        public static byte[] DefaultSpaceLogo
        {
            get
            {
                using (var stream = assembly.GetManifestResourceStream("Octopus.Core.Resources.DefaultSpaceLogo.svg"))
                {
                    if (stream == null)
                        throw new Exception("The resource 'DefaultSpaceLogo.svg' could not be loaded.");
                    using (var memoryStream = new MemoryStream((int)stream.Length))
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
        }

        public static byte[] DefaultInsightsReportLogo
        {
            get
            {
                using (var stream = assembly.GetManifestResourceStream("Octopus.Core.Resources.DefaultInsightsReportLogo.svg"))
                {
                    if (stream == null)
                        throw new Exception("The resource 'DefaultInsightsReportLogo.svg' could not be loaded.");
                    using (var memoryStream = new MemoryStream((int)stream.Length))
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null, not an exception, when GetLogoStream finds no matching resource; the
        /// source stream and the buffer are both disposed before returning.
        /// </summary>
        public static byte[]? GetLogo(string typeOrId)
        {
            using (var stream = GetLogoStream(typeOrId))
            {
                if (stream is null)
                {
                    return null;
                }

                // The using declaration disposes the buffer at the end of the block, after ToArray
                // has already copied its bytes out.
                using var memoryStream = new MemoryStream((int) stream.Length);
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        public static Stream? GetLogoStream(string typeOrId)
        {
            // Dots in the input become underscores, so for example "Project.Default" looks up
            // "Octopus.Core.Resources.Project_Default.svg". A null typeOrId throws from Replace.
            var name = $"Octopus.Core.Resources.{typeOrId.Replace(".", "_")}.svg";
            // The returned stream belongs to the caller, who must dispose it; null means no
            // resource of that name exists.
            var logo = assembly.GetManifestResourceStream(name);
            return logo;
        }
    }
}
