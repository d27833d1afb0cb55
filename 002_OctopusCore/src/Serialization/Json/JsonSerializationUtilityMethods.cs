using Autofac;

namespace Octopus.Core.Serialization.Json;

public class JsonSerializationUtilityMethods
{
    //Will not work with an unnamed assembly (e.g. with a delimiter inside a generic type).
    //This function happens often enough for large commands, History, deployments, etc that regexs are too slow
    public static (string? assemblyName, string typeName) SplitFullyQualifiedTypeName(string fullyQualifiedTypeName)
    {
        // Splits at the first comma outside square brackets, for example "A.B`1[[C, D]], E" gives
        // type "A.B`1[[C, D]]" and assembly " E".
        var assemblyDelimiterIndex = GetAssemblyDelimiterIndex(fullyQualifiedTypeName);
        string? assemblyName = null;
        string typeName;
        if (assemblyDelimiterIndex.HasValue)
        {
            typeName = fullyQualifiedTypeName.Substring(0, assemblyDelimiterIndex.Value);
            // The assembly part keeps any leading space after the comma.
            assemblyName = fullyQualifiedTypeName.Substring(assemblyDelimiterIndex.Value + 1, fullyQualifiedTypeName.Length - assemblyDelimiterIndex.Value - 1);
        }
        else
        {
            //assembly is not specified
            typeName = fullyQualifiedTypeName;
        }

        return (assemblyName, typeName);
    }

    /// <summary>
    /// Returns null when there is no top-level comma, which includes the empty string.
    /// </summary>
    public static int? GetAssemblyDelimiterIndex(string fullyQualifiedTypeName)
    {
        var genericArgumentsBracketCount = 0;
        for (var i = 0; i < fullyQualifiedTypeName.Length; i++)
        {
            var c = fullyQualifiedTypeName[i];
            switch (c)
            {
                case '[':
                    genericArgumentsBracketCount++;
                    break;
                case ']':
                    genericArgumentsBracketCount--;
                    break;
                // Commas inside brackets separate the assembly names of generic arguments, so only
                // a comma at depth zero is counted.
                case ',':
                    {
                        //when not in a generic type, this indicates an assembly
                        if (genericArgumentsBracketCount == 0)
                            return i;

                        break;
                    }
            }
        }

        return null;
    }
}
