/*
 * Strips the top-level "step" and "parameter" blocks from a process template's OCL and serializes
 * what remains, keeping all other top-level content.
 */
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl.Documents;

public static class ProcessTemplateFileSlicer
{
    static readonly OclSerializer serializer = new();
    static readonly string stepBlockName = "step";
    static readonly string parameterBlockName = "parameter";

    public static string RemoveStepsAndParameters(string ocl)
    {
        var body = GetOclWithoutStepsAndParameters(ocl);

        return serializer.Serialize(body);
    }

    static OclDocument GetOclWithoutStepsAndParameters(string ocl)
    {
        var body = serializer.Deserialize<OclDocument>(ocl);

        // Matches are copied into lists before removal, so removing them from the document does
        // not disturb the enumeration.
        foreach (var block in GetStepBlocks(body))
        {
            body.Remove(block);
        }
        
        foreach (var block in GetParameterBlocks(body))
        {
            body.Remove(block);
        }

        return body;
    }
    
    static List<OclBlock> GetStepBlocks(OclDocument document) => document.Where(e => e is OclBlock { Name: var blockName } && blockName == stepBlockName).Select(e => (OclBlock)e).ToList();
    /// <summary>
    /// Public, unlike GetStepBlocks, and it checks only the document's direct children, so nested
    /// parameter blocks are not returned.
    /// </summary>
    public static List<OclBlock> GetParameterBlocks(OclDocument document) => document.Where(e => e is OclBlock { Name: var blockName } && blockName == parameterBlockName).Select(e => (OclBlock)e).ToList();
}
