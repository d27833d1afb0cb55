/*
 * Splits an assembly-qualified type name into type and assembly at the first comma outside square
 * brackets.
 */
using System;

namespace Octopus.Migrator.Util
{
    static class ReflectionUtils
    {
        public static void SplitFullyQualifiedTypeName(string fullyQualifiedTypeName, out string typeName, out string assemblyName)
        {
            var assemblyDelimiterIndex = GetAssemblyDelimiterIndex(fullyQualifiedTypeName);

            if (assemblyDelimiterIndex != null)
            {
                typeName = fullyQualifiedTypeName.Substring(0, assemblyDelimiterIndex.Value).Trim();
                assemblyName = fullyQualifiedTypeName
                    .Substring(assemblyDelimiterIndex.Value + 1, fullyQualifiedTypeName.Length - assemblyDelimiterIndex.Value - 1)
                    .Trim();
            }
            else
            {
                typeName = fullyQualifiedTypeName;
                // With no top-level comma, the whole string is the type name and assemblyName is
                // null.
                assemblyName = null;
            }
        }

        /// <summary>
        /// Brackets raise and lower the depth so commas inside generic arguments are skipped. For
        /// example, "List`1[[System.String, mscorlib]], mscorlib" splits after "]]" into type
        /// "List`1[[System.String, mscorlib]]" and assembly "mscorlib".
        /// </summary>
        static int? GetAssemblyDelimiterIndex(string fullyQualifiedTypeName)
        {
            int scope = 0;
            for (int i = 0; i < fullyQualifiedTypeName.Length; i++)
            {
                switch (fullyQualifiedTypeName[i])
                {
                    case '[':
                        scope++;
                        break;
                    case ']':
                        scope--;
                        break;
                    case ',':
                        if (scope == 0) return i;
                        break;
                }
            }
            return null;
        }
    }
}
