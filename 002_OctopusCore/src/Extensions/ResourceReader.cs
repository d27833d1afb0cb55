/*
 * Reads embedded resources whose names are built from a type's namespace. The generic overloads
 * pass typeof(TParentType) to the Type overloads. Read gets its stream from Open and returns the
 * stream's whole content as text.
 */
using System;
using System.IO;
using System.Reflection;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Extensions
{
    public static class ResourceReader
    {
        public static string Read<TParentType>(string postfix)
        {
            return Read(typeof(TParentType), postfix);
        }

        public static string Read(Type parentType, string postfix)
        {
            // The reader and the stream are both disposed once the text has been read.
            using (var stream = Open(parentType, postfix))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static Stream Open<TParentType>(string postfix)
        {
            return Open(typeof(TParentType), postfix);
        }

        public static Stream Open(Type parentType, string postfix)
        {
            // For example, a type in namespace A.B with postfix "q.sql" looks up "A.B.q.sql".
            var resourceName = parentType.Namespace + "." + postfix;
            var res = parentType.Assembly.GetManifestResourceStream(resourceName);
            if (res == null) throw CreateNotFoundException(parentType, resourceName);
            return res;
        }

        /// <summary>
        /// Builds a message that lists every resource name in the assembly, one per line. The
        /// helper throws the exception itself.
        /// </summary>
        static Exception CreateNotFoundException(Type parentType, string resourceName)
        {
            var available = parentType.Assembly.GetManifestResourceNames().StringJoin(Environment.NewLine);
            throw new Exception($"Could not open the embedded resource {resourceName}. Available resources in {parentType.Assembly.FullName} are:{Environment.NewLine}{available}");
        }
    }
}
